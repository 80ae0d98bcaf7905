namespace QuaviTra.Measurement
{
    /// <summary>
    /// Where a measurement value comes from. Spellings of one origin are aliases of one value.
    /// </summary>
    public enum MVOrigin
    {
        /// <summary>Origin not defined.</summary>
        MV_ORIGIN_NONDEFINED = 0,
        /// <summary>Measured by the device.</summary>
        Measured,
        /// <summary>Calculated from measured values.</summary>
        Calculated,
        /// <summary>Any origin (measured and calculated).</summary>
        Any,
        /// <summary>Value stored in or reported by the device.</summary>
        Device,
        /// <summary>Environment setting of the device (norm values, pipe diameter, ...).</summary>
        DeviceEnvironment,
        /// <summary>Given by the customer/user.</summary>
        Customer,
        /// <summary>Factory setting.</summary>
        Factory,
        /// <summary>Reference value.</summary>
        REFERENCE,
        /// <summary>Plausible dummy value.</summary>
        GetDummyValue,
        /// <summary>Original value (e.g. log data).</summary>
        Original,
        /// <summary>Value in SI unit.</summary>
        SIU,
        /// <summary>Battery.</summary>
        BATTERY,
        /// <summary>End value as read.</summary>
        AS_READ_END_VALUE,
        /// <summary>Direct request.</summary>
        DirectRequest,
        /// <summary>Prescribed value.</summary>
        Prescribed,
        /// <summary>Local value.</summary>
        local,

        // aliases
        MEASURED = Measured,
        MV_ORIGIN_MEASURED = Measured,
        Physical = Measured,
        MES = Measured,
        MVORG_SENSOR = Measured,
        MV_ORIGIN_CALCULATED = Calculated,
        MV_ORIGIN_TOTAL = Any,
        // no origin asked for (the program's value reads, a calibration point's own read): any origin
        MEASVALUE = Any,
        InvalidOrg = Any,
        Current = Any,
        device = Device,
        DEVICE = Device,
        FromDevice = Device,
        DeviceValue = Device,
        User = Customer,
        _REFERENCE = REFERENCE,
    }
}
