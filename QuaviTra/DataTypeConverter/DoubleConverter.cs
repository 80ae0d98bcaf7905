using System.Globalization;

namespace QuaviTra.DataTypeConverter
{
    /// <summary>Parses double values from configuration text.</summary>
    public static class DoubleConverter
    {
        /// <summary>
        /// Parses with the invariant culture (decimal point, e.g. "-20.5" or "1e3").
        /// styles null means NumberStyles.Float (no thousands separators). Throws on invalid text.
        /// </summary>
        public static double ParseInvariantCulture(string s, NumberStyles? styles = null)
        {
            return NumberText.ParseFloat<double>(s, styles, CultureInfo.InvariantCulture);
        }
    }
}
