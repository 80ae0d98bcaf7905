/*
 * Converts measured values between SI and US unit systems and derives humidity quantities such as
 * dew point, frost point, wet-bulb temperature, vapour pressure and absolute humidity from
 * temperature, relative humidity and pressure. The public entry points pick a target system from a
 * device strategy, the current culture's language or an explicit choice. They then pass a single
 * value to ConvertMeasValueIfNeeded, which hands it on to TryGetMeasValue. TryGetMeasValue first
 * brings every source into one base unit per quantity, such as °C, m/s, mbar, g/m³, g/kg, kJ/kg,
 * kg/h or m³/h. It then builds the requested unit from that base, calling the private Calc_*
 * helpers when a humidity quantity has to be computed. Inside TryGetMeasValue and the helpers,
 * Double.MaxValue marks a quantity that is not available, and a Boolean result reports whether the
 * target could be built.
 */
namespace QuaviTra.Measurement
{
    using System;
    using System.Globalization;
    using QuaviTra;
    using QuaviTra.CommProt;

    /// <summary>
    /// Holds no instance fields, so an instance from Instance and one made with the public
    /// constructor give the same results; all per-call data lives in locals and out parameters.
    /// </summary>
    public class Conversions
    {
        /// <summary>
        /// Guards the lazy creation in Instance so that concurrent first reads cannot each create
        /// and publish a different object.
        /// </summary>
        private static readonly object _lock_instance = new object();

        /// <summary>
        /// Stays null until the first read of Instance and is then kept for the rest of the
        /// process.
        /// </summary>
        private static Conversions _instance;

        /// <summary>
        /// Initializes a new instance of the <see cref="Conversions"/> class. 
        /// Constructor.
        /// </summary>
        /// <remarks>
        /// Implementation of a singelton pattern for the given class <see cref="Conversions"/>.
        /// </remarks>
        public Conversions()
        {
        }

        /// <summary>
        /// Gets the one and only instance of the converter.
        /// </summary>
        public static Conversions Instance
        {
            get 
            {
                // The lock is taken on every read, not only the first, so the null check and the
                // assignment always happen as one step.
                lock (_lock_instance)
                {
                    if (_instance == null)
                    {
                        _instance = new Conversions();
                    }
                }

                return _instance; 
            }
        }

        /// <summary>
        /// Check unit conversion strategy and convert measured value if needed.
        /// </summary>
        /// <param name="device">The device which provides the conversion strategy.</param>
        /// <param name="mvToConvert"> The measured value to convert.</param>
        /// <returns>Returns a measured value.</returns>
        public MeasValue ApplyUnitConversionStrategy(Device device, MeasValue mvToConvert)
        {
            // Reads the strategy and the unit system from the device and defers to the overload
            // below; a null device throws when its properties are read.
            return this.ApplyUnitConversionStrategy(device.UnitConversion, device.SIUS, mvToConvert);
        }

        /// <summary>
        /// Check unit conversion strategy and convert measured value if needed.
        /// </summary>
        /// <param name="unitConversion">The conversion strategy.</param>
        /// <param name="sius">The unit system of the device.</param>
        /// <param name="mvToConvert"> The measured value to convert.</param>
        /// <returns>Returns a measured value.</returns>
        /// <seealso cref="ConvertMeasValueByAppLanguage"/>
        /// <seealso cref="ConvertMeasValueToUS"/>
        /// <seealso cref="ConvertMeasValueToSI"/>
        public MeasValue ApplyUnitConversionStrategy(UnitConversionStrategy unitConversion, SIUSUnit sius, MeasValue mvToConvert)
        {
            // Chooses the target system from the strategy. For example, DeviceSetting with sius
            // Undefined returns the input untouched, while DeviceOverLanguageSetting with
            // Undefined falls back to the culture language.
            switch (unitConversion)
            {
                case UnitConversionStrategy.DeviceOverLanguageSetting:
                    // The device's own unit system takes precedence; only an undefined device
                    // system lets the application language decide.
                    if (SIUSUnit.Undefined == sius)
                    {
                        return this.ConvertMeasValueByAppLanguage(mvToConvert);
                    }
                    else if (SIUSUnit.SI == sius)
                    {
                        return this.ConvertMeasValueToSI(mvToConvert);
                    }
                    else
                    {
                        // Every value other than Undefined and SI, US included, ends up here and
                        // yields US units.
                        return this.ConvertMeasValueToUS(mvToConvert);
                    }

                case UnitConversionStrategy.DeviceSetting:
                    if (SIUSUnit.SI == sius)
                    {
                        return ConvertMeasValueToSI(mvToConvert);
                    }
                    else if (SIUSUnit.US == sius)
                    {
                        return ConvertMeasValueToUS(mvToConvert);
                    }
                    else
                    {
                        // Unlike the strategy above, an undefined device system does not consult
                        // the language; the same instance is returned without conversion.
                        return mvToConvert;
                    }

                // Ignores the device unit system entirely and depends only on the culture of the
                // calling thread.
                case UnitConversionStrategy.LanguageSetting:
                    return ConvertMeasValueByAppLanguage(mvToConvert);

                case UnitConversionStrategy.FixedSI:
                    return ConvertMeasValueToSI(mvToConvert);

                case UnitConversionStrategy.FixedUS:
                    return ConvertMeasValueToUS(mvToConvert);

                // Unknown strategy values pass the input through unchanged.
                default:
                    return mvToConvert;
            } //switch( unitConversion )
        } // method ApplyUnitConversionStrategy(...)

        /// <summary>
        /// Convert measured value into actual application language specific unit <see cref="ConvertMeasValueToUS"/>.
        /// </summary>
        /// <param name="mvToConvert">The measured value to convert.</param>
        /// <returns>Returns a measured value.</returns>
        public MeasValue ConvertMeasValueByAppLanguage(MeasValue mvToConvert)
        {
            const string LANG_EN = "en";
            // CurrentCulture belongs to the calling thread, so the outcome depends on that
            // thread's culture. For example, en-GB and en-US both give en, while de-DE gives de.
            string appLanguage = CultureInfo.CurrentCulture.TwoLetterISOLanguageName;
            appLanguage = appLanguage.ToLower();

            // Only English selects US units; every other language, the invariant culture included,
            // selects SI.
            if (appLanguage == LANG_EN)
            {
                return this.ConvertMeasValueToUS(mvToConvert);
            }
            else
            {
                return this.ConvertMeasValueToSI(mvToConvert);
            }
        } // method ConvertMeasValueByAppLanguage(...)

        /// <summary>
        /// Convert measured value into a desired unit system.
        /// </summary>
        /// <param name="mvToConvert">The measured value to convert.</param>
        /// <param name="targetUnitSystem">The target unit system.</param>
        /// <returns>Returns a measured value.</returns>
        /// <seealso cref="ConvertMeasValueToUS"/>
        public MeasValue ConvertMeasValueToUnitSystem(MeasValue mvToConvert, SIUSUnit targetUnitSystem)
        {
            // Explicit choice of target system, matching the FixedSI and FixedUS branches of
            // ApplyUnitConversionStrategy.
            switch (targetUnitSystem)
            {
                case SIUSUnit.SI:
                    return this.ConvertMeasValueToSI(mvToConvert);

                case SIUSUnit.US:
                    return this.ConvertMeasValueToUS(mvToConvert);

                // Undefined and any other value return the input instance itself, without
                // conversion.
                default:
                    return mvToConvert;
            } //switch( targetUnitSystem )
        } // method ConvertMeasValueToUnitSystem(...)

