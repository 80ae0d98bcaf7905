namespace QuaviTra.Measurement
{
    /// <summary>
    /// Code of a measurand in a given unit. The numeric value is the byte a device uses for it
    /// (EE31 raw MVCode mode casts bytes to this enum), so every real code lies in 1..254 and
    /// 0 means "no code". Spellings of the same quantity and unit are aliases of one value.
    /// Numbering: where the E2 measurand table (E2MVIndexToMVCode) has an index for a code,
    /// its first index is used; the remaining codes fill unused byte values.
    /// </summary>
    public enum MVCode
    {
        /// <summary>No code (not defined, not mapped, empty slot).</summary>
        UNDEF = 0,

        // temperature
        /// <summary>Temperature in °C.</summary>
        TEMP__DEG_C = 1,
        /// <summary>Temperature in °F.</summary>
        TEMP__DEG_F = 2,
        /// <summary>Temperature in K.</summary>
        TEMP__DEG_K = 4,
        /// <summary>Temperature in °C, legacy code kept apart from TEMP (Device decimals table).</summary>
        TEMP_C = 6,
        /// <summary>Temperature in any unit (range placeholder).</summary>
        Temp_AnyUnit = 7,
        /// <summary>Temperature difference.</summary>
        DT = 9,
        /// <summary>Temperature difference in °C.</summary>
        MV_U_TEMP_DIFF = 12,
        /// <summary>Temperature difference in K.</summary>
        MV_U_TEMP_DIFF_K = 13,

        // humidity
        /// <summary>Relative humidity in %.</summary>
        RH__PCT = 10,
        /// <summary>Percentage state in %.</summary>
        PctS__PCT = 14,
        /// <summary>Relative humidity, US variant of the old EE31 index 2.</summary>
        rHUS = 15,
        /// <summary>Water activity (0..1).</summary>
        Aw__1 = 40,
        /// <summary>Dew point in °C.</summary>
        Td__DEG_C = 52,
        /// <summary>Dew point in °F.</summary>
        Td__DEG_F = 53,
        /// <summary>Dew point in K.</summary>
        Td__DEG_K = 91,
        /// <summary>Dew point, SI variant of the old EE31 index 12.</summary>
        Tdp_C = 94,
        /// <summary>Dew point, US variant of the old EE31 index 12.</summary>
        Tdp_G = 95,
        /// <summary>Dew/frost point in °C.</summary>
        TdTf__DEG_C = 54,
        /// <summary>Dew/frost point in °F.</summary>
        TdTf__DEG_F = 55,
        /// <summary>Dew/frost point in K.</summary>
        TdTf__DEG_K = 92,
        /// <summary>Wet bulb temperature in °C.</summary>
        Tw__DEG_C = 56,
        /// <summary>Wet bulb temperature in °F.</summary>
        Tw__DEG_F = 57,
        /// <summary>Wet bulb temperature in K.</summary>
        Tw__DEG_K = 93,
        /// <summary>Mixing ratio in g/kg.</summary>
        r__G_KG = 20,
        /// <summary>Mixing ratio in gr/lb.</summary>
        r__GR_LB = 21,
        /// <summary>Mixing ratio in ppm by volume.</summary>
        RatioPpmV = 22,
        /// <summary>Mixing ratio in ppm by weight.</summary>
        RatioPpmW = 23,
        /// <summary>Water vapour volume ratio in ppm.</summary>
        Wv__PPM = 24,
        /// <summary>Water content in ppm (selectors Xm, Xk).</summary>
        X__PPM = 25,
        /// <summary>Absolute humidity in g/m³.</summary>
        dv__G_M3 = 58,
        /// <summary>Absolute humidity in gr/ft³.</summary>
        dv__GR_FT3 = 59,
        /// <summary>Water vapour partial pressure in mbar.</summary>
        e__MBAR = 62,
        /// <summary>Water vapour partial pressure in psi.</summary>
        e__PSI = 63,
        /// <summary>Specific humidity.</summary>
        SpecificHumidity = 64,
        /// <summary>Dew point difference in K.</summary>
        DewPointDiff = 65,
        /// <summary>Dew point difference in °F.</summary>
        DewPointDiffF = 66,
        /// <summary>Mole fraction.</summary>
        MoleFraction = 67,
        /// <summary>Mass fraction.</summary>
        MassFraction = 68,
        /// <summary>Specific enthalpy in kJ/kg.</summary>
        h__KJ_KG = 69,
        /// <summary>Specific enthalpy in ft·lbf/lb.</summary>
        h__FT_LBF_LB = 71,
        /// <summary>Specific enthalpy in BTU/lb.</summary>
        h__BTU_LB = 72,
        /// <summary>Saturation vapour pressure in mbar.</summary>
        SaturationPressure = 73,
        /// <summary>Saturation vapour pressure in psi.</summary>
        SaturationPressurePsi = 74,
        /// <summary>Water content in ppm.</summary>
        WaterContentPpm = 75,
        /// <summary>Water concentration in mg/m³ (old EE31 index 4, SI).</summary>
        cmg_m3 = 77,
        /// <summary>Water concentration, US variant of the old EE31 index 4.</summary>
        cmg_m3_n = 78,
        /// <summary>Water concentration in mg/m³, further variant of the old EE31 index 4.</summary>
        cmg_m3_L = 96,
        /// <summary>Water concentration per ft³ (old EE31 index 5, SI).</summary>
        cft3 = 97,
        /// <summary>Water concentration per ft³, US variant of the old EE31 index 5.</summary>
        cft3_n = 98,
        /// <summary>Water concentration in grains (old EE31 index 6, SI).</summary>
        cgr7_SCFf3 = 99,
        /// <summary>Water concentration in grains, US variant of the old EE31 index 6.</summary>
        cgr7_NCMf3 = 106,
        /// <summary>Humidex.</summary>
        Humidex = 90,

        // pressure
        /// <summary>(Air) pressure in mbar (= hPa).</summary>
        Pressure__MBAR = 30,
        /// <summary>(Air) pressure in psi.</summary>
        Pressure__PSI = 31,
        /// <summary>(Air) pressure in bar.</summary>
        Pressure__BAR = 34,
        /// <summary>Absolute pressure (old EE31 code).</summary>
        Pabs = 35,
        /// <summary>Absolute pressure in hPa (old EE31 index 7, SI).</summary>
        Pabs_mb_1000 = 36,
        /// <summary>Absolute pressure in inHg (old EE31 index 7, US).</summary>
        Pabs_InHg_100 = 37,
        /// <summary>Absolute pressure in Torr (old EE31 index 7).</summary>
        Pabs_Torr_760 = 38,
        /// <summary>Gauge pressure in hPa.</summary>
        hPag = 39,
        /// <summary>Pressure in Pa.</summary>
        Pa = 42,
        /// <summary>Pressure in kPa.</summary>
        kPa = 43,
        /// <summary>Pressure in mmHg.</summary>
        mmHg = 44,
        /// <summary>Pressure in inches of water column.</summary>
        inWC = 45,
        /// <summary>Partial pressure of N2 (old EE31 index 40).</summary>
        pp_N2 = 47,
        /// <summary>Differential pressure.</summary>
        DP = 48,
        /// <summary>Differential pressure in %.</summary>
        DPPERCENT = 49,
        /// <summary>Oxygen.</summary>
        Oxygen = 88,
        /// <summary>Oxygen partial pressure.</summary>
        OxygenPressure = 89,
        /// <summary>Air density.</summary>
        AirDensity = 79,

        // velocity
        /// <summary>Velocity in m/s.</summary>
        V__M_PER_SEC = 50,
        /// <summary>Velocity in ft/min.</summary>
        V__FT_PER_MIN = 51,
        /// <summary>Flow velocity in m/s.</summary>
        FlowVelocity = 86,
        /// <summary>Flow velocity in ft/min.</summary>
        FlowVelocityFpm = 87,
        /// <summary>Standard velocity in m/s.</summary>
        StdV__M_PER_SEC = 107,
        /// <summary>Standard velocity in ft/min.</summary>
        StdV__FT_PER_MIN = 108,
        /// <summary>Wind speed in m/h.</summary>
        MV_U_WINDSPEED = 109,
        /// <summary>Speed (legacy code).</summary>
        SPEED = 110,

        // flow and volume
        /// <summary>Volume flow.</summary>
        VolumeFlow = 80,
        /// <summary>Volume flow in ft³/min.</summary>
        VolFl__FT3_MIN = 81,
        /// <summary>Volume flow in m³/min.</summary>
        VolFl__M3_MIN = 119,
        /// <summary>Mass flow.</summary>
        MassFlow = 82,
        /// <summary>Mass flow in lb.</summary>
        MassFlowLbs = 83,
        /// <summary>Mass flow in kg/h.</summary>
        MassFl__KG_H = 111,
        /// <summary>Mass flow in kg/min.</summary>
        MassFl__KG_MIN = 112,
        /// <summary>Mass flow in kg/s.</summary>
        MassFl__KG_SEC = 113,
        /// <summary>Standard volume flow.</summary>
        StdVolumeFlow = 84,
        /// <summary>Standard volume flow in ft³/min (SCFM).</summary>
        StdVolFl__FT3_MIN = 85,
        /// <summary>Standard volume flow in m³/h.</summary>
        StdVolFl__M3_H = 114,
        /// <summary>Standard volume flow in m³/min.</summary>
        StdVolFl__M3_MIN = 115,
        /// <summary>Standard volume flow in l/min.</summary>
        StdVolFl__L_MIN = 116,
        /// <summary>Standard volume flow in l/s.</summary>
        StdVolFl__L_SEC = 117,
        /// <summary>Standard volume flow in m³/s.</summary>
        StdVolFl__M3_SEC = 118,
        /// <summary>Volume flow in any unit (range placeholder).</summary>
        VolumeFlow_AnyUnit = 120,
        /// <summary>Normal volume flow in any unit (range placeholder).</summary>
        NormalVolumeFlow_AnyUnit = 121,
        /// <summary>Base volume flow in any unit (range placeholder).</summary>
        BaseVolumeFlow_AnyUnit = 122,
        /// <summary>Flow (old EE31 index 27).</summary>
        Q = 123,
        /// <summary>Volume flow (old EE31 index 14).</summary>
        Qv = 124,
        /// <summary>Volume flow in l/s.</summary>
        MV_U_FLOW1 = 125,
        /// <summary>Volume flow in l/min.</summary>
        MV_U_FLOW2 = 126,
        /// <summary>Volume flow, base unit of the MV_U_FLOW codes.</summary>
        MV_U_FLOW3 = 127,
        /// <summary>Volume flow in l/h.</summary>
        MV_U_FLOW4 = 128,
        /// <summary>Volume flow in l/d.</summary>
        MV_U_FLOW5 = 129,
        /// <summary>Vortex air volume flow at operating conditions in m³/h.</summary>
        VortexAirVolumeFlowAtOperationCondV2_m3h = 135,
        /// <summary>Consumed volume in m³.</summary>
        VolConsump__M3 = 136,
        /// <summary>Consumed volume in ft³.</summary>
        VolConsump__FT3 = 137,
        /// <summary>Total consumed volume in m³.</summary>
        VolConsumpTotal__M3 = 138,
        /// <summary>Total consumed volume in ft³.</summary>
        VolConsumpTotal__FT3 = 139,
        /// <summary>Consumption counter, forward.</summary>
        ConsCntFwd = 140,
        /// <summary>Volume (legacy code).</summary>
        VOLUME = 141,

        // gas concentration
        /// <summary>CO2 in ppm.</summary>
        CO2 = 100,
        /// <summary>CO2 raw value in ppm.</summary>
        CO2Raw = 101,
        /// <summary>CO2 mean value in ppm.</summary>
        CO2_MEAN__PPM = 104,
        /// <summary>CO2 in mg/m³ (old EE31 index 3, SI).</summary>
        cmg_m3_CO2 = 102,
        /// <summary>CO2 relative, US variant of the old EE31 index 3.</summary>
        crel_CO2 = 103,
        /// <summary>CO2 per ft³, further variant of the old EE31 index 3.</summary>
        cft3_CO2 = 105,

        // electrical and other
        /// <summary>Voltage in V.</summary>
        Voltage = 130,
        /// <summary>Current.</summary>
        Current = 153,
        /// <summary>Resistance.</summary>
        Resistance = 159,
        /// <summary>Frequency in Hz.</summary>
        Frequency = 171,
        /// <summary>Current in mA.</summary>
        MA = 156,
        /// <summary>Current in % of full scale.</summary>
        MA_FS = 157,
        /// <summary>Current (apparent power measurement).</summary>
        CURRENTVA = 158,
        /// <summary>Voltage (apparent power measurement).</summary>
        VOLTVA = 151,
        /// <summary>Frequency (legacy code FREQW).</summary>
        FREQW = 162,
        /// <summary>Apparent power.</summary>
        POWERVA = 163,
        /// <summary>Apparent power, tariff 1.</summary>
        POWERVA_T1 = 164,
        /// <summary>Apparent power, tariff 2.</summary>
        POWERVA_T2 = 165,
        /// <summary>Apparent power, tariff 3.</summary>
        POWERVA_T3 = 166,
        /// <summary>Active power.</summary>
        POWERW = 167,
        /// <summary>Active power, tariff 1.</summary>
        POWERW_T1 = 168,
        /// <summary>Active power, tariff 2.</summary>
        POWERW_T2 = 169,
        /// <summary>Active power, tariff 3.</summary>
        POWERW_T3 = 170,
        /// <summary>Battery voltage.</summary>
        VBAT = 150,
        /// <summary>Pipe diameter.</summary>
        PipeDiameter = 142,
        /// <summary>Radiation.</summary>
        Rad = 143,
        /// <summary>Generic input 1 (dimensionless).</summary>
        Input1 = 144,
        /// <summary>Chart points in %.</summary>
        PointsPercent = 145,
        /// <summary>Chart points from zero.</summary>
        PointsZero = 146,
        /// <summary>Legacy code NOV.</summary>
        NOV = 147,
        /// <summary>Legacy code TCW.</summary>
        TCW = 148,
        /// <summary>Legacy code PPM.</summary>
        PPM = 149,
        /// <summary>EE31 analog output assignment: physical value of channel 1.</summary>
        EE31_AnalogOutput_Assignment_CH1_PhysicalValue = 0x9a,
        /// <summary>EE31 analog output assignment: physical value of channel 2.</summary>
        EE31_AnalogOutput_Assignment_CH2_PhysicalValue = 0xa0,
        /// <summary>EE31 analog output assignment: physical value of channel 3.</summary>
        EE31_AnalogOutput_Assignment_CH3_PhysicalValue = 0xad,

        // aliases: no code
        MV_NONE = UNDEF,
        unknown = UNDEF,
        Unknown = UNDEF,
        INVALID = UNDEF,
        Invalid = UNDEF,
        None = UNDEF,
        NONE = UNDEF,
        _NONE = UNDEF,
        Undefined = UNDEF,
        NoCode = UNDEF,

        // aliases: temperature
        T = TEMP__DEG_C,
        T1 = TEMP__DEG_C,
        TMP = TEMP__DEG_C,
        TEMP = TEMP__DEG_C,
        temp = TEMP__DEG_C,
        Temperature = TEMP__DEG_C,
        Degree_Celsius = TEMP__DEG_C,
        MV_U_TEMP2 = TEMP__DEG_C,
        TdtF = TEMP__DEG_F,
        TEMP_F = TEMP__DEG_F,
        TemperatureF = TEMP__DEG_F,
        Degree_Fahrenheit = TEMP__DEG_F,
        MV_U_TEMP3 = TEMP__DEG_F,
        TdtK = TEMP__DEG_K,
        TEMP_K = TEMP__DEG_K,
        TemperatureK = TEMP__DEG_K,
        MV_TEMPERATURE_K = TEMP__DEG_K,
        Kelvin = TEMP__DEG_K,
        MV_U_TEMP2_K = TEMP__DEG_K,
        // norm (reference) temperature of a flow device, kept by the device in °C
        NormTemperature = TEMP__DEG_C,

        // aliases: humidity
        RH = RH__PCT,
        rH = RH__PCT,
        humi = RH__PCT,
        Humidity = RH__PCT,
        WaterActivity = Aw__1,
        TD = Td__DEG_C,
        Td = Td__DEG_C,
        DewPoint = Td__DEG_C,
        DewPointF = Td__DEG_F,
        FrostPoint = TdTf__DEG_C,
        HumidityTdf = TdTf__DEG_C,
        FrostPointF = TdTf__DEG_F,
        WetBulb = Tw__DEG_C,
        WetBulbF = Tw__DEG_F,
        MR = r__G_KG,
        Ratio = r__G_KG,
        RatioGrains = r__GR_LB,
        AbsHumidity = dv__G_M3,
        AbsHumidityGr = dv__GR_FT3,
        VaporPressure = e__MBAR,
        VaporPressurePsi = e__PSI,
        Enthalpy = h__KJ_KG,
        EnthalpyBtu = h__BTU_LB,

        // EE31 built-in indices 1, 10, 11 and 13 give these codes in both unit systems
        // (CommProtEE31.CodeTables.cs), so they stand apart from the unit-specific codes.
        Tdp = 3,
        pamb = 5,
        pv = 11,
        v = 16,

        // aliases: pressure
        P = Pressure__MBAR,
        HPA = Pressure__MBAR,
        hPaa = Pressure__MBAR,
        AbsPress = Pressure__MBAR,
        Airpressure = Pressure__MBAR,
        AbsPressPsi = Pressure__PSI,
        psia = Pressure__PSI,
        p_bar = Pressure__BAR,
        MV_U_PRESSURE = Pressure__BAR,
        PA = Pa,
        P_PA = Pa,
        MV_U_PRESSURE_PA = Pa,
        // norm and process pressure of a flow device, kept by the device in kPa (CommProtEE31.DisplayAndProcessSettings.cs)
        Pressure = kPa,
        P_A = kPa,

        // aliases: velocity
        AirVelocity = V__M_PER_SEC,
        MV_U_WINDSPEED_MS = V__M_PER_SEC,
        AirVelocityFpm = V__FT_PER_MIN,

        // aliases: flow and volume
        VolumeFlowCfm = VolFl__FT3_MIN,
        Qn_m3_min_n = StdVolFl__M3_MIN,
        Qn_m3_s_n = StdVolFl__M3_SEC,
        Qn_SCFM = StdVolFl__FT3_MIN,
        StdVolumeFlowCfm = StdVolFl__FT3_MIN,
        VortexAirVolumeFlowAtStandardCondV2_m3h = StdVolFl__M3_H,

        // aliases: gas concentration
        c = CO2_MEAN__PPM,
        CO2Avg = CO2_MEAN__PPM,

        // aliases: electrical and other
        VOLT = Voltage,
        FREQ = Frequency,
        PIPE_DIAMETER = PipeDiameter,
    }
}
