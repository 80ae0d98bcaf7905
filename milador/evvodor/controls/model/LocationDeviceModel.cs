/*
 * Holds the display state of one device inside a location: its type, the port it hangs on, its bus
 * address, its serial number and a list of inactive probes, one per measurable value. Assigning
 * DeviceModel is the single entry point. It clears the port, address and probes, then fills them
 * from the given device and from the port in ComputerTopologyViewModel whose locations contain
 * that device. The name properties read through to the assigned device and fall back to an empty
 * string when none is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using milador.core;
using milador.evvodor.viewTypes;
using milador.evvodor.controls.connection;
using milador.evvodor.connection.model;

namespace milador.evvodor.controls.model
{
    public class LocationDeviceModel : PropertyNotificationObject
    {
        private readonly IList<CultureAwareString> _listCAS;

        private DeviceViewModel _deviceModel;
        private string _deviceType;
        private string _portName;
        private int? _busAddress;
        private string _serial;
        private readonly TorvivanBindingList<DeviceProbe> _probes = new TorvivanBindingList<DeviceProbe>();

        public LocationDeviceModel()
        {
            _listCAS = new List<CultureAwareString>();
        }

        public void AddLocalizedString(string resourceId, string propName)
        {
            // The list keeps a reference to each CultureAwareString for as long as this model
            // lives, created with this object and the given property name.
            _listCAS.Add(new CultureAwareString(resourceId, this, propName, null));
        }

        public DeviceViewModel DeviceModel
        {
            get
            {
                return _deviceModel;
            }
            set
            {
                PortName = null;
                BusAddress = null;
                // Iterates over a ToList copy, because removing from Probes while enumerating it
                // directly would invalidate the enumerator.
                foreach (DeviceProbe p in Probes.ToList())
                {
                    Probes.Remove(p);
                }

                // DeviceType and Serial are written only when a device is given, so assigning null
                // leaves their previous values in place.
                _deviceModel = value;
                if (_deviceModel != null)
                {
                    DeviceType = _deviceModel.DeviceType;
                    // PortName stays null when no port lists a location that contains this device.
                    PortViewModel port = ComputerTopologyViewModel.Instance.Ports.FirstOrDefault(portVM => portVM.Locations.Any(locVM => locVM.Devices.Contains(_deviceModel)));
                    if (port != null)
                    {
                        PortName = port.PortName;
                    }
                    BusAddress = _deviceModel.Device.CommProtDevice.BusAddr;
                    Serial = _deviceModel.Device.SerialNumber;
                    // Calculated capabilities are skipped; each remaining one yields a probe built
                    // from its code, value range and probe id, and every probe starts inactive.
                    foreach (MeasureCapability mc in _deviceModel.Device.MeasureCapabilities.Where(mc => !mc.IsCalculated))
                    {
                        DeviceProbe probe = new DeviceProbe(_deviceModel.Device, mc.Code, mc.MinValue, mc.MaxValue, mc.ProbeId);
                        probe.IsActive = false;
                        Probes.Add(probe);
                    }
                }
            }
        }

        public TorvivanBindingList<DeviceProbe> Probes
        {
            get { return _probes; }
        }

        public string DeviceType
        {
            get
            {
                return _deviceType;
            }
            set
            {
                SetNotifyValue(ref _deviceType, value, "DeviceType");
            }
        }

        public string DeviceNameWithBusAddr
        {
            get
            {
                if (_deviceModel != null)
                {
                    return _deviceModel.DeviceNameWithBusAddr;
                }
                return string.Empty;
            }
        }

        public string DeviceNameWithoutBusAddr
        {
            get
            {
                if (_deviceModel != null)
                {
                    return _deviceModel.DeviceNameWithoutBusAddr;
                }
                return string.Empty;
            }
        }

        public string PortName
        {
            get
            {
                return _portName;
            }
            set
            {
                SetNotifyValue(ref _portName, value, "PortName");
            }
        }

        public int? BusAddress
        {
            get
            {
                return _busAddress;
            }
            set
            {
                // A bus address of 0 is stored as null, so 0 and no address look the same: setting
                // 0 gives null, while setting 5 keeps 5.
                if (value == 0)
                {
                    value = null;
                }
                SetNotifyValue(ref _busAddress, value, "BusAddress");
            }
        }

        public string Serial
        {
            get
            {
                return _serial;
            }
            set
            {
                SetNotifyValue(ref _serial, value, "Serial");
            }
        }
    }
}
