namespace QuaviTra.Measurement
{
    /// <summary>
    /// Data type byte of a measurement value on the wire (EE31).
    /// </summary>
    public enum MVDataType
    {
        /// <summary>No (known) data type; on the wire: no value follows.</summary>
        INVALID = 0x00,
        /// <summary>Float, 4 bytes.</summary>
        MV_FORMAT_SINGLE = 0x01,
        /// <summary>Double, 8 bytes.</summary>
        MV_FORMAT_DOUBLE = 0x08,

        // aliases
        MV_FORMAT_INVALID = INVALID,
        Void = INVALID,
    }
}
