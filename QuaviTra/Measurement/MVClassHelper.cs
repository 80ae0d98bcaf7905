using QuaviTra.CommProt;
using System;
using System.Linq;
using System.Xml.Serialization;

namespace QuaviTra.Measurement
{
    /// <summary>
    /// Provides helper functions for parsing MVClass enum.
    /// </summary>
    public static class MVClassHelper
    {
        /// <summary>
        /// Parses a string safely.
        /// </summary>
        /// <param name="possibleMVClass">Text that possibly contains an MVClass type.</param>
        /// <returns>Returns an MVClass type for parses values; else MVClass.INVALID is returned.</returns>
        public static MVClass ParseSafe(string possibleMVClass)
        {
            if (string.IsNullOrEmpty(possibleMVClass)) { return MVClass.INVALID; }

            // Everything from the first "[" on is cut before parsing, so a label such as
            // "Temperature [x]" parses by its name alone. Trimming may leave nothing, which the
            // next line rejects.
            string possibleMVClassModified = StringHelper.Truncate(possibleMVClass, "[").Trim();
            if (string.IsNullOrWhiteSpace(possibleMVClassModified)) { return MVClass.INVALID; }

            // air pressure is special: its class name differs from the enum name
            if (StringHelper.EqualsSafeIgnoreCase(possibleMVClassModified, "AirPressure"))
            {
                // This check must stay before the enum parse, because "AirPressure" is not a
                // member name and would otherwise give INVALID.
                return MVClass.Pressure;
            }

            try
            {
                MVClass result;
                // The match ignores case. Enum.TryParse also accepts numeric text such as "7", and
                // it returns that value even if no member has it.
                if (Enum.TryParse<MVClass>(possibleMVClassModified, true, out result))
                {
                    return result;
                }
            }
            catch { }
            return MVClass.INVALID;
        }

    }
}
