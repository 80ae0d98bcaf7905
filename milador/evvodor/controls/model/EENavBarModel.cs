/*
 * Keeps the navigation bar's view list for the selected device and switches the main window's
 * dynamic view when an item is chosen. At first construction and on each device change, the
 * configuration's items are filtered against device capabilities and application options, and a
 * preselected item is loaded. Choosing an item disposes the current view's child models, then
 * parses the item's view definition on a background worker whose completion hands the model to
 * MainViewModel. A byte array, such as the embedded error list view, is parsed at once on the
 * calling thread. Device problem exceptions are routed to the device problem view.
 */
using System.Windows.Controls;
using QuaviTra.CommProt;
using System.ComponentModel;
using System;
using System.Windows;
using milador.core;
using milador.evvodor.connection;
using System.Windows.Resources;
using System.Windows.Input;
using System.Linq;
using QuaviTra.Measurement;
using milador.evvodor.core;
using milador.evvodor.loaddata;
using milador.evvodor.controls.connection;
using System.IO;
using DevExpress.Xpf.Core;

namespace milador.evvodor.controls.model
{
    public class EENavBarModel : PropertyNotificationObject
    {
        private static EENavBarModel _instance;
        /// <summary>
        /// Built lazily under _lock_instance so that concurrent first access creates one instance.
        /// Creating it has side effects, because the constructor subscribes to device changes and
        /// may start a view load.
        /// </summary>
        public static EENavBarModel Instance
        {
            get
            {
                lock (_lock_instance)
                {
                    if (_instance == null)
                    {
                        _instance = new EENavBarModel();
                    }
                }
                return _instance;
            }
        }

        private static readonly object _lock_instance = new object();

        /// <summary>
        /// Last object accepted by CmdTriggeredSelect and the UTC time it was accepted, used to
        /// drop repeats of the same object within 500 ms.
        /// </summary>
        private static object _LastCmdTriggeredSelectObj = null;
        private static DateTime _LastCmdTriggeredSelectTS = new DateTime(1, 1, 1);

        private EENavBarModel()
        {
            // The worker is wired once. asyncLoadXamlModel checks IsBusy on this single worker, so
            // at most one view load runs at a time.
            _loadBgw.DoWork += new DoWorkEventHandler(_loadBgw_DoWork);
            _loadBgw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(_loadBgw_RunWorkerCompleted);
            _loadBgw.WorkerSupportsCancellation = false;
            _loadBgw.WorkerReportsProgress = false;

            // Later device changes rebuild the list through selectedDeviceChanged; the code below
            // handles a device that is already selected at construction.
            Engine.Instance.SelectedDeviceChanged += new SelectedDeviceChangedEventHandler(selectedDeviceChanged);

            // Stays an empty list until a device with a configuration is selected.
            _navBarItems = new BindingList<NavBarItemModel>();
            SelectCommand = new RelayCommand((a) => CmdTriggeredSelect(a));

            if ((Engine.Instance.SelectedDevice != null) && (Engine.Instance.SelectedDevice.Configuration != null))
            {
                NavBarItems = Engine.Instance.SelectedDevice.Configuration.NavBarModel;
                // An item flagged IsPreselectedOverride wins, otherwise the first IsPreselected
                // item; with neither, no view is loaded. The lookup runs over the configuration's
                // full list, not over the filtered NavBarItems.
                NavBarItemModel nbm = Engine.Instance.SelectedDevice.Configuration.NavBarModel.FirstOrDefault((nbm_loc) => nbm_loc.IsPreselectedOverride);
                if (nbm == null)
                {
                    nbm = Engine.Instance.SelectedDevice.Configuration.NavBarModel.FirstOrDefault((nbm_loc) => nbm_loc.IsPreselected);
                }
                if (nbm != null)
                {
                    // Loading here goes straight to the worker without setting
                    // _currentNavBarItemModel, so ReloadCurrentView only repeats items chosen
                    // through select.
                    asyncLoadXamlModel(nbm);
                }
            }
        }

