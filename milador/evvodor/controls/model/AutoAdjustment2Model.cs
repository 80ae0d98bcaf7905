/*
 * Shows and writes the device's automatic-adjustment cycle time as a whole number of minutes.
 * ParseXmlConfig reads the limits and the edit permission from the form element and starts a
 * background read. The worker writes a value when it is given one, always reads the cycle time
 * back, and the completion handler puts the minutes into CycleTimeValue as invariant-culture text.
 * The save command parses that text and hands the number to the same worker. getError checks the
 * text against MinMinutes and MaxMinutes, and canSave blocks saving during a run, before the first
 * read and while HasErrors is set.
 */
using System.ComponentModel;
using System.Globalization;
using System.Windows.Input;
using System.Xml.XPath;
using milador.core;
using milador.evvodor.loaddata.customcontrolfactories;
using milador.evvodor.viewTypes;
using QuaviTra;
using QuaviTra.CommProt;

namespace milador.evvodor.controls.model
{
    /// <summary>
    /// Cycle time of the device's periodic automatic adjustment, in whole minutes (form element
    /// AutoAdjustment2; starting one adjustment now is AutoAdjustment): read with
    /// Port.GetAutoAdjustmentCycleTime and written with Port.SetAutoAdjustmentCycleTime (library
    /// Get/SetAutoAdjustmentCycleTime). Attributes: MayChangeCycleTime (default true),
    /// MinMinutes and MaxMinutes (default 1 and 65535, the device's 16-bit minute count).
    /// </summary>
    public class AutoAdjustment2Model : ACustomControlModel
    {
        private string _cycleTimeLabel;
        private string _cycleTimeUnit;
        private string _buttonSave;
        private string _cycleTimeValue;
        private bool _mayChangeCycleTime = true;
        private int _minMinutes = 1;
        /// <summary>
        /// 65535, the largest unsigned 16-bit number; a MaxMinutes attribute on the form replaces
        /// it.
        /// </summary>
        private int _maxMinutes = ushort.MaxValue;
        private RelayCommand _saveCommand;

        public AutoAdjustment2Model(string name, bool baseVisibility)
            : base(name, baseVisibility)
        {
            AddLocalizedString("autoadjustment2.cycletime.label", "CycleTimeLabel");
            AddLocalizedString("autoadjustment2.cycletime.unit", "CycleTimeUnit");
            AddLocalizedString("autoadjustment2.button.save", "ButtonSave");
            ReThrowErrors = false;
        }

        #region properties
        public string CycleTimeLabel
        {
            get { return _cycleTimeLabel; }
            set { SetNotifyValue(ref _cycleTimeLabel, value, "CycleTimeLabel"); }
        }

        public string CycleTimeUnit
        {
            get { return _cycleTimeUnit; }
            set { SetNotifyValue(ref _cycleTimeUnit, value, "CycleTimeUnit"); }
        }

        public string ButtonSave
        {
            get { return _buttonSave; }
            set { SetNotifyValue(ref _buttonSave, value, "ButtonSave"); }
        }

        /// <summary>
        /// Minutes as typed; null until the device has been read.
        /// </summary>
        public string CycleTimeValue
        {
            get { return _cycleTimeValue; }
            set { SetNotifyValue(ref _cycleTimeValue, value, "CycleTimeValue"); }
        }

        public bool MayChangeCycleTime
        {
            get { return _mayChangeCycleTime; }
            set { SetNotifyValue(ref _mayChangeCycleTime, value, "MayChangeCycleTime"); }
        }

        public ICommand SaveCommand
        {
            get
            {
                if (_saveCommand == null)
                    _saveCommand = new RelayCommand(a => save(), b => canSave());
                return _saveCommand;
            }
        }
        #endregion

        public override bool ParseXmlConfig(XPathNavigator stdnavi, XPathNavigator rootNavigator)
        {
            // Without a device or its library device, false is returned and no read is started.
            if (Device == null || Device.CommProtDevice == null)
                return false;

            MayChangeCycleTime = stdnavi.GetAttributeAsBool("MayChangeCycleTime", true);
            _minMinutes = stdnavi.GetAttributeAsInt32("MinMinutes", _minMinutes);
            _maxMinutes = stdnavi.GetAttributeAsInt32("MaxMinutes", _maxMinutes);

            // No argument is passed, so the worker only reads the current cycle time.
            startBackgroundWorker();
            return true;
        }

        public override ACustomControlFactory GetNewFactory()
        {
            return new AutoAdjustment2();
        }

        #region background worker
        /// <summary>
        /// Argument null reads; a number of minutes writes it first and reads it back.
        /// </summary>
        protected override void _bgw_DoWork(object sender, DoWorkEventArgs e)
        {
            // A boxed int from save becomes a value here; a null argument leaves minutes empty.
            int? minutes = e.Argument as int?;
            if (minutes.HasValue)
                Device.Port.SetAutoAdjustmentCycleTime(Device, new TimeSpanObj(0, 0, minutes.Value, 0));

            // Read back also after a write, so the field shows what the device holds rather than
            // what was typed.
            e.Result = Device.Port.GetAutoAdjustmentCycleTime(Device);
        }

        protected override void _bgw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // On failure CycleTimeValue stays as it was; after a failed first read it remains
            // null, which keeps canSave false.
            if (e.Error != null || e.Cancelled)
                return;

            TimeSpanObj cycleTime = e.Result as TimeSpanObj;
            if (cycleTime != null && cycleTime.Value.HasValue)
                CycleTimeValue = ((int)cycleTime.Value.Value.TotalMinutes).ToString(CultureInfo.InvariantCulture);
        }
        #endregion

        #region save
        private void save()
        {
            int minutes;
            // Unparsable text writes nothing; getError has already reported it.
            if (int.TryParse(CycleTimeValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out minutes))
                startBackgroundWorker(minutes);
        }

        private bool canSave()
        {
            // Requires a completed first read (a non-null value) and no running worker, so a save
            // cannot overlap the initial read.
            return MayChangeCycleTime && CycleTimeValue != null && !isBgwRunning() && !HasErrors;
        }
        #endregion

        protected override object getError(string columnName)
        {
            // Only CycleTimeValue is checked, and not before it has been read.
            if (columnName != "CycleTimeValue" || CycleTimeValue == null)
                return null;

            int minutes;
            // The integer style accepts a sign and surrounding spaces but no decimal point: "1.5"
            // is invalid, and "-5" parses but fails the minimum. With the defaults, "0" reports
            // minimum 1 and "70000" reports maximum 65535.
            if (!int.TryParse(CycleTimeValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out minutes))
                return CultureAwareString.Create("error.entered.value.invalid", CycleTimeValue);
            if (minutes < _minMinutes)
                return CultureAwareString.Create("error.entered.value.below.min", _minMinutes);
            if (minutes > _maxMinutes)
                return CultureAwareString.Create("error.entered.value.above.max", _maxMinutes);
            return null;
        }
    }
}
