using System;
using System.Globalization;

namespace QuaviTra
{
    /// <summary>Date and time helpers; device time stamps are Unix seconds (UTC).</summary>
    public static class DateTimeHelper
    {
        private static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>Marks a date that is not set or not valid (DateTime.MinValue).</summary>
        public static readonly DateTime InvalidDateTime = DateTime.MinValue;

        /// <summary>Converts Unix seconds to a UTC DateTime, e.g. 86400 gives 1970-01-02 00:00:00 UTC.</summary>
        public static DateTime FromUnixTimeInSeconds(uint seconds)
        {
            return UnixEpoch.AddSeconds(seconds);
        }

        /// <summary>
        /// Converts to Unix seconds (fractions are cut). A Local time is converted to UTC first,
        /// an Unspecified one is taken as UTC. Times outside 1970..2106 are clamped to 0 or
        /// UInt32.MaxValue.
        /// </summary>
        public static uint ToUnixTimeInSeconds(DateTime dateTime)
        {
            DateTime utc = dateTime.Kind == DateTimeKind.Local ? dateTime.ToUniversalTime() : dateTime;
            double seconds = Math.Floor((utc.Ticks - UnixEpoch.Ticks) / (double)TimeSpan.TicksPerSecond);
            if (seconds <= 0)
            {
                return 0;
            }
            if (seconds >= uint.MaxValue)
            {
                return uint.MaxValue;
            }
            return (uint)seconds;
        }

        /// <summary>
        /// Parses a date/time text in the current culture. assumeUniversal false takes a text
        /// without zone as local time; true takes it as UTC and returns a UTC value.
        /// </summary>
        public static bool TryParse(string s, out DateTime result, bool assumeUniversal)
        {
            DateTimeStyles styles = assumeUniversal
                ? DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal
                : DateTimeStyles.AssumeLocal;
            if (string.IsNullOrWhiteSpace(s))
            {
                result = DateTime.MinValue;
                return false;
            }
            return DateTime.TryParse(s.Trim(), CultureInfo.CurrentCulture, styles, out result);
        }
    }
}
