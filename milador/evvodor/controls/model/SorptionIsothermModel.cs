/*
 * View model for a control that shows five sorption-isotherm coefficients A0–A4 and a temperature
 * with a selectable unit, and writes them back to the device. The constructor reads every value
 * once through Device.Port, and ParseXmlConfig then sets only which fields may be edited. Changing
 * the temperature unit raises UnitChanged, and the model's own handler converts the displayed
 * number into the new unit. Saving packs the current values and a MeasValue for the temperature
 * into an argument array. _bgw_DoWork unpacks that array and writes it to the port on a background
 * worker.
 */
using milador.core;
using milador.evvodor.core;
using milador.evvodor.loaddata.customcontrolfactories;
using milador.evvodor.wrapper;
using System;
using System.ComponentModel;
using System.Linq;
using System.Xml.XPath;
using QuaviTra;
using QuaviTra.Measurement;
using System.Collections.ObjectModel;
using System.Windows.Input;
using MVCode = milador.evvodor.wrapper.MVCode;

namespace milador.evvodor.controls.model
{
    /// <summary>
    /// Label and unit texts come from localization keys. Values come from the device, and
    /// editability comes from the XML config.
    /// </summary>
    class SorptionIsothermModel : ACustomControlModel
    {
        #region member
        /// <summary>
        /// Each editability flag defaults to false. ParseXmlConfig assigns the fields directly,
        /// which bypasses the property setters and so raises no change notifications.
        /// </summary>
        private bool _mayChangeA0Value;

        private bool _mayChangeA1Value;

        private bool _mayChangeA2Value;

        private bool _mayChangeA3Value;

        private bool _mayChangeA4Value;

        private bool _mayChangeTemperatureValue;

        private bool _mayChangeTemperatureUnit;



        private string _buttonSave;

        private string _A0Label;

        private double _A0Value;

        private string _A0Unit;

        private string _A1Label;

        private double _A1Value;

        private string _A1Unit;

        private string _A2Label;

        private double _A2Value;

        private string _A2Unit;

        private string _A3Label;

        private double _A3Value;

        private string _A3Unit;

        private string _A4Label;

        private double _A4Value;

        private string _A4Unit;

        private string _TemperatureLabel;

        private double _TemperatureValue;

        /// <summary>
        /// Starts with Celsius, Fahrenheit and Kelvin. The constructor appends the device's unit if
        /// it is not among them. The reference is readonly, but the contents can grow.
        /// </summary>
        private readonly ObservableCollection<MVCode> _temperatureUnits;

        /// <summary>
        /// Stays null until a successful device read. While it is null, the setter raises no
        /// UnitChanged, so the first assignment does not convert anything.
        /// </summary>
        private MVCode _temperatureSelectedUnit;

        private string _warningText;

        private RelayCommand _saveCommand;


        #endregion

        #region constructor
        /// <summary>
        /// Sets up localized texts and the unit list, then tries the initial read from the device,
        /// and subscribes the conversion handler last.
        /// </summary>
        public SorptionIsothermModel(string name, bool baseVisibility)
            : base(name, baseVisibility)
        {
            // Each key is paired with the name of the property of this class that receives its
            // text.
            AddLocalizedString("sorptionisotherm.button.save", "ButtonSave");

            AddLocalizedString("sorptionisotherm.a0.label", "A0Label");
            AddLocalizedString("sorptionisotherm.a0.unit", "A0Unit");

            AddLocalizedString("sorptionisotherm.a1.label", "A1Label");
            AddLocalizedString("sorptionisotherm.a1.unit", "A1Unit");

            AddLocalizedString("sorptionisotherm.a2.label", "A2Label");
            AddLocalizedString("sorptionisotherm.a2.unit", "A2Unit");

            AddLocalizedString("sorptionisotherm.a3.label", "A3Label");
            AddLocalizedString("sorptionisotherm.a3.unit", "A3Unit");

            AddLocalizedString("sorptionisotherm.a4.label", "A4Label");
            AddLocalizedString("sorptionisotherm.a4.unit", "A4Unit");
            AddLocalizedString("sorptionisotherm.temperature.label", "TemperatureLabel");
            AddLocalizedString("sorptionisotherm.warning", "WarningText");

            // WaterContentParamsModel sets this to true, so the two models differ here.
            ReThrowErrors = false;

            _temperatureUnits = new ObservableCollection<MVCode>();
            _temperatureUnits.Add(MVCode.FromCommProtMvCode(QuaviTra.Measurement.MVCode.Degree_Celsius));
            _temperatureUnits.Add(MVCode.FromCommProtMvCode(QuaviTra.Measurement.MVCode.Degree_Fahrenheit));
            _temperatureUnits.Add(MVCode.FromCommProtMvCode(QuaviTra.Measurement.MVCode.Kelvin));

            // Without a device, or when the read fails, all coefficients and the temperature stay
            // 0 and no unit is selected.
            if (Device != null)
            {
                double a0, a1, a2, a3, a4;
                MeasValue temperature;
                if (Device.Port.GetSorptionIsotherm(Device, out a0, out a1, out a2, out a3, out a4, out temperature))
                {

                    A0Value = a0;
                    A1Value = a1;
                    A2Value = a2;
                    A3Value = a3;
                    A4Value = a4;


                    MVCode temperatureUnit = MVCode.FromCommProtMvCode(temperature.Code);
                    // Contains depends on MVCode equality. A unit reported by the device that is
                    // missing from the three defaults is added so the selector can show it.
                    if (!_temperatureUnits.Contains(temperatureUnit))
                    {
                        _temperatureUnits.Add(temperatureUnit);
                    }
                    // The unit is assigned before the value. Because no unit was selected before,
                    // the setter fires no conversion, and the temperature is then stored exactly
                    // as the device reported it.
                    TemperatureSelectedUnit = temperatureUnit;
                    TemperatureValue = temperature.Value;

                   

                }
            }
            
            // Subscribing after the initial read means the constructor's own assignments never
            // pass through the conversion handler.
            UnitChanged += Temperature_UnitChanged;
        }
        #endregion

