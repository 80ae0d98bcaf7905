using System.Configuration;
using System.Windows;
using QuaviTra;

namespace milador.evvodor.core
{
    /// <summary>
    /// Reads vendor-specific settings from the app config's appSettings. A missing, blank or
    /// unreadable entry falls back to the built-in default.
    /// </summary>
    public static class OEMHelper
    {
        /// <summary>
        /// Returns the relative path to the common folder, for the OEM
        /// Ex: "SampleVendor\\EEConfig"
        /// </summary>
        public static string GetBasePathRelativeToCommonDocs()
        {
            try
            {
                string path = ConfigurationManager.AppSettings["BasePathRelativeToCommonDocs"];
                // Whitespace-only values count as unset, so an empty config entry cannot blank out
                // the path.
                if (!string.IsNullOrWhiteSpace(path))
                {
                    return path;
                }
            }
            catch { }
            return "SampleVendor\\EEConfig";
        }

        /// <summary>
        /// Returns the relative path to the temporary path, for the OEM
        /// Ex: "GeCfgTmp\\SampleVendor"
        /// </summary>
        public static string GetBasePathRelativeToTemporaryFiles()
        {
            try
            {
                string path = ConfigurationManager.AppSettings["BasePathRelativeToTemporaryFiles"];
                if (!string.IsNullOrWhiteSpace(path))
                {
                    return path;
                }
            }
            catch { }
            return "GeCfgTmp\\SampleVendor";
        }

        /// <summary>
        /// Returns the relative path to the registry, for the OEM
        /// Ex: "Software\\SampleVendor\\EEConfig"
        /// </summary>
        public static string GetRegistryBaseKey()
        {
            try
            {
                string path = ConfigurationManager.AppSettings["RegistryBaseKey"];
                if (!string.IsNullOrWhiteSpace(path))
                {
                    return path;
                }
            }
            catch { }
            // RegistryAccessor opens this key under HKEY_CURRENT_USER. Changing it moves all
            // stored user settings to a new place, and values under the old key are no longer
            // read.
            return "Software\\SampleVendor\\EEConfig";
        }

        /// <summary>
        /// Returns the software ID which must be unqiue across devices and OEMs
        /// Ex: EEConfig
        /// </summary>
        public static string GetSoftwareId()
        {
            try
            {
                string path = ConfigurationManager.AppSettings["SWID"];
                if (!string.IsNullOrWhiteSpace(path))
                {
                    return path;
                }
            }
            catch { }
            return "EEConfig";
        }

        /// <summary>
        /// Returns the full URL to the update xml file containing new version of the application
        /// </summary>
        public static string GetOnlineUpdateApplicationURL()
        {
            try
            {
                string path = ConfigurationManager.AppSettings["OnlineUpdateApplicationURL"];
                if (!string.IsNullOrWhiteSpace(path))
                {
                    return path;
                }
            }
            catch { }
            // There is no default here. Callers must handle null, which means no application
            // update source is configured.
            return null;
        }

        /// <summary>
        /// Returns the full URL to the update xml file containing new version of the firmware
        /// </summary>
        public static string GetOnlineUpdateFirmwareURL()
        {
            try
            {
                string path = ConfigurationManager.AppSettings["OnlineUpdateFirmwareURL"];
                if (!string.IsNullOrWhiteSpace(path))
                {
                    return path;
                }
            }
            catch { }
            // As with the application URL, null means no firmware update source is configured.
            return null;
        }
    }
}