        /// <summary>
        /// Convert measured value into SI unit.
        /// </summary>
        /// <param name="mvToConvert">The measured value to convert.</param>
        /// <returns>Returns a measured value.</returns>
        /// <seealso cref="ConvertMeasValueToUS"/>
        public MeasValue ConvertMeasValueToSI(MeasValue mvToConvert)
        {
            // The same value as Double.MaxValue; in this method it marks an extreme input rather
            // than a missing quantity.
            const double FLOAT_MAX = 1.7976931348623157E+308;
            MeasValue mvReturn;
            // The target code is worked out before the value is inspected, so even the early
            // result below carries the SI code when no numeric conversion takes place.
            MVCode mvcReturn = MVEnumerator.EnsureUnitSystemSI(mvToConvert.Code);
            // NaN here means no extreme input was seen; any other content sends the call to the
            // early result.
            double fInf = Double.NaN;

            // Double.PositiveInfinity is not used 'cause we want to return Double.PositiveInfinity from method
            // only if asked for infinity. Exceptions should be thrown else.
            if (mvToConvert != null)
            {
                // Extreme values are collected in fInf so that any non-NaN content of fInf diverts
                // to the early result below (infinity stays infinity, others become NaN) instead of
                // feeding the marker value into arithmetic.
                if (Double.IsInfinity(mvToConvert.Value))
                {
                    fInf = mvToConvert.Value;
                }
                else if (FLOAT_MAX == mvToConvert.Value)
                {
                    // A reading equal to Double.MaxValue is recorded here but is turned into NaN
                    // in the result, not into infinity.
                    fInf = FLOAT_MAX;
                }
                else if (Double.MinValue == mvToConvert.Value)
                {
                    // Double.MinValue is treated the same way and also ends up as NaN in the SI
                    // result.
                    fInf = Double.MinValue;
                }
            }

            // There are three ways into the early result: a NaN input, an extreme input held in
            // fInf, or a conversion that TryGetMeasValue could not build. Because of short-circuit
            // evaluation, ConvertMeasValueIfNeeded runs, and mvReturn is assigned, only when the
            // first two tests pass.
            if (Double.IsNaN(mvToConvert.Value)
                || !Double.IsNaN(fInf)
                || !this.ConvertMeasValueIfNeeded(mvcReturn, mvToConvert, out mvReturn))
            {
                // The early result gets origin Any. For example, +∞ °F becomes +∞ with the SI
                // code, while Double.MaxValue, NaN or a failed conversion becomes NaN.
                return (new MeasValue(mvcReturn, MVOrigin.Any, Double.IsInfinity(fInf) ? fInf : Double.NaN));
            }
            else
            {
                // On success this is the value built by TryGetMeasValue, which is the source
                // instance itself when its code already equals the SI code.
                return mvReturn;
            }
        } // method ConvertMeasValueToSI(...)

        /// <summary>
        /// Convert measured value into US unit.
        /// </summary>
        /// <param name="mvToConvert">The measured value to convert.</param>
        /// <returns>Returns a measured value.</returns>
        /// <seealso cref="ConvertMeasValueToSI"/>
        public MeasValue ConvertMeasValueToUS(MeasValue mvToConvert)
        {
            // Used as the extreme-input marker, the same way as in ConvertMeasValueToSI.
            const double FLOAT_MAX = 1.7976931348623157E+308;
            MeasValue mvReturn;
            // The US counterpart of the SI target code; the rest of the method mirrors
            // ConvertMeasValueToSI.
            MVCode mvcReturn = MVEnumerator.EnsureUnitSystemUS(mvToConvert.Code);
            double fInf = Double.NaN;

            // Double.PositiveInfinity is not used 'cause we want to return neg. or pos. infinity from method
            // only if asked for infinity. Exceptions should be thrown else.
            if (mvToConvert != null)
            {
                // Infinities and both extreme finite values are stored in fInf exactly as they
                // arrive.
                if (Double.IsInfinity(mvToConvert.Value))
                {
                    fInf = mvToConvert.Value;
                }
                else if (FLOAT_MAX == mvToConvert.Value)
                {
                    fInf = FLOAT_MAX;
                }
                else if (Double.MinValue == mvToConvert.Value)
                {
                    fInf = Double.MinValue;
                }
            }

            if (Double.IsNaN(mvToConvert.Value)
                || !Double.IsNaN(fInf)
                || !this.ConvertMeasValueIfNeeded(mvcReturn, mvToConvert, out mvReturn))
            {
                // Unlike the SI variant, fInf is returned as is. Infinity stays infinity,
                // Double.MaxValue and Double.MinValue come back unchanged, and a NaN input or a
                // failed conversion gives NaN.
                return (new MeasValue(mvcReturn, MVOrigin.Any, fInf));
            }
            else
            {
                return mvReturn;
            }
        } // method ConvertMeasValueToUS(...)

        /// <summary>
        /// Convert measured value into the desired unit if needed <see cref="TryGetMeasValue"/>.
        /// </summary>
        /// <param name="mvcDesired">The desired unit for MeasValue.</param>
        /// <param name="mvSource">The measured value to convert.</param>
        /// <param name="mvResult">The measured value to return.</param>
        /// <returns>Returns true if successful. Otherwise false.</returns>
        /// <seealso cref="TryGetMeasValue"/>
        public bool ConvertMeasValueIfNeeded(MVCode mvcDesired, MeasValue mvSource, out MeasValue mvResult)
        {
            // Wrapped below into an array so the multi-source search of TryGetMeasValue can be
            // reused; the shortcut that follows bypasses that search.
            MeasValue[] arMeasVals;

            // Special case for relative humidity and percentage state: In method TryGetMeasValue no conversion about units
            // between these both quantities is available (MVCode.RH__PCT is handled as relative measured value. This flag
            // is used in method TryGetMeasValue to differ it from percentage state measured value and to handle it correctly
            // [e.g. to use it within computed Dewpoint temperature calculation]).
            // If a XML-Functionblock sends onlyl a percentage state as input it will fail that we need here a convert to MVCode.RH__PCT
            if ((null != mvSource) && ((MVCode.PctS__PCT == mvSource.Code) && (MVCode.RH__PCT == mvcDesired)
                || ((MVCode.RH__PCT == mvSource.Code) && (MVCode.PctS__PCT == mvcDesired))))
            {
                // The copy keeps the caller's source with its original code. Only the code
                // changes, not the value: a percentage state of 45 becomes relative humidity 45.
                MeasValue mvConvert = new MeasValue(mvSource);
                mvConvert.Code = mvcDesired;
                mvResult = mvConvert;
                return true;
            }

            // A null source gives a one-element array holding null, which TryGetMeasValue skips.
            // Only targets that need no source, such as the pressure units with their default, can
            // then still succeed.
            arMeasVals = new MeasValue[] { mvSource };
            return this.TryGetMeasValue(mvcDesired, arMeasVals, out mvResult);
        } // method ConvertMeasValueIfNeeded(...)

