/*
 * Lazily created singleton, guarded by a lock, that reads and writes named values under the
 * current user's registry key returned by OEMHelper.GetRegistryBaseKey. The constants name the
 * values that are stored, and every exception from the registry calls is swallowed.
 */
using Microsoft.Win32;
using System;

namespace milador.evvodor.core
{
    public class RegistryAccessor
    {
        public const string PORT = "LastScannedPort";
        public const string LOCALE = "LastLocale";
        public const string CHECK_FOR_APP_UPDATES = "CheckForAppUpdates";
        public const string LAST_CHECK_FOR_APP_UPDATES = "LastCheckForAppUpdates";
        public const string LOG_DOWNLOAD_FILENAME = "LastLogDownloadFilename";

        private static readonly Object _lock_instance = new object();
        private static RegistryAccessor _instance = null;

        private RegistryAccessor()
        {
        }

        public static RegistryAccessor Instance
        {
            get
            {
                lock (_lock_instance)
                {
                    if (null == _instance)
                    {
                        _instance = new RegistryAccessor();
                    }
                    return _instance;
                }
            }
        }

        public void SetKey(String key, String value)
        {
            try
            {
                // CreateSubKey opens the key or creates it if it is absent, so the first write
                // also creates the path.
                RegistryKey eepluskey = Registry.CurrentUser.CreateSubKey(OEMHelper.GetRegistryBaseKey());
                if (null != eepluskey)
                {
                    eepluskey.SetValue(key, value);
                }
            }
            catch { }
        }

        public string TryGetKeyAsString(String key)
        {
            // Values stored as anything other than a string come back as null.
            return TryGetKey(key) as String;
        }

        public Object TryGetKey(String key)
        {
            try
            {
                // OpenSubKey returns null when the key does not exist yet, and GetValue returns
                // null for a missing value, so both cases give null without an exception.
                RegistryKey eepluskey = Registry.CurrentUser.OpenSubKey(OEMHelper.GetRegistryBaseKey());
                if (null != eepluskey)
                {
                    return eepluskey.GetValue(key);
                }
            }
            catch { }
            return null;
        }

    }
}
