/*
 * Reads and writes the sensor's auto-recovery settings: a duration in whole minutes for one
 * measurand type with its enabled flag, and optionally a relative-humidity trigger with its own
 * flag. ParseXmlConfig takes the type and the display and edit switches from the form element and
 * starts a background read. One worker serves both directions. save packs the edited values into a
 * Values object; the worker writes it and reads everything back into a fresh Values, and the
 * completion handler turns that into text for the bound properties. getError checks the duration
 * against 0 and maxMinutes, and the trigger against 0 to 100.
 */
using System.ComponentModel;
using System.Globalization;
using System.Windows.Input;
using System.Xml.XPath;
using milador.core;
using milador.evvodor.culture;
using milador.evvodor.loaddata.customcontrolfactories;
using milador.evvodor.viewTypes;
using QuaviTra;
using QuaviTra.CommProt;
using QuaviTra.Measurement;

namespace milador.evvodor.controls.model
{
    /// <summary>
    /// Auto recovery of the sensor (form element AutoRecovery): the recovery duration of one
    /// measurand in whole minutes (Port.Get/SetAutoRecoveryDuration) and the relative humidity
    /// that triggers a recovery with its on/off switch (Port.Get/SetAutoRecoveryHumidityTriggerValue;
    /// library Get/SetAutoRecoveryDuration and Get/SetAutoRecoveryHumidityTriggerValue).
    /// Attributes: DurationType (Humi, Temp or Water, default Humi; only Water has an on/off
    /// switch of its own), ShowHumidityTrigger (default true), MayChangeAutoRecovery (default true).
    /// </summary>
    public class AutoRecoveryModel : ACustomControlModel
    {
        private string _durationLabel;
        private string _durationUnit;
        private string _durationEnabledLabel;
        private string _triggerLabel;
        private string _triggerUnit;
        private string _triggerEnabledLabel;
        private string _buttonSave;
        private string _durationValue;
        private bool _durationEnabled;
        private string _triggerValue;
        private bool _triggerEnabled;
        /// <summary>
        /// When false, the trigger is neither read, written nor validated.
        /// </summary>
        private bool _showHumidityTrigger = true;
        private bool _mayChangeAutoRecovery = true;
        /// <summary>
        /// Humi unless the form names another DurationType. It selects the device parameter, the
        /// maximum in maxMinutes and whether HasDurationEnabled is true.
        /// </summary>
        private DurationType _durationType = DurationType.Humi;
        private RelayCommand _saveCommand;

        /// <summary>
        /// What the worker reads and writes; minutes and %RH.
        /// </summary>
        private class Values
        {
            /// <summary>
            /// Null when the device returned no duration.
            /// </summary>
            public double? DurationMinutes;
            public bool DurationEnabled;
            /// <summary>
            /// Null on write when the trigger is hidden or its text did not parse, so only the
            /// duration is sent.
            /// </summary>
            public double? Trigger;
            public bool TriggerEnabled;
        }

        public AutoRecoveryModel(string name, bool baseVisibility)
            : base(name, baseVisibility)
        {
            AddLocalizedString("autorecovery.duration.label", "DurationLabel");
            AddLocalizedString("autorecovery.duration.unit", "DurationUnit");
            AddLocalizedString("autorecovery.duration.enabled.label", "DurationEnabledLabel");
            AddLocalizedString("autorecovery.trigger.label", "TriggerLabel");
            AddLocalizedString("autorecovery.trigger.unit", "TriggerUnit");
            AddLocalizedString("autorecovery.trigger.enabled.label", "TriggerEnabledLabel");
            AddLocalizedString("autorecovery.button.save", "ButtonSave");
            ReThrowErrors = false;
        }

        #region properties
        public string DurationLabel
        {
            get { return _durationLabel; }
            set { SetNotifyValue(ref _durationLabel, value, "DurationLabel"); }
        }

        public string DurationUnit
        {
            get { return _durationUnit; }
            set { SetNotifyValue(ref _durationUnit, value, "DurationUnit"); }
        }

        public string DurationEnabledLabel
        {
            get { return _durationEnabledLabel; }
            set { SetNotifyValue(ref _durationEnabledLabel, value, "DurationEnabledLabel"); }
        }