        /// <summary>
        /// Try to get the desired measured value from the given sources.
        /// </summary>
        /// <param name="nUnit">The desired unit for MeasValue.</param>
        /// <param name="arMeasVals">The source measured values.</param>
        /// <param name="result">The measured value to return.</param>
        /// <returns>Returns true if desired measured value could be built. Otherwise false.</returns>
        public bool TryGetMeasValue(MVCode nUnit, MeasValue[] arMeasVals, out MeasValue result)
        {
            // In this method FLOAT_MAX (Double.MaxValue) means the quantity is not known yet;
            // every base slot starts with it except pressure.
            const double FLOAT_MAX = 1.7976931348623157E+308;
            // Pressure starts at 1013.25 mbar, so pressure targets succeed and the Calc_* helpers
            // get a pressure even when no pressure source is supplied.
            double pfPres_mbar = 1013.25;
            // Each pf* slot holds one quantity in its base unit. Temperatures are in °C, RH in %,
            // velocities in m/s, vapour pressure in mbar, then g/m³, g/kg and kJ/kg. Mass flow is
            // in kg/h, standard volume flow in m³/h, volume flow in m³/min and consumption in m³.
            double pfTemp_C = FLOAT_MAX;
            double pfRH = FLOAT_MAX;
            double pfTd_C = FLOAT_MAX;
            double pfv = FLOAT_MAX;
            double pfStdv = FLOAT_MAX;
            double pfe_mbar = FLOAT_MAX;
            double pfTdTf_C = FLOAT_MAX;
            double pfTw_C = FLOAT_MAX;
            double pfdv = FLOAT_MAX;
            double pfr = FLOAT_MAX;
            double pfh = FLOAT_MAX;
            double pfpm = FLOAT_MAX;
            double pfvolFl = FLOAT_MAX;
            double pfStvolFl = FLOAT_MAX;
            double pfVolFlWet = FLOAT_MAX;
            double pfVolFlDry = FLOAT_MAX;

            // Set once for the whole call: if any source is flagged relative, every temperature in
            // this call is handled as a difference and converted without offsets, both on input
            // and on output.
            bool bRelativeFound = false;
            double fCalc;
            result = null;

            // First search all provided measured values to get
            // all available measured values and convert them into
            // a unit using base SI
            // Check if we have at least one relative temperature...
            foreach (MeasValue mv in arMeasVals)
            {
                // Null entries are skipped here and in the main loop, so arrays with gaps are
                // accepted; a null array itself throws when it is enumerated.
                if ((mv != null)
                    && (true == mv.IsRelativeValue)) // flag marks: value is a not absolute value!
                {
                    bRelativeFound = true;
                    break;
                }
            }

            // search all measured values provided
            foreach (MeasValue mv in arMeasVals)
            {
                if (mv != null)
                {
                    // If we have a measured value which exactly fits
                    // to the requested unit we serve it back at once.
                    if (mv.Code == nUnit)
                    {
                        // Returns the source object itself, not a copy, with its original origin;
                        // later sources are not examined.
                        result = mv;
                        return true;
                    }

                    // Base-unit codes always overwrite their slot, while other units only fill a
                    // slot that still holds FLOAT_MAX. So a °C source beats a °F source in any
                    // order, and among non-base units the first one in the array wins.
                    switch (mv.Code)
                    {
                        case MVCode.TEMP__DEG_C:
                            pfTemp_C = mv.Value;
                            continue;

                        case MVCode.TEMP__DEG_F:
                            if (FLOAT_MAX == pfTemp_C)
                            {
                                // Fix value without -32
                                if (true == bRelativeFound)
                                {
                                    // Relative: the value is only scaled, so a difference of 9 °F
                                    // becomes 5.
                                    pfTemp_C = mv.Value / 1.8;
                                }
                                else
                                {
                                    // Absolute: 212 °F gives (212 − 32) / 1.8 = 100 °C.
                                    pfTemp_C = (mv.Value - 32.0) / 1.8;
                                }
                            }

                            continue;

                        case MVCode.TEMP__DEG_K:
                            if (FLOAT_MAX == pfTemp_C)
                            {
                                // Fix value without -32
                                if (true == bRelativeFound)
                                {
                                    // Kelvin and Celsius differences have the same size, so a
                                    // relative value is copied unchanged.
                                    pfTemp_C = mv.Value;
                                }
                                else
                                {
                                    // Example: 293.15 K gives 20 °C.
                                    pfTemp_C = mv.Value - 273.15;
                                }
                            }

                            continue;

                        case MVCode.RH__PCT:
                            pfRH = mv.Value;
                            continue;

                        case MVCode.V__M_PER_SEC:
                            pfv = mv.Value;
                            continue;

                        case MVCode.V__FT_PER_MIN:
                            if (FLOAT_MAX == pfv)
                            {
                                // Example: 1000 ft/min × 0.00508 = 5.08 m/s.
                                pfv = mv.Value * 0.00508;
                            }

                            continue;

                        case MVCode.StdV__M_PER_SEC:
                            pfStdv = mv.Value;
                            continue;

                        case MVCode.StdV__FT_PER_MIN:
                            if (FLOAT_MAX == pfStdv)
                            {
                                // Dividing by 196.8503937 matches multiplying by 0.00508 above, so
                                // 1000 ft/min gives about 5.08 m/s here as well.
                                pfStdv = mv.Value / 196.8503937;
                            }

                            continue;

                        case MVCode.e__MBAR:
                            pfe_mbar = mv.Value;
                            continue;

                        case MVCode.e__PSI:
                            if (FLOAT_MAX == pfe_mbar)
                            {
                                // psi to mbar: 14.7 psi gives about 1013.5 mbar; the e__PSI output
                                // branch divides by the same factor.
                                pfe_mbar = mv.Value * 68.947572;
                            }

                            continue;

                        case MVCode.Td__DEG_C:
                            pfTd_C = mv.Value;
                            continue;

                        case MVCode.Td__DEG_F:
                            // Dew point in °F and K follows the same relative and absolute rules
                            // as air temperature; frost point and wet-bulb temperature below do
                            // the same.
                            if (FLOAT_MAX == pfTd_C)
                            {
                                // Fix value without -32
                                if (true == bRelativeFound)
                                {
                                    pfTd_C = mv.Value / 1.8;
                                }
                                else
                                {
                                    pfTd_C = (mv.Value - 32.0) / 1.8;
                                }
                            }

                            continue;

                        case MVCode.Td__DEG_K:
                            if (FLOAT_MAX == pfTd_C)
                            {
                                // Fix value without -32
                                if (true == bRelativeFound)
                                {
                                    pfTd_C = mv.Value;
                                }
                                else
                                {
                                    pfTd_C = mv.Value - 273.15;
                                }
                            }

                            continue;

                        case MVCode.TdTf__DEG_C:
                            pfTdTf_C = mv.Value;
                            continue;

                        case MVCode.TdTf__DEG_F:
                            if (FLOAT_MAX == pfTdTf_C)
                            {
                                // Fix value without -32
                                if (true == bRelativeFound)
                                {
                                    pfTdTf_C = mv.Value / 1.8;
                                }
                                else
                                {
                                    pfTdTf_C = (mv.Value - 32.0) / 1.8;
                                }
                            }

                            continue;

                        case MVCode.TdTf__DEG_K:
                            if (FLOAT_MAX == pfTdTf_C)
                            {
                                // Fix value without -32
                                if (true == bRelativeFound)
                                {
                                    pfTdTf_C = mv.Value;
                                }
                                else
                                {
                                    pfTdTf_C = mv.Value - 273.15;
                                }
                            }

                            continue;

                        case MVCode.Tw__DEG_C:
                            pfTw_C = mv.Value;
                            continue;

                        case MVCode.Tw__DEG_F:
                            if (FLOAT_MAX == pfTw_C)
                            {
                                // Fix value without -32
                                if (true == bRelativeFound)
                                {
                                    pfTw_C = mv.Value / 1.8;
                                }
                                else
                                {
                                    pfTw_C = (mv.Value - 32.0) / 1.8;
                                }
                            }

                            continue;

                        case MVCode.Tw__DEG_K:
                            if (FLOAT_MAX == pfTw_C)
                            {
                                // Fix value without -32
                                if (true == bRelativeFound)
                                {
                                    pfTw_C = mv.Value;
                                }
                                else
                                {
                                    pfTw_C = mv.Value - 273.15;
                                }
                            }

                            continue;

                        case MVCode.dv__G_M3:
                            pfdv = mv.Value;
                            continue;

                        case MVCode.dv__GR_FT3:
                            if (FLOAT_MAX == pfdv)
                            {
                                // Example: 0.436995 gr/ft³ gives 1 g/m³; the dv__GR_FT3 output
                                // branch multiplies by the same factor.
                                pfdv = mv.Value / 0.436995;
                            }

                            continue;

                        case MVCode.r__G_KG:
                            pfr = mv.Value;
                            continue;

                        case MVCode.r__GR_LB:
                            if (FLOAT_MAX == pfr)
                            {
                                // Example: 70 gr/lb gives 10 g/kg.
                                pfr = mv.Value / 7.0;
                            }

                            continue;

                        case MVCode.h__KJ_KG:
                            pfh = mv.Value;
                            continue;

                        case MVCode.h__FT_LBF_LB:
                            if (FLOAT_MAX == pfh)
                            {
                                // This is the inverse of the h__FT_LBF_LB output branch, which
                                // multiplies by the same factor.
                                pfh = mv.Value / 334.551959;
                            }

                            continue;

                        case MVCode.h__BTU_LB:
                            if (FLOAT_MAX == pfh)
                            {
                                // Mixing ratio in kg/kg; it stays 0 when no g/kg value is known
                                // yet.
                                double fTemp = 0;

                                // pfr is filled during this same loop, so only a mixing ratio from
                                // an earlier entry in the array is seen here; a later r entry
                                // leaves fTemp at 0.
                                if (FLOAT_MAX != pfr)
                                {
                                    fTemp = pfr / 1000;
                                }

                                // Solves the h__BTU_LB output formula for kJ/kg. For example, with
                                // no mixing ratio, 7.6847234164517 BTU/lb gives 0 kJ/kg.
                                pfh = (mv.Value - (14.208006114455 * fTemp) - 7.6847234164517) / 0.429922926709142;
                            }

                            continue;

                        case MVCode.MassFl__KG_H:
                            pfpm = mv.Value;
                            continue;

                        case MVCode.MassFl__KG_MIN:
                            if (FLOAT_MAX == pfpm)
                            {
                                // The base unit is kg/h, so 2 kg/min gives 120 kg/h.
                                pfpm = mv.Value * 60;
                            }

                            continue;

                        case MVCode.MassFl__KG_SEC:
                            if (FLOAT_MAX == pfpm)
                            {
                                // Example: 1 kg/s gives 3600 kg/h.
                                pfpm = mv.Value * 3600;
                            }

                            continue;

                        case MVCode.StdVolFl__M3_H:
                            // Standard volume flow is held in m³/h, unlike plain volume flow
                            // below.
                            pfStvolFl = mv.Value;
                            continue;

                        case MVCode.StdVolFl__M3_MIN:
                            if (FLOAT_MAX == pfStvolFl)
                            {
                                pfStvolFl = mv.Value * 60;
                            }

                            continue;

                        case MVCode.StdVolFl__L_MIN:
                            if (FLOAT_MAX == pfStvolFl)
                            {
                                // Example: 1000 L/min / 60000 × 3600 = 60 m³/h.
                                pfStvolFl = mv.Value / (1000 * 60) * 3600;
                            }

                            continue;

                        case MVCode.StdVolFl__L_SEC:
                            if (FLOAT_MAX == pfStvolFl)
                            {
                                // Example: 1 L/s gives 3.6 m³/h.
                                pfStvolFl = mv.Value / 1000 * 3600;
                            }

                            continue;

                        case MVCode.StdVolFl__FT3_MIN:
                            if (FLOAT_MAX == pfStvolFl)
                            {
                                // Example: 2118.8819931 ft³/min gives 3600 m³/h; the
                                // StdVolFl__FT3_MIN output branch reverses the same factor.
                                pfStvolFl = mv.Value / 2118.8819931 * 3600;
                            }

                            continue;

                        case MVCode.StdVolFl__M3_SEC:
                            if (FLOAT_MAX == pfStvolFl)
                            {
                                pfStvolFl = mv.Value * 3600;
                            }

                            continue;

                        case MVCode.VolFl__M3_MIN:
                            // Plain volume flow is held in m³/min, not m³/h.
                            pfvolFl = mv.Value;
                            continue;

                        case MVCode.VolFl__FT3_MIN:
                            if (FLOAT_MAX == pfvolFl)
                            {
                                // Example: 2118.8819931 ft³/min gives 60 m³/min.
                                pfvolFl = mv.Value / 2118.8819931 * 60;
                            }

                            continue;

                        case MVCode.VolConsump__M3:
                            pfVolFlWet = mv.Value;
                            continue;

                        case MVCode.VolConsump__FT3:
                            if (FLOAT_MAX == pfVolFlWet)
                            {
                                // Example: 35.3146662 ft³ gives 1 m³; total consumption below uses
                                // the same factor.
                                pfVolFlWet = mv.Value / 35.3146662;
                            }

                            continue;

                        case MVCode.VolConsumpTotal__M3:
                            pfVolFlDry = mv.Value;
                            continue;

                        case MVCode.VolConsumpTotal__FT3:
                            if (FLOAT_MAX == pfVolFlDry)
                            {
                                pfVolFlDry = mv.Value / 35.3146662;
                            }

                            continue;

                        case MVCode.Pressure__MBAR:
                            // Pressure entries have no first-wins check. Every pressure source
                            // overwrites the slot and its 1013.25 mbar default, so the last
                            // pressure in the array wins.
                            pfPres_mbar = mv.Value;
                            continue;

                        case MVCode.Pressure__PSI:
                            // Example: 14.7 psi gives about 1013.5 mbar.
                            pfPres_mbar = mv.Value * 68.947572;
                            continue;

                        case MVCode.Pressure__BAR:
                            pfPres_mbar = mv.Value * 1000;
                            continue;

                        case MVCode.kPa:
                            // Example: 101.325 kPa gives 1013.25 mbar.
                            pfPres_mbar = mv.Value * 10;
                            continue;

                        case MVCode.Pa:
                            // Example: 101325 Pa gives 1013.25 mbar.
                            pfPres_mbar = mv.Value / 100;
                            continue;

                        default:
                            // Other source codes add nothing unless they matched the target
                            // exactly above.
                            continue;
                    } // switch( mv.Code )
                } // if (mv != null)
            } // foreach (MeasValue mv in arMeasVals)

            // Second pass: the target is built from the base slots. Each case returns true as soon
            // as it has a value and otherwise breaks to the false return at the end.
            switch (nUnit)
            {
                case MVCode.TEMP__DEG_C:
                    {
                        // Temperature targets only convert; this method does not compute air
                        // temperature from other quantities.
                        if (FLOAT_MAX != pfTemp_C)
                        {
                            result = new MeasValue(nUnit, MVOrigin.Calculated, pfTemp_C);

                            return true;
                        }
                    }

                    break;

                case MVCode.TEMP__DEG_F:
                    {
                        if (FLOAT_MAX != pfTemp_C)
                        {
                            // Fix value without -32
                            if (bRelativeFound)
                            {
                                result = new MeasValue(nUnit, MVOrigin.Calculated, pfTemp_C * 1.8);
                            }
                            else
                            {
                                // Example: 20 °C gives 68 °F; with a relative source, a 5 °C
                                // difference gives 9 °F.
                                result = new MeasValue(nUnit, MVOrigin.Calculated, (pfTemp_C * 1.8) + 32.0);
                            }

                            return true;
                        }
                    }

                    break;

                case MVCode.TEMP__DEG_K:
                    {
                        if (FLOAT_MAX != pfTemp_C)
                        {
                            // Fix value without -32
                            if (bRelativeFound)
                            {
                                result = new MeasValue(nUnit, MVOrigin.Calculated, pfTemp_C);
                            }
                            else
                            {
                                // Example: 20 °C gives 293.15 K; relative values keep their size.
                                result = new MeasValue(nUnit, MVOrigin.Calculated, pfTemp_C + 273.15);
                            }

                            return true;
                        }
                    }

                    break;

                case MVCode.V__M_PER_SEC:
                    {
                        if (FLOAT_MAX != pfv)
                        {
                            result = new MeasValue(nUnit, MVOrigin.Calculated, pfv);

                            return true;
                        }
                    }

                    break;

                case MVCode.V__FT_PER_MIN:
                    {
                        if (FLOAT_MAX != pfv)
                        {
                            // Example: 5.08 m/s / 0.00508 = 1000 ft/min.
                            result = new MeasValue(nUnit, MVOrigin.Calculated, pfv / 0.00508);

                            return true;
                        }
                    }

                    break;

                case MVCode.StdV__M_PER_SEC:
                    {
                        if (FLOAT_MAX != pfStdv)
                        {
                            result = new MeasValue(nUnit, MVOrigin.Calculated, pfStdv);

                            return true;
                        }
                    }

                    break;

                case MVCode.StdV__FT_PER_MIN:
                    {
                        if (FLOAT_MAX != pfStdv)
                        {
                            result = new MeasValue(nUnit, MVOrigin.Calculated, pfStdv * 196.8503937);

                            return true;
                        }
                    }

                    break;

                case MVCode.e__MBAR:
                    {
                        if (FLOAT_MAX != pfe_mbar)
                        {
                            result = new MeasValue(nUnit, MVOrigin.Calculated, pfe_mbar);

                            return true;
                        }
                        else
                        {
                            // Without a vapour pressure source, it is computed from temperature,
                            // RH and pressure. For example, 20 °C and 50 % RH give about 11.66
                            // mbar.
                            if (this.Calc_e_mbar(out pfe_mbar, pfTemp_C, pfRH, pfPres_mbar))
                            {
                                result = new MeasValue(nUnit, MVOrigin.Calculated, pfe_mbar);

                                return true;
                            }
                        }
                    }

                    break;

                case MVCode.e__PSI:
                    {
                        if (FLOAT_MAX != pfe_mbar)
                        {
                            // Example: 68.947572 mbar gives 1 psi.
                            result = new MeasValue(nUnit, MVOrigin.Calculated, pfe_mbar / 68.947572);

                            return true;
                        }
                        else
                        {
                            if (this.Calc_e_mbar(out pfe_mbar, pfTemp_C, pfRH, pfPres_mbar))
                            {
                                result = new MeasValue(nUnit, MVOrigin.Calculated, pfe_mbar / 68.947572);

                                return true;
                            }
                        }
                    }

                    break;

                case MVCode.Td__DEG_C:
                    {
                        if (FLOAT_MAX != pfTd_C)
                        {
                            result = new MeasValue(nUnit, MVOrigin.Calculated, pfTd_C);

                            return true;
                        }
                        else
                        {
                            // Without a dew point source, it is computed. This needs temperature
                            // and RH even when a vapour pressure was supplied, and returns false
                            // otherwise.
                            if (this.Calc_Td_C(out fCalc, pfTemp_C, pfRH, pfe_mbar, pfPres_mbar))
                            {
                                result = new MeasValue(nUnit, MVOrigin.Calculated, fCalc);

                                return true;
                            }
                        }
                    }

                    break;

                case MVCode.Td__DEG_F:
                    {
                        if (FLOAT_MAX != pfTd_C)
                        {
                            // Fix value without -32
                            if (bRelativeFound)
                            {
                                result = new MeasValue(nUnit, MVOrigin.Calculated, pfTd_C * 1.8);
                            }
                            else
                            {
                                result = new MeasValue(nUnit, MVOrigin.Calculated, (pfTd_C * 1.8) + 32.0);
                            }

                            return true;
                        }
                        else
                        {
                            // The computed dew point is in °C and is then shifted exactly like a
                            // measured one.
                            if (this.Calc_Td_C(out fCalc, pfTemp_C, pfRH, pfe_mbar, pfPres_mbar))
                            {
                                // Fix value without -32
                                if (bRelativeFound)
                                {
                                    result = new MeasValue(nUnit, MVOrigin.Calculated, fCalc * 1.8);
                                }
                                else
                                {
                                    result = new MeasValue(nUnit, MVOrigin.Calculated, (fCalc * 1.8) + 32.0);
                                }

                                return true;
                            }
                        }
                    }

                    break;

                case MVCode.Td__DEG_K:
                    {
                        if (FLOAT_MAX != pfTd_C)
                        {
                            // Fix value without -32
                            if (bRelativeFound)
                            {
                                result = new MeasValue(nUnit, MVOrigin.Calculated, pfTd_C);
                            }
                            else
                            {
                                result = new MeasValue(nUnit, MVOrigin.Calculated, pfTd_C + 273.15);
                            }

                            return true;
                        }
                        else
                        {
                            // Kelvin targets add 273.15 only for absolute values, whether the dew
                            // point was measured or computed.
                            if (this.Calc_Td_C(out fCalc, pfTemp_C, pfRH, pfe_mbar, pfPres_mbar))
                            {
                                // Fix value without -32
                                if (bRelativeFound)
                                {
                                    result = new MeasValue(nUnit, MVOrigin.Calculated, fCalc);
                                }
                                else
                                {
                                    result = new MeasValue(nUnit, MVOrigin.Calculated, fCalc + 273.15);
                                }

                                return true;
                            }
                        }
                    }

                    break;

                case MVCode.Tw__DEG_C:
                    {
                        if (FLOAT_MAX != pfTw_C)
                        {
                            result = new MeasValue(nUnit, MVOrigin.Calculated, pfTw_C);

                            return true;
                        }
                        else
                        {
                            // Wet-bulb temperature is found iteratively by Calc_Tw_C, with the
                            // same temperature and RH requirement as the dew point.
                            if (this.Calc_Tw_C(out fCalc, pfTemp_C, pfRH, pfe_mbar, pfPres_mbar))
                            {
                                result = new MeasValue(nUnit, MVOrigin.Calculated, fCalc);

                                return true;
                            }
                        }
                    }

                    break;

                case MVCode.Tw__DEG_F:
                    {
                        if (FLOAT_MAX != pfTw_C)
                        {
                            // Fix value without -32
                            if (bRelativeFound)
                            {
                                result = new MeasValue(nUnit, MVOrigin.Calculated, pfTw_C * 1.8);
                            }
                            else
                            {
                                result = new MeasValue(nUnit, MVOrigin.Calculated, (pfTw_C * 1.8) + 32.0);
                            }

                            return true;
                        }
                        else
                        {
                            if (this.Calc_Tw_C(out fCalc, pfTemp_C, pfRH, pfe_mbar, pfPres_mbar))
                            {
                                // Fix value without -32
                                if (bRelativeFound)
                                {
                                    result = new MeasValue(nUnit, MVOrigin.Calculated, fCalc * 1.8);
                                }
                                else
                                {
                                    result = new MeasValue(nUnit, MVOrigin.Calculated, (fCalc * 1.8) + 32.0);
                                }

                                return true;
                            }
                        }
                    }

                    break;

                case MVCode.Tw__DEG_K:
                    {
                        if (FLOAT_MAX != pfTw_C)
                        {
                            // Fix value without -32
                            if (bRelativeFound)
                            {
                                result = new MeasValue(nUnit, MVOrigin.Calculated, pfTw_C);
                            }
                            else
                            {
                                result = new MeasValue(nUnit, MVOrigin.Calculated, pfTw_C + 273.15);
                            }

                            return true;
                        }
                        else
                        {
                            if (this.Calc_Tw_C(out fCalc, pfTemp_C, pfRH, pfe_mbar, pfPres_mbar))
                            {
                                // Fix value without -32
                                if (bRelativeFound)
                                {
                                    result = new MeasValue(nUnit, MVOrigin.Calculated, fCalc);
                                }
                                else
                                {
                                    result = new MeasValue(nUnit, MVOrigin.Calculated, fCalc + 273.15);
                                }

                                return true;
                            }
                        }
                    }

                    break;

                case MVCode.dv__G_M3:
                    {
                        if (FLOAT_MAX != pfdv)
                        {
                            result = new MeasValue(nUnit, MVOrigin.Calculated, pfdv);

                            return true;
                        }
                        else
                        {
                            // Absolute humidity comes from vapour pressure and temperature; 20 °C
                            // and 50 % RH give about 8.62 g/m³.
                            if (this.Calc_dv_g_m3(out fCalc, pfTemp_C, pfRH, pfe_mbar, pfPres_mbar))
                            {
                                result = new MeasValue(nUnit, MVOrigin.Calculated, fCalc);

                                return true;
                            }
                        }
                    }

                    break;

                case MVCode.dv__GR_FT3:
                    {
                        if (FLOAT_MAX != pfdv)
                        {
                            // Example: 10 g/m³ gives about 4.37 gr/ft³.
                            result = new MeasValue(nUnit, MVOrigin.Calculated, pfdv * 0.436995);

                            return true;
                        }
                        else
                        {
                            if (this.Calc_dv_g_m3(out fCalc, pfTemp_C, pfRH, pfe_mbar, pfPres_mbar))
                            {
                                result = new MeasValue(nUnit, MVOrigin.Calculated, fCalc * 0.436995);

                                return true;
                            }
                        }
                    }

                    break;

                case MVCode.r__G_KG:
                    {
                        // Mixing ratio and enthalpy are not computed in this method; they are only
                        // converted when a source supplies them.
                        if (FLOAT_MAX != pfr)
                        {
                            result = new MeasValue(nUnit, MVOrigin.Calculated, pfr);

                            return true;
                        }
                    }

                    break;

                case MVCode.r__GR_LB:
                    {
                        if (FLOAT_MAX != pfr)
                        {
                            // Example: 10 g/kg gives 70 gr/lb.
                            result = new MeasValue(nUnit, MVOrigin.Calculated, pfr * 7.0);

                            return true;
                        }
                    }

                    break;

                case MVCode.h__KJ_KG:
                    {
                        if (FLOAT_MAX != pfh)
                        {
                            result = new MeasValue(nUnit, MVOrigin.Calculated, pfh);

                            return true;
                        }
                    }

                    break;

                case MVCode.h__FT_LBF_LB:
                    {
                        if (FLOAT_MAX != pfh)
                        {
                            result = new MeasValue(nUnit, MVOrigin.Calculated, pfh * 334.551959);

                            return true;
                        }
                    }

                    break;

                case MVCode.h__BTU_LB:
                    {
                        if (FLOAT_MAX != pfh)
                        {
                            double fTemp = 0;

                            if (FLOAT_MAX != pfr)
                            {
                                fTemp = pfr / 1000;
                            }

                            // Adds the mixing-ratio term in kg/kg when a g/kg source exists. For
                            // example, 10 kJ/kg and 10 g/kg give 0.4299 × 10 + 7.6847 + 14.208 ×
                            // 0.01 ≈ 12.13 BTU/lb.
                            result = new MeasValue(nUnit, MVOrigin.Calculated, (0.429922926709142 * pfh) + 7.6847234164517 + (14.208006114455 * fTemp));

                            return true;
                        }
                    }

                    break;

                case MVCode.TdTf__DEG_C:
                    {
                        if (FLOAT_MAX != pfTdTf_C)
                        {
                            result = new MeasValue(nUnit, MVOrigin.Calculated, pfTdTf_C);

                            return true;
                        }
                        else
                        {
                            // Frost point comes from Calc_TdTf_C, which switches to the dew point
                            // over water above 0.01 °C.
                            if (this.Calc_TdTf_C(out fCalc, pfTemp_C, pfRH, pfe_mbar, pfPres_mbar))
                            {
                                result = new MeasValue(nUnit, MVOrigin.Calculated, fCalc);

                                return true;
                            }
                        }
                    }

                    break;

                case MVCode.TdTf__DEG_F:
                    {
                        if (FLOAT_MAX != pfTdTf_C)
                        {
                            // Fix value without -32
                            if (bRelativeFound)
                            {
                                result = new MeasValue(nUnit, MVOrigin.Calculated, pfTdTf_C * 1.8);
                            }
                            else
                            {
                                result = new MeasValue(nUnit, MVOrigin.Calculated, (pfTdTf_C * 1.8) + 32.0);
                            }

                            return true;
                        }
                        else
                        {
                            if (this.Calc_TdTf_C(out fCalc, pfTemp_C, pfRH, pfe_mbar, pfPres_mbar))
                            {
                                // Fix value without -32
                                if (bRelativeFound)
                                {
                                    result = new MeasValue(nUnit, MVOrigin.Calculated, fCalc * 1.8);
                                }
                                else
                                {
                                    result = new MeasValue(nUnit, MVOrigin.Calculated, (fCalc * 1.8) + 32.0);
                                }

                                return true;
                            }
                        }
                    }

                    break;

                case MVCode.TdTf__DEG_K:
                    {
                        if (FLOAT_MAX != pfTdTf_C)
                        {
                            // Fix value without -32
                            if (bRelativeFound)
                            {
                                result = new MeasValue(nUnit, MVOrigin.Calculated, pfTdTf_C);
                            }
                            else
                            {
                                result = new MeasValue(nUnit, MVOrigin.Calculated, pfTdTf_C + 273.15);
                            }

                            return true;
                        }
                        else
                        {
                            if (this.Calc_TdTf_C(out fCalc, pfTemp_C, pfRH, pfe_mbar, pfPres_mbar))
                            {
                                // Fix value without -32
                                if (bRelativeFound)
                                {
                                    result = new MeasValue(nUnit, MVOrigin.Calculated, fCalc);
                                }
                                else
                                {
                                    result = new MeasValue(nUnit, MVOrigin.Calculated, fCalc + 273.15);
                                }

                                return true;
                            }
                        }
                    }

                    break;

                case MVCode.Aw__1:
                    {
                        if (FLOAT_MAX != pfRH)
                        {
                            // Water activity is RH as a fraction, so 50 % gives 0.5.
                            result = new MeasValue(nUnit, MVOrigin.Calculated, pfRH / 100.0);

                            return true;
                        }
                    }

                    break;

                case MVCode.Wv__PPM:
                    {
                        // Parts per million need a vapour pressure source; unlike the other
                        // humidity targets, e is not computed here from temperature and RH.
                        if (FLOAT_MAX != pfe_mbar)
                        {
                            // A ratio to total pressure, which defaults to 1013.25 mbar. For
                            // example, 11.66 mbar gives about 11508 ppm.
                            result = new MeasValue(nUnit, MVOrigin.Calculated, (pfe_mbar / pfPres_mbar) * 1000000.0);

                            return true;
                        }
                    }

                    break;

                case MVCode.MassFl__KG_H:
                    {
                        if (FLOAT_MAX != pfpm)
                        {
                            result = new MeasValue(nUnit, MVOrigin.Calculated, pfpm);

                            return true;
                        }
                    }

                    break;

                case MVCode.MassFl__KG_MIN:
                    {
                        if (FLOAT_MAX != pfpm)
                        {
                            result = new MeasValue(nUnit, MVOrigin.Calculated, pfpm / 60);

                            return true;
                        }
                    }

                    break;

                case MVCode.MassFl__KG_SEC:
                    {
                        if (FLOAT_MAX != pfpm)
                        {
                            result = new MeasValue(nUnit, MVOrigin.Calculated, pfpm / 3600);

                            return true;
                        }
                    }

                    break;

                case MVCode.StdVolFl__M3_H:
                    {
                        if (FLOAT_MAX != pfStvolFl)
                        {
                            result = new MeasValue(nUnit, MVOrigin.Calculated, pfStvolFl);

                            return true;
                        }
                    }

                    break;

                case MVCode.StdVolFl__M3_MIN:
                    {
                        if (FLOAT_MAX != pfStvolFl)
                        {
                            result = new MeasValue(nUnit, MVOrigin.Calculated, pfStvolFl / 60);

                            return true;
                        }
                    }

                    break;

                case MVCode.StdVolFl__L_MIN:
                    {
                        if (FLOAT_MAX != pfStvolFl)
                        {
                            // Example: 60 m³/h / 3600 × 60000 = 1000 L/min.
                            result = new MeasValue(nUnit, MVOrigin.Calculated, pfStvolFl / 3600 * (1000 * 60));

                            return true;
                        }
                    }

                    break;

                case MVCode.StdVolFl__L_SEC:
                    {
                        if (FLOAT_MAX != pfStvolFl)
                        {
                            result = new MeasValue(nUnit, MVOrigin.Calculated, pfStvolFl / 3600 * 1000);

                            return true;
                        }
                    }

                    break;

                case MVCode.StdVolFl__FT3_MIN:
                    {
                        if (FLOAT_MAX != pfStvolFl)
                        {
                            result = new MeasValue(nUnit, MVOrigin.Calculated, pfStvolFl / 3600 * 2118.8819931);

                            return true;
                        }
                    }

                    break;

                case MVCode.StdVolFl__M3_SEC:
                    {
                        if (FLOAT_MAX != pfStvolFl)
                        {
                            result = new MeasValue(nUnit, MVOrigin.Calculated, pfStvolFl / 3600);

                            return true;
                        }
                    }

                    break;

                case MVCode.VolFl__M3_MIN:
                    {
                        if (FLOAT_MAX != pfvolFl)
                        {
                            result = new MeasValue(nUnit, MVOrigin.Calculated, pfvolFl);

                            return true;
                        }
                    }

                    break;

                case MVCode.VolFl__FT3_MIN:
                    {
                        if (FLOAT_MAX != pfvolFl)
                        {
                            // Example: 60 m³/min / 60 × 2118.8819931 ≈ 2118.88 ft³/min.
                            result = new MeasValue(nUnit, MVOrigin.Calculated, pfvolFl / 60 * 2118.8819931);

                            return true;
                        }
                    }

                    break;

                case MVCode.VolConsump__M3:
                    {
                        if (FLOAT_MAX != pfVolFlWet)
                        {
                            result = new MeasValue(nUnit, MVOrigin.Calculated, pfVolFlWet);

                            return true;
                        }
                    }

                    break;

                case MVCode.VolConsump__FT3:
                    {
                        if (FLOAT_MAX != pfVolFlWet)
                        {
                            result = new MeasValue(nUnit, MVOrigin.Calculated, pfVolFlWet * 35.3146662);

                            return true;
                        }
                    }

                    break;

                case MVCode.VolConsumpTotal__M3:
                    {
                        if (FLOAT_MAX != pfVolFlDry)
                        {
                            result = new MeasValue(nUnit, MVOrigin.Calculated, pfVolFlDry);

                            return true;
                        }
                    }

                    break;

                case MVCode.VolConsumpTotal__FT3:
                    {
                        if (FLOAT_MAX != pfVolFlDry)
                        {
                            result = new MeasValue(nUnit, MVOrigin.Calculated, pfVolFlDry * 35.3146662);

                            return true;
                        }
                    }

                    break;

                case MVCode.Pressure__MBAR:
                    {
                        // Because pressure starts at 1013.25 mbar, these targets succeed without a
                        // pressure source and return that default.
                        if (FLOAT_MAX != pfPres_mbar)
                        {
                            result = new MeasValue(nUnit, MVOrigin.Calculated, pfPres_mbar);

                            return true;
                        }
                    }

                    break;

                case MVCode.Pressure__PSI:
                    {
                        if (FLOAT_MAX != pfPres_mbar)
                        {
                            // Example: 1013.25 mbar gives about 14.7 psi.
                            result = new MeasValue(nUnit, MVOrigin.Calculated, pfPres_mbar / 68.947572);

                            return true;
                        }
                    }

                    break;

                case MVCode.Pressure__BAR:
                    {
                        if (FLOAT_MAX != pfPres_mbar)
                        {
                            result = new MeasValue(nUnit, MVOrigin.Calculated, pfPres_mbar / 1000);

                            return true;
                        }
                    }

                    break;

                case MVCode.kPa:
                    {
                        if (FLOAT_MAX != pfPres_mbar)
                        {
                            result = new MeasValue(nUnit, MVOrigin.Calculated, pfPres_mbar / 10);

                            return true;
                        }
                    }

                    break;

                case MVCode.Pa:
                    {
                        if (FLOAT_MAX != pfPres_mbar)
                        {
                            result = new MeasValue(nUnit, MVOrigin.Calculated, pfPres_mbar * 100);

                            return true;
                        }
                    }

                    break;

                default:
                    // Target codes without a case cannot be built; result stays null.
                    return false;
            } // switch( nUnit )

            // Reached when a known target lacked its base value and could not be computed; result
            // stays null.
            return false;
        } // method TryGetMeasValue(...)

