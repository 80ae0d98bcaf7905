/*
 * Pairs a minimum and maximum MeasValue; both start null and stay freely settable.
 */
using QuaviTra.Measurement;

namespace QuaviTra.CommProt
{
    public class MeasValueMinMax
    {
        public MeasValue Min { get; set; }
        public MeasValue Max { get; set; }

        public MeasValueMinMax()
        {
        }
    }
}
