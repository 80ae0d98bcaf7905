using System.Configuration;

namespace QuaviTra.CommProt.Properties
{
    /// <summary>
    /// User settings of the protocol library, kept in the user's configuration file.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        private static readonly Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        /// <summary>
        /// The unit the user chose for each measurand class, as "Class[Code],Class[Code],".
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string UserSelectedMVCodes
        {
            get { return (string)this["UserSelectedMVCodes"]; }
            set { this["UserSelectedMVCodes"] = value; }
        }
    }
}
