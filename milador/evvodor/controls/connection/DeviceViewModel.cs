using System;
using milador.framework;
using Device = milador.evvodor.connection.model.Device;

namespace milador.evvodor.controls.connection
{
    /// <summary>
    /// Tree item of one device. Its label is the name stored in the device, or the product when
    /// the device has none.
    /// </summary>
    public class DeviceViewModel : TopologyItemViewModel
    {
        private readonly Device _device;

        public DeviceViewModel(Device device)
        {
            _device = device;
            _device.DeviceNameChanged += device_DeviceNameChanged;
        }

        public Device Device
        {
            get { return _device; }
        }

        /// <summary>
        /// The product as displayed, e.g. the translation of the product id.
        /// </summary>
        public string DeviceType
        {
            get { return _device.ProductIdForDisplay; }
        }

        /// <summary>
        /// The device's own name, or the product if the device has no name. Read from the
        /// identified device without asking the port.
        /// </summary>
        public string DeviceNameWithoutBusAddr
        {
            get
            {
                string name = _device.CommProtDevice != null ? _device.CommProtDevice.DeviceName : null;
                return string.IsNullOrWhiteSpace(name) ? _device.ProductIdForDisplay : name;
            }
        }

        /// <summary>
        /// DeviceNameWithoutBusAddr followed by the bus address in brackets, e.g. "Hall 1 (5)";
        /// bus address 0 adds nothing.
        /// </summary>
        public string DeviceNameWithBusAddr
        {
            get
            {
                int busAddr = _device.CommProtDevice != null ? _device.CommProtDevice.BusAddr : 0;
                return busAddr == 0 ? DeviceNameWithoutBusAddr : DeviceNameWithoutBusAddr + " (" + busAddr + ")";
            }
        }

        private void device_DeviceNameChanged(object sender, EventArgs e)
        {
            UiDispatcherHolder.Instance.UiExecute(() =>
            {
                NotifyPropertyChanged("DeviceNameWithoutBusAddr");
                NotifyPropertyChanged("DeviceNameWithBusAddr");
            });
        }

        /// <summary>
        /// Stops following the device, once it has left the port.
        /// </summary>
        internal void Detach()
        {
            _device.DeviceNameChanged -= device_DeviceNameChanged;
        }
    }
}
