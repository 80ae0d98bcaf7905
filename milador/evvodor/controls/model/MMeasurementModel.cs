using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Linq;
using System.ComponentModel;

using milador.evvodor.error;
using milador.evvodor.wrapper;
using milador.evvodor.loaddata.customcontrolfactories;
using milador.evvodor.viewTypes;


namespace milador.evvodor.controls.model
{
    /// <summary>
    /// Modell zu einer MMeasurementView
    /// </summary>
    public class MMeasurementModel : ACustomControlModel
    {
        #region members

        /// <summary>
        /// Time origin for the x values of readings. It is set when the parent timer starts, so a
        /// reading requested 5.5 s after that start is stored at 5.5.
        /// </summary>
        private DateTime _beginOfMeasurement;
        /// <summary>
        /// Taken when a request starts, not when it completes. Only one request runs at a time, so
        /// each completion pairs with this value.
        /// </summary>
        private DateTime _lastPullValueStart;
        /// <summary>
        /// Counts consecutive failed reads. Any non-null reading resets it to 0.
        /// </summary>
        private int _timeoutCounter;
        /// <summary>
        /// Running average used for the tendency. It is null until the first reading after
        /// construction or after a unit change.
        /// </summary>
        private double? _meanValue;

        private readonly int _probeId;

        private readonly MultiPeriodicMeasurementModel _parent = null;

        /// <summary>
        /// Holds at most one worker. PullValue refuses to start another while one is pending, and
        /// the completion handler removes it.
        /// </summary>
        private readonly List<BackgroundWorker> _backgroundWorkers = new List<BackgroundWorker>();
        private readonly BindingList<MeasureValue> _measureValues = new BindingList<MeasureValue>();
        private MVUnit _selectedUnit;
        private readonly CultureAwareString _rawLabel;
        private string _label;
        private readonly string _chartAxisName; //achse, die im Chart diesem messwert zugeordnet wird
        private readonly MVClass _mvClass;
        private bool _chartVisible = true;
        private string _textContent;
        private string _displayFormat;
        private double _minValue;
        private double _maxValue;
        private double _rawValue;

        private bool _allowFilter = false;

        /// <summary>
        /// Tendenz des gemessenen Wertes
        /// </summary>
        private TendencyEnum _tendency;

        public enum TendencyEnum
        {
            DOWN,
            EQUAL,
            UP
        }

        /// <summary>
        /// Snapshot of class, unit and probe, taken on the UI thread when a request starts, so the
        /// worker reads fixed values.
        /// </summary>
        private struct bgw_measure_param
        {
            public MVClass mvclass;
            public MVUnit mvunit;
            public int probeId;
        }

        /// <summary>
        /// Event bei Wertanfage
        /// </summary>
        public event MeasureValueArrivedEventHandler MeasureValueArrived;

        /// <summary>
        /// Event bei Unit Wechsel
        /// </summary>
        public event UnitChangedEventHandler UnitChanged;

        #endregion members

        /// <summary>
        /// Smoothing factor N for readings. A value of 1 or less turns smoothing off.
        /// </summary>
        public int FilterCoefficient { get; set; } = 10;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="name">Name</param>
        /// <param name="mvClass">Sorte</param>
        /// <param name="probeId">ProbeId</param>
        /// <param name="parent">Parent View Model Objekt</param>
        /// <param name="labelKey">Key für Ressourcendatei zur Generierung des Labels</param>
        /// <param name="axisName">Name der Y-Achse im Chart, die diesem MeasurementModel zugeordnet ist</param>
        /// <param name="baseVisibility">sichtbarkeit</param>
        /// <param name="allowFilter">Wert filtern</param>
        public MMeasurementModel(string name, MVClass mvClass, int probeId,
                                 MultiPeriodicMeasurementModel parent,
                                 string labelKey,
                                 string axisName,
                                 bool baseVisibility,
                                 bool allowFilter)
            : base(name, baseVisibility)
        {
            // Without an explicit key, the label comes from the measurand class's resource key.
            if (string.IsNullOrWhiteSpace(labelKey))
            {
                labelKey = mvClass.GetStringResourceKey();
            }
            _rawLabel = new CultureAwareString(labelKey);
            _rawLabel.PropertyChanged += _label_PropertyChanged;

            _parent = parent;
            _mvClass = mvClass;
            _probeId = probeId;

            // Without a parent, no timer drives this model, and PullValue must be called directly.
            if (parent != null)
            {
                // The parent passes later changes on; this takes the factor it already holds.
                FilterCoefficient = parent.FilterCoefficient;
                parent.DispatcherTimer.Tick += _dispatcherTimer_Tick;
                parent.TimerStarted += parent_TimerStarted;
                parent.TimerStopped += parent_TimerStopped;
                // Adding to the parent's list makes the parent attach the chart handlers. They are
                // attached before _on_UnitChanged below and therefore run before it.
                parent.MeasurementLines.Add(this);
            }

            _measureValues.ListChanged += _measureValues_ListChanged;

            _chartAxisName = axisName;

            // SelectedUnit is still null here, so the unit part of the label stays empty until a
            // unit is set.
            setDisplayLabel();

            UnitChanged += _on_UnitChanged;

            // The enum default would be DOWN, so start with EQUAL.
            Tendency = TendencyEnum.EQUAL;

            _allowFilter = allowFilter;
        }

