namespace QuaviTra.Measurement
{
    /// <summary>
    /// Configured translation of an EE31 measurand index to the SI and US measurand codes.
    /// Codes default to <see cref="MVCode.UNDEF"/>.
    /// </summary>
    public class MVCodeTranslationData
    {
        /// <summary>EE31 measurand index.</summary>
        public int EE31Index { get; set; }

        /// <summary>Code in SI units.</summary>
        public MVCode MVCode { get; set; }

        /// <summary>Code in US units.</summary>
        public MVCode MVCodeUS { get; set; }
    }
}
