/*
 * Drives periodic polling for a group of measurement lines through one shared DispatcherTimer.
 * Each MMeasurementModel built with this instance as parent hooks the timer's Tick, TimerStarted
 * and TimerStopped and adds itself to MeasurementLines; if a chart model exists, that line's value
 * and unit events are then routed to the chart. The timer runs only while IsChecked is true and a
 * device is selected. A switch to no device, a change of the main view model's DynXamlModel or
 * unchecking stops it and raises TimerStopped. The filter coefficient is clamped to 1..20 and
 * pushed to every line, and in-range changes of it, like every interval, are stored in Engine for
 * later instances.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Windows.Threading;
using System.Windows.Controls;

using milador.core;
using milador.evvodor.connection;
using milador.evvodor.viewTypes;

using QuaviTra.Measurement;

namespace milador.evvodor.controls.model
{
    /// <summary>
    /// Datenmodell für einen Abschnitt mit Messwerten
    /// </summary>
    public class MultiPeriodicMeasurementModel : ACustomControlModel
    {
        #region members

        /// <summary>
        /// Public so child lines can attach their PullValue trigger to Tick; the interval is 100 ms
        /// for the first run after activation and Interval seconds afterwards.
        /// </summary>
        public readonly DispatcherTimer DispatcherTimer = new DispatcherTimer();

        /// <summary>
        /// True until the first activation; that first start uses a short 100 ms tick plus a
        /// one-shot handler instead of pulling every line immediately.
        /// </summary>
        private bool _initializing = true;

        private string _labelPeriodicMeasurementCheckbox;

        public IList<MVClassOrMVCode> DynMeasurands;

        public IDictionary<MVClass, bool> FilterAllowedMVClass;

        /// <summary>
        /// Seeded from Device at construction and then kept in step by selectedDeviceChanged;
        /// together with IsChecked it decides whether checkTimerActivation starts or stops the
        /// timer.
        /// </summary>
        private bool _selectedDeviceExists;

        private bool _isChecked;
        private int _sliderWidth;

        /// <summary>
        /// Lines add themselves here from their own constructor; the ListChanged handler connects
        /// each added line to the chart.
        /// </summary>
        private readonly BindingList<MMeasurementModel> _measurementLines = new BindingList<MMeasurementModel>();

        /// <summary>
        /// Marigin, Trackbar fügt sich hier ein
        /// </summary>
        private double _maximum;

        /// <summary>
        /// Marigin, Trackbar fügt sich hier ein
        /// </summary>
        private double _minimum;

        /// <summary>
        /// Intervall der Messung
        /// </summary>
        private int _interval;

        /// <summary>
        /// Text über dem Slider
        /// </summary>
        private string _trackbarToolTip;

        /// <summary>
        /// Model des Charts, passend zu dieser Liste, kann aber auch null sein
        /// </summary>
        private readonly MMeasureChartModel _chart;

        private bool _AllowFilterCoefficient;
        private string _LabelFilterCoefficient;
        private string _LabelFilterCoefficient2;
        private string _FilterCoefficientDesciption;
        private string _FilterCoefficientDesciptionHeader;
        /// <summary>
        /// This default is replaced in the constructor by the value stored in Engine, after
        /// clamping.
        /// </summary>
        private int _FilterCoefficient = 10;

        /// <summary>
        /// Raised by checkTimerActivation on each start; child lines use it to reset the time
        /// origin from which their value positions are measured.
        /// </summary>
        public event EventHandler TimerStarted;
        /// <summary>
        /// Raised only when a running timer is stopped; child lines cancel pending reads and clear
        /// their value lists in response.
        /// </summary>
        public event EventHandler TimerStopped;

        private RelayCommand _FilterCoefficientEntered;

        private bool _HidePeriodicMeasurementControls = false;

        #endregion members

        /// <summary>
        /// Model, basiert auf MMeasurementModel,
        /// hauptsächlich für die PeriodMeasure-Controls
        /// </summary>
        /// <param name="name">Name</param>
        /// <param name="chartModel">Model des Charts, passend zu dieser Liste, kann aber auch null sein</param>
        /// <param name="minimum">Margin, Trackbar fügt sich hier ein</param>
        /// <param name="maximum">Marigin, Trackbar fügt sich hier ein</param>
        /// <param name="baseVisibility">Hat für die einzelnne Kontrolle die Visibility, nicht für das gesamte</param>
        public MultiPeriodicMeasurementModel(string name, MMeasureChartModel chartModel, double minimum, double maximum, bool baseVisibility, bool allowFilter, bool hidePeriodicMeasurmentControls)
            : base(name, baseVisibility)
        {
            // Each call pairs a resource key with the name of the property that shows its text;
            // the names given are those of the public properties below.
            AddLocalizedString("periodicmeasurement.checkbox.text", "LabelPeriodicMeasurementCheckbox");

            AddLocalizedString("periodicmeasurement.filtercoefficient.label", "LabelFilterCoefficient");
            AddLocalizedString("periodicmeasurement.filtercoefficient.label2", "LabelFilterCoefficient2");
            AddLocalizedString("periodicmeasurement.filtercoefficient.description", "FilterCoefficientDescription");
            AddLocalizedString("periodicmeasurement.filtercoefficient.description.header", "FilterCoefficientDescriptionHeader");
            _chart = chartModel;
            _measurementLines.ListChanged += _measurementLines_ListChanged;
            _minimum = minimum;
            _maximum = maximum;
            // Only a snapshot; later device switches update it through the handler subscribed on
            // the next line.
            _selectedDeviceExists = Device != null;
            Engine.Instance.SelectedDeviceChanged += selectedDeviceChanged;
            MainViewModel.Instance.PropertyChanged += MainViewModel_PropertyChanged;
            AllowFilterCoefficient = allowFilter;
            // Goes through the clamping setter; no lines exist yet, so only the field and its
            // notification change, and each line later copies the value in its own constructor.
            FilterCoefficient = Engine.MultiPeriodicMeasurement_LastFilterCoefficient;

            HidePeriodicMeasurementControls = hidePeriodicMeasurmentControls;
        }

        public string LabelPeriodicMeasurementCheckbox
        {
            get
            {
                return _labelPeriodicMeasurementCheckbox;
            }
            set
            {
                SetNotifyValue(ref _labelPeriodicMeasurementCheckbox, value, "LabelPeriodicMeasurementCheckbox");
            }
        }

        /// <summary>
        /// Disposereimittlung
        /// </summary>
        protected override void dispose()
        {
            // Each step has its own try so a failure in one still lets the later unsubscribes from
            // Engine and MainViewModel run.
            try
            {
                DispatcherTimer.Stop();
            }
            catch
            {
            }
            try
            {
                // ToList iterates a copy while each line is disposed; a disposed line detaches its
                // handlers from this timer and its events.
                MeasurementLines.ToList().ForEach(ml => ml.Dispose());
            }
            catch
            {
            }
            try
            {
                Engine.Instance.SelectedDeviceChanged -= selectedDeviceChanged;
            }
            catch
            {
            }
            try
            {
                MainViewModel.Instance.PropertyChanged -= MainViewModel_PropertyChanged;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Änderung im VM
        /// wenn neuer DynXMLModel, dann Gerät geändert, Messung stoppen
        /// </summary>
        /// <param name="sender">VM</param>
        /// <param name="e">args</param>
        private void MainViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Polling stops but IsChecked keeps its value, so a later device selection or checkbox
            // toggle can start it again.
            if (e.PropertyName == "DynXamlModel")
            {
                stopTimer();
            }
        }

        /// <summary>
        /// Gerät wird geändert
        /// </summary>
        /// <param name="sender">sender</param>
        /// <param name="e">msngs</param>
        private void selectedDeviceChanged(object sender, SelectedDeviceChangedArgs e)
        {
            // No device: mark it missing and stop; with a device, checkTimerActivation restarts
            // polling only if the checkbox is still on.
            if (e.NewDevice == null)
            {
                _selectedDeviceExists = false;
                stopTimer();
                return;
            }
            _selectedDeviceExists = true;
            checkTimerActivation();
        }

        /// <summary>
        /// Factory für die XML-Control-Verarbeitung
        /// </summary>
        /// <returns>neue Factory</returns>
        public override milador.evvodor.loaddata.customcontrolfactories.ACustomControlFactory GetNewFactory()
        {
            return new milador.evvodor.loaddata.customcontrolfactories.MultiPeriodicMeasurement();
        }

        #region public members

        /// <summary>
        /// ischecked, link
        /// </summary>
        public bool IsChecked
        {
            get
            {
                return _isChecked;
            }
            set
            {
                SetNotifyValue(ref _isChecked, value, "IsChecked");
                // Checking clears the chart before polling resumes; unchecking reaches stopTimer
                // through checkTimerActivation.
                if (IsChecked && _chart != null)
                {
                    _chart.clear();
                }
                checkTimerActivation();
            }
        }

        /// <summary>
        /// breite des sliders
        /// </summary>
        public int SliderWidth
        {
            get
            {
                return _sliderWidth;
            }
            set
            {
                SetNotifyValue(ref _sliderWidth, value, "SliderWidth");
            }
        }

        /// <summary>
        /// maximum des Sliders
        /// </summary>
        public double Maximum
        {
            get { return _maximum; }
        }

        /// <summary>
        /// string form may able to be converted with a converter, but it is possible ...
        /// </summary>
        public string MaximumString
        {
            get
            {
                // Uses the current culture's number format, so 2.5 is shown as 2.5s or 2,5s
                // depending on it.
                return _maximum.ToString() + "s";
            }
        }

        /// <summary>
        /// minimum des sliders
        /// </summary>
        public double Minimum { get { return _minimum; } }

        /// <summary>
        /// string form may able to be converted with a converter, but it is possible ...
        /// </summary>
        public string MinimumString
        {
            get
            {
                return _minimum.ToString() + "s";
            }
        }

        /// <summary>
        /// Interval
        /// </summary>
        public int Interval
        {
            get
            {
                return _interval;
            }
            set
            {
                // The new value is applied to the timer at once and stored in Engine, where
                // PresetInterval reads it back.
                SetNotifyValue(ref _interval, value, "Interval");
                IntervalChanged();
                Engine.MultiPeriodicMeasurement_LastInterval = value;
            }
        }

        /// <summary>
        /// tooltip für den Slider
        /// </summary>
        public string TrackbarToolTip
        {
            get
            {
                return _trackbarToolTip;
            }
            set
            {
                SetNotifyValue(ref _trackbarToolTip, value, "TrackbarToolTip");
            }
        }

        /// <summary>
        /// gemessene werte
        /// </summary>
        public BindingList<MMeasurementModel> MeasurementLines { get { return _measurementLines; } }

        /// <summary>
        /// chartmodel
        /// </summary>
        public MMeasureChartModel Chart { get { return _chart; } }

        /// <summary>
        /// ist ein Chart dabei?
        /// </summary>
        public bool HasChart
        {
            get
            {
                return _chart != null;
            }
        }

        /// <summary>
        /// Voreinstellung des Messintervalles
        /// </summary>
        /// <param name="interval">Intervall</param>
        public void PresetInterval(int interval)
        {
            // -1 in Engine means no interval has been stored; otherwise the stored value wins,
            // e.g. stored 3 with a preset of 10 gives Interval 3.
            if (-1 != Engine.MultiPeriodicMeasurement_LastInterval)
            {
                interval = Engine.MultiPeriodicMeasurement_LastInterval;
            }
            Interval = interval;
        }

        /// <summary>
        /// holt ein Measure-Model anhand des Namens
        /// </summary>
        /// <param name="name">Name des Measurement-Models</param>
        /// <returns>MMeasurementModel</returns>
        public MMeasurementModel GetMMeasurementModelByName(string name)
        {
            // Returns the first line with that name, or null when none matches.
            return MeasurementLines.FirstOrDefault(ml => ml.Name == name);
        }
     
        #endregion public members

        #region private methodes

        /// <summary>
        /// Starten des Timers
        /// </summary>
        private void checkTimerActivation()
        {
            if (IsChecked && _selectedDeviceExists)
            {
                // First activation only: the 100 ms interval makes every line pull almost at once
                // through its Tick handler, and DispatcherTimer_FirstTick then switches to the
                // configured interval.
                if (_initializing)
                {
                    _initializing = false;
                    DispatcherTimer.Interval = new TimeSpan(0, 0, 0, 0, 100);
                    DispatcherTimer.Tick += DispatcherTimer_FirstTick;
                }
                else
                {
                    // Later activations pull every line right away instead of waiting a full
                    // interval; PullValue starts nothing for a line whose previous read is still
                    // running.
                    foreach (MMeasurementModel mm in this.MeasurementLines)
                    {
                        mm.PullValue();
                    }
                }
                DispatcherTimer.Start();
                // Raised on every pass through this branch, also when the timer was already
                // running, e.g. on a device switch while checked.
                EventHandler eh = TimerStarted;
                if (eh != null)
                {
                    eh(this, new EventArgs());
                }
            }
            else
            {
                stopTimer();
            }
        }

        /// <summary>
        /// starten des timers
        /// </summary>
        /// <param name="sender">sender</param>
        /// <param name="e">eventargs</param>
        private void DispatcherTimer_FirstTick(object sender, EventArgs e)
        {
            // Removes itself so it runs on the first tick only.
            DispatcherTimer.Tick -= DispatcherTimer_FirstTick;
            IntervalChanged();
        }

        /// <summary>
        /// stoppt den timer
        /// </summary>
        internal void stopTimer()
        {
            // The guard means TimerStopped fires only when polling was actually running, so child
            // lines do not clear their values on a repeated stop.
            if (DispatcherTimer.IsEnabled)
            {
                DispatcherTimer.Stop();
                EventHandler eh2 = TimerStopped;
                if (eh2 != null)
                {
                    eh2(this, new EventArgs());
                }
            }
        }

        /// <summary>
        /// intervall geändert
        /// </summary>
        private void IntervalChanged()
        {
            // Hours and minutes are zero, so Interval counts whole seconds; Interval 5 gives a
            // 5-second tick and the tooltip "5 s".
            DispatcherTimer.Interval = new TimeSpan(0, 0, Interval);
            TrackbarToolTip = DispatcherTimer.Interval.TotalSeconds.ToString() + " s";
        }

        /// <summary>
        /// MMeasureModels wurden geändert,
        /// also muss die Chartdarstellung ggf angepasst werden
        /// </summary>
        /// <param name="sender">sender</param>
        /// <param name="e">changeevents</param>
        private void _measurementLines_ListChanged(object sender, ListChangedEventArgs e)
        {
            // Only additions are handled, and only when a chart exists; the chart then receives
            // each arriving value and each unit change of the new line.
            if (e.ListChangedType == ListChangedType.ItemAdded)
            {
                if (_chart != null)
                {
                    MMeasurementModel mmm = _measurementLines[e.NewIndex];

                    mmm.MeasureValueArrived += _chart.newModel_MeasureValueArrived;
                    mmm.UnitChanged += _chart.model_unitChanged;
                }
            }
        }

        #endregion private methodes

        /// <summary>
        /// Set from the constructor's allowFilter and bound by the view; whether values are
        /// actually filtered is decided per line.
        /// </summary>
        public bool AllowFilterCoefficient
        {
            get
            {
                return _AllowFilterCoefficient;
            }
            set
            {
                SetNotifyValue(ref _AllowFilterCoefficient, value, "AllowFilterCoefficient");
            }
        }

        public string LabelFilterCoefficient
        {
            get
            {
                return _LabelFilterCoefficient;
            }
            set
            {
                SetNotifyValue(ref _LabelFilterCoefficient, value, "LabelFilterCoefficient");
            }
        }

        public string LabelFilterCoefficient2
        {
            get
            {
                return _LabelFilterCoefficient2;
            }
            set
            {
                SetNotifyValue(ref _LabelFilterCoefficient2, value, "LabelFilterCoefficient2");
            }
        }

        public string FilterCoefficientDescription
        {
            get
            {
                return _FilterCoefficientDesciption;
            }
            set
            {
                SetNotifyValue(ref _FilterCoefficientDesciption, value, "FilterCoefficientDescription");
            }
        }

        public string FilterCoefficientDescriptionHeader
        {
            get
            {
                return _FilterCoefficientDesciptionHeader;
            }
            set
            {
                SetNotifyValue(ref _FilterCoefficientDesciptionHeader, value, "FilterCoefficientDescriptionHeader");
            }
        }

        public int FilterCoefficient
        {
            get
            {
                return _FilterCoefficient;
            }
            set
            {
                // Values below 1 become 1 and above 20 become 20; these clamped cases always
                // notify and push to every line but do not write Engine, e.g. 25 gives 20 on each
                // line.
                if (value < 1)
                {
                    _FilterCoefficient = 1;
                    NotifyPropertyChanged("FilterCoefficient");
                    foreach (MMeasurementModel mm in MeasurementLines) mm.FilterCoefficient = 1;
                }
                else if (value > 20)
                {
                    _FilterCoefficient = 20;
                    NotifyPropertyChanged("FilterCoefficient");
                    foreach (MMeasurementModel mm in MeasurementLines) mm.FilterCoefficient = 20;
                }
                else if (SetNotifyValue(ref _FilterCoefficient, value, "FilterCoefficient"))
                {
                    // Kept in Engine, so the next page with a chart starts with this factor.
                    Engine.MultiPeriodicMeasurement_LastFilterCoefficient = value;
                    // This branch runs only when SetNotifyValue returns true, and it copies the
                    // new factor to every current line.
                    foreach (MMeasurementModel mm in MeasurementLines)
                    {
                        mm.FilterCoefficient = value;
                    }
                }
            }
        }

        public System.Windows.Input.ICommand FilterCoefficientEntered
        {
            get
            {
                // Created lazily on first access and reused, so bindings get the same command
                // instance each time.
                if (_FilterCoefficientEntered == null)
                {
                    _FilterCoefficientEntered = new RelayCommand(new Action<object>((object a) =>
                    {
                        ChangeFilterCoefficient(a);
                    }));
                }
                return _FilterCoefficientEntered;
            }
        }

        private void ChangeFilterCoefficient(object param)
        {
            int res;
            // Only string parameters that parse as int are accepted; "abc" or a non-string is
            // ignored, and "-3" ends up as 1 through the setter's clamp.
            if (param != null && param is string && int.TryParse((param as string), out res))
            {
                this.FilterCoefficient = res;
            }
        }

        /// <summary>
        /// Set from the constructor argument and exposed for binding with change notification.
        /// </summary>
        public bool HidePeriodicMeasurementControls
        {
            get
            {
                return _HidePeriodicMeasurementControls;
            }
            set
            {
                SetNotifyValue(ref _HidePeriodicMeasurementControls, value, "HidePeriodicMeasurementControls");
            }
        }
    }
}
