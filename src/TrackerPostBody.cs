/// <summary>
/// Tracker request body; start and end hold sortable date-time strings.
/// </summary>
public class TrackerPostBody
{
    public string start { get; set; }
    public string end { get; set; }
}
