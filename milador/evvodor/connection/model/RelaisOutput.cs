/*
 * Relay output of a device that extends PhysOutput with normal state, relay mode, MV range and two
 * pairs of switch point and hysteresis read from a CommProt relay output. Both constructors copy
 * the same seven values. Save builds a replacement CommProt output from the passed settings,
 * passes it to ApplyChanges and then copies the new values back into the properties.
 */
using System;
using milador.evvodor.wrapper;
using QuaviTra.CommProt;
using PhysOutputType = milador.evvodor.wrapper.PhysOutputType;
using RelaisNormalState = milador.evvodor.wrapper.RelaisNormalState;
using RelaisMode = milador.evvodor.wrapper.RelaisMode;

namespace milador.evvodor.connection.model
{
	public class RelaisOutput : PhysOutput
	{
		public RelaisNormalState RelaisNormalState
		{
			get;
			set;
		}
		public RelaisMode RelaisMode
		{
			get;
			set;
		}
		public QuaviTra.CommProt.MinMax<double> MVRange
		{
			get;
			set;
		}
		public double SwitchPoint1
		{
			get;
			set;
		}
		public double Hysteresis1
		{
			get;
			set;
		}
		public double SwitchPoint2
		{
			get;
			set;
		}
		public double Hysteresis2
		{
			get;
			set;
		}


		public RelaisOutput(Device source, QuaviTra.CommProt.RelaisOutput output,
												System.Collections.ObjectModel.ReadOnlyCollection<PhysOutputType> possibleTypes)
			: base(source, output, possibleTypes)
		{
			RelaisNormalState = RelaisNormalState.FromCommProtState(output.NormalState);
			RelaisMode = RelaisMode.FromCommProtRelaisMode(output.Mode);
			MVRange = output.MVRange;
			SwitchPoint1 = output.SwitchPoint1;
			Hysteresis1 = output.Hysteresis1;
			SwitchPoint2 = output.SwitchPoint2;
			Hysteresis2 = output.Hysteresis2;
		}

		/// <summary>
		/// Used when no list of possible output types is given; the base receives null for it.
		/// </summary>
		public RelaisOutput(Device source, QuaviTra.CommProt.RelaisOutput output)
			: base(source, output, null)
		{
			RelaisNormalState = RelaisNormalState.FromCommProtState(output.NormalState);
			RelaisMode = RelaisMode.FromCommProtRelaisMode(output.Mode);
			MVRange = output.MVRange;
			SwitchPoint1 = output.SwitchPoint1;
			Hysteresis1 = output.Hysteresis1;
			SwitchPoint2 = output.SwitchPoint2;
			Hysteresis2 = output.Hysteresis2;
		}


		public void Save(int probeId, MVCode code, QuaviTra.CommProt.MVVariant mvVariant, PhysOutputType type,
										 RelaisNormalState relaisState, RelaisMode relaisMode, double mvRangeMin, double mvRangeMax,
										 double switchPoint1, double hysteresis1, double switchPoint2, double hysteresis2,
										 QuaviTra.CommProt.ErrorIndicationMode errorIndicationMode, double errorIndicationValue)
		{
			
			var device = Device.CommProtDevice;
			var curtype = type.Type;
			// Keeps the port id of the current output, so a save changes the settings but never
			// the port.
			var portId = CommProtOutput.PortId;
			// A null code maps to MV code 0; otherwise the CommProt code is narrowed to a byte,
			// then cast to the measurement MVCode enum.
			var mvcode = code == null?0 : (byte)code.CommProtMvCode;
			// MV range, switch points and hysteresis values are not constructor arguments, so they
			// are set through the object initializer.
			var newCommprotOutput = new QuaviTra.CommProt.RelaisOutput(device, curtype, portId, (QuaviTra.Measurement.MVCode)mvcode, mvVariant,
			                                                         probeId, relaisState.CommProtState, relaisMode.CommProtRelaisMode, errorIndicationMode, errorIndicationValue)
			                        	{
			                        		MVRange = new MinMax<double>(mvRangeMin, mvRangeMax),
			                        		SwitchPoint1 = switchPoint1,
			                        		Hysteresis1 = hysteresis1,
			                        		SwitchPoint2 = switchPoint2,
			                        		Hysteresis2 = hysteresis2
			                        	};

			ApplyChanges(newCommprotOutput);

			// Mode and normal state keep the passed wrappers, while the numeric values are read
			// back from the new CommProt object after ApplyChanges returns.
			RelaisNormalState = relaisState;
			RelaisMode = relaisMode;
			MVRange = newCommprotOutput.MVRange;
			SwitchPoint1 = newCommprotOutput.SwitchPoint1;
			Hysteresis1 = newCommprotOutput.Hysteresis1;
			SwitchPoint2 = newCommprotOutput.SwitchPoint2;
			Hysteresis2 = newCommprotOutput.Hysteresis2;
		}
	}
}