        /// <summary>
        /// Reagieren auf label-Änderung
        /// </summary>
        /// <param name="sender">sender</param>
        /// <param name="e">EventArgs</param>
        private  void _label_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only a change of the displayed text, e.g. after a culture switch, requires the label
            // to be rebuilt.
            if (e.PropertyName == "StringRepresentation")
            {
                setDisplayLabel();
            }
        }

        /// <summary>
        /// Ressourcen freigeben
        /// </summary>
        protected override void dispose()
        {
            try
            {
                // Clear raises a Reset, which the list handler ignores, so no tendency or chart
                // event is raised here.
                _measureValues.Clear();
            }
            catch
            {
            }
            try
            {
                _backgroundWorkers.AsParallel().ForAll(bgw => bgw.CancelAsync());
            }
            catch
            {
            }

            _measureValues.ListChanged -= _measureValues_ListChanged;

            // Detach from the parent's timer and start/stop events so they no longer call into
            // this model.
            if (_parent != null)
            {
                _parent.DispatcherTimer.Tick -= _dispatcherTimer_Tick;
                _parent.TimerStarted -= parent_TimerStarted;
                _parent.TimerStopped -= parent_TimerStopped;
            }
        }

        /// <summary>
        /// Factory
        /// </summary>
        /// <returns>null</returns>
        public override ACustomControlFactory GetNewFactory()
        {
            return null;
        }

        #region public members

        /// <summary>
        /// Messwerte selbst
        /// </summary>
        public BindingList<MeasureValue> MeasureValues
        {
            get
            {
                return _measureValues;
            }
        }
        /// <summary>
        /// Ausgewählte Einheit
        /// </summary>
        public MVUnit SelectedUnit
        {
            get
            {
                return _selectedUnit;
            }
            set
            {
                // UnitChanged is raised on every set, even when the value does not change. From is
                // null on the first assignment.
                MVUnit old = _selectedUnit;
                SetNotifyValue(ref _selectedUnit, value, "SelectedUnit");
                UnitChangedEventHandler cpc = UnitChanged;
                if (cpc != null)
                {
                    cpc(this, new UnitChangedEventArgs { From = old, To = value });
                }
            }
        }

        public CultureAwareString RawLabel { get { return _rawLabel; } }

        /// <summary>
        /// Zusammenbau der Anzeige des labels in der seitlichen Liste
        /// </summary>
        private void setDisplayLabel()
        {
            // Example: label text "T" and a unit whose string form is "K" give "T [K]".
            Label = string.Format("{0} [{1}]", RawLabel?.StringRepresentation, SelectedUnit);
        }

        /// <summary>
        /// Label-text
        /// </summary>
        public string Label
        {
            get
            {
                return _label;
            }
            set
            {
                SetNotifyValue(ref _label, value, "Label");
            }
        }
        /// <summary>
        /// liste mit verfügbaren Units passend zur MV-Sorte
        /// </summary>
        public List<MVUnit> AvailableUnits
        {
            get
            {
                return _mvClass.AvailableUnits;
            }
        }
        /// <summary>
        /// Achse, die diesem Messwert im Chart zugeordnet wird
        /// </summary>
        public string ChartAxisName { get { return _chartAxisName; } }

