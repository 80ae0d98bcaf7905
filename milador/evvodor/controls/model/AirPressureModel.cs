/*
 * Reads the device's air pressure on the base class's background worker once the form element is
 * parsed, shows it formatted in the current culture, and writes a new value back through the same
 * worker. A null worker argument means read only; a double means write that value and then read it
 * back, so both paths end in _bgw_RunWorkerCompleted, which refreshes AirPressureValue. Input is
 * checked in getError against the MinValue and MaxValue range. Save is offered only after the
 * first read has set a value and while no worker run is busy. Worker failures are handled by the
 * base class and are not rethrown.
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
using QuaviTra.Measurement;

namespace milador.evvodor.controls.model
{
    /// <summary>
    /// Air pressure the device calculates with (form element AirPressure), in mbar: read with
    /// Port.GetAirPressure and written with Port.SetAirPressure (library GetAirPressure /
    /// SetAirPressure). Attributes: MayChangeAirPressure (default true), MinValue and MaxValue
    /// (mbar, invariant number, default 700 and 1100).
    /// </summary>
    public class AirPressureModel : ACustomControlModel
    {
        private string _airPressureLabel;
        private string _airPressureUnit;
        private string _buttonSave;
        private string _airPressureValue;
        private bool _mayChangeAirPressure = true;
        private double _minValue = 700;
        private double _maxValue = 1100;
        private RelayCommand _saveCommand;

        public AirPressureModel(string name, bool baseVisibility)
            : base(name, baseVisibility)
        {
            AddLocalizedString("airpressure.label", "AirPressureLabel");
            AddLocalizedString("airpressure.unit", "AirPressureUnit");
            AddLocalizedString("airpressure.button.save", "ButtonSave");
            // A failed read or write is shown in the error list, not rethrown.
            ReThrowErrors = false;
        }

        #region properties
        public string AirPressureLabel
        {
            get { return _airPressureLabel; }
            set { SetNotifyValue(ref _airPressureLabel, value, "AirPressureLabel"); }
        }

        public string AirPressureUnit
        {
            get { return _airPressureUnit; }
            set { SetNotifyValue(ref _airPressureUnit, value, "AirPressureUnit"); }
        }

        public string ButtonSave
        {
            get { return _buttonSave; }
            set { SetNotifyValue(ref _buttonSave, value, "ButtonSave"); }
        }

        /// <summary>
        /// The value as typed, in the selected language; null until the device has been read.
        /// </summary>
        public string AirPressureValue
        {
            get { return _airPressureValue; }
            set { SetNotifyValue(ref _airPressureValue, value, "AirPressureValue"); }
        }

        public bool MayChangeAirPressure
        {
            get { return _mayChangeAirPressure; }
            set { SetNotifyValue(ref _mayChangeAirPressure, value, "MayChangeAirPressure"); }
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
            // Rejecting the element here means the worker, which uses Device.Port, never runs
            // without a device.
            if (Device == null || Device.CommProtDevice == null)
                return false;

            MayChangeAirPressure = stdnavi.GetAttributeAsBool("MayChangeAirPressure", true);
            // When GetAttributeAsDouble yields null, the ?? keeps the default of 700 or 1100 mbar.
            _minValue = stdnavi.GetAttributeAsDouble("MinValue", true) ?? _minValue;
            _maxValue = stdnavi.GetAttributeAsDouble("MaxValue", true) ?? _maxValue;

            // read the value the device holds
            startBackgroundWorker();
            return true;
        }

        public override ACustomControlFactory GetNewFactory()
        {
            return new AirPressure();
        }

        #region background worker
        /// <summary>
        /// Argument null reads; a double (mbar) writes it first and reads it back.
        /// </summary>
        protected override void _bgw_DoWork(object sender, DoWorkEventArgs e)
        {
            // The as double? cast gives null for the null argument of a plain read, so only
            // save(), which passes a double, causes a write.
            double? newValue = e.Argument as double?;
            if (newValue.HasValue)
                Device.Port.SetAirPressure(Device, new MeasValue(MVCode.Airpressure, MVOrigin.Customer, newValue.Value));

            // The value is read back after a write too, so the field shows what the device reports
            // rather than what was typed.
            e.Result = Device.Port.GetAirPressure(Device);
        }

        protected override void _bgw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // By the time this runs, the base class has already put any error into the
            // ErrorCollector; the field keeps its previous text.
            if (e.Error != null || e.Cancelled)
                return;

            MeasValue value = e.Result as MeasValue;
            if (value != null)
            {
                value.EnsureMVCode(MVCode.Airpressure);
                // "0.###" keeps up to three decimals in the selected culture, e.g. 1013.2567
                // becomes "1013.257", or "1013,257" where the comma is the decimal separator.
                AirPressureValue = value.Value.ToString("0.###", CultureLoader.Instance.CurrentCultureInfo ?? CultureInfo.CurrentCulture);
            }
        }
        #endregion

        #region save
        private void save()
        {
            double value;
            // The text is parsed again here; text that does not parse starts nothing, and a valid
            // number is passed as a boxed double, which selects the write path.
            if (TryGetValidatedValue(AirPressureValue, out value))
                startBackgroundWorker(value);
        }

        private bool canSave()
        {
            // A null value means the first read has not finished, and a busy worker would ignore
            // startBackgroundWorker anyway.
            return MayChangeAirPressure && AirPressureValue != null && !isBgwRunning() && !HasErrors;
        }
        #endregion

        protected override object getError(string columnName)
        {
            // Nothing to check before the device has been read.
            if (columnName != "AirPressureValue" || AirPressureValue == null)
                return null;

            double value;
            if (!TryGetValidatedValue(AirPressureValue, out value))
                return CultureAwareString.Create("error.entered.value.invalid", AirPressureValue);
            // With the defaults, typing 650 returns the below-min message filled with "700", and
            // 1200 returns the above-max message filled with "1100".
            if (value < _minValue)
                return CultureAwareString.Create("error.entered.value.below.min", _minValue.ToString("0.##"));
            if (value > _maxValue)
                return CultureAwareString.Create("error.entered.value.above.max", _maxValue.ToString("0.##"));
            return null;
        }
    }
}
