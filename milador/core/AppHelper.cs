using System;

namespace milador.core
{
    /// <summary>
    /// Information about the running application.
    /// </summary>
    public static class AppHelper
    {
        /// <summary>
        /// The application's assembly version with the given number of parts (1 to 4) after
        /// prefix, e.g. ("V", 2) gives "V1.2" for version 1.2.3.4.
        /// </summary>
        public static string GetAppVersionString(string prefix, int parts)
        {
            Version version = typeof(AppHelper).Assembly.GetName().Version ?? new Version(0, 0, 0, 0);
            // An assembly version always has four fields, so up to four parts can be shown.
            int fieldCount = Math.Max(1, Math.Min(4, parts));
            return (prefix ?? string.Empty) + version.ToString(fieldCount);
        }
    }
}
