using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;

namespace QuaviTra.DataTypeConverter
{
    /// <summary>
    /// Converts between values and their bytes as they travel on the wire, and parses byte values
    /// from text. The wire order is little-endian (low byte first). The reading methods take
    /// reverseByteOrder: false (the default) reads little-endian, true reads big-endian (used for
    /// commands that the device configuration marks with ReverseByteOrder).
    /// </summary>
    public static class ByteConverter
    {
        #region values to bytes (little-endian)

        /// <summary>Appends the 4 bytes of a float, little-endian.</summary>
        public static void AppendToList(float value, IList<byte> list)
        {
            byte[] buffer = new byte[4];
            BinaryPrimitives.WriteSingleLittleEndian(buffer, value);
            AppendBytes(buffer, list);
        }

        /// <summary>Appends the 2 bytes of an unsigned 16-bit value, little-endian.</summary>
        public static void AppendToList(ushort value, IList<byte> list)
        {
            byte[] buffer = new byte[2];
            BinaryPrimitives.WriteUInt16LittleEndian(buffer, value);
            AppendBytes(buffer, list);
        }

        /// <summary>Appends the 2 bytes of a signed 16-bit value, little-endian.</summary>
        public static void AppendToList(short value, IList<byte> list)
        {
            byte[] buffer = new byte[2];
            BinaryPrimitives.WriteInt16LittleEndian(buffer, value);
            AppendBytes(buffer, list);
        }

        /// <summary>Appends the 4 bytes of an unsigned 32-bit value, little-endian.</summary>
        public static void AppendToList(uint value, IList<byte> list)
        {
            byte[] buffer = new byte[4];
            BinaryPrimitives.WriteUInt32LittleEndian(buffer, value);
            AppendBytes(buffer, list);
        }

        /// <summary>Appends a single byte.</summary>
        public static void AppendToList(byte value, IList<byte> list)
        {
            if (list == null)
            {
                throw new ArgumentNullException(nameof(list));
            }
            list.Add(value);
        }

        /// <summary>Writes the 4 bytes of a float into array at index, little-endian.</summary>
        public static void CopyToArray(float value, byte[] array, int index)
        {
            BinaryPrimitives.WriteSingleLittleEndian(Target(array, index, 4), value);
        }

        /// <summary>Writes the 2 bytes of a signed 16-bit value into array at index, little-endian.</summary>
        public static void CopyToArray(short value, byte[] array, int index)
        {
            BinaryPrimitives.WriteInt16LittleEndian(Target(array, index, 2), value);
        }

        /// <summary>Writes the 2 bytes of an unsigned 16-bit value into array at index, little-endian.</summary>
        public static void CopyToArray(ushort value, byte[] array, int index)
        {
            BinaryPrimitives.WriteUInt16LittleEndian(Target(array, index, 2), value);
        }

        /// <summary>Writes the 4 bytes of an unsigned 32-bit value into array at index, little-endian.</summary>
        public static void CopyToArray(uint value, byte[] array, int index)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(Target(array, index, 4), value);
        }

        #endregion

        #region bytes to values

        /// <summary>Reads a float from 4 bytes at startIndex; little-endian unless reverseByteOrder.</summary>
        public static float ToFloat(byte[] value, int startIndex, bool reverseByteOrder = false)
        {
            ReadOnlySpan<byte> span = Source(value, startIndex, 4);
            return reverseByteOrder ? BinaryPrimitives.ReadSingleBigEndian(span) : BinaryPrimitives.ReadSingleLittleEndian(span);
        }

        /// <summary>Reads a double from 8 bytes at startIndex; little-endian unless reverseByteOrder.</summary>
        public static double ToDouble(byte[] value, int startIndex, bool reverseByteOrder = false)
        {
            ReadOnlySpan<byte> span = Source(value, startIndex, 8);
            return reverseByteOrder ? BinaryPrimitives.ReadDoubleBigEndian(span) : BinaryPrimitives.ReadDoubleLittleEndian(span);
        }

        /// <summary>Reads a signed 16-bit value at startIndex; little-endian unless reverseByteOrder.</summary>
        public static short ToInt16(byte[] value, int startIndex, bool reverseByteOrder = false)
        {
            ReadOnlySpan<byte> span = Source(value, startIndex, 2);
            return reverseByteOrder ? BinaryPrimitives.ReadInt16BigEndian(span) : BinaryPrimitives.ReadInt16LittleEndian(span);
        }

        /// <summary>Reads an unsigned 16-bit value at startIndex; little-endian unless reverseByteOrder.</summary>
        public static ushort ToUInt16(byte[] value, int startIndex, bool reverseByteOrder = false)
        {
            ReadOnlySpan<byte> span = Source(value, startIndex, 2);
            return reverseByteOrder ? BinaryPrimitives.ReadUInt16BigEndian(span) : BinaryPrimitives.ReadUInt16LittleEndian(span);
        }

        /// <summary>Reads an unsigned 32-bit value at startIndex; little-endian unless reverseByteOrder.</summary>
        public static uint ToUInt32(byte[] value, int startIndex, bool reverseByteOrder = false)
        {
            ReadOnlySpan<byte> span = Source(value, startIndex, 4);
            return reverseByteOrder ? BinaryPrimitives.ReadUInt32BigEndian(span) : BinaryPrimitives.ReadUInt32LittleEndian(span);
        }

        #endregion

        #region text to byte

        /// <summary>
        /// Parses a byte from decimal text ("106") or hex text with "0x" prefix ("0x6a").
        /// provider null means the current culture. Throws on invalid or out-of-range text.
        /// </summary>
        public static byte Parse(string s, IFormatProvider provider = null)
        {
            return NumberText.ParseInteger<byte>(s, null, provider);
        }

        /// <summary>Like Parse, with the invariant culture; styles null means NumberStyles.Integer.</summary>
        public static byte ParseInvariantCulture(string s, NumberStyles? styles = null)
        {
            return NumberText.ParseInteger<byte>(s, styles, CultureInfo.InvariantCulture);
        }

        /// <summary>Parses decimal or "0x" hex text with the invariant culture; false if it does not fit a byte.</summary>
        public static bool TryParse(string s, out byte result)
        {
            return NumberText.TryParseInteger<byte>(s, null, CultureInfo.InvariantCulture, out result);
        }

        #endregion

        private static void AppendBytes(byte[] bytes, IList<byte> list)
        {
            if (list == null)
            {
                throw new ArgumentNullException(nameof(list));
            }
            foreach (byte b in bytes)
            {
                list.Add(b);
            }
        }

        private static Span<byte> Target(byte[] array, int index, int count)
        {
            if (array == null)
            {
                throw new ArgumentNullException(nameof(array));
            }
            return new Span<byte>(array, index, count);
        }

        private static ReadOnlySpan<byte> Source(byte[] value, int startIndex, int count)
        {
            if (value == null)
            {
                throw new ArgumentNullException(nameof(value));
            }
            return new ReadOnlySpan<byte>(value, startIndex, count);
        }
    }
}
