namespace QuaviTra.Measurement
{
    /// <summary>
    /// How measurement values are converted between SI and US units. The names are read from
    /// the device configuration (attribute DefaultUnitConversion), so keep their spelling.
    /// </summary>
    public enum UnitConversionStrategy
    {
        /// <summary>Device unit system; the application language if the device has none.</summary>
        DeviceOverLanguageSetting = 0,
        /// <summary>Device unit system.</summary>
        DeviceSetting,
        /// <summary>Application language (English: US, else SI).</summary>
        LanguageSetting,
        /// <summary>Always SI.</summary>
        FixedSI,
        /// <summary>Always US.</summary>
        FixedUS,

        // aliases
        ConvertToSIU = FixedSI,
    }
}
