using System;
using System.Globalization;

namespace QuaviTra.DataTypeConverter
{
    /// <summary>Parses UInt16 values from text; decimal or hex with "0x" prefix.</summary>
    public static class UInt16Converter
    {
        /// <summary>
        /// Parses decimal ("4660") or "0x" hex text ("0x1234" = 4660); provider null means the
        /// current culture. Throws on invalid or out-of-range text.
        /// </summary>
        public static ushort Parse(string s, IFormatProvider provider = null)
        {
            return NumberText.ParseInteger<ushort>(s, null, provider);
        }

        /// <summary>Like Parse, with the invariant culture; styles null means NumberStyles.Integer.</summary>
        public static ushort ParseInvariantCulture(string s, NumberStyles? styles = null)
        {
            return NumberText.ParseInteger<ushort>(s, styles, CultureInfo.InvariantCulture);
        }
    }
}