        /// <summary>
        /// Sorte für die Messungen
        /// </summary>
        public MVClass MVClass { get { return _mvClass; } }

        /// <summary>
        /// letzter gemessener Wert als Text
        /// </summary>
        public string TextContent
        {
            get
            {
                return _textContent;
            }
            set
            {
                SetNotifyValue(ref _textContent, value, "TextContent");
            }
        }

        /// <summary>
        /// Format zur Anzeige des Messwertes
        /// kann, wenn nicht gesetzt, mit Hilfe der aktuellen MV-Einheit ermittelt werden
        /// </summary>
        public string DisplayFormat
        {
            get
            {
                // With no explicit format, the format is looked up from the current unit on every
                // read, so SelectedUnit must be set by then.
                if (string.IsNullOrWhiteSpace(_displayFormat))
                {
                    return Device.CommProtDevice.GetDefaultStringFormat(this.SelectedUnit.Code);
                }
                return _displayFormat;
            }
            set //optional, kann weggelassen werden
            {
                _displayFormat = value;
            }
        }
        /// <summary>
        /// der minimal gemessene Wert seit Start der messung
        /// </summary>
        public double MinValue
        {
            get
            {
                return _minValue;
            }
            set
            {
                SetNotifyValue(ref _minValue, value, "MinValue");
            }
        }

        /// <summary>
        /// der maximal gemessene wert seit Start der messung
        /// </summary>
        public double MaxValue
        {
            get
            {
                return _maxValue;
            }
            set
            {
                SetNotifyValue(ref _maxValue, value, "MaxValue");
            }
        }

        /// <summary>
        /// letzter gemessener Wert als Zahl
        /// </summary>
        public double RawValue
        {
            get
            {
                return _rawValue;
            }
            set
            {
                SetNotifyValue(ref _rawValue, value, "RawValue");
                // The text is rebuilt on every assignment, even when the value is unchanged.
                updateText();
            }
        }

        /// <summary>
        /// ist das Chart sichtbar?
        /// </summary>
        public bool ChartVisible
        {
            get
            {
                return _chartVisible;
            }
            set
            {
                SetNotifyValue(ref _chartVisible, value, "ChartVisible");
            }
        }

        /// <summary>
        /// Werttendenz
        /// </summary>
        public TendencyEnum Tendency
        {
            get
            {
                return _tendency;
            }
            set
            {
                SetNotifyValue(ref _tendency, value, "Tendency");
            }
        }

        #endregion public members

        #region public methodes

        /// <summary>
        /// holt den letzten messwert
        /// </summary>
        /// <returns>true, wenn wert abgefragt wird</returns>
        public bool PullValue()
        {
            // A request is still pending, so this tick is skipped instead of queued. A slow device
            // therefore never accumulates requests.
            if (_backgroundWorkers.Count > 0)
            {
                return false;
            }
            _lastPullValueStart = DateTime.UtcNow;
            try
            {
                bgw_measure_param p = new bgw_measure_param
                {
                    mvclass = _mvClass,
                    mvunit = _selectedUnit,
                    probeId = _probeId,
                };

                BackgroundWorker measureValueBGW = new BackgroundWorker { WorkerSupportsCancellation = true };
                measureValueBGW.DoWork += _measureValueBGW_DoWork;
                measureValueBGW.RunWorkerCompleted += _measureValueBGW_RunWorkerCompleted;
                _backgroundWorkers.Add(measureValueBGW);
                measureValueBGW.RunWorkerAsync(p);
            }
            catch (ArgumentException e)
            {
                // An ArgumentException while setting up the worker is shown to the user and
                // reported as no request.
                MessageBox.Show(e.Message);
                return false;
            }
            return true;
        }

        #endregion public methodes

        #region private methodes

        /// <summary>
        /// Timer tick
        /// </summary>
        /// <param name="sender">sender</param>
        /// <param name="e">EventArgs</param>
        private void _dispatcherTimer_Tick(object sender, EventArgs e)
        {
            this.PullValue();
        }

        /// <summary>
        /// aktueller Wert wird benachrichtigt, wenn er sich ändert. Dann wird auch der angezeigte text angepasst
        /// </summary>
        private void updateText()
        {
            TextContent = string.Format(this.DisplayFormat, RawValue);
        }

