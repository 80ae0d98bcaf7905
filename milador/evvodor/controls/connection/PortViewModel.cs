using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using milador.evvodor.connection;
using milador.evvodor.controls.model;
using milador.framework;
using QuaviTra.CommProt;
using Device = milador.evvodor.connection.model.Device;

namespace milador.evvodor.controls.connection
{
    /// <summary>
    /// Tree item of one serial port. Mirrors the port's device list into locations: devices found
    /// by a scan go into the port's first location, which is created when needed. Scans run on a
    /// background worker.
    /// </summary>
    public class PortViewModel : TopologyItemViewModel
    {
        /// <summary>
        /// Address range of an extended (bus) scan.
        /// </summary>
        private const int _busScanMinAddr = 0;
        private const int _busScanMaxAddr = 255;

        private readonly Port _port;
        private readonly ObservableCollection<LocationViewModel> _locations = new ObservableCollection<LocationViewModel>();
        /// <summary>
        /// One view model per device of the port, kept while the device stays on the port.
        /// </summary>
        private readonly Dictionary<Device, DeviceViewModel> _deviceItems = new Dictionary<Device, DeviceViewModel>();
        private bool _isScanning;

        public PortViewModel(Port port)
        {
            _port = port;
            _port.Devices.ListChanged += devices_ListChanged;
            RefreshLocations();
        }

        #region properties

        public Port Port
        {
            get { return _port; }
        }

        /// <summary>
        /// The port id, e.g. "COM3"; equal to QuaviTra.CommProt.Device.Port of its devices.
        /// </summary>
        public string PortName
        {
            get { return _port.Id; }
        }

        public ObservableCollection<LocationViewModel> Locations
        {
            get { return _locations; }
        }

        /// <summary>
        /// True while a scan of this port runs; a second scan is not started meanwhile.
        /// </summary>
        public bool IsScanning
        {
            get { return _isScanning; }
            private set { SetNotifyValue(ref _isScanning, value); }
        }

        #endregion properties

        #region scan

        /// <summary>
        /// Scans the port for devices. cpsl replaces the protocols' port settings for this scan
        /// (null or empty keeps them); cpslFallback is tried when nothing is found.
        /// </summary>
        public void DoScan(IList<ComPortSettings> cpsl, IList<ComPortSettings> cpslFallback)
        {
            StartScan(false, cpsl != null && cpsl.Count == 0 ? null : cpsl, cpslFallback, true);
        }

        /// <summary>
        /// Queries every bus address from 0 to 255 of the port.
        /// </summary>
        public void DoBusScan()
        {
            StartScan(true, null, null, true);
        }

        /// <summary>
        /// Empties the port's device list and scans it again on a background worker. Port selects
        /// the first new device itself. Problems with a device are shown by the device problem
        /// panel; other failures, such as a port in use, in a message box.
        /// </summary>
        internal void StartScan(bool busScan, IList<ComPortSettings> cpsl, IList<ComPortSettings> cpslFallback, bool offerOnlyNewerFirmwareUpdates)
        {
            if (IsScanning)
            {
                return;
            }
            IsScanning = true;

            BackgroundWorker bgw = new BackgroundWorker();
            bgw.DoWork += (s, e) =>
            {
                _port.ClearDevices();
                if (busScan)
                {
                    _port.BusScan(_busScanMinAddr, _busScanMaxAddr, cpsl, offerOnlyNewerFirmwareUpdates);
                }
                else
                {
                    _port.Scan(cpsl, offerOnlyNewerFirmwareUpdates, cpslFallback);
                }
            };
            bgw.RunWorkerCompleted += (s, e) =>
            {
                IsScanning = false;
                // The problem panel disables its buttons while the scan it started runs.
                DeviceProblemControlViewModel.Instance.IsIdle = true;
                if (e.Error != null && !(e.Error is CommProtException))
                {
                    CustomMessageBox.ShowError(e.Error.Message);
                }
            };
            bgw.RunWorkerAsync();
        }

        #endregion scan

        #region locations

        /// <summary>
        /// Brings the locations in line with the port's devices: items of removed devices and
        /// emptied locations go, new devices join the first location. A selected item that goes
        /// clears Engine.SelectedItem. UI thread only.
        /// </summary>
        internal void RefreshLocations()
        {
            List<Device> devices;
            try
            {
                devices = _port.Devices.ToList();
            }
            catch (InvalidOperationException)
            {
                // The list changed while it was copied; that change raises ListChanged, which
                // refreshes again.
                return;
            }

            List<TopologyItemViewModel> removed = new List<TopologyItemViewModel>();
            foreach (KeyValuePair<Device, DeviceViewModel> gone in _deviceItems.Where(p => !devices.Contains(p.Key)).ToList())
            {
                _deviceItems.Remove(gone.Key);
                foreach (LocationViewModel location in _locations)
                {
                    location.Devices.Remove(gone.Value);
                }
                gone.Value.Detach();
                removed.Add(gone.Value);
            }
            foreach (LocationViewModel empty in _locations.Where(l => l.Devices.Count == 0).ToList())
            {
                _locations.Remove(empty);
                removed.Add(empty);
            }

            foreach (Device device in devices)
            {
                DeviceViewModel item;
                if (!_deviceItems.TryGetValue(device, out item))
                {
                    item = new DeviceViewModel(device);
                    _deviceItems.Add(device, item);
                }
                if (!_locations.Any(l => l.Devices.Contains(item)))
                {
                    if (_locations.Count == 0)
                    {
                        _locations.Add(new LocationViewModel(LocationViewModel.DefaultLocationName));
                    }
                    _locations[0].Devices.Add(item);
                }
            }

            if (removed.Contains(Engine.Instance.SelectedItem as TopologyItemViewModel))
            {
                Engine.Instance.SelectedItem = null;
            }
        }

        /// <summary>
        /// The tree item of the device, or null if it is not shown under this port.
        /// </summary>
        internal DeviceViewModel FindDevice(Device device)
        {
            return _locations.SelectMany(l => l.Devices).FirstOrDefault(d => ReferenceEquals(d.Device, device));
        }

        /// <summary>
        /// True if item is one of this port's locations or devices.
        /// </summary>
        internal bool Contains(TopologyItemViewModel item)
        {
            LocationViewModel location = item as LocationViewModel;
            if (location != null)
            {
                return _locations.Contains(location);
            }
            DeviceViewModel device = item as DeviceViewModel;
            return device != null && _locations.Any(l => l.Devices.Contains(device));
        }

        /// <summary>
        /// The port's list changes on the scanning thread; the tree follows on the UI thread.
        /// </summary>
        private void devices_ListChanged(object sender, ListChangedEventArgs e)
        {
            UiDispatcherHolder.Instance.UiExecute(RefreshLocations);
        }

        /// <summary>
        /// Stops following the port, once it has gone from the machine.
        /// </summary>
        internal void Detach()
        {
            _port.Devices.ListChanged -= devices_ListChanged;
            foreach (DeviceViewModel item in _deviceItems.Values)
            {
                item.Detach();
            }
        }

        #endregion locations
    }
}
