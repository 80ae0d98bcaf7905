/*
 * Gives each measurand code its class, its unit system and its counterpart in the other unit
 * system, all read from one static table of rows. At type initialisation the rows are indexed by
 * code into a dictionary. The per-code queries look a code up there, and any code without a row
 * falls back to the class INVALID and the neutral unit system. The class queries instead scan the
 * table in its declared order, so a row's position decides which code is the class default. The
 * two EnsureUnitSystem extensions share one counterpart lookup and differ only in which unit
 * system they convert from.
 */
using System.Collections.Generic;
using System.Linq;

namespace QuaviTra.Measurement
{
    /// <summary>
    /// Class, unit system and SI/US counterpart of each <see cref="MVCode"/>, from one table.
    /// Codes not in the table (<see cref="MVCode.UNDEF"/> and the "_AnyUnit" range placeholders)
    /// have class <see cref="MVClass.INVALID"/> and are unit system neutral.
    /// </summary>
    public static class MVEnumerator
    {
        /// <summary>
        /// One table row. It is built only through the SI, US and N helpers, so UnitSystem is
        /// always SI, US or UnitSystemNeutral and never Undefined.
        /// </summary>
        private sealed class MVInfo
        {
            /// <summary>
            /// The row's key in InfoByCode, so no two rows may carry the same enum value.
            /// </summary>
            public MVCode Code;
            /// <summary>
            /// Read by GetClass and scanned by GetCodesOfClass. No row uses INVALID, so that class
            /// is reached only through the lookup fallback.
            /// </summary>
            public MVClass Class;
            /// <summary>
            /// Decides which direction GetCounterpart converts. A neutral row never converts,
            /// whatever its Counterpart holds.
            /// </summary>
            public SIUSUnit UnitSystem;
            /// <summary>Same quantity in the other unit system; UNDEF if none.</summary>
            public MVCode Counterpart;
        }

