using System;
using System.Collections.ObjectModel;
using milador.core;
using milador.evvodor.wrapper;

namespace milador.evvodor.connection.model
{
    /// <summary>
    /// Base of the physical outputs of a device (analog, relay, pulse): wraps the library's output
    /// (CommProtOutput) and writes changed settings back through the device's port.
    /// </summary>
    public abstract class PhysOutput : PropertyNotificationObject
    {
        private readonly Device _device;
        private readonly ReadOnlyCollection<PhysOutputType> _possibleTypes;
        private QuaviTra.CommProt.PhysOutput _commProtOutput;

        /// <summary>
        /// possibleTypes are the output types the user may switch to; null when the type is fixed.
        /// </summary>
        protected PhysOutput(Device device, QuaviTra.CommProt.PhysOutput output, ReadOnlyCollection<PhysOutputType> possibleTypes)
        {
            _device = device;
            _commProtOutput = output;
            _possibleTypes = possibleTypes;
        }

        public Device Device
        {
            get { return _device; }
        }

        /// <summary>
        /// The library's output as last read or written.
        /// </summary>
        public QuaviTra.CommProt.PhysOutput CommProtOutput
        {
            get { return _commProtOutput; }
        }

        public ReadOnlyCollection<PhysOutputType> PossibleTypes
        {
            get { return _possibleTypes; }
        }

        /// <summary>
        /// Port id of the output in the device description (1, 2, ...).
        /// </summary>
        public int OutputId
        {
            get { return _commProtOutput.PortId; }
        }

        public int IdForDisplay
        {
            get { return _commProtOutput.PortId; }
        }

        public MVCode Code
        {
            get { return MVCode.FromCommProtMvCode(_commProtOutput.Code); }
        }

        /// <summary>
        /// Writes newOutput to the device; then it becomes CommProtOutput. The result of
        /// SetPhysicalOutput only tells whether the unit system was written too (ICommProtBase); a
        /// failed write throws, or has been shown to the user by the port.
        /// </summary>
        protected void ApplyChanges(QuaviTra.CommProt.PhysOutput newOutput)
        {
            _device.Port.SetPhysicalOutput(_device, newOutput);
            _commProtOutput = newOutput;
            OnPropertyChanged("CommProtOutput");
            OnPropertyChanged("Code");
        }
    }
}
