using System;
using milador.evvodor.connection.model;

namespace milador.evvodor.connection
{
    /// <summary>
    /// This class contains the event args for an event of a devicemanager.
    /// The event-occurrence is that the active selected device has been changed.
    /// This event-occurrence can be cause outside, if the user selected an other
    /// device at the welcome screen. 
    /// The event-occurrence can be caused inside the program too. For example if a device
    /// has bean deleted from list then the active selected devie (is changing) also.
    /// </summary>
    public class SelectedDeviceChangedArgs : EventArgs
    {
        /// <summary>
        /// gets the old device, which bean the selected device before the 
        /// device selection had been changed.
        /// </summary>
        public Device OldDevice { get; private set; }

        /// <summary>
        /// gets the new device, which ia the selected device
        /// </summary>
        public Device NewDevice { get; private set; }

        /// <summary>
        /// Constructor of the SelectedDeviceChangedArgs class.
        /// sets the private fields from the given arguments.
        /// </summary>
        /// <param name="oldDevice">
        /// The device which was the selected device before executing the device-selection
        /// </param>
        /// <param name="newDevice">
        /// The device which is the selected device after executing the device-selection
        /// </param>
        public SelectedDeviceChangedArgs(Device oldDevice, Device newDevice)
        {
            // Either device may be null when no device was selected before or none remains
            // selected afterwards; handlers should check both.
            OldDevice = oldDevice;
            // OldDevice and NewDevice can be the same object if the raiser passes it twice, so
            // handlers comparing them should not assume a change.
            NewDevice = newDevice;
        }
    }
}