        #region public properties

        /// <summary>
        /// event being raised when the value unit's code has been changed
        /// </summary>
        public event UnitChangedEventHandler UnitChanged;

        #region config-file properties
        #region properties enabling and disabling controls

        /// <summary>
        /// Read-only unless the XML config enables it. Any true flag among the seven also makes
        /// saving possible through canSave.
        /// </summary>
        public bool MayChangeA0Value
        {
            get
            {
                return _mayChangeA0Value;
            }
            set
            {
                SetNotifyValue(ref _mayChangeA0Value, value, "MayChangeA0Value");
            }
        }

        public bool MayChangeA1Value
        {
            get
            {
                return _mayChangeA1Value;
            }
            set
            {
                SetNotifyValue(ref _mayChangeA1Value, value, "MayChangeA1Value");
            }
        }

        public bool MayChangeA2Value
        {
            get
            {
                return _mayChangeA2Value;
            }
            set
            {
                SetNotifyValue(ref _mayChangeA2Value, value, "MayChangeA2Value");
            }
        }

        public bool MayChangeA3Value
        {
            get
            {
                return _mayChangeA3Value;
            }
            set
            {
                SetNotifyValue(ref _mayChangeA3Value, value, "MayChangeA3Value");
            }
        }

        public bool MayChangeA4Value
        {
            get
            {
                return _mayChangeA4Value;
            }
            set
            {
                SetNotifyValue(ref _mayChangeA4Value, value, "MayChangeA4Value");
            }
        }

        public bool MayChangeTemperatureValue
        {
            get
            {
                return _mayChangeTemperatureValue;
            }
            set
            {
                SetNotifyValue(ref _mayChangeTemperatureValue, value, "MayChangeTemperatureValue");
            }
        }

        public bool MayChangeTemperatureUnit
        {
            get
            {
                return _mayChangeTemperatureUnit;
            }
            set
            {
                SetNotifyValue(ref _mayChangeTemperatureUnit, value, "MayChangeTemperatureUnit");
            }
        }
        #endregion
        #endregion
        public string ButtonSave
        {
            get
            {
                return _buttonSave;
            }
            set
            {
                SetNotifyValue(ref _buttonSave, value, "ButtonSave");
            }
        }

        public string A0Label
        {
            get
            {
                return _A0Label;
            }
            set
            {
                SetNotifyValue(ref _A0Label, value, "A0Label");
            }
        }

        /// <summary>
        /// A0–A4 hold the device's coefficients as plain numbers, with no validation or conversion.
        /// The unit texts come only from localization.
        /// </summary>
        public double A0Value
        {
            get
            {
                return _A0Value;
            }
            set
            {
                SetNotifyValue(ref _A0Value, value, "A0Value");
            }
        }

        public string A0Unit
        {
            get
            {
                return _A0Unit;
            }
            set
            {
                SetNotifyValue(ref _A0Unit, value, "A0Unit");
            }
        }

