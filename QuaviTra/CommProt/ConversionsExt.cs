/*
 * Decides which unit a measured value is converted to for a given device. A unit the user picked
 * for the value's class takes precedence, and in that case the same MeasValue instance is returned
 * after EnsureMVCode. Otherwise the device's UnitConversion strategy and SIUS setting decide
 * through the Conversions overload.
 */
using QuaviTra.Measurement;

namespace QuaviTra.CommProt
{
    public static class ConversionsExt
    {
        public static MeasValue ApplyUnitConversionStrategy(
            this Conversions conv,
            Device device,
            MeasValue mvToConvert)
        {
            // try to convert to user selected unit(s)
            MVClass mvClass = MVEnumerator.GetClass(mvToConvert.Code);
            MVCode destMVCode;
            if (device.UserSelectedMVCodes.TryGetValue(mvClass, out destMVCode))
            {
                mvToConvert.EnsureMVCode(destMVCode);
                return mvToConvert;
            }

            // else:

            return conv.ApplyUnitConversionStrategy(
                device.UnitConversion,
                device.SIUS,
                mvToConvert);
        }
    }
}
