/*
 * Wraps a CommProt external transmitter of one device. Its target and source settings are mirrored
 * in read-only properties, and the target MV codes and source types its capabilities allow are
 * exposed as lists. The constructor copies the current settings through updateFromCommProt and
 * turns the capability lists into read-only collections once. Save builds a replacement CommProt
 * transmitter, commit sends it through the device port, and updateFromCommProt then refreshes the
 * properties from whichever transmitter is current. Callers can check a value with the two IsValid
 * overloads, which test it against the limit of the matching capability entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using milador.evvodor.viewTypes;
using milador.evvodor.wrapper;
using QuaviTra.CommProt;
namespace milador.evvodor.connection.model
{
    /// <summary>
    /// Wraps a commprot external transmitter object
    /// and provides additional constraint checking,
    /// bevavior and a string table.
    /// </summary>
	public class ExternalTransmitter
    {
        /// <summary>
        /// The device on with this transmitter is configured.
        /// </summary>
        private readonly Device _device;

        /// <summary>
        /// Built once in the constructor from the capability targets; Save keeps the same
        /// Capabilities, so the list is never rebuilt.
        /// </summary>
        private readonly System.Collections.ObjectModel.ReadOnlyCollection<MVCode> _possibleTargets;
		private readonly System.Collections.ObjectModel.ReadOnlyCollection<TransmitterType> _possibleSources;

        /// <summary>
        /// Constructs a new instance of the <see cref="ExternalTransmitter"/> type.
        /// </summary>
        /// <param name="device">In what device is this transmitter mounted.</param>
        /// <param name="transmitter">The CommProt transmitter type.</param>
		public ExternalTransmitter(Device device, QuaviTra.CommProt.ExternalTransmitter transmitter)
		{
			_device = device;
			CommProtTransmitter = transmitter;
			// Must follow the assignment above, since it reads every setting from
			// CommProtTransmitter.
			updateFromCommProt();

			List<MVCode> posTar = new List<MVCode>();
			foreach (ExternalTransmitterTarget target in CommProtTransmitter.Capabilities.Targets)
			{
				posTar.Add(MVCode.FromCommProtMvCode(target.Type));
			}

			_possibleTargets = posTar.AsReadOnly();

			List<TransmitterType> posSrc = new List<TransmitterType>();
			foreach (ExternalTransmitterSource source in CommProtTransmitter.Capabilities.Sources)
			{
				posSrc.Add(TransmitterType.FromCommProtType(source.Type));
			}

			_possibleSources = posSrc.AsReadOnly();
		}

		public Device Device
		{
			get
			{
				return _device;
			}
		}

		public MVCode TargetMVCode
		{
			get;
			private set;
		}
		public double TargetLowerValue
		{
			get;
			private set;
		}
		public double TargetUpperValue
		{
			get;
			private set;
		}


		public TransmitterType SourceType
		{
			get;
			private set;
		}
		public double SourceLowerValue
		{
			get;
			private set;
		}
		public double SourceUpperValue
		{
			get;
			private set;
		}

		public System.Collections.ObjectModel.ReadOnlyCollection<MVCode> PossibleTargets
		{
			get { return _possibleTargets; }
		}

		public System.Collections.ObjectModel.ReadOnlyCollection<TransmitterType> PossibleSources
		{
			get { return _possibleSources; }
		}

		public QuaviTra.CommProt.ExternalTransmitter CommProtTransmitter
		{
			get;
			private set;
		}
		
		public void Save(
			MVCode targetMVCode, double targetlow, double targethigh, 
			TransmitterType sourcetype, double sourcelow, double sourcehigh)
		{
			// Id and Capabilities are carried over from the current transmitter, so only the six
			// passed settings change.
			QuaviTra.CommProt.ExternalTransmitter newTransmitter = new QuaviTra.CommProt.ExternalTransmitter(CommProtTransmitter.Id,
						targetMVCode.CommProtMvCode,
						targetlow, targethigh, 
						sourcetype.Type, 
						sourcelow, sourcehigh, 
						CommProtTransmitter.Capabilities);
			commit(newTransmitter);
			// If commit sent nothing because the port was null, this reloads the old values and
			// the properties stay as they were.
			updateFromCommProt();
		}

		private void commit(QuaviTra.CommProt.ExternalTransmitter newTransmitter)
		{
			var port = _device.Port;
			// Without a port nothing is sent, and CommProtTransmitter is replaced only after
			// SetExternalTransmitter returns, so an exception from it leaves the old transmitter
			// in place.
			if(port != null)
			{
				port.SetExternalTransmitter(_device, newTransmitter);
				CommProtTransmitter = newTransmitter;
			}
		}

		

		public bool IsValid(MVCode targetType, double value, out CultureAwareString casErrorMsg)
		{
			casErrorMsg = null;
			// Looks up the capability entry whose MV code equals the requested one; a code with no
			// entry fails with a fixed message.
			var target = CommProtTransmitter.Capabilities.Targets.FirstOrDefault(targ => targ.Type == targetType.CommProtMvCode);
			if (target == null)
			{
				casErrorMsg = new CultureAwareString("Target is null!");
				return false;
			}

			if(target.Limit == null)
			{
				return true;
			}
			else
			{
				// Both bounds are inclusive: with a limit of 0 to 100, value 100 passes, while -1
				// gives the below-minimum message with the bound formatted as "0"; "0.##" keeps at
				// most two decimals and uses the current culture.
				if (value >= target.Limit.Lower && value <= target.Limit.Upper)
				{
					return true;
				}
				else if (value < target.Limit.Lower)
				{
					casErrorMsg = CultureAwareString.Create("error.entered.value.below.min", target.Limit.Lower.ToString("0.##"));
				}
				else
				{
					casErrorMsg = CultureAwareString.Create("error.entered.value.above.max", target.Limit.Upper.ToString("0.##"));
				}
			}

			return false;
		}

		public bool IsValid(TransmitterType sourceType, double value, out CultureAwareString casErrorMsg)
		{
			casErrorMsg = null;
			// Same checks as the target overload, but matched on the source's CommProt type
			// instead of an MV code.
			var source = CommProtTransmitter.Capabilities.Sources.FirstOrDefault(src => src.Type == sourceType.Type);
			if (source == null)
			{
				casErrorMsg = new CultureAwareString("Source is null!");
				return false;
			}

			if (source.Limit == null)
			{
				return true;
			}
			else
			{
				if (value >= source.Limit.Lower && value <= source.Limit.Upper)
				{
					return true;
				}
				else if(value < source.Limit.Lower)
				{
					casErrorMsg = CultureAwareString.Create("error.entered.value.below.min", source.Limit.Lower.ToString("0.##"));
				}
				else
				{
					casErrorMsg = CultureAwareString.Create("error.entered.value.above.max", source.Limit.Upper.ToString("0.##"));
				}
			}
			return false;
		}

		private void updateFromCommProt()
		{
			TargetMVCode = MVCode.FromCommProtMvCode(CommProtTransmitter.TargetMVCode);
			TargetLowerValue = CommProtTransmitter.TargetLowerValue;
			TargetUpperValue = CommProtTransmitter.TargetUpperValue;
			
			SourceType = TransmitterType.FromCommProtType(CommProtTransmitter.SourceType);
			SourceLowerValue = CommProtTransmitter.SourceLowerValue;
			SourceUpperValue = CommProtTransmitter.SourceUpperValue;
		}
	}
}