        public string A1Label
        {
            get
            {
                return _A1Label;
            }
            set
            {
                SetNotifyValue(ref _A1Label, value, "A1Label");
            }
        }

        public double A1Value
        {
            get
            {
                return _A1Value;
            }
            set
            {
                SetNotifyValue(ref _A1Value, value, "A1Value");
            }
        }

        public string A1Unit
        {
            get
            {
                return _A1Unit;
            }
            set
            {
                SetNotifyValue(ref _A1Unit, value, "A1Unit");
            }
        }

        public string A2Label
        {
            get
            {
                return _A2Label;
            }
            set
            {
                SetNotifyValue(ref _A2Label, value, "A2Label");
            }
        }

        public double A2Value
        {
            get
            {
                return _A2Value;
            }
            set
            {
                SetNotifyValue(ref _A2Value, value, "A2Value");
            }
        }

        public string A2Unit
        {
            get
            {
                return _A2Unit;
            }
            set
            {
                SetNotifyValue(ref _A2Unit, value, "A2Unit");
            }
        }

        public string A3Label
        {
            get
            {
                return _A3Label;
            }
            set
            {
                SetNotifyValue(ref _A3Label, value, "A3Label");
            }
        }

        public double A3Value
        {
            get
            {
                return _A3Value;
            }
            set
            {
                SetNotifyValue(ref _A3Value, value, "A3Value");
            }
        }

        public string A3Unit
        {
            get
            {
                return _A3Unit;
            }
            set
            {
                SetNotifyValue(ref _A3Unit, value, "A3Unit");
            }
        }

        public string A4Label
        {
            get
            {
                return _A4Label;
            }
            set
            {
                SetNotifyValue(ref _A4Label, value, "A4Label");
            }
        }

        public double A4Value
        {
            get
            {
                return _A4Value;
            }
            set
            {
                SetNotifyValue(ref _A4Value, value, "A4Value");
            }
        }

        public string A4Unit
        {
            get
            {
                return _A4Unit;
            }
            set
            {
                SetNotifyValue(ref _A4Unit, value, "A4Unit");
            }
        }
        public string TemperatureLabel
        {
            get
            {
                return _TemperatureLabel;
            }
            set
            {
                SetNotifyValue(ref _TemperatureLabel, value, "TemperatureLabel");
            }
        }
        /// <summary>
        /// the value
        /// </summary>
        public double TemperatureValue
        {
            get
            {
                return _TemperatureValue;
            }
            set
            {
                // Holds the number in whichever unit is currently selected. Unit changes rewrite
                // it through Temperature_UnitChanged.
                SetNotifyValue(ref _TemperatureValue, value, "TemperatureValue");
            }
        }

        
        /// <summary>
        /// The selectable units
        /// </summary>
        public ObservableCollection<MVCode> TemperatureUnits
        {
            get
            {
                return _temperatureUnits;
            }
        }

        /// <summary>
        /// The currently selected unit.
        /// </summary>
        public MVCode TemperatureSelectedUnit
        {
            set
            {
                // The previous unit is captured before SetNotifyValue overwrites the field,
                // because the event needs it as From.
                var from = _temperatureSelectedUnit;
                SetNotifyValue(ref _temperatureSelectedUnit, value, "TemperatureSelectedUnit");

                // throw event
                UnitChangedEventHandler ue = UnitChanged;
                // The event is raised on every set that has a previous unit, even if the new unit
                // equals the old one. The first selection, with from null, never raises it.
                if (ue != null && from != null)
                {
                    // do not convert to native unit here - done when saving to device!
                    ue(this, new UnitChangedEventArgs
                    {
                        From = from.MvUnit,
                        To = value.MvUnit
                    });
                }
            }
            get
            {
                return _temperatureSelectedUnit;
            }
        }

        /// <summary>
        /// Converts the temperature value to the newly selected unit
        /// </summary>
        private void Temperature_UnitChanged(object sender, UnitChangedEventArgs e)
        {
            // change value
            var valMv = new MeasValue(e.From.Code, MVOrigin.AS_READ_END_VALUE, TemperatureValue, e.To.Code, false);
            // The MeasValue is built from the source code, the current number and the target code.
            // Its Value replaces TemperatureValue, and that assignment notifies the UI of the new
            // number.
            TemperatureValue = valMv.Value;
        }

        public string WarningText
        {
            get
            {
                return _warningText;
            }
            set
            {
                SetNotifyValue(ref _warningText, value, "WarningText");
            }
        }