        /// <summary>
        /// Computes water vapour partial pressure in mbar from temperature in °C, RH in percent and
        /// total pressure in mbar. It returns false, leaving the sentinel in pfe_mbar, when any
        /// input is missing.
        /// </summary>
        private bool Calc_e_mbar(out double pfe_mbar, double fTemp_C, double fRH, double fPres_mbar)
        {
            const double FLOAT_MAX = 1.7976931348623157E+308;
            const double h2_MIN_PRESSURE = 0.00001; /*mbar.*/
            double fTemp;
            double fRH_loc;
            double fSaturationPres;
            double pfp_loc;
            double fPres_loc;
            pfe_mbar = FLOAT_MAX;

            // Pressure from TryGetMeasValue defaults to 1013.25 mbar, so in practice this test
            // fails only for missing temperature or RH, or for a pressure source equal to
            // Double.MaxValue.
            if ((FLOAT_MAX == fTemp_C) || (FLOAT_MAX == fRH) || (FLOAT_MAX == fPres_mbar))
            {
                return false; // leave now if no temperature, rh or Ptot given
            }

            fTemp = fTemp_C;
            fPres_loc = fPres_mbar;

            // Sättigungsdampfdruck in mbar berechnen:
            if (fTemp < 50.0)
            {
                // Saturation pressure over water below 50 °C. For example, 20 °C gives 6.112 ×
                // exp(352.4 / 263.12) ≈ 23.32 mbar.
                fSaturationPres = 6.112 * Math.Exp((17.62 * fTemp) / (fTemp + 243.12));
            }
            else
            {
                // A second set of coefficients from 50 °C up; 120 °C gives about 1987 mbar.
                fSaturationPres = 5.95 * Math.Exp((16.819 * fTemp) / (fTemp + 227.3163));
            }

            // Relative Humidität 0.00-1.00;
            fRH_loc = 0.01 * fRH;

            // Tatsächlicher Druck berechnen:
            pfp_loc = fRH_loc * fSaturationPres;

            // Wenn tatsächlicher Druck > Tatmosphärendruck, tatsächlichen Druck auf Tatmosphärendruck runterschneiden
            // Wenn tatsächlicher Druck < h2_MIN_PRESSURE, tatsächlichen Druck auf h2_MIN_PRESSURE ("Epsilon") rauf schneiden:
            if (pfp_loc > fPres_loc)
            {
                // Upper clamp, so the partial pressure cannot exceed total pressure. For example,
                // 100 % RH at 120 °C and 1013.25 mbar is cut from about 1987 to 1013.25 mbar.
                pfp_loc = fPres_loc;
            }
            else if (pfp_loc < h2_MIN_PRESSURE)
            {
                // The lower clamp keeps the value positive, so the logarithms in the dew point and
                // frost point formulas stay finite; 0 % RH gives 0.00001 mbar.
                pfp_loc = h2_MIN_PRESSURE;
            }

            // Example: 50 % of 23.32 mbar gives about 11.66 mbar.
            pfe_mbar = pfp_loc;

            return true;
        } // method Calc_e_mbar(...)

