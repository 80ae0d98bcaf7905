using System;
using System.Collections.Generic;

namespace QuaviTra
{
    /// <summary>
    /// Base32 of RFC 4648 (alphabet A-Z, 2-7). Decoding accepts lower case and input without the
    /// '=' padding (callers strip all but letters and digits first, which removes it).
    /// </summary>
    public static class EncodingBase32
    {
        private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

        /// <summary>
        /// Decodes s to bytes; each character gives 5 bits, and bits left over after the last whole
        /// byte are dropped (e.g. "MZXW6" gives "foo"). Throws FormatException on a character
        /// outside the alphabet, ArgumentNullException on null.
        /// </summary>
        public static byte[] DecodeToBytes(string s)
        {
            if (s == null)
            {
                throw new ArgumentNullException(nameof(s));
            }

            List<byte> result = new List<byte>(s.Length * 5 / 8);
            int buffer = 0;
            int bits = 0;
            foreach (char c in s.TrimEnd('='))
            {
                int value = Alphabet.IndexOf(char.ToUpperInvariant(c));
                if (value < 0)
                {
                    throw new FormatException("Invalid Base32 character '" + c + "'.");
                }
                buffer = (buffer << 5) | value;
                bits += 5;
                if (bits >= 8)
                {
                    bits -= 8;
                    result.Add((byte)(buffer >> bits));
                    buffer &= (1 << bits) - 1;
                }
            }
            return result.ToArray();
        }
    }
}