        /// <summary>
        /// One row per code value (aliases share a row). Within a class the first row is the
        /// class's default code.
        /// </summary>
        private static readonly MVInfo[] Table =
        {
            SI(MVCode.TEMP__DEG_C, MVClass.Temperature, MVCode.TEMP__DEG_F),
            US(MVCode.TEMP__DEG_F, MVClass.Temperature, MVCode.TEMP__DEG_C),
            SI(MVCode.TEMP__DEG_K, MVClass.Temperature, MVCode.TEMP__DEG_F),
            SI(MVCode.TEMP_C, MVClass.Temperature, MVCode.UNDEF),
            N(MVCode.MV_U_TEMP_DIFF, MVClass.TemperatureDifference),
            N(MVCode.MV_U_TEMP_DIFF_K, MVClass.TemperatureDifference),
            N(MVCode.DT, MVClass.TemperatureDifference),

            N(MVCode.RH__PCT, MVClass.RH),
            US(MVCode.rHUS, MVClass.RH, MVCode.RH__PCT),
            N(MVCode.PctS__PCT, MVClass.PercentState),
            N(MVCode.Aw__1, MVClass.WaterActivity),
            SI(MVCode.Td__DEG_C, MVClass.DEWPOINT_TEMPERATURE, MVCode.Td__DEG_F),
            US(MVCode.Td__DEG_F, MVClass.DEWPOINT_TEMPERATURE, MVCode.Td__DEG_C),
            SI(MVCode.Td__DEG_K, MVClass.DEWPOINT_TEMPERATURE, MVCode.Td__DEG_F),
            N(MVCode.Tdp, MVClass.DEWPOINT_TEMPERATURE),
            SI(MVCode.Tdp_C, MVClass.DEWPOINT_TEMPERATURE, MVCode.Tdp_G),
            US(MVCode.Tdp_G, MVClass.DEWPOINT_TEMPERATURE, MVCode.Tdp_C),
            SI(MVCode.TdTf__DEG_C, MVClass.FrostPoint, MVCode.TdTf__DEG_F),
            US(MVCode.TdTf__DEG_F, MVClass.FrostPoint, MVCode.TdTf__DEG_C),
            SI(MVCode.TdTf__DEG_K, MVClass.FrostPoint, MVCode.TdTf__DEG_F),
            SI(MVCode.Tw__DEG_C, MVClass.WetBulb, MVCode.Tw__DEG_F),
            US(MVCode.Tw__DEG_F, MVClass.WetBulb, MVCode.Tw__DEG_C),
            SI(MVCode.Tw__DEG_K, MVClass.WetBulb, MVCode.Tw__DEG_F),
            SI(MVCode.r__G_KG, MVClass.MIXRATIO, MVCode.r__GR_LB),
            US(MVCode.r__GR_LB, MVClass.MIXRATIO, MVCode.r__G_KG),
            N(MVCode.RatioPpmV, MVClass.MIXRATIO),
            N(MVCode.RatioPpmW, MVClass.MIXRATIO),
            N(MVCode.Wv__PPM, MVClass.MIXRATIO),
            N(MVCode.X__PPM, MVClass.MIXRATIO),
            SI(MVCode.dv__G_M3, MVClass.AbsHumidity, MVCode.dv__GR_FT3),
            US(MVCode.dv__GR_FT3, MVClass.AbsHumidity, MVCode.dv__G_M3),
            SI(MVCode.cmg_m3, MVClass.AbsHumidity, MVCode.cmg_m3_n),
            US(MVCode.cmg_m3_n, MVClass.AbsHumidity, MVCode.cmg_m3),
            N(MVCode.cmg_m3_L, MVClass.AbsHumidity),
            SI(MVCode.cft3, MVClass.AbsHumidity, MVCode.cft3_n),
            US(MVCode.cft3_n, MVClass.AbsHumidity, MVCode.cft3),
            SI(MVCode.cgr7_SCFf3, MVClass.AbsHumidity, MVCode.cgr7_NCMf3),
            US(MVCode.cgr7_NCMf3, MVClass.AbsHumidity, MVCode.cgr7_SCFf3),
            SI(MVCode.e__MBAR, MVClass.VaporPressure, MVCode.e__PSI),
            US(MVCode.e__PSI, MVClass.VaporPressure, MVCode.e__MBAR),
            N(MVCode.pv, MVClass.VaporPressure),
            SI(MVCode.SaturationPressure, MVClass.SaturationPressure, MVCode.SaturationPressurePsi),
            US(MVCode.SaturationPressurePsi, MVClass.SaturationPressure, MVCode.SaturationPressure),
            SI(MVCode.h__KJ_KG, MVClass.Enthalpy, MVCode.h__BTU_LB),
            US(MVCode.h__BTU_LB, MVClass.Enthalpy, MVCode.h__KJ_KG),
            US(MVCode.h__FT_LBF_LB, MVClass.Enthalpy, MVCode.h__KJ_KG),
            N(MVCode.SpecificHumidity, MVClass.SpecificHumidity),
            SI(MVCode.DewPointDiff, MVClass.DewPointDifference, MVCode.DewPointDiffF),
            US(MVCode.DewPointDiffF, MVClass.DewPointDifference, MVCode.DewPointDiff),
            N(MVCode.MoleFraction, MVClass.MoleFraction),
            N(MVCode.MassFraction, MVClass.MassFraction),
            N(MVCode.WaterContentPpm, MVClass.WaterContent),
            N(MVCode.Humidex, MVClass.Humidex),

            SI(MVCode.Pressure__MBAR, MVClass.Pressure, MVCode.Pressure__PSI),
            US(MVCode.Pressure__PSI, MVClass.Pressure, MVCode.Pressure__MBAR),
            N(MVCode.pamb, MVClass.Pressure),
            SI(MVCode.Pressure__BAR, MVClass.Pressure, MVCode.Pressure__PSI),
            N(MVCode.Pabs, MVClass.Pressure),
            SI(MVCode.Pabs_mb_1000, MVClass.Pressure, MVCode.Pabs_InHg_100),
            US(MVCode.Pabs_InHg_100, MVClass.Pressure, MVCode.Pabs_mb_1000),
            N(MVCode.Pabs_Torr_760, MVClass.Pressure),
            N(MVCode.hPag, MVClass.Pressure),
            SI(MVCode.Pa, MVClass.Pressure, MVCode.inWC),
            SI(MVCode.kPa, MVClass.Pressure, MVCode.inWC),
            US(MVCode.inWC, MVClass.Pressure, MVCode.Pa),
            N(MVCode.mmHg, MVClass.Pressure),
            N(MVCode.pp_N2, MVClass.Pressure),
            N(MVCode.DP, MVClass.DP),
            N(MVCode.DPPERCENT, MVClass.DP),
            N(MVCode.Oxygen, MVClass.Oxygen),
            N(MVCode.OxygenPressure, MVClass.OxygenPressure),
            N(MVCode.AirDensity, MVClass.AirDensity),

            N(MVCode.CO2, MVClass.CO2),
            N(MVCode.CO2Raw, MVClass.CO2),
            N(MVCode.CO2_MEAN__PPM, MVClass.CO2),
            SI(MVCode.cmg_m3_CO2, MVClass.CO2, MVCode.crel_CO2),
            US(MVCode.crel_CO2, MVClass.CO2, MVCode.cmg_m3_CO2),
            N(MVCode.cft3_CO2, MVClass.CO2),

            SI(MVCode.V__M_PER_SEC, MVClass.FlowVelocity, MVCode.V__FT_PER_MIN),
            US(MVCode.V__FT_PER_MIN, MVClass.FlowVelocity, MVCode.V__M_PER_SEC),
            N(MVCode.v, MVClass.FlowVelocity),
            SI(MVCode.FlowVelocity, MVClass.FlowVelocity, MVCode.FlowVelocityFpm),
            US(MVCode.FlowVelocityFpm, MVClass.FlowVelocity, MVCode.FlowVelocity),
            N(MVCode.MV_U_WINDSPEED, MVClass.FlowVelocity),
            N(MVCode.SPEED, MVClass.FlowVelocity),
            SI(MVCode.StdV__M_PER_SEC, MVClass.NormFlowVelocity, MVCode.StdV__FT_PER_MIN),
            US(MVCode.StdV__FT_PER_MIN, MVClass.NormFlowVelocity, MVCode.StdV__M_PER_SEC),

            SI(MVCode.VolFl__M3_MIN, MVClass.VolumeFlow, MVCode.VolFl__FT3_MIN),
            US(MVCode.VolFl__FT3_MIN, MVClass.VolumeFlow, MVCode.VolFl__M3_MIN),
            SI(MVCode.VolumeFlow, MVClass.VolumeFlow, MVCode.VolFl__FT3_MIN),
            N(MVCode.Q, MVClass.VolumeFlow),
            N(MVCode.Qv, MVClass.VolumeFlow),
            N(MVCode.MV_U_FLOW1, MVClass.VolumeFlow),
            N(MVCode.MV_U_FLOW2, MVClass.VolumeFlow),
            N(MVCode.MV_U_FLOW3, MVClass.VolumeFlow),
            N(MVCode.MV_U_FLOW4, MVClass.VolumeFlow),
            N(MVCode.MV_U_FLOW5, MVClass.VolumeFlow),
            N(MVCode.VortexAirVolumeFlowAtOperationCondV2_m3h, MVClass.VolumeFlow),
            SI(MVCode.StdVolFl__M3_H, MVClass.NormVolumeFlow, MVCode.StdVolFl__FT3_MIN),
            SI(MVCode.StdVolFl__M3_MIN, MVClass.NormVolumeFlow, MVCode.StdVolFl__FT3_MIN),
            US(MVCode.StdVolFl__FT3_MIN, MVClass.NormVolumeFlow, MVCode.StdVolFl__M3_MIN),
            SI(MVCode.StdVolFl__L_MIN, MVClass.NormVolumeFlow, MVCode.StdVolFl__FT3_MIN),
            SI(MVCode.StdVolFl__L_SEC, MVClass.NormVolumeFlow, MVCode.StdVolFl__FT3_MIN),
            SI(MVCode.StdVolFl__M3_SEC, MVClass.NormVolumeFlow, MVCode.StdVolFl__FT3_MIN),
            SI(MVCode.StdVolumeFlow, MVClass.NormVolumeFlow, MVCode.StdVolFl__FT3_MIN),
            N(MVCode.MassFl__KG_H, MVClass.MassFlow),
            N(MVCode.MassFl__KG_MIN, MVClass.MassFlow),
            N(MVCode.MassFl__KG_SEC, MVClass.MassFlow),
            SI(MVCode.MassFlow, MVClass.MassFlow, MVCode.MassFlowLbs),
            US(MVCode.MassFlowLbs, MVClass.MassFlow, MVCode.MassFlow),
            N(MVCode.ConsCntFwd, MVClass.NormVolume),
            SI(MVCode.VolConsump__M3, MVClass.VolumeConsumption, MVCode.VolConsump__FT3),
            US(MVCode.VolConsump__FT3, MVClass.VolumeConsumption, MVCode.VolConsump__M3),
            N(MVCode.VOLUME, MVClass.VolumeConsumption),
            SI(MVCode.VolConsumpTotal__M3, MVClass.VolumeConsumptionTotal, MVCode.VolConsumpTotal__FT3),
            US(MVCode.VolConsumpTotal__FT3, MVClass.VolumeConsumptionTotal, MVCode.VolConsumpTotal__M3),

            N(MVCode.Voltage, MVClass.Voltage),
            N(MVCode.VOLTVA, MVClass.Voltage),
            N(MVCode.Current, MVClass.Current),
            N(MVCode.MA, MVClass.Current),
            N(MVCode.MA_FS, MVClass.Current),
            N(MVCode.CURRENTVA, MVClass.Current),
            N(MVCode.Resistance, MVClass.Resistance),
            N(MVCode.Frequency, MVClass.Frequency),
            N(MVCode.FREQW, MVClass.Frequency),
            N(MVCode.POWERVA, MVClass.POWER),
            N(MVCode.POWERVA_T1, MVClass.POWER),
            N(MVCode.POWERVA_T2, MVClass.POWER),
            N(MVCode.POWERVA_T3, MVClass.POWER),
            N(MVCode.POWERW, MVClass.POWER),
            N(MVCode.POWERW_T1, MVClass.POWER),
            N(MVCode.POWERW_T2, MVClass.POWER),
            N(MVCode.POWERW_T3, MVClass.POWER),
            N(MVCode.VBAT, MVClass.BATT_VOLTAGE),
            N(MVCode.EE31_AnalogOutput_Assignment_CH1_PhysicalValue, MVClass.ANALOG),
            N(MVCode.EE31_AnalogOutput_Assignment_CH2_PhysicalValue, MVClass.ANALOG),
            N(MVCode.EE31_AnalogOutput_Assignment_CH3_PhysicalValue, MVClass.ANALOG),
            N(MVCode.Rad, MVClass.Radiation),
            N(MVCode.PipeDiameter, MVClass.Length),
            N(MVCode.Input1, MVClass.Dimensionless),
            N(MVCode.PointsPercent, MVClass.Dimensionless),
            N(MVCode.PointsZero, MVClass.Dimensionless),
            N(MVCode.NOV, MVClass.Dimensionless),
            N(MVCode.TCW, MVClass.Dimensionless),
            N(MVCode.PPM, MVClass.Dimensionless),
        };