        /// <summary>
        /// Tears down the old view before switching: each non-null child model is disposed and the
        /// dynamic view cleared, then the list is rebuilt for the new device and its preselected
        /// view is started. Any exception is shown to the user instead of reaching the event
        /// raiser.
        /// </summary>
        private void selectedDeviceChanged(object sender, SelectedDeviceChangedArgs e)
        {
            try
            {

                if (MainViewModel.Instance.DynXamlModel != null)
                {
                    foreach (ACustomControlModel ccm in MainViewModel.Instance.DynXamlModel.ChildModels)
                    {
                        if (ccm != null)
                        {
                            ccm.Dispose();
                        }
                    }
                    MainViewModel.Instance.DynXamlModel = null;
                }

                milador.evvodor.connection.model.Device d = e.NewDevice;
                // With no new device the setter receives null; it empties the list and returns as
                // long as the engine's selected device is also null.
                if (d == null)
                {
                    NavBarItems = null;
                    return;
                }
                // Without a configuration the previous list contents remain, although the view has
                // already been cleared.
                if (d.Configuration != null)
                {
                    NavBarItems = d.Configuration.NavBarModel;
                    NavBarItemModel nbm = d.Configuration.NavBarModel.FirstOrDefault((nbm_loc) => nbm_loc.IsPreselectedOverride);
                    if (nbm == null)
                    {
                        nbm = d.Configuration.NavBarModel.FirstOrDefault((nbm_loc) => nbm_loc.IsPreselected);
                    }
                    if (nbm != null)
                    {
                        asyncLoadXamlModel(nbm);
                    }
                }
            }
            catch (Exception exc)
            {
                milador.evvodor.core.MessageBox.Show(exc);
            }
        }

