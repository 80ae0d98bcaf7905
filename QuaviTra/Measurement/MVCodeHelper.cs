using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using QuaviTra.CommProt;

namespace QuaviTra.Measurement
{
    /// <summary>
    /// Provides helper functions for parsing MVCode enum.
    /// </summary>
    public static class MVCodeHelper
    {
        /// <summary>
        /// Parses a string safely.
        /// </summary>
        /// <param name="possibleMVCode">Text that possibly contains an MVCode type.</param>
        /// <param name="setSIunitIfUnknown">Select "true" (default) to get and MVCode for its SI unit if no code can be found - else select "false" to get an imperial code in such a case.</param>
        /// <returns>Returns an MVCode type for parses values; else MVCode.INVALID is returned.</returns>
        public static MVCode ParseSafe(string possibleMVCode, bool setSIunitIfUnknown = true)
        {
            if (string.IsNullOrWhiteSpace(possibleMVCode)) { return MVCode.INVALID; }

            string possibleMVCodeModified = StringHelper.Truncate(possibleMVCode, "[").Trim();
            if (string.IsNullOrWhiteSpace(possibleMVCodeModified)) { return MVCode.INVALID; }

            // special codes: search for these first
            if (StringHelper.EqualsSafeIgnoreCase(possibleMVCodeModified, "dv__G_FT3")) { return MVCode.dv__GR_FT3; }
            if (StringHelper.EqualsSafeIgnoreCase(possibleMVCodeModified, "r__G_LB")) { return MVCode.r__GR_LB; }
            if (StringHelper.EqualsSafeIgnoreCase(possibleMVCodeModified, "AirPres__MBAR")) { return MVCode.Pressure__MBAR; }
            if (StringHelper.EqualsSafeIgnoreCase(possibleMVCodeModified, "AirPres__PSI")) { return MVCode.Pressure__PSI; }

            try
            {
                MVCode result;
                // The match ignores case, and numeric text like "7" also succeeds here, even for a
                // value that no member defines.
                if (Enum.TryParse<MVCode>(possibleMVCodeModified, true, out result))
                {
                    return result;
                }
            }
            catch { }

            // special: parse old selector codes
            if (StringHelper.EqualsSafeIgnoreCase(possibleMVCodeModified, "Uw"))
            {
                return MVCode.RH__PCT;
            }
            else if (StringHelper.EqualsSafeIgnoreCase(possibleMVCodeModified, "Tx"))
            {
                // The legacy codes carry no unit, so the caller's flag picks the unit system.
                // Default true gives Celsius and false gives Fahrenheit. The same rule applies to
                // the selectors below.
                if (setSIunitIfUnknown)
                { return MVCode.TEMP__DEG_C; }
                return MVCode.TEMP__DEG_F;
            }
            else if ((StringHelper.EqualsSafeIgnoreCase(possibleMVCodeModified, "Td")))
            {
                if (setSIunitIfUnknown)
                { return MVCode.Td__DEG_C; }
                return MVCode.Td__DEG_F;
            }
            else if (StringHelper.EqualsSafeIgnoreCase(possibleMVCodeModified, "Tf"))
            {
                if (setSIunitIfUnknown)
                { return MVCode.TdTf__DEG_C; }
                return MVCode.TdTf__DEG_F;
            }
            else if (StringHelper.EqualsSafeIgnoreCase(possibleMVCodeModified, "Tw"))
            {
                if (setSIunitIfUnknown)
                { return MVCode.Tw__DEG_C; }
                return MVCode.Tw__DEG_F;
            }
            else if (StringHelper.EqualsSafeIgnoreCase(possibleMVCodeModified, "C") || StringHelper.EqualsSafeIgnoreCase(possibleMVCodeModified, "Cx"))
            {
                // CO2 concentration selector code (c=concentration) ignores unit system (PPM is same in imperial and SI)
                return MVCode.CO2_MEAN__PPM;
            }
            else if (StringHelper.EqualsSafeIgnoreCase(possibleMVCodeModified, "V") || StringHelper.EqualsSafeIgnoreCase(possibleMVCodeModified, "Vx"))
            {
                if (setSIunitIfUnknown)
                { return MVCode.V__M_PER_SEC; }
                return MVCode.V__FT_PER_MIN;
            }
            else if (StringHelper.EqualsSafeIgnoreCase(possibleMVCodeModified, "Ex"))
            {
                if (setSIunitIfUnknown)
                { return MVCode.e__MBAR; }
                return MVCode.e__PSI;
            }
            else if (StringHelper.EqualsSafeIgnoreCase(possibleMVCodeModified, "Rx"))
            {
                if (setSIunitIfUnknown)
                { return MVCode.r__G_KG; }
                return MVCode.r__GR_LB;
            }
            else if (StringHelper.EqualsSafeIgnoreCase(possibleMVCodeModified, "DV"))
            {
                if (setSIunitIfUnknown)
                { return MVCode.dv__G_M3; }
                return MVCode.dv__GR_FT3;
            }
            else if (StringHelper.EqualsSafeIgnoreCase(possibleMVCodeModified, "Hx"))
            {
                if (setSIunitIfUnknown)
                { return MVCode.h__KJ_KG; }
                return MVCode.h__BTU_LB;
            }
            else if (StringHelper.EqualsSafeIgnoreCase(possibleMVCodeModified, "Aw"))
            {
                // Aw, PS, Wv, Xm and Xk map to one code regardless of the flag, since each has a
                // single unit.
                return MVCode.Aw__1;
            }
            else if (StringHelper.EqualsSafeIgnoreCase(possibleMVCodeModified, "PS"))
            {
                return MVCode.PctS__PCT;
            }
            else if (StringHelper.EqualsSafeIgnoreCase(possibleMVCodeModified, "Wv"))
            {
                return MVCode.Wv__PPM;
            }
            else if (StringHelper.EqualsSafeIgnoreCase(possibleMVCodeModified, "Xm") || StringHelper.EqualsSafeIgnoreCase(possibleMVCodeModified, "Xk"))
            {
                return MVCode.X__PPM;
            }

            // Unknown text never throws. The caller gets INVALID and has to test for it.
            return MVCode.INVALID;
        }

