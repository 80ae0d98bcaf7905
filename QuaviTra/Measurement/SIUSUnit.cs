namespace QuaviTra.Measurement
{
    /// <summary>
    /// Unit system: SI (metric) or US customary units.
    /// </summary>
    public enum SIUSUnit
    {
        /// <summary>Not known.</summary>
        Undefined = 0,
        /// <summary>SI (metric) units; also the default.</summary>
        SI = 1,
        /// <summary>US customary units.</summary>
        US = 2,
        /// <summary>The same unit in both systems (e.g. %).</summary>
        UnitSystemNeutral = 3,

        // aliases
        SIU = SI,
        Default = SI,
        USCustomaryUnits = US,
    }
}
