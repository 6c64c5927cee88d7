/*
 * Login body sent as JSON to CyviTro's authentication/user endpoint.
 */
namespace ZalreTia
{
    public class UserLogin
    {
        public string strategy { get; set; }
        public string email { get; set; }
        public string password { get; set; }
    }
}