        private BindingList<NavBarItemModel> _navBarItems;
        public BindingList<NavBarItemModel> NavBarItems
        {
            get { return _navBarItems; }
            // Deselects the view and notifies the property as null before filtering, so bindings
            // see a reset. If no device is selected the property stays null, whatever value was
            // passed.
            private set
            {
                select(null);
                base.SetNotifyValue<BindingList<NavBarItemModel>>("NavBarItems", ref _navBarItems, null);
                // Filtering reads the engine's currently selected device, not a device passed in.
                milador.evvodor.connection.model.Device d = Engine.Instance.SelectedDevice;
                if(d == null)
                {
                    return;
                }

                BindingList<NavBarItemModel> newList = new BindingList<NavBarItemModel>();
                // Each item runs through a chain of checks. A check that hides it skips to the
                // next item with continue, and only the items that pass every check are added.
                foreach (NavBarItemModel nbim in value)
                {
                    // An item listing MVClasses needs at least one of them among the device's
                    // locally supported classes; for example, requiring {A, B} on a device
                    // supporting {B, C} keeps the item.
                    if (nbim.MustSupportOneMVClass != null)
                    {
                        var hits = d.CommProtDevice.GetSupportedMVClasses(MVOrigin.local).Intersect(nbim.MustSupportOneMVClass);
                        if (hits.Count() == 0)
                        {
                            continue;
                        }
                    }
                    // Hide conditions are looked up by ViewId; a null result means none apply and
                    // only the final commsettings check remains.
                    HideViewConds conds = d.CommProtDevice.LookupHideViewConditions(nbim.ViewId);
                    if (conds != null)
                    {
                        // When IsInFWVersionRanges is true for the device's coded firmware
                        // version, the item is hidden.
                        if (conds.IsInFWVersionRanges(d.CommProtDevice.FirmwareVersionCoded))
                        {
                            continue;
                        }
                        // A comma list of modes, lowercased before matching. 'sofe' hides the item
                        // when OptionSoFe is set, 'service' when OptionService is set, and 'none'
                        // or 'normal' when neither is set; unknown tokens are ignored. A continue
                        // inside the switch only advances this inner loop. Tokens are not trimmed,
                        // so ' normal' counts as unknown. Example: 'service,normal' with only
                        // OptionService true hides the item.
                        if (conds.AppCmdLineParams != null)
                        {
                            bool hide = false;
                            bool optionService = false;
                            bool optionSoFe = false;
                            // Both options default to false when the application property is
                            // absent.
                            if (Application.Current.Properties.Contains("OptionService"))
                            {
                                optionService = (bool)Application.Current.Properties["OptionService"];
                            }
                            if (Application.Current.Properties.Contains("OptionSoFe"))
                            {
                                optionSoFe = (bool)Application.Current.Properties["OptionSoFe"];
                            }
                            foreach (string appMode in conds.AppCmdLineParams.Split(','))
                            {
                                switch (appMode.ToLower())
                                {
                                    case "sofe":
                                        if (!optionSoFe)
                                        {
                                            continue;
                                        }
                                        hide = true;
                                        break;
                                    case "service":
                                        if (!optionService)
                                        {
                                            continue;
                                        }
                                        hide = true;
                                        break;
                                    case "none":
                                    case "normal":
                                        if (!optionSoFe && !optionService)
                                        {
                                            hide = true;
                                        }
                                        break;
                                    default:
                                        continue;
                                }
                            }
                            if (hide)
                            {
                                continue;
                            }
                        }
                        // 'none' hides the item when the device has no display module and
                        // 'present' hides it when one is fitted; other tokens are ignored. For
                        // example, 'present' on a device with HasDisplayModule true hides the
                        // item.
                        if (conds.DisplayModule != null)
                        {
                            bool hide = false;
                            bool optionDisplayModule = d.CommProtDevice.HasDisplayModule;
                            foreach (string appMode in conds.DisplayModule.Split(','))
                            {
                                switch (appMode.ToLower())
                                {
                                    case "none":
                                        if (optionDisplayModule)
                                        {
                                            continue;
                                        }
                                        hide = true;
                                        break;
                                    case "present":
                                        if (!optionDisplayModule)
                                        {
                                            continue;
                                        }
                                        hide = true;
                                        break;
                                    default:
                                        continue;
                                }
                            }
                            if (hide)
                            {
                                continue;
                            }
                        }
                        // The same token rule applies to the Ethernet module, using
                        // HasEthernetModule.
                        if (conds.EthernetModule != null)
                        {
                            bool hide = false;
                            bool optionEthernetModule = d.CommProtDevice.HasEthernetModule;
                            foreach (string appMode in conds.EthernetModule.Split(','))
                            {
                                switch (appMode.ToLower())
                                {
                                    case "none":
                                        if (optionEthernetModule)
                                        {
                                            continue;
                                        }
                                        hide = true;
                                        break;
                                    case "present":
                                        if (!optionEthernetModule)
                                        {
                                            continue;
                                        }
                                        hide = true;
                                        break;
                                    default:
                                        continue;
                                }
                            }
                            if (hide)
                            {
                                continue;
                            }
                        }
                        // With this flag set the item is kept only if GetLogSettings returns true.
                        // Any exception from the query counts as no logging, so it hides the item
                        // rather than aborting the whole rebuild.
                        if (conds.IfLogDataUnsupported)
                        {
                            bool isLoggingAvailable = false;
                            try
                            {
                                LogSettings ls;
                                isLoggingAvailable = d.Port.GetLogSettings(d, out ls);
                            }
                            catch
                            {
                                isLoggingAvailable = false;
                            }
                            if (!isLoggingAvailable)
                            {
                                continue;
                            }
                        }
                        // The device must support measuring the named MVClass. A parse or query
                        // failure counts as unsupported and hides the item.
                        if (!string.IsNullOrWhiteSpace(conds.MeasuredMVClass))
                        {
                            bool devFitsMeasuredMVClass = false;
                            try
                            {
                                MVClass reqMVClass = MVClassHelper.ParseSafe(conds.MeasuredMVClass);
                                devFitsMeasuredMVClass = d.CommProtDevice.SupportsMeasuredMVClass(reqMVClass);
                            }
                            catch
                            {
                                devFitsMeasuredMVClass = false;
                            }
                            if (!devFitsMeasuredMVClass)
                            {
                                continue;
                            }
                        }
                        // Each token that Enum.TryParse accepts, which is case-sensitive here and
                        // also takes numeric strings, is compared with the device's customer
                        // interface protocol. The first match hides the item and ends the scan.
                        if (conds.BusProtocolKind != null)
                        {
                            bool hideBecauseOfBusprotocolkind = false;
                            foreach (string bpk in conds.BusProtocolKind.Split(','))
                            {
                                BusProtocolKind bpkEnum;
                                if (Enum.TryParse(bpk, out bpkEnum))
                                {
                                    if (bpkEnum == d.CommProtDevice.BusProtocolCustomerInterface)
                                    {
                                        hideBecauseOfBusprotocolkind = true;
                                        break;
                                    }
                                }
                            }
                            if (hideBecauseOfBusprotocolkind)
                            {
                                continue;
                            }
                        }
                    }

                    // This check runs for every item, with or without hide conditions: the
                    // communication settings view is dropped when the device's customer bus
                    // protocol is INVALID.
                    if ((d.CommProtDevice.BusProtocolCustomerInterface == BusProtocolKind.INVALID)
                        && (nbim.ViewId == "group.hwconfig.commsettings"))
                    {
                        continue;
                    }
                    
                    newList.Add(nbim);
                }
                // The filtered list replaces the null set earlier, so bindings are notified a
                // second time.
                base.SetNotifyValue<BindingList<NavBarItemModel>>("NavBarItems", ref _navBarItems, newList);
            }
        }

