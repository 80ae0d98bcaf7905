/*
 * Shows a summary of one location: its editable name, a row per device and live measurement values
 * for every probe of those devices. One shared instance owns a BackgroundWorker that reads each
 * probe once per pass. It also owns a DispatcherTimer that, once Start is called, launches a new
 * pass every five seconds. Readings are collected in DoWork and written to the probes'
 * MeasureValue in the completion handler. Assigning LocationModel rebuilds the device rows,
 * SaveNameCommand writes the edited name back to that location, and Reset and Dispose cancel the
 * worker and stop the timer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Windows.Threading;

using QuaviTra.Measurement;

using milador.core;
using milador.evvodor.connection.model;
using milador.evvodor.viewTypes;
using milador.evvodor.controls.connection;

namespace milador.evvodor.controls.model
{
    public class LocationSummaryModel : PropertyNotificationObject, IDisposable
    {
        /// <summary>
        /// Used both as the timer period and as the last argument of each ReadMeasValue call.
        /// </summary>
        private const uint RefreshIntervalMSec = 5000;
        /// <summary>
        /// Guards lazy creation so that concurrent first calls to Instance build only one model.
        /// </summary>
        private static readonly object _lock_instance = new object();
        private static LocationSummaryModel _instance;

        public static LocationSummaryModel Instance
        {
            get
            {
                lock (_lock_instance)
                {
                    if (_instance == null)
                    {
                        _instance = new LocationSummaryModel();
                    }
                }

                return _instance;
            }
        }

        private string _buttonSaveText;
        private string _labelLocationName;

        private readonly IList<CultureAwareString> _listCAS;

        private readonly BackgroundWorker _bgw;
        private readonly DispatcherTimer _timer;

        private LocationViewModel _locationModel;
        private string _locationName;
        private bool _adressColumnVisible;
        private readonly TorvivanBindingList<LocationDeviceModel> _locationDevices = new TorvivanBindingList<LocationDeviceModel>();

        private LocationSummaryModel()
        {
            _listCAS = new List<CultureAwareString>();

            // Registers the resource ids for the save button and the name label against the
            // properties of the same names.
            AddLocalizedString("location.button.save", "ButtonSaveText");
            AddLocalizedString("location.label.name", "LabelLocationName");

            _bgw = new BackgroundWorker();
            _bgw.WorkerSupportsCancellation = true;
            _bgw.WorkerReportsProgress = true;
            _bgw.ProgressChanged += new ProgressChangedEventHandler(_bgw_ProgressChanged);
            _bgw.DoWork += new DoWorkEventHandler(_bgw_DoWork);
            _bgw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(_bgw_RunWorkerCompleted);
            // A first read pass starts right away, while the device list is still empty at
            // construction. Later passes come only from timer ticks after Start.
            _bgw.RunWorkerAsync();

            _timer = new DispatcherTimer();
            _timer.Interval = TimeSpan.FromMilliseconds(RefreshIntervalMSec);
            _timer.Tick += new EventHandler(_timer_Tick);
        }

        /// <summary>
        /// The finalizer requests cancellation of any running pass and then runs the same teardown
        /// as Dispose.
        /// </summary>
        ~LocationSummaryModel()
        {
            if (_bgw != null)
            {
                _bgw.CancelAsync();
            }
            Dispose();
        }

        public string ButtonSaveText
        {
            get
            {
                return _buttonSaveText;
            }
            set
            {
                SetNotifyValue(ref _buttonSaveText, value, "ButtonSaveText");
            }
        }

        public string LabelLocationName
        {
            get
            {
                return _labelLocationName;
            }
            set
            {
                SetNotifyValue(ref _labelLocationName, value, "LabelLocationName");
            }
        }

        public void AddLocalizedString(string resourceId, string propName)
        {
            _listCAS.Add(new CultureAwareString(resourceId, this, propName, null));
        }

        private void _timer_Tick(object sender, EventArgs e)
        {
            // RunWorkerAsync throws while the worker is busy, so a tick during a running pass is
            // dropped. Passes never overlap, and a slow pass just pushes the next one to a later
            // tick.
            if (!_bgw.IsBusy)
            {
                _bgw.RunWorkerAsync();
            }
        }

        private void _bgw_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Applies a single reading passed as user state; any other state object is ignored.
            BackgroundWorkerArgs args = e.UserState as BackgroundWorkerArgs;
            if (args != null)
            {
                args.Probe.MeasureValue = args.Value;
            }
        }

        private void _bgw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Values are written here, through the worker's completion event, rather than from the
            // background thread in DoWork. A pass that failed with an exception writes nothing. A
            // pass that returned early on cancellation never set e.Result, so argsList is null and
            // no probe changes.
            if (!e.Cancelled && e.Error == null)
            {
                if (!e.Cancelled)
                {
                    List<BackgroundWorkerArgs> argsList = e.Result as List<BackgroundWorkerArgs>;
                    if (argsList != null)
                    {
                        foreach (BackgroundWorkerArgs args in argsList)
                        {
                            args.Probe.MeasureValue = args.Value;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Pairs a probe with the value just read for it, carried from DoWork to the completion
        /// handler.
        /// </summary>
        private class BackgroundWorkerArgs
        {
            public double Value
            {
                get;
                set;
            }

            public DeviceProbe Probe
            {
                get;
                set;
            }
        }

        private void _bgw_DoWork(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker bw = sender as BackgroundWorker;
            // Cancellation is checked before and after each device and each probe, so CancelAsync
            // takes effect after at most the read in progress; an early return leaves e.Result
            // unset.
            if (bw.CancellationPending)
            {
                return;
            }

            List<BackgroundWorkerArgs> argsList = new List<BackgroundWorkerArgs>();

            foreach (LocationDeviceModel locdModel in _locationDevices)
            {
                if (bw.CancellationPending)
                {
                    return;
                }

                foreach (DeviceProbe probe in locdModel.Probes)
                {
                    if (bw.CancellationPending)
                    {
                        return;
                    }

                    try
                    {
                        // Reads the probe's value by its class, unit and id. A null result or any
                        // exception, timeouts included, only leaves that probe out of this pass,
                        // so it keeps its previous MeasureValue.
                        MeasValue value = locdModel.DeviceModel.Device.ReadMeasValue(probe.Code.MVClass, probe.Code.MvUnit, probe.Id, RefreshIntervalMSec);

                        if (value != null)
                        {
                            BackgroundWorkerArgs args = new BackgroundWorkerArgs();
                            args.Probe = probe;
                            args.Value = value.Value;
                            argsList.Add(args);
                        }
                    }
                    catch (TimeoutException)
                    {
                    }
                    catch
                    {
                    }

                    if (bw.CancellationPending)
                    {
                        return;
                    }
                }
                
                if (bw.CancellationPending)
                {
                    return;
                }
            }
            // Only a pass that visited every probe publishes its list.
            e.Result = argsList;
        }

        public LocationViewModel LocationModel
        {
            set
            {
                // Old rows are removed through a ToList copy. The address column is then hidden
                // until a device with a bus address above 0 turns it back on.
                foreach (LocationDeviceModel ld in LocationDevices.ToList())
                {
                    LocationDevices.Remove(ld);
                }

                AddressColumnVisible = false;

                _locationModel = value;
                if (_locationModel != null)
                {
                    LocationName = _locationModel.LocationName;
                    // Later renames of the location are mirrored into LocationName through this
                    // handler.
                    _locationModel.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(_locationModel_PropertyChanged);

                    foreach (DeviceViewModel dModel in _locationModel.Devices)
                    {
                        // Each device gets its own row model; with bus addresses 0 and 3, the
                        // second device turns AddressColumnVisible on.
                        LocationDeviceModel ldModel = new LocationDeviceModel() { DeviceModel = dModel };
                        if (dModel.Device.CommProtDevice.BusAddr > 0)
                        {
                            AddressColumnVisible = true;
                        }
                        LocationDevices.Add(ldModel);
                    }
                }
            }
        }

        private void _locationModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "LocationName")
            {
                // A rename on the source overwrites any unsaved edit in LocationName.
                LocationName = _locationModel.LocationName;
            }
        }

        public string LocationName
        {
            get
            {
                return _locationName;
            }
            set
            {
                SetNotifyValue(ref _locationName, value, "LocationName");
            }
        }

        public bool AddressColumnVisible
        {
            get
            {
                return _adressColumnVisible;
            }
            set
            {
                SetNotifyValue(ref _adressColumnVisible, value, "AddressColumnVisible");
            }
        }
        
        private RelayCommand _saveNameCommand;
        public System.Windows.Input.ICommand SaveNameCommand
        {
            get
            {
                if (_saveNameCommand == null)
                {
                    _saveNameCommand = new RelayCommand(delegate(object a)
                    {
                        saveName();
                    },
                    delegate(object b)
                    {
                        return canSavename();
                    });
                }
                return _saveNameCommand;
            }
        }

        private void saveName()
        {
            // Relies on a location being set, which canSavename checks when deciding whether the
            // command can run.
            _locationModel.LocationName = _locationName;
        }

        private bool canSavename()
        {
            // Saving is possible only while a location is set and the edited name differs from the
            // stored one under ordinal, case-sensitive comparison. For example, "Lab" against
            // "lab" allows saving, while "Lab" against "Lab" does not.
            return _locationModel != null && !string.Equals(_locationName, _locationModel.LocationName);
        }

        public TorvivanBindingList<LocationDeviceModel> LocationDevices
        {
            get { return _locationDevices; }
        }

        #region disposing

        public void Dispose()
        {
            // Stops polling first, then detaches the worker handlers; a newly created delegate for
            // the same method and target removes the registered one.
            Reset();
            if (_bgw != null)
            {
                _bgw.ProgressChanged -= new ProgressChangedEventHandler(_bgw_ProgressChanged);
                _bgw.DoWork -= new DoWorkEventHandler(_bgw_DoWork);
                _bgw.RunWorkerCompleted -= new RunWorkerCompletedEventHandler(_bgw_RunWorkerCompleted);
            }
            // Exceptions from detaching the tick handler, stopping the timer or disposing the
            // worker are swallowed, so Dispose does not throw, including when the finalizer calls
            // it.
            try
            {
                _timer.Tick -= new EventHandler(_timer_Tick);
                _timer.Stop();
                _bgw.Dispose();
            }
            catch { }
        }

        public void Reset()
        {
            // Requests cancellation of the current pass and stops the ticks. Start resumes them,
            // with the first new pass after a full five-second interval.
            _bgw.CancelAsync();
            _timer.Stop();
        }

        public void Start()
        {
            _timer.Start();
        }
        #endregion
    }
}
