/*
 * Shows the device's consumption counter with a selectable unit and lets the user reset it. The
 * constructor offers two fixed volume-flow units, reads the counter once from the device, applies
 * the device's unit conversion strategy, adds the read unit to the list if it is missing, selects
 * it and then stores the value. Changing the unit converts the shown value when the old and new
 * codes share a measurement class. Save runs the background worker, which calls the device and
 * sets the shown value to 0; ParseXmlConfig only sets whether the value and the unit may be
 * edited.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using System.Xml.XPath;

using QuaviTra;
using QuaviTra.CommProt;
using QuaviTra.Measurement;

using milador.core;
using milador.evvodor.wrapper;
using milador.evvodor.connection.model;
using milador.evvodor.viewTypes;
using milador.evvodor.loaddata.customcontrolfactories;

using MVCode = milador.evvodor.wrapper.MVCode;


namespace milador.evvodor.controls.model
{
    public class ConsumptionCounterModel : ACustomControlModel
    {
        /// <summary>
        /// Snapshot taken in the constructor; it stays null if no device was attached at that
        /// point.
        /// </summary>
        private readonly ReadOnlyCollection<MeasureCapability> _deviceMeasureCapabilities;
        private QuaviTra.Measurement.Conversions _conv = QuaviTra.Measurement.Conversions.Instance;
        private bool _mayChangeConsumptionCounterValue;
        private bool _mayChangeConsumptionCounterUnit;
        private string _ConsumptionCounterLabel;
        private double _ConsumptionCounterValue;
        private readonly ObservableCollection<MVCode> _ConsumptionCounterUnits;
        private MVCode _ConsumptionCounterSelectedUnit;

        public ConsumptionCounterModel(string name, bool baseVisibility)
            : base(name, baseVisibility)
        {
            AddLocalizedString("consumptioncounter.consumptioncounter.label", "ConsumptionCounterLabel");
            AddLocalizedString("consumptioncounter.warning", "WarningText");
            AddLocalizedString("consumptioncounter.button.save", "LabelButtonSave");
            ReThrowErrors = false;
            // Without a device there are no measure capabilities.
            this._deviceMeasureCapabilities = Device?.MeasureCapabilities;

            // The two volume-flow codes are always listed first; the device's own unit is appended
            // after them only when it differs from both.
            this._ConsumptionCounterUnits = new ObservableCollection<MVCode>();
            this._ConsumptionCounterUnits.Add(MVCode.FromCommProtMvCode(QuaviTra.Measurement.MVCode.VortexAirVolumeFlowAtOperationCondV2_m3h));
            this._ConsumptionCounterUnits.Add(MVCode.FromCommProtMvCode(QuaviTra.Measurement.MVCode.VortexAirVolumeFlowAtStandardCondV2_m3h));
            MeasValue mv;
            if (Device != null)
            {
                Device.Port.GetConsumptionCounter(Device, 1, out mv);
                // The raw reading goes through the device's conversion strategy before its code is
                // used, so the unit selected below is the converted one.
                mv = QuaviTra.Measurement.Conversions.Instance.ApplyUnitConversionStrategy(this.Device.CommProtDevice, mv);
                MVCode consumptionCounterMVCode = MVCode.FromCommProtMvCode(mv.Code);
                if (!_ConsumptionCounterUnits.Contains(consumptionCounterMVCode))
                    _ConsumptionCounterUnits.Add(consumptionCounterMVCode);
                // Selecting the unit is the first call of ConsumptionCounter_UnitChanged, which
                // only sets the init flag because there is no old code. The value is stored
                // afterwards, so no conversion touches the device reading.
                this.ConsumptionCounterSelectedUnit = consumptionCounterMVCode;
                this.ConsumptionCounterValue = mv.Value;
            }
        }
        public override bool ParseXmlConfig(XPathNavigator stdnavi, XPathNavigator rootNavigator)
        {
            if (Device == null || Device.CommProtDevice == null)
                return false;

            // Both flags default to true when the attribute is missing. They are written to the
            // fields directly, so no change notification is raised.
            _mayChangeConsumptionCounterValue = stdnavi.GetAttributeAsBool("MayChangeConsumptionCounterValue", true);
            _mayChangeConsumptionCounterUnit = stdnavi.GetAttributeAsBool("MayChangeConsumptionCounterUnit", true);
            return true;
        }
        protected override void dispose() { }
        public override ACustomControlFactory GetNewFactory()
        {
            return new milador.evvodor.loaddata.customcontrolfactories.ConsumptionCounter();
        }

        protected override void _bgw_DoWork(object sender, DoWorkEventArgs e)
        {
            saveDetailValueChanges();
            e.Result = true;
        }

        public ReadOnlyCollection<MeasureCapability> DeviceMeasureCapabilities
        {
            get { return _deviceMeasureCapabilities; }
        }

        public bool MayChangeConsumptionCounterValue
        {
            get { return this._mayChangeConsumptionCounterValue; }
            set
            {
                base.SetNotifyValue<bool>(ref _mayChangeConsumptionCounterValue, value,
                    "MayChangeConsumptionCounterValue");
            }
        }

        public bool MayChangeConsumptionCounterUnit
        {
            get { return this._mayChangeConsumptionCounterUnit; }
            set
            {
                base.SetNotifyValue<bool>(ref _mayChangeConsumptionCounterUnit, value,
                    "MayChangeConsumptionCounterUnit");
            }
        }
        

        
        public string ConsumptionCounterLabel
        {
            get { return _ConsumptionCounterLabel; }
            set
            {
                SetNotifyValue<string>(ref _ConsumptionCounterLabel, value, "ConsumptionCounterLabel");
            }
        }

        public double ConsumptionCounterValue
        {
            get { return _ConsumptionCounterValue; }
            set
            {
                SetNotifyValue<double>(ref _ConsumptionCounterValue, value, "ConsumptionCounterValue");
            }
        }

        public ObservableCollection<MVCode> ConsumptionCounterUnits
        {
            get { return _ConsumptionCounterUnits; }
        }

        public MVCode ConsumptionCounterSelectedUnit
        {
            get { return _ConsumptionCounterSelectedUnit; }
            set
            {
                // The old code is captured before the assignment so the handler can convert from
                // it. The handler runs even when SetNotifyValue saw no change, and decides for
                // itself whether to return early.
                MVCode oldMVCode = _ConsumptionCounterSelectedUnit;
                SetNotifyValue<MVCode>(ref _ConsumptionCounterSelectedUnit, value, "ConsumptionCounterSelectedUnit");
                ConsumptionCounter_UnitChanged(oldMVCode, value);
            }
        }

        private string _warningText;
        public string WarningText
        {
            get { return _warningText; }
            set
            {
                base.SetNotifyValue<string>(ref _warningText, value,
                    "WarningText");
            }
        }


        private string _LabelButtonSave;
        public string LabelButtonSave
        {
            get { return _LabelButtonSave; }
            set
            {
                base.SetNotifyValue<string>(ref _LabelButtonSave, value,
                    "LabelButtonSave");
            }
        }

        private RelayCommand _saveCommand;
        public ICommand SaveCommand
        {
            get
            {
                if (this._saveCommand == null)
                {
                    this._saveCommand = new RelayCommand(a =>
                    {
                        this.save();
                    },
                      b =>
                      {
                          return this.canSave();
                      });
                }
                return this._saveCommand;
            }
        }

        private void save()
        {
            startBackgroundWorker();
        }

        /// <summary>
        /// detailValuesChanged always returns true, so Save is enabled whenever no save is running
        /// and no validation error exists.
        /// </summary>
        private bool canSave()
        {
            if (isBgwRunning() || HasErrors)
                return false;
            return detailValuesChanged();
        }

        /// <summary>
        /// Stays false until the first unit selection. While it is false, the handler does not skip
        /// a repeat of the same code.
        /// </summary>
        private bool _firstTimeConsumptionCounterInitDone = false;

        /// <summary>
        /// Skips a null new code and, after initialization, a reselect of the same code. Within one
        /// measurement class, a MeasValue is built from the old code, the current value and the new
        /// code, and its Value becomes the shown number; across classes the number is kept
        /// unchanged.
        /// </summary>
        private void ConsumptionCounter_UnitChanged(MVCode oldCode, MVCode newCode)
        {
            if (newCode == null || (oldCode != null && newCode.CommProtMvCode == oldCode.CommProtMvCode && _firstTimeConsumptionCounterInitDone))
                return;
            if (oldCode != null && !MVEnumerator.IsDifferentClass(newCode.CommProtMvCode, oldCode.CommProtMvCode))
            {
                MeasValue oldMV = new MeasValue(oldCode.CommProtMvCode, MVOrigin.Measured,
                    this.ConsumptionCounterValue, newCode.CommProtMvCode, false);

                this.ConsumptionCounterValue = oldMV.Value;
            }
            RefreshInputValidations();
            if (!_firstTimeConsumptionCounterInitDone)
                _firstTimeConsumptionCounterInitDone = true;
        }

        /// <summary>
        /// The port call takes only the device and 1, with no value from this model; the shown
        /// value is then set to 0. Without a device or port, nothing is sent and the value stays as
        /// it was.
        /// </summary>
        protected void saveDetailValueChanges()
        {
            if (this.Device != null && this.Device.Port != null)
            {
                this.Device.Port.SetConsumptionCounter(Device, 1);
                this.ConsumptionCounterValue = 0;
            }
            RefreshInputValidations();
        }

        protected bool detailValuesChanged()
        {
            return true;
        }

        private bool _noErrorCheck = false;
        /// <summary>
        /// NaN and infinities are rejected first, because every comparison with NaN is false and
        /// would let it pass the range checks. The limits come from the device for the selected
        /// unit, so they follow a unit switch. Messages round to two decimals, e.g. 99.999 shows as
        /// "100".
        /// </summary>
        protected override object getError(string columnName)
        {
            if (!_noErrorCheck)
            {
                if (columnName == "ConsumptionCounterValue")
                {
                    if (Double.IsNaN(ConsumptionCounterValue) || Double.IsInfinity(ConsumptionCounterValue))
                        return new CultureAwareString("error.entered.value.invalid");

                    double minVal, maxval;
                    Device.Port.GetMeasureValueRange(Device, 0, ConsumptionCounterSelectedUnit, out minVal, out maxval);

                    if (ConsumptionCounterValue < minVal)
                        return CultureAwareString.Create("error.entered.value.below.min", minVal.ToString("0.##"));
                    else if (ConsumptionCounterValue > maxval)
                        return CultureAwareString.Create("error.entered.value.above.max", maxval.ToString("0.##"));
                }
            }
            return null;
        }

        private void RefreshInputValidations()
        {
        }
    }
}