        /// <summary>
        /// Must stay below Table, because static field initialisers run in textual order and Table
        /// would still be null here otherwise. ToDictionary throws on a duplicate key, so two rows
        /// with the same or aliased code value would fail type initialisation.
        /// </summary>
        private static readonly Dictionary<MVCode, MVInfo> InfoByCode = Table.ToDictionary(i => i.Code);

        /// <summary>Class of the code; INVALID for UNDEF and unknown values.</summary>
        public static MVClass GetClass(MVCode mvCode)
        {
            // Lookup target; its value is only used when TryGetValue succeeds.
            MVInfo info;
            // A code with no row reports INVALID rather than throwing. A caller therefore cannot
            // tell an unlisted code from a genuinely invalid class.
            return InfoByCode.TryGetValue(mvCode, out info) ? info.Class : MVClass.INVALID;
        }

        /// <summary>Codes (distinct values) of the class, default code first; empty for INVALID.</summary>
        public static IEnumerable<MVCode> GetCodesOfClass(MVClass mvClass)
        {
            // The query is deferred and rescans the whole table on each enumeration, yielding
            // codes in row order. For example, Temperature gives TEMP__DEG_C, TEMP__DEG_F,
            // TEMP__DEG_K, TEMP_C, in that order.
            return Table.Where(i => i.Class == mvClass).Select(i => i.Code);
        }