        public ICommand SaveCommand
        {
            get
            {
                if (_saveCommand == null)
                {
                    // Created on first access. Its availability is re-evaluated through canSave.
                    _saveCommand = new RelayCommand((a) => save(), (b) => canSave());
                }
                return _saveCommand;
            }
        }

        #endregion

        #region public methods

        /// <summary>
        /// Returns false when there is no device or no protocol device, and leaves every flag false
        /// in that case. Attributes that are missing from the config also default to false, which
        /// keeps the field read-only.
        /// </summary>
        public override bool ParseXmlConfig(XPathNavigator stdnavi, XPathNavigator rootNavigator)
        {
            if (Device == null || Device.CommProtDevice == null)
            {
                return false;
            }

            // standard config
            _mayChangeA0Value = stdnavi.GetAttributeAsBool("MayChangeA0Value", false);
            _mayChangeA1Value = stdnavi.GetAttributeAsBool("MayChangeA1Value", false);
            _mayChangeA2Value = stdnavi.GetAttributeAsBool("MayChangeA2Value", false);
            _mayChangeA3Value = stdnavi.GetAttributeAsBool("MayChangeA3Value", false);
            _mayChangeA4Value = stdnavi.GetAttributeAsBool("MayChangeA4Value", false);
            _mayChangeTemperatureValue = stdnavi.GetAttributeAsBool("MayChangeTemperatureValue", false);
            _mayChangeTemperatureUnit = stdnavi.GetAttributeAsBool("MayChangeTemperatureUnit", false);

            // now true
            return true;
        }

        protected override void dispose()
        {
        }

        #region deprecated

        /// <summary>
        /// Supplies the matching factory type for this model.
        /// </summary>
        public override ACustomControlFactory GetNewFactory()
        {
            return new SorptionIsotherm();
        }

        #endregion

        /// <summary>
        /// Saves back all read in values to current device
        /// </summary>
        /// <param name="sender">{@inheritDoc}</param>
        /// <param name="e">{@inheritDoc}</param>
        protected override void _bgw_DoWork(object sender, DoWorkEventArgs e)
        {
            // Runs on the background worker, so it works only from the argument array that save
            // built on the UI thread and does not read the bound properties.
            if (Device == null || Device.Port == null)
            {
                return;
            }

            object[] args = e.Argument as object[];
            // Expects six entries in the order save uses: A0, A1, A2, A3, A4, then the temperature
            // MeasValue.
            if (args == null || args.Length < 6)
            {
                return;
            }

            // `as double?` unboxes the boxed doubles. An entry of any other type becomes null and
            // causes the write to be skipped.
            double? a0 = args[0] as double?;
            double? a1 = args[1] as double?;
            double? a2 = args[2] as double?;
            double? a3 = args[3] as double?;
            double? a4 = args[4] as double?;
            MeasValue temperatureValue = args[5] as MeasValue;

            // The port is called only when all six values are present, so a partial set is never
            // written.
            if (a0.HasValue && a1.HasValue && a2.HasValue && a3.HasValue && a4.HasValue && temperatureValue != null)
            {
                Device.Port.SetSorptionIsotherm(Device, a0.Value, a1.Value, a2.Value, a3.Value, a4.Value,temperatureValue);
            }

            // Result is true whenever the argument array was well formed, even if the write was
            // skipped.
            e.Result = true;
        
        }

        #endregion

        #region private methods

        private void save()
        {
          // The MeasValue carries the selected unit's code together with the number, so the port
          // receives value and unit as one pair.
          MeasValue temperatureValue =  new MeasValue(TemperatureSelectedUnit.CommProtMvCode, MVOrigin.AS_READ_END_VALUE, TemperatureValue, false);
            // The values are boxed into the array in a fixed order, and _bgw_DoWork unpacks them
            // by index.
            startBackgroundWorker(new object[] { A0Value, A1Value, A2Value, A3Value, A4Value,temperatureValue });
        }

        private bool canSave()
        {
            // Saving needs an idle worker and no errors, and at least one editable field; with
            // every flag false the button stays disabled.
            return !isBgwRunning() && !HasErrors &&
                (MayChangeA0Value ||MayChangeA1Value ||MayChangeA2Value ||MayChangeA3Value ||MayChangeA4Value ||MayChangeTemperatureValue ||MayChangeTemperatureUnit );
        }

        /// <summary>
        /// No property of this model reports a validation error.
        /// </summary>
        protected override object getError(string columnName)
        {
            return null;
        }

        #endregion
    }
}
