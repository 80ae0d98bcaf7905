using System;
using System.Globalization;

namespace QuaviTra.DataTypeConverter
{
    /// <summary>Parses Int32 values from text; decimal or hex with "0x" prefix.</summary>
    public static class Int32Converter
    {
        /// <summary>Parses decimal ("-12") or "0x" hex text; provider null means the current culture. Throws on invalid text.</summary>
        public static int Parse(string s, IFormatProvider provider = null)
        {
            return NumberText.ParseInteger<int>(s, null, provider);
        }

        /// <summary>Like Parse, with the invariant culture; styles null means NumberStyles.Integer.</summary>
        public static int ParseInvariantCulture(string s, NumberStyles? styles = null)
        {
            return NumberText.ParseInteger<int>(s, styles, CultureInfo.InvariantCulture);
        }
    }
}
