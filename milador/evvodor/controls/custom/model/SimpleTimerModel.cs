/*
 * Countdown model for a timer control. The duration is read from the XML "Duration" attribute or
 * passed in, and its whole seconds become the progress maximum. The StartTimer command starts a
 * one-second DispatcherTimer, and each tick advances the progress value, the percentage and the
 * remaining time. When the count reaches the maximum, the timer stops and the control reports
 * ready. Finishing is raised only once ExecuteAction has been called and either skipping is
 * allowed or the time is up, so the two may arrive in either order.
 */
using System;
using System.Globalization;
using System.Windows.Input;
using System.Windows.Threading;
using System.Xml.XPath;
using milador.core;
using milador.evvodor.controls.model;
using milador.evvodor.loaddata.customcontrolfactories;
using milador.evvodor.viewTypes;
using QuaviTra;

namespace milador.evvodor.controls.custom.model
{
    /// <summary>
    /// Timer Model
    /// </summary>
    public class SimpleTimerModel : ACustomControlModel
    {
        private static readonly TimeSpan _ticklength = TimeSpan.FromSeconds(1);
        private string _labelTimerRestzeit;
        private bool _timeleftVisible;
        private bool _buttonVisible = true;
        private CultureAwareString _buttonText;
        private CultureAwareString _label;
        private TimeSpan _timeleft;
        private readonly TimeSpan _duration;
        private int _maximum;
        private int _currentValue = 0;
        private bool _allowSkip;
        private bool _timesUp = false;
        private bool _executeActionCalled = false;
        private double _currentPerc = 0;

        private readonly DispatcherTimer _timer;
        private RelayCommand _startTimer;

        /// <summary>
        /// The duration is parsed with the invariant culture, so "00:01:30" gives 90 seconds.
        /// </summary>
        public SimpleTimerModel(XPathNavigator stdnavi, string name, bool baseVisibility)
            : this(name, TimeSpan.Parse(stdnavi.GetAttribute("Duration", string.Empty), CultureInfo.InvariantCulture), baseVisibility)
        {

        }

        public SimpleTimerModel(string name, TimeSpan duration, bool baseVisibility) : base(name, baseVisibility)
        {
            AddLocalizedString("timer.label.restzeit", "LabelTimerRestzeit");
            this._duration = duration;
            // Fractional seconds are dropped, so 90.7 seconds gives a maximum of 90 ticks.
            _maximum = (int)duration.TotalSeconds;
            TimeLeft = duration;
            _timer = new DispatcherTimer { Interval = _ticklength };
            _timer.Tick += _timer_Tick;
        }

        public override bool ParseXmlConfig(XPathNavigator stdnavi, XPathNavigator rootNavigator)
        {
            // Returns false without reading any attribute when there is no device or the device
            // has no CommProtDevice.
            if (Device == null || null == Device.CommProtDevice) return false;
            string labelstrid = stdnavi.GetAttribute("Label_strid", string.Empty);
            Label = new CultureAwareString(labelstrid);
            try
            {
                string labelbuttonstrid = stdnavi.GetAttribute("ButtonText_strid", string.Empty);
                // An empty or missing ButtonText_strid falls back to the "timer.button.start" key.
                if (!string.IsNullOrEmpty(labelbuttonstrid))
                {
                    ButtonText = new CultureAwareString(labelbuttonstrid);
                }
                else
                {
                    ButtonText = new CultureAwareString("timer.button.start");
                }
            }
            catch
            {
                //ok no button text attribute set
            }
            // AllowSkip defaults to false when the attribute is absent.
            AllowSkip = stdnavi.GetAttributeAsBool("AllowSkip", false);
            return true;
        }

        public string LabelTimerRestzeit
        {
            get { return _labelTimerRestzeit; }
            set
            {
                SetNotifyValue(ref _labelTimerRestzeit, value);
            }
        }

        public bool TimeleftVisible
        {
            get { return _timeleftVisible; }
            set
            {
                SetNotifyValue(ref _timeleftVisible, value);
            }
        }

