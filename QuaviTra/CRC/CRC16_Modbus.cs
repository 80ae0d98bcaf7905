using System;

namespace QuaviTra.CRC
{
    /// <summary>
    /// CRC-16/MODBUS: reflected polynomial 0xA001 (0x8005), start value 0xFFFF, no final XOR.
    /// The result goes on the wire low byte first; the CRC over data plus those two bytes is 0.
    /// Check value: "123456789" gives 0x4B37.
    /// </summary>
    public static class CRC16_Modbus
    {
        private const ushort Polynomial = 0xA001;
        private const ushort InitialValue = 0xFFFF;

        /// <summary>Computes the CRC over all bytes of data.</summary>
        public static ushort GetCRC16(byte[] data)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }
            return GetCRC16(data, data.Length);
        }

        /// <summary>Computes the CRC over the first length bytes of data.</summary>
        public static ushort GetCRC16(byte[] data, int length)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }
            if (length < 0 || length > data.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(length));
            }

            ushort crc = InitialValue;
            for (int i = 0; i < length; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                {
                    if ((crc & 0x0001) != 0)
                    {
                        crc = (ushort)((crc >> 1) ^ Polynomial);
                    }
                    else
                    {
                        crc >>= 1;
                    }
                }
            }
            return crc;
        }
    }
}