        public string TriggerLabel
        {
            get { return _triggerLabel; }
            set { SetNotifyValue(ref _triggerLabel, value, "TriggerLabel"); }
        }

        public string TriggerUnit
        {
            get { return _triggerUnit; }
            set { SetNotifyValue(ref _triggerUnit, value, "TriggerUnit"); }
        }

        public string TriggerEnabledLabel
        {
            get { return _triggerEnabledLabel; }
            set { SetNotifyValue(ref _triggerEnabledLabel, value, "TriggerEnabledLabel"); }
        }

        public string ButtonSave
        {
            get { return _buttonSave; }
            set { SetNotifyValue(ref _buttonSave, value, "ButtonSave"); }
        }

        /// <summary>
        /// Recovery duration in minutes as typed; null until read.
        /// </summary>
        public string DurationValue
        {
            get { return _durationValue; }
            set { SetNotifyValue(ref _durationValue, value, "DurationValue"); }
        }

        public bool DurationEnabled
        {
            get { return _durationEnabled; }
            set { SetNotifyValue(ref _durationEnabled, value, "DurationEnabled"); }
        }

        /// <summary>
        /// Only the water duration has an on/off switch on the device.
        /// </summary>
        public bool HasDurationEnabled
        {
            // Computed from _durationType, which is assigned only in ParseXmlConfig.
            get { return _durationType == DurationType.Water; }
        }

        /// <summary>
        /// Trigger humidity in %RH as typed (selected language); null until read.
        /// </summary>
        public string TriggerValue
        {
            get { return _triggerValue; }
            set { SetNotifyValue(ref _triggerValue, value, "TriggerValue"); }
        }

        public bool TriggerEnabled
        {
            get { return _triggerEnabled; }
            set { SetNotifyValue(ref _triggerEnabled, value, "TriggerEnabled"); }
        }

        public bool ShowHumidityTrigger
        {
            get { return _showHumidityTrigger; }
            set { SetNotifyValue(ref _showHumidityTrigger, value, "ShowHumidityTrigger"); }
        }

        public bool MayChangeAutoRecovery
        {
            get { return _mayChangeAutoRecovery; }
            set { SetNotifyValue(ref _mayChangeAutoRecovery, value, "MayChangeAutoRecovery"); }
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
            if (Device == null || Device.CommProtDevice == null)
                return false;

            DurationType durationType;
            // When the attribute yields no value, the Humi default stays.
            if (stdnavi.GetAttributeAsEnum("DurationType", out durationType))
                _durationType = durationType;
            ShowHumidityTrigger = stdnavi.GetAttributeAsBool("ShowHumidityTrigger", true);
            MayChangeAutoRecovery = stdnavi.GetAttributeAsBool("MayChangeAutoRecovery", true);

            // No argument is passed, so the first run only reads.
            startBackgroundWorker();
            return true;
        }

        public override ACustomControlFactory GetNewFactory()
        {
            return new AutoRecovery();
        }

        #region background worker
        /// <summary>
        /// Argument null reads; a Values writes the duration (and the trigger when shown) first.
        /// The result is the Values read back.
        /// </summary>
        protected override void _bgw_DoWork(object sender, DoWorkEventArgs e)
        {
            // A null argument means read only.
            Values write = e.Argument as Values;
            if (write != null)
            {
                // save always fills DurationMinutes, so Value is present here. The enabled flag is
                // sent for every type, though only Water shows a switch for it.
                Device.Port.SetAutoRecoveryDuration(Device, _durationType,
                    new TimeSpanObj(0, 0, (int)write.DurationMinutes.Value, 0), write.DurationEnabled);
                // When Trigger is null, its flag is not sent either.
                if (write.Trigger.HasValue)
                    Device.Port.SetAutoRecoveryHumidityTriggerValue(Device,
                        new MeasValue(MVCode.RH, MVOrigin.Customer, write.Trigger.Value), write.TriggerEnabled);
            }

            // A fresh Values for each run: fields that are not read keep null or false, and the
            // completion handler then shows those.
            Values read = new Values();
            TimeSpanObj duration;
            // The out flag is taken whatever the call returns; the minutes only when the call
            // succeeds and yields a time. The int cast truncates, so 90 seconds become 1 minute.
            if (Device.Port.GetAutoRecoveryDuration(Device, _durationType, out duration, out read.DurationEnabled)
                && duration != null && duration.Value.HasValue)
                read.DurationMinutes = (int)duration.Value.Value.TotalMinutes;

            MeasValue trigger;
            // Skipped entirely when the trigger is hidden, so TriggerEnabled stays false.
            if (ShowHumidityTrigger
                && Device.Port.GetAutoRecoveryHumidityTriggerValue(Device, out trigger, out read.TriggerEnabled)
                && trigger != null)
            {
                // The number is taken only after EnsureMVCode with RH, the same code the write
                // side uses.
                trigger.EnsureMVCode(MVCode.RH);
                read.Trigger = trigger.Value;
            }
            e.Result = read;
        }