        public bool ButtonVisible
        {
            get { return _buttonVisible; }
            set
            {
                SetNotifyValue(ref _buttonVisible, value);
            }
        }

        public CultureAwareString ButtonText
        {
            get { return _buttonText; }
            set
            {
                SetNotifyValue(ref _buttonText, value);
            }
        }


        public CultureAwareString Label
        {
            get { return _label; }
            set
            {
                SetNotifyValue(ref _label, value);
            }
        }

        public TimeSpan TimeLeft
        {
            get { return _timeleft; }
            set
            {
                SetNotifyValue(ref _timeleft, value);
            }
        }

        public TimeSpan Duration
        {
            get { return _duration; }
        }

        public int Maximum
        {
            get { return _maximum; }
            set
            {
                SetNotifyValue(ref _maximum, value);
            }
        }

        public int CurrentValue
        {
            get { return _currentValue; }
            set
            {
                SetNotifyValue(ref _currentValue, value);
            }
        }

        /// <summary>
        /// Setting this also sets CanExecute to the same value, so without skipping the control
        /// reports it can proceed only after the tick handler sets CanExecute true at the end.
        /// </summary>
        public bool AllowSkip
        {
            get { return _allowSkip; }
            set
            {
                SetNotifyValue(ref _allowSkip, value);
                CanExecute = AllowSkip;
            }
        }

        public bool TimesUp
        {
            get { return _timesUp; }
            set
            {
                SetNotifyValue(ref _timesUp, value);
            }
        }

        /// <summary>
        /// Stopping the timer and unhooking Tick sit in separate try blocks, so a failure in one
        /// still lets the other run.
        /// </summary>
        protected override void dispose()
        {
            try
            {
                _timer.Stop();
            }
            catch { }
            try
            {
                _timer.Tick -= _timer_Tick;
            }
            catch { }
        }


        public override ACustomControlFactory GetNewFactory()
        {
            return new SimpleTimer();
        }

        /// <summary>
        /// Records the request and finishes immediately only if skipping is allowed or the time is
        /// already up; otherwise the last tick completes it.
        /// </summary>
        public override void ExecuteAction()
        {
            _executeActionCalled = true;
            checkForProceed();
        }

        /// <summary>
        /// With a 3-second duration the ticks give CurrentValue 1, 2, 3 and TimeLeft 2 s, 1 s, 0 s,
        /// and the third tick ends the countdown. A maximum of 0 ends it on the first tick.
        /// </summary>
        void _timer_Tick(object sender, System.EventArgs e)
        {
            CurrentValue += 1;
            calcPerc();
            TimeLeft = _timeleft.Subtract(_ticklength);

            if (CurrentValue >= _maximum)
            {
                _timesUp = true;
                _timer.Stop();
                CanExecute = true;
                ThrowControlReadyEvent(this, new EventArgs());
                checkForProceed();
            }
        }

        private void checkForProceed()
        {
            if (_executeActionCalled)
            {
                if (AllowSkip || _timesUp)
                    ThrowExecutionFinishedEvent(this, new EventArgs());
            }
        }

        /// <summary>
        /// The command is created once on first access and can run only while the timer is not
        /// running.
        /// </summary>
        public ICommand StartTimer
        {
            get
            {
                if (_startTimer == null)
                    _startTimer = new RelayCommand(a => timerStart(), a => canTimerStart());
                return _startTimer;
            }
        }

        /// <summary>
        /// Hides the start button and shows the remaining time once counting begins.
        /// </summary>
        private void timerStart()
        {
            _timer.Start();
            ButtonVisible = false;
            TimeleftVisible = true;
        }

        private bool canTimerStart()
        {
            return !_timer.IsEnabled;
        }

        public double CurrentPerc
        {
            get { return _currentPerc; }
            set
            {
                SetNotifyValue(ref _currentPerc, value);
            }
        }

        /// <summary>
        /// Integer division truncates, so 1 of 3 ticks gives 33; a maximum of 0 or less yields 100.
        /// </summary>
        private void calcPerc()
        {
            this.CurrentPerc = Maximum > 0 ? ((CurrentValue * 100) / Maximum) : 100;
        }
    }
}
