using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using milador.core;
using milador.evvodor.connection;
using milador.evvodor.controls.model;
using Device = milador.evvodor.connection.model.Device;

namespace milador.evvodor.controls.connection
{
    /// <summary>
    /// Common part of the topology tree items: selection and expansion, bound two-way by the tree.
    /// Selecting an item passes it to ComputerTopologyViewModel, which hands it on to Engine.
    /// </summary>
    public abstract class TopologyItemViewModel : PropertyNotificationObject
    {
        private bool _isSelected;
        private bool _isExpanded = true;

        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                if (SetNotifyValue(ref _isSelected, value) && value)
                {
                    ComputerTopologyViewModel.Instance.OnItemSelected(this);
                }
            }
        }

        public bool IsExpanded
        {
            get { return _isExpanded; }
            set { SetNotifyValue(ref _isExpanded, value); }
        }
    }

    /// <summary>
    /// The topology tree: one PortViewModel per Engine port, each with its locations and devices.
    /// Keeps the tree selection, Engine.SelectedItem and the visible main panel in step. Used on
    /// the UI thread only.
    /// </summary>
    public class ComputerTopologyViewModel : PropertyNotificationObject
    {
        private static readonly object _lock_instance = new object();
        private static ComputerTopologyViewModel _instance;

        /// <summary>
        /// Must be created on the UI thread (it follows Engine.Ports and the selection).
        /// </summary>
        public static ComputerTopologyViewModel Instance
        {
            get
            {
                lock (_lock_instance)
                {
                    if (_instance == null)
                    {
                        _instance = new ComputerTopologyViewModel();
                    }
                }
                return _instance;
            }
        }

        private readonly ObservableCollection<PortViewModel> _ports = new ObservableCollection<PortViewModel>();
        private PortViewModel _selectedPort;
        private TopologyItemViewModel _selectedItem;

        private ComputerTopologyViewModel()
        {
            foreach (Port port in Engine.Instance.Ports)
            {
                _ports.Add(new PortViewModel(port));
            }
            Engine.Instance.Ports.CollectionChanged += enginePorts_CollectionChanged;
            Engine.Instance.SelectedItemChanged += engine_SelectedItemChanged;
            Engine.Instance.SelectedDeviceChanged += engine_SelectedDeviceChanged;
        }

        #region properties

        public ObservableCollection<PortViewModel> Ports
        {
            get { return _ports; }
        }

        /// <summary>
        /// The selected port, or the port of the selected location or device.
        /// </summary>
        public PortViewModel SelectedPort
        {
            get { return _selectedPort; }
            private set
            {
                if (SetNotifyValue(ref _selectedPort, value))
                {
                    NotifyPropertyChanged("SelectedPortId");
                }
            }
        }

        public string SelectedPortId
        {
            get { return _selectedPort != null ? _selectedPort.PortName : null; }
        }

        #endregion properties

        #region selection

        /// <summary>
        /// Selects the port with the given id in the tree; unknown ids are ignored.
        /// </summary>
        public void SelectPort(string id)
        {
            PortViewModel port = _ports.FirstOrDefault(p => p.PortName == id);
            if (port == null)
            {
                return;
            }
            if (port.IsSelected)
            {
                OnItemSelected(port);
            }
            else
            {
                port.IsSelected = true;
            }
        }

        /// <summary>
        /// Selects the device in the tree, which makes it Engine.SelectedDevice. A device not in
        /// the tree is only made Engine.SelectedDevice.
        /// </summary>
        public void SelectDevice(Device dev)
        {
            if (dev == null)
            {
                return;
            }
            DeviceViewModel item = findDevice(dev);
            if (item == null)
            {
                Engine.Instance.SelectedDevice = dev;
                return;
            }
            if (item.IsSelected)
            {
                OnItemSelected(item);
            }
            else
            {
                item.IsSelected = true;
            }
        }

        /// <summary>
        /// Called when a tree item becomes selected: deselects the previous one, sets SelectedPort
        /// and Engine.SelectedItem.
        /// </summary>
        internal void OnItemSelected(TopologyItemViewModel item)
        {
            TopologyItemViewModel previous = _selectedItem;
            _selectedItem = item;
            if (previous != null && !ReferenceEquals(previous, item))
            {
                previous.IsSelected = false;
            }

            PortViewModel port = item as PortViewModel ?? _ports.FirstOrDefault(p => p.Contains(item));
            if (port != null)
            {
                SelectedPort = port;
                port.IsExpanded = true;
            }

            Engine.Instance.SelectedItem = item;
        }

        /// <summary>
        /// Shows the panel for the selected item: pages of a device, the summary of a location,
        /// otherwise the device problem panel if a problem is pending, else the help panel.
        /// </summary>
        private void engine_SelectedItemChanged(object sender, SelectedItemChangedArgs e)
        {
            if (e.NewItem == null && _selectedItem != null)
            {
                TopologyItemViewModel previous = _selectedItem;
                _selectedItem = null;
                previous.IsSelected = false;
            }

            LocationViewModel location = e.NewItem as LocationViewModel;
            if (location != null)
            {
                LocationSummaryModel.Instance.LocationModel = location;
                LocationSummaryModel.Instance.Start();
                MainViewModel.Instance.SetVisibility(MainViewModel.DisplayType.LOCSUMMARY);
                return;
            }

            LocationSummaryModel.Instance.Reset();
            if (e.NewItem is DeviceViewModel)
            {
                MainViewModel.Instance.SetVisibility(MainViewModel.DisplayType.DYNXAML);
            }
            else if (DeviceProblemControlViewModel.Instance.SourceException != null)
            {
                MainViewModel.Instance.SetVisibility(MainViewModel.DisplayType.DEVICEPROBLEM);
            }
            else
            {
                MainViewModel.Instance.SetVisibility(MainViewModel.DisplayType.HELPME);
            }
        }

        /// <summary>
        /// A device selected elsewhere (e.g. by a scan) is selected in the tree too.
        /// </summary>
        private void engine_SelectedDeviceChanged(object sender, SelectedDeviceChangedArgs e)
        {
            if (e.NewDevice != null)
            {
                DeviceViewModel selected = _selectedItem as DeviceViewModel;
                if (selected == null || !ReferenceEquals(selected.Device, e.NewDevice))
                {
                    SelectDevice(e.NewDevice);
                }
            }
        }

        /// <summary>
        /// The device's view model; the port's tree is brought up to date first, since the scan
        /// may have added the device just now.
        /// </summary>
        private DeviceViewModel findDevice(Device dev)
        {
            PortViewModel port = _ports.FirstOrDefault(p => ReferenceEquals(p.Port, dev.Port));
            if (port == null)
            {
                return null;
            }
            port.RefreshLocations();
            return port.FindDevice(dev);
        }

        #endregion selection

        #region scan

        /// <summary>
        /// Scans the port of the device again, e.g. after the device stopped answering.
        /// </summary>
        public void DoScan(Device dev, bool offerOnlyNewerFirmwareUpdates)
        {
            PortViewModel port = portOf(dev);
            if (port != null)
            {
                port.StartScan(false, null, null, offerOnlyNewerFirmwareUpdates);
            }
        }

        /// <summary>
        /// Queries every bus address of the device's port, see PortViewModel.DoBusScan.
        /// </summary>
        public void DoBusScan(Device dev)
        {
            PortViewModel port = portOf(dev);
            if (port != null)
            {
                port.StartScan(true, null, null, true);
            }
        }

        private PortViewModel portOf(Device dev)
        {
            if (dev == null || dev.Port == null)
            {
                return null;
            }
            PortViewModel port = _ports.FirstOrDefault(p => ReferenceEquals(p.Port, dev.Port));
            if (port != null)
            {
                SelectedPort = port;
            }
            return port;
        }

        #endregion scan

        /// <summary>
        /// Follows Engine.Ports: a view model for each new port, detached when its port goes.
        /// </summary>
        private void enginePorts_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            List<Port> ports = Engine.Instance.Ports.ToList();

            foreach (PortViewModel gone in _ports.Where(p => !ports.Contains(p.Port)).ToList())
            {
                if (ReferenceEquals(_selectedPort, gone))
                {
                    SelectedPort = null;
                }
                if (_selectedItem != null && (ReferenceEquals(_selectedItem, gone) || gone.Contains(_selectedItem)))
                {
                    Engine.Instance.SelectedItem = null;
                }
                _ports.Remove(gone);
                gone.Detach();
            }

            foreach (Port port in ports.Where(p => !_ports.Any(pvm => ReferenceEquals(pvm.Port, p))))
            {
                _ports.Insert(System.Math.Min(ports.IndexOf(port), _ports.Count), new PortViewModel(port));
            }
        }
    }
}