        protected override void _bgw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null || e.Cancelled)
                return;

            Values read = (Values)e.Result;
            // A missing duration leaves the previous text, but DurationEnabled below is still
            // overwritten and becomes false.
            if (read.DurationMinutes.HasValue)
                DurationValue = read.DurationMinutes.Value.ToString(CultureInfo.InvariantCulture);
            DurationEnabled = read.DurationEnabled;
            // Shown with up to two decimals in the selected culture: 45.678 becomes "45.68", or
            // "45,68" where the comma is the decimal separator. save and getError read it back
            // with TryGetValidatedValue.
            if (read.Trigger.HasValue)
                TriggerValue = read.Trigger.Value.ToString("0.##", CultureLoader.Instance.CurrentCultureInfo ?? CultureInfo.CurrentCulture);
            TriggerEnabled = read.TriggerEnabled;
        }
        #endregion

        #region save
        private void save()
        {
            int minutes;
            double trigger;
            // An unparsable duration cancels the whole save, trigger included.
            if (!int.TryParse(DurationValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out minutes))
                return;

            Values write = new Values { DurationMinutes = minutes, DurationEnabled = DurationEnabled, TriggerEnabled = TriggerEnabled };
            // TriggerEnabled is packed even when Trigger stays null; the worker then does not send
            // it.
            if (ShowHumidityTrigger && TryGetValidatedValue(TriggerValue, out trigger))
                write.Trigger = trigger;
            startBackgroundWorker(write);
        }

        private bool canSave()
        {
            // Needs a duration that has been read and no running worker; TriggerValue may still be
            // null.
            return MayChangeAutoRecovery && DurationValue != null && !isBgwRunning() && !HasErrors;
        }
        #endregion

        /// <summary>
        /// The device holds the duration in seconds: 16 bit for humidity and temperature, 32 bit
        /// for water.
        /// </summary>
        private int maxMinutes()
        {
            // The conditional has type uint and is then divided by 60. Water gives 4294967295 / 60
            // = 71582788 and the other types 65535 / 60 = 1092. The leftover seconds are dropped,
            // so the limit times 60 fits the device field.
            return (int)((_durationType == DurationType.Water ? uint.MaxValue : ushort.MaxValue) / 60);
        }

        protected override object getError(string columnName)
        {
            switch (columnName)
            {
                case "DurationValue":
                    // Not yet read, so no error.
                    if (DurationValue == null)
                        return null;
                    int minutes;
                    if (!int.TryParse(DurationValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out minutes))
                        return CultureAwareString.Create("error.entered.value.invalid", DurationValue);
                    // 0 minutes is accepted; "-1" parses and reports minimum 0.
                    if (minutes < 0)
                        return CultureAwareString.Create("error.entered.value.below.min", 0);
                    if (minutes > maxMinutes())
                        return CultureAwareString.Create("error.entered.value.above.max", maxMinutes());
                    return null;

                case "TriggerValue":
                    // A hidden trigger is never an error, whatever its text.
                    if (TriggerValue == null || !ShowHumidityTrigger)
                        return null;
                    double trigger;
                    if (!TryGetValidatedValue(TriggerValue, out trigger))
                        return CultureAwareString.Create("error.entered.value.invalid", TriggerValue);
                    if (trigger < 0)
                        return CultureAwareString.Create("error.entered.value.below.min", 0);
                    // The bounds are inclusive: 0 and 100 pass, and 100.5 reports maximum 100.
                    if (trigger > 100)
                        return CultureAwareString.Create("error.entered.value.above.max", 100);
                    return null;
            }
            // Any other property has no check.
            return null;
        }
    }
}