        public ICommand SelectCommand { get; private set; }

        /// <summary>
        /// Item last chosen through select. It keeps its value when select runs with null or a byte
        /// array, or when the user cancels the switch.
        /// </summary>
        private NavBarItemModel _currentNavBarItemModel;

        /// <summary>
        /// Repeats select with the remembered item, so the confirmation prompt and disposal of the
        /// old view happen again. With no remembered item, the view is cleared.
        /// </summary>
        public void ReloadCurrentView()
        {
            select(_currentNavBarItemModel);
        }

        /// <summary>
        /// Drops a repeat of the same object, compared by reference, within 500 ms of the last
        /// accepted one, so a double click triggers one switch. A different object, or the same one
        /// after 500 ms, goes through and restarts the timer.
        /// </summary>
        private void CmdTriggeredSelect(object obj)
        {
            if (_LastCmdTriggeredSelectObj == obj)
            {
                if ((DateTime.UtcNow - _LastCmdTriggeredSelectTS).TotalMilliseconds < 500)
                {
                    return;
                }
            }
            _LastCmdTriggeredSelectObj = obj;
            _LastCmdTriggeredSelectTS = DateTime.UtcNow;
            select(obj);
        }

        /// <summary>
        /// Common view switch for the command, reloading, deselection and the error views. If the
        /// engine reports that switching would abort a running operation, only a Yes answer
        /// continues. Any exception is shown to the user.
        /// </summary>
        private void select(object obj)
        {
            try
            {
                if (!Engine.Instance.IsNavBarViewSwitchingPossible())
                {
                    MessageBoxResult yn = CustomMessageBox.ShowWarnYNC("#CAW:warning.view.switch.aborts.running.operation", "#CAW:question.are.you.sure");
                    if (MessageBoxResult.Yes != yn)
                    {
                        return;
                    }
                }

                if (MainViewModel.Instance.DynXamlModel != null)
                {
                    // Iterates a copy of the child list. The DynXamlModel itself stays in place
                    // until it is replaced below or by the worker.
                    MainViewModel.Instance.DynXamlModel.ChildModels.ToList().ForEach((cm) => cm.Dispose());
                }

                // Finalization runs for every switch, including deselection, and before the new
                // view is built.
                Engine.Instance.FinalizeCalibrationInitializedDevices();
                if (obj != null)
                {
                    // A byte array is a view definition that is parsed and shown at once,
                    // bypassing the worker and _currentNavBarItemModel.
                    if (obj is byte[])
                    {
                        DynXamlModel nm = NavBarItemModelFactory.Instance.FromByteArray((byte[])obj);
                        MainViewModel.Instance.DynXamlModel = nm;
                        return;
                    }
                    // Otherwise the object is either a NavBarItemModel or a DevExpress content
                    // element whose DataContext holds one. Anything else leaves itemModel null, so
                    // the worker finishes with a null result and the view is cleared.
                    NavBarItemModel itemModel = obj as NavBarItemModel;
                    if (itemModel == null)
                    {
                        DXFrameworkContentElement dfce = obj as DXFrameworkContentElement;
                        if (dfce != null)
                        {
                            itemModel = dfce.DataContext as NavBarItemModel;
                        }
                    }
                    // This is recorded before the load starts, so if the worker is busy and drops
                    // the request, it still names the new item.
                    _currentNavBarItemModel = itemModel;
                    asyncLoadXamlModel(itemModel);
                }
                else
                {
                    MainViewModel.Instance.DynXamlModel = null;
                }
            }
            catch (Exception exc)
            {
                milador.evvodor.core.MessageBox.Show(exc);
            }
        }