        // Taupunkttemperatur aus Temperatur, Taktmosphärendruck
        // und relativer Luftfeuchtigkeit berechnen
        private bool Calc_Td_C(out double pfTd, double fTemp_C, double fRH, double fe_mbar, double fPres_mbar)
        {
            // Same sentinel as in TryGetMeasValue; pfTd keeps it whenever false is returned.
            const double FLOAT_MAX = 1.7976931348623157E+308;
            double fp;
            double fTemp;
            double fTaupunkt;
            pfTd = FLOAT_MAX;

            // Temperature and RH are required even when fe_mbar is supplied, because the
            // temperature chooses the formula and the upper clamp.
            if ((FLOAT_MAX == fTemp_C) || (FLOAT_MAX == fRH))
            {
                return false; // leave now if no temperature or rh given
            }

            // Vapour pressure is computed only when it is not supplied; a supplied value is used
            // as is, without the clamps of Calc_e_mbar.
            if (FLOAT_MAX == fe_mbar)
            {
                if (false == this.Calc_e_mbar(out fe_mbar, fTemp_C, fRH, fPres_mbar))
                {
                    return false;
                }
            }

            fp = fe_mbar;
            fTemp = fTemp_C;

            // Taupunkttemperatur berechnen:
            if (fTemp < 50.0)
            {
                // Inverse of the saturation formula in Calc_e_mbar. For example, 11.66 mbar gives
                // ln(1.908) ≈ 0.646, and 243.12 × 0.646 / (17.62 − 0.646) ≈ 9.25 °C.
                fTaupunkt = (243.12 * Math.Log((fp / 6.112))) / (17.62 - Math.Log((fp / 6.112)));
            }
            else
            {
                // The branch follows the air temperature, not the dew point, so it pairs with the
                // same coefficient set that Calc_e_mbar used for that temperature.
                fTaupunkt = (227.3163 * Math.Log((fp / 5.95))) / (16.819 - Math.Log((fp / 5.95)));
            }

            //Wenn die Taupunkttemperatur größer ist als 180 °C --> Taupunkt = 180°C
            if (fTaupunkt > 180.0)
            {
                // The clamps form an else-if chain, so at most one applies, checked in this order.
                fTaupunkt = 180.0;
            }

            //Wenn die Taupunkttemperatur größer ist als z.B. 22°C, (Temperatur) dann Tpunkt = 22°C
            else if (fTaupunkt > fTemp)
            {
                // The dew point is capped at air temperature, for example when a supplied vapour
                // pressure lies above saturation.
                fTaupunkt = fTemp;
            }

            //Wenn die Taupunkttemperatur kleiner als - 80 °C ist: --> Taupunkt = -80°C
            else if (fTaupunkt < -80.0)
            {
                // Example: the minimum 0.00001 mbar from Calc_e_mbar gives about −105 °C, which is
                // raised to −80 °C.
                fTaupunkt = -80.0;
            }

            pfTd = fTaupunkt;

            return true;
        } // method Calc_Td_C(...)

