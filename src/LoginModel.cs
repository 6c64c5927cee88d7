/// <summary>
/// Login reply read from JSON; its token is sent on every later request.
/// </summary>
public class LoginModel
{
    public bool loggedIn { get; set; }
    public string serverTime { get; set; }
    public string timeZone { get; set; }
    public string token { get; set; }
}
