using System;
using System.Globalization;
using System.Numerics;

namespace QuaviTra.DataTypeConverter
{
    /// <summary>
    /// Shared parsing rules of the converters: surrounding blanks are ignored and a "0x"/"0X"
    /// prefix selects hexadecimal digits (e.g. "0x6a" = 106).
    /// </summary>
    internal static class NumberText
    {
        /// <summary>Parses an integer; throws FormatException or OverflowException like T.Parse.</summary>
        internal static T ParseInteger<T>(string s, NumberStyles? styles, IFormatProvider provider)
            where T : IBinaryInteger<T>
        {
            if (s == null)
            {
                throw new ArgumentNullException(nameof(s));
            }
            string text = s.Trim();
            if (IsHex(text))
            {
                return T.Parse(text.Substring(2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture);
            }
            return T.Parse(text, styles ?? NumberStyles.Integer, provider ?? CultureInfo.CurrentCulture);
        }

        /// <summary>Like ParseInteger, but returns false instead of throwing.</summary>
        internal static bool TryParseInteger<T>(string s, NumberStyles? styles, IFormatProvider provider, out T value)
            where T : IBinaryInteger<T>
        {
            value = T.Zero;
            if (s == null)
            {
                return false;
            }
            string text = s.Trim();
            if (IsHex(text))
            {
                return T.TryParse(text.Substring(2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out value);
            }
            return T.TryParse(text, styles ?? NumberStyles.Integer, provider ?? CultureInfo.CurrentCulture, out value);
        }

        /// <summary>Parses a floating point number (decimal point, optional exponent, no thousands separators).</summary>
        internal static T ParseFloat<T>(string s, NumberStyles? styles, IFormatProvider provider)
            where T : IFloatingPoint<T>
        {
            if (s == null)
            {
                throw new ArgumentNullException(nameof(s));
            }
            return T.Parse(s.Trim(), styles ?? NumberStyles.Float, provider ?? CultureInfo.CurrentCulture);
        }

        private static bool IsHex(string text)
        {
            return text.Length > 2 && text[0] == '0' && (text[1] == 'x' || text[1] == 'X');
        }
    }
}