        /// <summary>Default code of the class; UNDEF if the class has no codes.</summary>
        public static MVCode GetFirstCodeOfClass(MVClass mvClass)
        {
            // Takes the first row of the class in table order. For example, Pressure gives
            // Pressure__MBAR and RH gives RH__PCT. INVALID has no rows, so it gives UNDEF.
            return GetCodesOfClass(mvClass).DefaultIfEmpty(MVCode.UNDEF).First();
        }

        /// <summary>True if the code belongs to the class.</summary>
        public static bool IsMemberOf(this MVCode mvCode, MVClass mvClass)
        {
            // Goes through GetClass, so any unlisted code counts as a member of MVClass.INVALID.
            return GetClass(mvCode) == mvClass;
        }

        /// <summary>True if the codes belong to different classes.</summary>
        public static bool IsDifferentClass(MVCode mvCode1, MVCode mvCode2)
        {
            // Two unlisted codes both map to INVALID, so they count as the same class and this
            // returns false.
            return GetClass(mvCode1) != GetClass(mvCode2);
        }

        /// <summary>SI, US or UnitSystemNeutral (also for UNDEF and unknown values).</summary>
        public static SIUSUnit GetUnitSystem(MVCode mvCode)
        {
            // Fallback target when the code has no row.
            MVInfo info;
            // Unlisted codes report UnitSystemNeutral, never Undefined. That makes them pass
            // IsUnitSystemNeutral and IsUnitSystemSIorNeutral.
            return InfoByCode.TryGetValue(mvCode, out info) ? info.UnitSystem : SIUSUnit.UnitSystemNeutral;
        }

