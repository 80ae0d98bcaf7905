/*
 * Pulse output of a device that extends PhysOutput with relay normal state, MV range, pulse width
 * and pulse weight copied from a CommProt pulse output. Save assembles a fresh CommProt output
 * from the passed settings, hands it to ApplyChanges and then mirrors the new values into the
 * local properties.
 */
using System;
using milador.evvodor.wrapper;
using QuaviTra.CommProt;
using PhysOutputType = milador.evvodor.wrapper.PhysOutputType;
using RelaisNormalState = milador.evvodor.wrapper.RelaisNormalState;

namespace milador.evvodor.connection.model
{
	public class PulseOutput : PhysOutput
	{

		public RelaisNormalState RelaisNormalState
		{
			get;
			set;
		}
		public QuaviTra.CommProt.MinMax<double> MVRange
		{
			get;
			set;
		}
		public double PulseWidth
		{
			get;
			set;
		}
		public double PulseWeight
		{
			get;
			set;
		}


		public PulseOutput(Device source, QuaviTra.CommProt.PulseOutput output,
											System.Collections.ObjectModel.ReadOnlyCollection<PhysOutputType> possibleTypes)
			: base(source, output, possibleTypes)
		{
			RelaisNormalState = RelaisNormalState.FromCommProtState(output.NormalState);
			MVRange = output.MVRange;
			PulseWidth = output.PulseWidth;
			PulseWeight = output.PulseWeight;
		}

		/// <summary>
		/// Same field copying as above, but passes null possible types to the base.
		/// </summary>
		public PulseOutput(Device source, QuaviTra.CommProt.PulseOutput output)
			: base(source, output, null)
		{
			RelaisNormalState = RelaisNormalState.FromCommProtState(output.NormalState);
			MVRange = output.MVRange;
			PulseWidth = output.PulseWidth;
			PulseWeight = output.PulseWeight;
		}

		public void Save(int probeId, MVCode code, QuaviTra.CommProt.MVVariant mvVariant, PhysOutputType type,
										 RelaisNormalState normalState, double mvRangeMin, double mvRangeMax, double pulseWidth, double pulseWeight,
										 QuaviTra.CommProt.ErrorIndicationMode errorIndicationMode, double errorIndicationValue)
		{
			
			QuaviTra.CommProt.Device device = Device.CommProtDevice;
			var curtype = type.Type;
			// The port id comes from the existing output, so a save never moves the output to
			// another port.
			var portId = CommProtOutput.PortId;
			// A null code is sent as MV code 0; otherwise the CommProt value is narrowed to a byte
			// before the cast to the measurement MVCode.
			var mvcode = code == null?0:(byte)code.CommProtMvCode;
			var newCommprotOutput = new QuaviTra.CommProt.PulseOutput(device, curtype, portId, (QuaviTra.Measurement.MVCode)mvcode, mvVariant, probeId,
			                                                        normalState.CommProtState, errorIndicationMode, errorIndicationValue)
			                        	{
			                        		MVRange = new MinMax<double>(mvRangeMin, mvRangeMax),
			                        		PulseWidth = pulseWidth,
			                        		PulseWeight = pulseWeight
			                        	};

			ApplyChanges(newCommprotOutput);

			// These run after ApplyChanges returns; the normal state keeps the passed wrapper
			// rather than being converted back from the CommProt object.
			RelaisNormalState = normalState;
			MVRange = newCommprotOutput.MVRange;
			PulseWidth = newCommprotOutput.PulseWidth;
			PulseWeight = newCommprotOutput.PulseWeight;
		}
	}
}
