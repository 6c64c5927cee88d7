/*
 * Reads the source API's base address and credentials from appSettings once, in the constructor.
 * Missing keys leave the fields null, and later changes to the settings are not seen.
 */
using System.Configuration;

namespace ZalreTia
{
    internal class SourceApiConfig
    {
        public readonly string BaseAdress;
        public readonly string Username;
        public readonly string Password;

        public SourceApiConfig()
        {
            BaseAdress = ConfigurationManager.AppSettings["sourceBaseAddress"];
            Username = ConfigurationManager.AppSettings["sourceUsername"];
            Password = ConfigurationManager.AppSettings["sourcePassword"];
        }
    }
}
