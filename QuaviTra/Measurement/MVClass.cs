namespace QuaviTra.Measurement
{
    /// <summary>
    /// Class (physical quantity) of a measurand; the codes of one class are the units of that
    /// quantity (see <see cref="MVEnumerator"/>). Spellings of one class are aliases of one value.
    /// </summary>
    public enum MVClass
    {
        /// <summary>No class.</summary>
        INVALID = 0,
        Temperature,
        RH,
        DEWPOINT_TEMPERATURE,
        /// <summary>Dew/frost point.</summary>
        FrostPoint,
        /// <summary>Wet bulb temperature.</summary>
        WetBulb,
        MIXRATIO,
        /// <summary>Absolute humidity / water concentration.</summary>
        AbsHumidity,
        VaporPressure,
        SaturationPressure,
        Enthalpy,
        WaterActivity,
        SpecificHumidity,
        DewPointDifference,
        MoleFraction,
        MassFraction,
        WaterContent,
        Humidex,
        /// <summary>Percentage state.</summary>
        PercentState,
        Pressure,
        Pressure2,
        DP,
        Oxygen,
        OxygenPressure,
        AirDensity,
        CO2,
        FlowVelocity,
        NormFlowVelocity,
        VelocityOfSound,
        VolumeFlow,
        NormVolumeFlow,
        MassFlow,
        NormVolume,
        /// <summary>Consumed volume.</summary>
        VolumeConsumption,
        /// <summary>Total consumed volume.</summary>
        VolumeConsumptionTotal,
        NormEnergy,
        NormTemperature,
        TemperatureDifference,
        Voltage,
        Current,
        Resistance,
        Frequency,
        POWER,
        BATT_VOLTAGE,
        ANALOG,
        Radiation,
        /// <summary>Length (e.g. pipe diameter).</summary>
        Length,
        Dimensionless,
        /// <summary>All classes at once (e.g. reset every customer adjustment).</summary>
        GLOBAL,
        OPERATING_STATUS,
        TSTAMP,
        AF6_T,
        AF6_T_H,

        // aliases
        Invalid = INVALID,
        Unknown = INVALID,
        None = INVALID,
        _NONE = INVALID,
        NoClass = INVALID,
        TEMPERATURE = Temperature,
        MV_CLASS_TEMPERATURE = Temperature,
        HUMIDITY = RH,
        Humidity = RH,
        HumidityTemperature = DEWPOINT_TEMPERATURE,
        Ratio = MIXRATIO,
        PRESSURE = Pressure,
        AbsPress = Pressure,
        Cond = GLOBAL,
    }
}
