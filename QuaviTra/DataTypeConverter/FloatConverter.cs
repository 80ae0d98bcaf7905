using System.Globalization;

namespace QuaviTra.DataTypeConverter
{
    /// <summary>Parses float values from configuration text.</summary>
    public static class FloatConverter
    {
        /// <summary>
        /// Parses with the invariant culture (decimal point, e.g. "0.01").
        /// styles null means NumberStyles.Float (no thousands separators). Throws on invalid text.
        /// </summary>
        public static float ParseInvariantCulture(string s, NumberStyles? styles = null)
        {
            return NumberText.ParseFloat<float>(s, styles, CultureInfo.InvariantCulture);
        }
    }
}
