/// <summary>
/// Credentials sent as the JSON login body, as appId and secret.
/// </summary>
public class APILoginModel
{
    public string appId { get; set; }
    public string secret { get; set; }
}