        /// <summary>
        /// For the four device problem exceptions (replaced, dead, firmware update, error list),
        /// the exception goes to DeviceProblemControlViewModel, the engine's selected item is
        /// cleared, and the locations on the device's port in the computer topology are cleared
        /// when the exception names a device. Any other exception only deselects the view through
        /// select(null).
        /// </summary>
        public void ShowDeviceProblemView(Exception exc)
        {
            if (exc is CommProtExceptionDeviceReplaced)
            {
                DeviceProblemControlViewModel.Instance.SourceException = exc;
                Engine.Instance.SelectedItem = null;
                CommProtExceptionDeviceReplaced cde = (CommProtExceptionDeviceReplaced)exc;
                if (cde.Device != null)
                {
                    ComputerTopologyViewModel.Instance.Ports.FirstOrDefault(p => p.PortName == cde.Device.Port).Locations.Clear();
                }
            }
            else if (exc is CommProtExceptionDeviceDead)
            {
                DeviceProblemControlViewModel.Instance.SourceException = exc;
                Engine.Instance.SelectedItem = null;
                CommProtExceptionDeviceDead edd = (CommProtExceptionDeviceDead)exc;
                if (edd.Device != null)
                {
                    ComputerTopologyViewModel.Instance.Ports.FirstOrDefault(p => p.PortName == edd.Device.Port).Locations.Clear();
                }
            }
            else if (exc is CommProtExceptionFirmwareUpdate)
            {
                DeviceProblemControlViewModel.Instance.SourceException = exc;
                Engine.Instance.SelectedItem = null;
                CommProtExceptionFirmwareUpdate efw = (CommProtExceptionFirmwareUpdate)exc;
                if (efw.Device != null)
                {
                    ComputerTopologyViewModel.Instance.Ports.FirstOrDefault(p => p.PortName == efw.Device.Port).Locations.Clear();
                }
            }
            else if (exc is CommProtExceptionDeviceErrorList)
            {
                DeviceProblemControlViewModel.Instance.SourceException = exc;
                Engine.Instance.SelectedItem = null;
                CommProtExceptionDeviceErrorList del = (CommProtExceptionDeviceErrorList)exc;
                if (del.Device != null)
                {
                    ComputerTopologyViewModel.Instance.Ports.FirstOrDefault(p => p.PortName == del.Device.Port).Locations.Clear();
                }
            }
            else
            {
                select(null);
            }
        }

        /// <summary>
        /// Shows the embedded error list view through select's byte array path; if ExtractResource
        /// returns null, nothing changes.
        /// </summary>
        public void ShowDeviceErrorListView()
        {
            byte[] data = ExtractResource("XmlViews/ViewDeviceErrorList.xml");
            if (data == null)
            {
                return;
            }
            select(data);
        }

        /// <summary>
        /// Opens a resource of the NorveRix assembly by pack URI and reads it into a buffer sized
        /// to the stream length with one Read call. The stream is disposed afterwards.
        /// </summary>
        private static byte[] ExtractResource(string resourceFilename)
        {
            StreamResourceInfo info = Application.GetResourceStream(new Uri("pack://application:,,,/NorveRix;component/" + resourceFilename));
            if (info == null)
            {
                return null;
            }
            using (Stream s = info.Stream)
            {
                if (s == null)
                {
                    return null;
                }
                byte[] data = new byte[s.Length];
                s.Read(data, 0, data.Length);
                return data;
            }
        }

        private readonly BackgroundWorker _loadBgw = new BackgroundWorker();

        /// <summary>
        /// A request made while a load is running is discarded, not queued.
        /// </summary>
        private void asyncLoadXamlModel(NavBarItemModel itemModel)
        {
            if (_loadBgw.IsBusy)
            {
                return;
            }
            _loadBgw.RunWorkerAsync(itemModel);
        }

        /// <summary>
        /// BackgroundWorker raises this on the thread that started it. The parsed model, or null,
        /// replaces the dynamic view. On error the current view is left as it is and the exception
        /// is not shown.
        /// </summary>
        private void _loadBgw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error == null)
            {
                DynXamlModel nm = e.Result as DynXamlModel;
                MainViewModel.Instance.DynXamlModel = nm;
            }
        }

        /// <summary>
        /// Runs on a worker thread and parses the item's ViewDefinition bytes into a DynXamlModel.
        /// With no item or no definition, Result stays null.
        /// </summary>
        private void _loadBgw_DoWork(object sender, DoWorkEventArgs e)
        {
            NavBarItemModel itemModel = e.Argument as NavBarItemModel;
            if ((itemModel != null) && (itemModel.ViewDefinition != null))
            {
                DynXamlModel model = NavBarItemModelFactory.Instance.FromByteArray(itemModel.ViewDefinition);
                e.Result = model;
            }
        }
    }
}
