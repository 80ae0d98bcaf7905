using System.Globalization;

namespace QuaviTra
{
    /// <summary>Extension methods for float values.</summary>
    public static class FloatExtension
    {
        /// <summary>
        /// Widens a float to the double with the same shortest decimal text, so 0.1f gives 0.1
        /// instead of 0.100000001490116. NaN and infinities are kept.
        /// </summary>
        public static double ToDoubleWithFloatResolution(this float value)
        {
            if (float.IsNaN(value) || float.IsInfinity(value))
            {
                return value;
            }
            return double.Parse(value.ToString("R", CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture);
        }
    }
}