        /// <summary>
        /// Reaktion auf Einheitenwechsel
        /// </summary>
        /// <param name="sender">sende</param>
        /// <param name="e">EventArgs</param>
        private void _on_UnitChanged(object sender, UnitChangedEventArgs e)
        {
            _minValue = 0; //damit bei min-Wert-Änderung nicht groß geprüft werden muss ob der min-Wert gültig ist lieber nullen
            _maxValue = 0; //ditto bei max
            // The old average is in the old unit, so the next reading starts a new one.
            _meanValue = null;

            setDisplayLabel();

            // The device is told only about a real change. The first assignment (From null) is not
            // sent.
            if (e.From != null && e.From.Code != e.To.Code)
            {
                Device.CommProtDevice.SetUserSelectedMVCode(QuaviTra.Measurement.MVEnumerator.GetClass(e.To.Code), e.To.Code);
            }
        }

        /// <summary>
        /// aktualisiert getprüft den letzten Wert dahingehend, dass mindestens bzw. max-wert gesetzt wurden
        /// </summary>
        /// <param name="mv">letzter Wert</param>
        private void calcMinMax(MeasureValue mv)
        {
            double val = mv.Value;
            // This runs after the reading was added, so a count of 1 means the first reading since
            // the last Clear. That reading initialises both bounds.
            if (_measureValues.Count == 1)
            {
                if (val > 0)
                {
                    MaxValue = val;
                    MinValue = val;
                }
                else
                {
                    MinValue = val;
                    MaxValue = val;
                }

            }
            else
            {
                // else-if is enough: with minimum not above maximum, one value cannot exceed the
                // maximum and fall below the minimum at once.
                if (val > MaxValue)
                {
                    MaxValue = val;
                }
                else if (val < MinValue)
                {
                    MinValue = val;
                }
            }
        }

