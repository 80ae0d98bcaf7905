/*
 * Holds a switch value and its hysteresis as MeasValue objects, given at construction and
 * changeable later.
 */
using QuaviTra.Measurement;

namespace QuaviTra.CommProt
{
	public class MinFlux
	{
		public MeasValue SwitchValue { get; set; }
		public MeasValue Hysteresis { get; set; }

		public MinFlux(MeasValue switchValue, MeasValue hysteresis)
		{
			this.SwitchValue = switchValue;
			this.Hysteresis = hysteresis;
		}
	}
}
