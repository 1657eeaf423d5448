using System.Configuration;

namespace Brinoren
{
    /// <summary>
    /// Reads the program's settings from the appSettings of App.config.
    /// </summary>
    public static class Helper
    {
        public static string GetConfigValue(string key)
        {
            return ConfigurationManager.AppSettings[key];
        }
    }
}