        /// <summary>
        /// Wert wurde abgefragt
        /// </summary>
        /// <param name="sender">sender</param>
        /// <param name="e">EventArgs</param>
        private void _measureValueBGW_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            BackgroundWorker bgw = sender as BackgroundWorker;
            try
            {
                // Error must be checked before Result, because Result throws when the worker ended
                // with an exception.
                if (e.Error != null) //fehler bei Wertanforderung
                {
                    return;
                }

                if (bgw != null && bgw.CancellationPending) //Abbruch angefordert, Wert verwerfen
                {
                    return;
                }

                if (e.Result == null) //kein Wert ermittelt
                {
                    return;
                }

                if (e.Cancelled) //wenn bei DoWork Abbruch angefordert wird, hat Result den Wert Null
                {
                    return;
                }
                // A successful reading withdraws an error reported earlier for this control.
                if (_error != null)
                {
                    ErrorCollector.Instance.Remove(_error);
                    _error = null;
                }

                QuaviTra.Measurement.MeasValue mv = e.Result as QuaviTra.Measurement.MeasValue;
                if (mv != null)
                {
                    // Exponential smoothing: new = (N-1)/N · previous + 1/N · reading. Example:
                    // N=10, previous 20.0, reading 30.0 gives 18.0 + 3.0 = 21.0. Smoothing begins
                    // with the third reading since the last Clear. mv.Value is overwritten, so the
                    // stored reading and the chart get the smoothed value.
                    if (_allowFilter && FilterCoefficient > 1 && MeasureValues.Count > 1 && _meanValue.HasValue)
                    {
                        mv.Value = ((FilterCoefficient - 1.0) / (FilterCoefficient) * RawValue) + (1.0 / (FilterCoefficient) * mv.Value);
                    }

                    // RawValue is set before the list Add, so the text is updated before the
                    // tendency, min/max and chart handlers run.
                    RawValue = mv.Value;
                    // The unit comes from the reading's own code, which DoWork may have aligned
                    // with the currently selected unit.
                    MeasureValue measureValue = new MeasureValue(mv, (_lastPullValueStart - _beginOfMeasurement).TotalSeconds, this.ChartAxisName, MVUnit.FromCommProtMvCode(mv.Code), this);
                    MeasureValues.Add(measureValue);
                }
            }
            finally
            {
                // The worker is always removed, so the next PullValue can start, also after errors
                // or empty results.
                _backgroundWorkers.Remove(bgw);
            }
        }

        /// <summary>
        /// Ansforderung des nächsten Wertes
        /// </summary>
        /// <param name="sender">sender</param>
        /// <param name="e">EventArgs</param>
        private void _measureValueBGW_DoWork(object sender, DoWorkEventArgs e)
        {
            // Runs on a worker thread. It uses the snapshot and reads _selectedUnit only to detect
            // a unit change made meanwhile.
            bgw_measure_param p = (bgw_measure_param)e.Argument;
            if (!((BackgroundWorker)sender).CancellationPending && Device != null)
            {
                try
                {
                    // Only the first line of the parent revives the device, after every second
                    // consecutive failure of that line (2, 4, 6 ...).
                    if (_parent != null && _parent.MeasurementLines.Count > 0 && this == _parent.MeasurementLines[0])
                    {
                        if (_timeoutCounter > 0 && _timeoutCounter % 2 == 0)
                        {
                            Device.RevitalizeDevice();
                        }
                    }
                    //messwert holen
                    QuaviTra.Measurement.MeasValue mv = Device.ReadMeasValue(p.mvclass, p.mvunit, p.probeId, 0);
                    // The unit was changed while this request was running, so the reading gets the
                    // code of the unit now selected.
                    if (_selectedUnit != p.mvunit && mv != null)
                    {
                        //ggf. aktuelle Einheit setzen (für die anderen MMeasurementModels), die in diesem Bearbeitungszeug hier als Argument mitgegeben wurde:
                        MVCode mvcode = MVCode.Get(p.mvclass, _selectedUnit);
                        mv.EnsureMVCode(mvcode.CommProtMvCode);
                    }
                    e.Result = mv;
                    if (mv != null)
                    {
                        _timeoutCounter = 0;
                    }
                }
                catch
                {
                    // The exception leaves Result null, so the completion handler drops this
                    // round.
                    _timeoutCounter++;
                }
            }
        }

        private void _measureValues_ListChanged(object sender, ListChangedEventArgs e)
        {
            if (e.ListChangedType == ListChangedType.ItemAdded)
            {
                // Only additions are evaluated. Clear and other changes leave tendency, min/max
                // and listeners untouched.
                MeasureValue mv = _measureValues[e.NewIndex];
                if (!_meanValue.HasValue)
                {
                    // The first reading seeds the average. With a non-negative epsilon it yields
                    // EQUAL.
                    _meanValue = mv.Value;
                }

                double epsilon = Device.CommProtDevice.GetEpsilonForTendency(mv.CommProtValue);
                // The average moves halfway to the new reading, so value minus mean is half the
                // jump. Example: mean 20, reading 24 gives mean 22. With epsilon 1.5 the tendency
                // is UP; with epsilon 2.5 it is EQUAL.
                _meanValue = (_meanValue.Value / 2.0) + (mv.Value / 2.0);


                if (mv.Value < (_meanValue - epsilon))
                {
                    Tendency = TendencyEnum.DOWN;
                }
                else if (mv.Value > (_meanValue + epsilon))
                {
                    Tendency = TendencyEnum.UP;
                }
                else
                {
                    Tendency = TendencyEnum.EQUAL;
                }

                calcMinMax(mv);

                // Raised last, so subscribers such as the chart see tendency and bounds already
                // updated.
                MeasureValueArrivedEventHandler c = MeasureValueArrived;
                if (c != null)
                {
                    c(this, new MeasureValueArrivedEventArgs(mv));
                }
            }
        }

        /// <summary>
        /// reaktion auf Messstop am Parent
        /// </summary>
        /// <param name="sender">sender</param>
        /// <param name="e">EventArgs</param>
        public void parent_TimerStopped(object sender, EventArgs e)
        {
            // Requests stop and readings are cleared, so the next run starts with a fresh first
            // value for min/max and for the filter.
            _backgroundWorkers.AsParallel().ForAll(bgw => bgw.CancelAsync());
            _measureValues.Clear();
        }

        /// <summary>
        /// Reaktion auf Messstart am Parent
        /// </summary>
        /// <param name="sender">sender</param>
        /// <param name="e">EventArgs</param>
        public void parent_TimerStarted(object sender, EventArgs e)
        {
            // Time origin for the x values of the run that starts now.
            _beginOfMeasurement = DateTime.UtcNow;
        }

        #endregion private methodes
    }
}
