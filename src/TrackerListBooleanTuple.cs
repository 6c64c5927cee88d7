/// <summary>
/// Tracker reply read from JSON: an untyped item list and a boolean flag.
/// </summary>
public class TrackerListBooleanTuple
{
    public System.Collections.Generic.List<object> item1 { get; set; }
    public bool item2 { get; set; }
}