        // Nasse Temperatur (Feuchtkugeltemperatur) aus Temperatur, Taktmosphärendruck
        // und Wasserdampfpartialdruck berechnen
        private bool Calc_Tw_C(out double pfTw, double fTemp_C, double fRH, double fe_mbar, double fPres_mbar)
        {
            // Finds the wet-bulb temperature by bisection: the trial temperature at which
            // saturation pressure minus the psychrometric term matches the actual vapour pressure.
            const double FLOAT_MAX = 1.7976931348623157E+308;
            double pe;
            double pt = 0;
            double pw;
            double pv;
            double Tu;
            double To;
            double fZw = 0;
            bool b_wet_bulb_temp_found = false;
            double p_diff;
            int nCounter = 0;
            double pc_e_mbaru;
            pfTw = FLOAT_MAX;

            if ((FLOAT_MAX == fTemp_C) || (FLOAT_MAX == fRH))
            {
                return false; // leave now if no temperature or rh given
            }

            if (FLOAT_MAX == fe_mbar)
            {
                if (false == this.Calc_e_mbar(out fe_mbar, fTemp_C, fRH, fPres_mbar))
                {
                    return false;
                }
            }

            pe = fe_mbar;
            pt = fTemp_C;
            // pw is total pressure in mbar and only enters the psychrometric term.
            pw = fPres_mbar;

            // "nasse Temperatur" iterieren (Intervallhalbierung zwischen -80°C und Temperatur + 1):
            To = pt + 1;
            // The search interval runs from −80 °C up to one degree above air temperature.
            Tu = -80;

            // The target pressure is at least 0.0001 mbar, so the relative stop test below never
            // compares against zero.
            if (pe < 0.0001)
            {
                pv = 0.0001;
            }
            else
            {
                pv = pe;
            }

            // Schleife - Abbruch, wenn der aus der nassen Temperatur berechnete Dampfdruck
            // mit dem Ist-Wasserdampfdruck auf 0,1% genau übereinstimmt (höchstens 50 Schritte):
            while ((true != b_wet_bulb_temp_found) && (nCounter < 50))
            {
                // The search is capped at 50 halvings; if the tolerance is never met, the last
                // midpoint is used.
                nCounter++;

                //Mittelung der Grenzen
                fZw = (To + Tu) / 2;

                // Sättigungsdampfdruck bei der gemittelten nassen Temperatur (fZw):
                if (fZw < 50.0)
                {
                    // Same saturation formula as in Calc_e_mbar, evaluated at the trial
                    // temperature.
                    pc_e_mbaru = 6.112 * Math.Exp((17.62 * fZw) / (243.12 + fZw));
                }
                else
                {
                    pc_e_mbaru = 5.95 * Math.Exp((16.819 * fZw) / (227.3136 + fZw));
                }

                // Psychrometerformel: Dampfdruck aus nasser Temperatur, Temperatur und Gesamtdruck
                p_diff = pc_e_mbaru - 0.000648 * (1 + 0.000944 * fZw) * pw * (pt - fZw);

                // The search assumes the computed pressure rises with the trial temperature, so a
                // computed value at or below the actual one moves the lower bound up.
                if (pv >= p_diff) // wenn der Ist-Wasserdampfdruck größer oder gleich dem berechneten Dampfdruck ist:
                {
                    Tu = fZw; // dann ist die gewählte Temperatur die neue untere Temperaturgrenze
                    // Stops within 0.1 % of the actual pressure or within 0.001 mbar, whichever
                    // allows more. For example, 20 °C, 11.66 mbar and 1013.25 mbar converge near
                    // 13.8 °C.
                    b_wet_bulb_temp_found = ((pv - p_diff) < (0.001 * pv)) || ((pv - p_diff) < 0.001); // Abbruchkriterium
                }
                else
                {
                    // A computed pressure above the actual one means the wet bulb lies lower, so
                    // the upper bound moves down.
                    To = fZw; // dann ist die gewählte Temperatur die neue obere Temperaturgrenze
                    b_wet_bulb_temp_found = ((p_diff - pv) < (0.001 * pv)) || ((p_diff - pv) < 0.001); // Abbruchkriterium
                }
            }

            // Wenn die nasse Temperatur < 0 Grad wird sie einfach an der Wasserdampfgrenze 0 Grad geschnitten
            if (fZw < 0.0)
            {
                // After the search the result is clamped to 0–100 °C, so wet-bulb results below
                // zero are reported as 0.
                fZw = 0;
            }
            else if (fZw > 100.0)
            {
                fZw = 100.0;
            }

            pfTw = fZw;

            return true;
        } // method Calc_Tw_C(...)

