using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using QuaviTra.DataTypeConverter;

namespace QuaviTra
{
    /// <summary>
    /// String helpers. Device texts travel as one byte per character (Latin-1), usually padded
    /// with zero bytes.
    /// </summary>
    public static class StringHelper
    {
        #region comparison

        /// <summary>Ordinal comparison that accepts null (two nulls are equal).</summary>
        public static bool EqualsSafe(this string a, string b)
        {
            return string.Equals(a, b, StringComparison.Ordinal);
        }

        /// <summary>Case-insensitive ordinal comparison that accepts null (two nulls are equal).</summary>
        public static bool EqualsSafeIgnoreCase(this string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        #endregion

        #region substrings

        /// <summary>
        /// Returns the text between the first start marker and the next end marker after it,
        /// e.g. ("[", "]", "I[4..20]") gives "4..20". Returns "" when a marker is missing.
        /// </summary>
        public static string GetSubstringInsideOf(string start, string end, string s)
        {
            if (string.IsNullOrEmpty(s) || string.IsNullOrEmpty(start) || string.IsNullOrEmpty(end))
            {
                return string.Empty;
            }
            int from = s.IndexOf(start, StringComparison.Ordinal);
            if (from < 0)
            {
                return string.Empty;
            }
            from += start.Length;
            int to = s.IndexOf(end, from, StringComparison.Ordinal);
            if (to < 0)
            {
                return string.Empty;
            }
            return s.Substring(from, to - from);
        }

        /// <summary>
        /// Cuts s before the first occurrence of marker, e.g. ("I[4..20]", "[") gives "I"; without
        /// the marker s is returned whole. trim also removes surrounding blanks from the result.
        /// </summary>
        public static string Truncate(string s, string marker, bool trim = false)
        {
            if (s == null)
            {
                return null;
            }
            string result = s;
            if (!string.IsNullOrEmpty(marker))
            {
                int pos = s.IndexOf(marker, StringComparison.Ordinal);
                if (pos >= 0)
                {
                    result = s.Substring(0, pos);
                }
            }
            return trim ? result.Trim() : result;
        }

        /// <summary>Returns the first length characters (fewer if s is shorter); null gives "".</summary>
        public static string Left(string s, int length)
        {
            if (string.IsNullOrEmpty(s) || length <= 0)
            {
                return string.Empty;
            }
            return length >= s.Length ? s : s.Substring(0, length);
        }

        /// <summary>Returns the rest of s from the 0-based index start; "" when start is past the end.</summary>
        public static string Mid(string s, int start)
        {
            if (string.IsNullOrEmpty(s) || start >= s.Length)
            {
                return string.Empty;
            }
            return start <= 0 ? s : s.Substring(start);
        }

        /// <summary>Keeps only the ASCII letters and digits, e.g. "AB-12 cd" gives "AB12cd".</summary>
        public static string RemoveAllButAlphaNum(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return string.Empty;
            }
            StringBuilder sb = new StringBuilder(s.Length);
            foreach (char c in s)
            {
                if (char.IsAsciiLetterOrDigit(c))
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }

        #endregion

        #region bytes

        /// <summary>One byte per character (Latin-1; other characters become '?'). null gives an empty array.</summary>
        public static byte[] StringToByteArray(this string s)
        {
            if (s == null)
            {
                return new byte[0];
            }
            return Encoding.Latin1.GetBytes(s);
        }

        /// <summary>
        /// Appends s as a fixed field of exactly length bytes: one byte per character, cut to
        /// length and padded with zero bytes.
        /// </summary>
        public static void AddStringToByteList(string s, IList<byte> list, int length)
        {
            if (list == null)
            {
                throw new ArgumentNullException(nameof(list));
            }
            byte[] bytes = StringToByteArray(s);
            for (int i = 0; i < length; i++)
            {
                list.Add(i < bytes.Length ? bytes[i] : (byte)0);
            }
        }

        /// <summary>Decodes all bytes up to the first zero byte (one character per byte); null gives "".</summary>
        public static string ExtractStringContent(byte[] data)
        {
            if (data == null)
            {
                return string.Empty;
            }
            return ExtractStringContent(data, 0, data.Length);
        }

        /// <summary>
        /// Decodes count bytes from startIndex up to the first zero byte (one character per byte).
        /// The range is clipped to the array; null gives "".
        /// </summary>
        public static string ExtractStringContent(byte[] data, int startIndex, int count)
        {
            if (data == null || startIndex < 0 || startIndex >= data.Length || count <= 0)
            {
                return string.Empty;
            }
            int end = Math.Min(data.Length, startIndex + count);
            int stop = Array.IndexOf(data, (byte)0, startIndex, end - startIndex);
            if (stop >= 0)
            {
                end = stop;
            }
            return Encoding.Latin1.GetString(data, startIndex, end - startIndex);
        }

        /// <summary>Encoding for text files written by the application: UTF-8 with byte order mark.</summary>
        public static Encoding GetDefaultEncoding()
        {
            return new UTF8Encoding(true);
        }

        #endregion

        #region conversions

        /// <summary>
        /// Reads a flag: "true", "1", "yes", "on" give true and "false", "0", "no", "off" give
        /// false (case-insensitive); anything else (also null or "") gives defaultValue.
        /// </summary>
        public static bool ToBool(this string s, bool defaultValue)
        {
            if (string.IsNullOrWhiteSpace(s))
            {
                return defaultValue;
            }
            switch (s.Trim().ToLowerInvariant())
            {
                case "true":
                case "1":
                case "yes":
                case "on":
                    return true;
                case "false":
                case "0":
                case "no":
                case "off":
                    return false;
                default:
                    return defaultValue;
            }
        }

        /// <summary>Parses decimal or "0x" hex text (invariant culture); defaultValue when it does not parse.</summary>
        public static int ToInt32(this string s, int defaultValue)
        {
            int value;
            return NumberText.TryParseInteger<int>(s, null, CultureInfo.InvariantCulture, out value) ? value : defaultValue;
        }

        /// <summary>Parses decimal or "0x" hex text (invariant culture); throws when it does not fit a UInt16.</summary>
        public static ushort ToUInt16(this string s)
        {
            return UInt16Converter.ParseInvariantCulture(s);
        }

        /// <summary>Parses decimal or "0x" hex text (invariant culture); (ushort)defaultValue when it does not parse.</summary>
        public static ushort ToUInt16(this string s, int defaultValue)
        {
            ushort value;
            return NumberText.TryParseInteger<ushort>(s, null, CultureInfo.InvariantCulture, out value) ? value : (ushort)defaultValue;
        }

        /// <summary>Parses decimal or "0x" hex text (invariant culture), e.g. "0x0A" gives 10; throws when it does not fit a byte.</summary>
        public static byte ToByte(this string s)
        {
            return ByteConverter.ParseInvariantCulture(s);
        }

        #endregion
    }
}