        /// <summary>True if the unit systems of the codes differ (neutral counts as its own system).</summary>
        public static bool IsDifferentUnitSystem(MVCode mvCode1, MVCode mvCode2)
        {
            // Neutral is compared as a third system. For example, TEMP__DEG_C against RH__PCT is
            // SI against neutral, so this returns true.
            return GetUnitSystem(mvCode1) != GetUnitSystem(mvCode2);
        }

        /// <summary>True if the code's unit is the same in SI and US.</summary>
        public static bool IsUnitSystemNeutral(MVCode mvCode)
        {
            // This is true for rows built with N and also for every code missing from the table.
            return GetUnitSystem(mvCode) == SIUSUnit.UnitSystemNeutral;
        }

        /// <summary>True if the code is not a US unit.</summary>
        public static bool IsUnitSystemSIorNeutral(MVCode mvCode)
        {
            // Only rows built with US make this false.
            return GetUnitSystem(mvCode) != SIUSUnit.US;
        }

        /// <summary>SI counterpart of a US code; any other code is returned unchanged.</summary>
        public static MVCode EnsureUnitSystemSI(this MVCode mvCode)
        {
            // Converts only from US rows. For example, TEMP__DEG_F and h__FT_LBF_LB both return
            // TEMP__DEG_C and h__KJ_KG respectively, while TEMP__DEG_K comes back unchanged.
            return GetCounterpart(mvCode, SIUSUnit.US);
        }

        /// <summary>US counterpart of an SI code; any other code is returned unchanged.</summary>
        public static MVCode EnsureUnitSystemUS(this MVCode mvCode)
        {
            // Counterparts are not always mutual. TEMP__DEG_K gives TEMP__DEG_F, and converting
            // that back to SI gives TEMP__DEG_C, not Kelvin. An SI row with an UNDEF counterpart,
            // such as TEMP_C, is returned unchanged and so stays SI.
            return GetCounterpart(mvCode, SIUSUnit.SI);
        }

        /// <summary>
        /// Shared by both EnsureUnitSystem methods. fromUnitSystem is the system the code must
        /// already be in for a conversion to happen.
        /// </summary>
        private static MVCode GetCounterpart(MVCode mvCode, SIUSUnit fromUnitSystem)
        {
            MVInfo info;
            // All three checks must hold before converting. The code must have a row, its unit
            // system must match fromUnitSystem, and its counterpart must be set.
            if (InfoByCode.TryGetValue(mvCode, out info)
                && info.UnitSystem == fromUnitSystem
                && info.Counterpart != MVCode.UNDEF)
            {
                // The counterpart's own row is not consulted, so the result is whatever code the
                // row names.
                return info.Counterpart;
            }

            // Neutral codes, codes already in the target system, codes without a counterpart and
            // unlisted codes all fall through to here unchanged.
            return mvCode;
        }

        /// <summary>
        /// Builds an SI row. usCode is the code that EnsureUnitSystemUS returns for it; pass UNDEF
        /// when there is no US counterpart.
        /// </summary>
        private static MVInfo SI(MVCode code, MVClass mvClass, MVCode usCode)
        {
            return new MVInfo { Code = code, Class = mvClass, UnitSystem = SIUSUnit.SI, Counterpart = usCode };
        }

        /// <summary>
        /// Builds a US row. siCode is the code that EnsureUnitSystemSI returns for it.
        /// </summary>
        private static MVInfo US(MVCode code, MVClass mvClass, MVCode siCode)
        {
            return new MVInfo { Code = code, Class = mvClass, UnitSystem = SIUSUnit.US, Counterpart = siCode };
        }

        /// <summary>
        /// Builds a neutral row with no counterpart. Both EnsureUnitSystem methods return such a
        /// code unchanged.
        /// </summary>
        private static MVInfo N(MVCode code, MVClass mvClass)
        {
            return new MVInfo { Code = code, Class = mvClass, UnitSystem = SIUSUnit.UnitSystemNeutral, Counterpart = MVCode.UNDEF };
        }
    }
}