        // Feuchtegehalt berechnen
        private bool Calc_dv_g_m3(out double pfdv, double fTemp_C, double fRH, double fe_mbar, double fPres_mbar)
        {
            // Like the other helpers, this needs temperature and RH; pressure only matters when e
            // has to be computed.
            const double FLOAT_MAX = 1.7976931348623157E+308;

            double za;
            double pfp;
            double pfTemp;

            pfdv = FLOAT_MAX;

            if ((FLOAT_MAX == fTemp_C) || (FLOAT_MAX == fRH))
            {
                return false; // leave now if no temperature or rh given
            }

            if (FLOAT_MAX == fe_mbar)
            {
                if (false == this.Calc_e_mbar(out fe_mbar, fTemp_C, fRH, fPres_mbar))
                {
                    return false;
                }
            }

            pfp = fe_mbar;
            pfTemp = fTemp_C;

            // Absolute humidity in g/m³ from partial pressure and absolute temperature. For
            // example, 11.66 × 216.67 / 293.15 ≈ 8.62.
            za = pfp * 216.67 / (273.15 + pfTemp);
            pfdv = za;

            return true;
        } // method Calc_dv_g_m3(...)

        // Frostpunkt berechnen
        private bool Calc_TdTf_C(out double pfTdTf, double fTemp_C, double fRH, double fe_mbar, double fPres_mbar)
        {
            const double FLOAT_MAX = 1.7976931348623157E+308;
            double pfp;
            double pfTemp;
            double pfTaupunkt;
            pfTdTf = FLOAT_MAX;

            if ((FLOAT_MAX == fTemp_C) || (FLOAT_MAX == fRH))
            {
                return false; // leave now if no temperature or rh given
            }

            if (FLOAT_MAX == fe_mbar)
            {
                if (false == this.Calc_e_mbar(out fe_mbar, fTemp_C, fRH, fPres_mbar))
                {
                    return false;
                }
            }

            pfp = fe_mbar;
            pfTemp = fTemp_C;

            // Frost point over ice, a formula parallel to Calc_Td_C with other coefficients. For
            // example, 2 mbar gives 272.62 × ln(0.327) / (22.46 + 1.117) ≈ −12.9 °C.
            pfTaupunkt = 272.62 * Math.Log(pfp / 6.112) / (22.46 - Math.Log(pfp / 6.112));
            if (pfTaupunkt > 0.01)
            {
                // Above 0.01 °C the value is replaced by the dew point over water, with that
                // method's clamps. For example, 11.66 mbar gives 8.07 here and about 9.25 from
                // Calc_Td_C.
                this.Calc_Td_C(out pfTaupunkt, fTemp_C, fRH, fe_mbar, fPres_mbar);
            }
            else if (pfTaupunkt > pfTemp)
            {
                // At or below the threshold, the frost point is capped at air temperature or
                // floored at −80 °C, with at most one of the two applied.
                pfTaupunkt = pfTemp;
            }
            else if (pfTaupunkt < -80)
            {
                pfTaupunkt = -80;
            }

            pfTdTf = pfTaupunkt;

            return true;
        } // method Calc_TdTf_C(...)
    }
}