        /// <summary>
        /// Adds MVCode and MVClass elements of sensor list provided convenient as comma, semicolon or pipe separated list.
        /// </summary>
        /// <param name="mvCodes">List of sensor codes that will be appended with provided codes and classes.</param>
        /// <param name="itemsToAdd">List of MVCode elements (e.g. "T__DEG_C") or MVClass elements (e.g. "Temperature") separated by comma, semicolon or pipe.</param>
        public static void Add(IList<MVCode> mvCodes, string itemsToAdd)
        {
            // Adding skips codes already in the list, so repeated calls with the same text leave
            // the list unchanged.
            Modify(mvCodes, itemsToAdd, true);
        }

        /// <summary>
        /// Removes MVCode and MVClass elements of sensor list provided convenient as comma, semicolon or pipe separated list.
        /// </summary>
        /// <param name="mvCodes">List of sensor codes from which the provided codes and classes will be removed.</param>
        /// <param name="itemsToRemove">List of MVCode elements (e.g. "T__DEG_C") or MVClass elements (e.g. "Temperature") separated by comma, semicolon or pipe.</param>
        public static void Remove(IList<MVCode> mvCodes, string itemsToRemove)
        {
            Modify(mvCodes, itemsToRemove, false);
        }

        /// <summary>
        /// Adds or removes MVCode and MVClass elements of sensor list provided convenient as comma, semicolon or pipe separated list.
        /// </summary>
        /// <param name="mvCodes">List of sensor codes that will be appended with provided codes and classes if adding flag is set otherwise codes will be removed.</param>
        /// <param name="itemsToProcess">List of MVCode elements (e.g. "T__DEG_C") or MVClass elements (e.g. "Temperature") separated by comma, semicolon or pipe.</param>
        /// <param name="adding">Select true to add codes of items in parse list; else select false.</param>
        private static void Modify(IList<MVCode> mvCodes, string itemsToProcess, bool adding)
        {
            // A null list or null text is a silent no-op. An empty string yields no tokens and
            // changes nothing either.
            if (mvCodes == null || itemsToProcess == null) { return; }

            // RemoveEmptyEntries drops tokens like those in ",,", but not whitespace-only tokens
            // such as " ". ParseSafe trims those to nothing and returns INVALID, so they change
            // nothing. Separators may be mixed, e.g. "Tx;Humidity|V".
            string[] codesToModify = itemsToProcess.Split(new char[] { ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string possibleCode in codesToModify)
            {
                // The same token is parsed both as a code and as a class. If it matches both, both
                // are applied: the single code and then every code of the class.
                MVCode code = MVCodeHelper.ParseSafe(possibleCode);
                MVClass mvClass = MVClassHelper.ParseSafe(possibleCode);

                // add code selected directly
                if (code != MVCode.INVALID)
                {
                    if (adding && !mvCodes.Contains(code)) { mvCodes.Add(code); }
                    // Remove drops only the first match. A code that was already in the list twice
                    // keeps one copy, while adding here never creates duplicates.
                    if (!adding && mvCodes.Contains(code)) { mvCodes.Remove(code); }
                }

                // add all codes of this class that have not been added already
                if (mvClass != MVClass.INVALID)
                {
                    IEnumerator<MVCode> classCodes = MVEnumerator.GetCodesOfClass(mvClass).GetEnumerator();
                    while (classCodes.MoveNext())
                    {
                        MVCode mvcode = classCodes.Current;
                        // Class members that equal INVALID are skipped, so INVALID is never added
                        // to or removed from the list.
                        if (mvcode != MVCode.INVALID)
                        {
                            if (adding && !mvCodes.Contains(mvcode)) { mvCodes.Add(mvcode); }
                            if (!adding && mvCodes.Contains(mvcode)) { mvCodes.Remove(mvcode); }
                        }
                    }
                }
            }
        }
    }
}
