using System.Configuration;

namespace QuaviTra.Measurement
{
    /// <summary>
    /// Read access to the appSettings of the running program's configuration file (for the app:
    /// NorveRix.dll.config, made from milador/App.config), through
    /// System.Configuration.ConfigurationManager, which this library references as a package.
    /// </summary>
    public static class AppSettings
    {
        /// <summary>
        /// The value stored under key, or defaultValue when the key is absent or the file cannot
        /// be read. Example: GetValue("LogDownloadRaiseBaudrate", "") gives "true".
        /// </summary>
        public static string GetValue(string key, string defaultValue)
        {
            try
            {
                return ConfigurationManager.AppSettings[key] ?? defaultValue;
            }
            catch (ConfigurationErrorsException)
            {
                return defaultValue;
            }
        }
    }
}
