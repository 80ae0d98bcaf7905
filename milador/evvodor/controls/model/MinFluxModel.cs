/*
 * Model for a control that reads and writes a device's MinFlux switch point and hysteresis. The
 * constructor builds the selectable units from the "SupportedMVCodes" attribute, or falls back to
 * T and Td. It then reads the device's current MinFlux, converts it, and sets the unit before the
 * two values. ParseXmlConfig must run after the constructor, because it derives the on/off state
 * from those loaded values. Choosing another unit rescales both values, and saving runs on the
 * background worker and writes the values in the selected unit.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Xml.XPath;

using QuaviTra;
using QuaviTra.Measurement;

using milador.core;
using QuaviTra.CommProt;
using milador.evvodor.loaddata.customcontrolfactories;
using milador.evvodor.wrapper;
using System.ComponentModel;
using milador.evvodor.connection.model;
using milador.evvodor.viewTypes;

using MVCode = milador.evvodor.wrapper.MVCode;
using MinFlux = QuaviTra.CommProt.MinFlux;

namespace milador.evvodor.controls.model
{
    /// <summary>
    /// Holds the bindable state of the MinFlux control: localized labels, permission flags, the
    /// selected unit, the two values and an optional on/off switch.
    /// </summary>
    public class MinFluxModel : ACustomControlModel
    {
        /// <summary>
        /// Off is represented on the device as a switch point and hysteresis that are both zero;
        /// see ParseXmlConfig and saveDetailValueChanges.
        /// </summary>
        public enum FuncStateEnum
        {
            On,
            Off
        };

        private Conversions _conv = Conversions.Instance;

        /// <summary>
        /// Without a Device the unit list is still filled, but the values stay 0 and no unit is
        /// selected.
        /// </summary>
        public MinFluxModel(XPathNavigator stdnavi, string name, bool baseVisibility)
            : base(name, baseVisibility)
        {
            AddLocalizedString("minflux.switchpoint.label", "SwitchPointLabel");
            AddLocalizedString("minflux.hysteresis.label", "HysteresisLabel");
            AddLocalizedString("minflux.warning", "WarningText");
            AddLocalizedString("minflux.button.save", "LabelButtonSave");
            AddLocalizedString("minflux.func.label", "FuncOnOffLabel");
            AddLocalizedString("minflux.on.label", "FuncOnLabel");
            AddLocalizedString("minflux.off.label", "FuncOffLabel");
            ReThrowErrors = false;

            _deviceMeasureCapabilities = this.Device != null ? this.Device.MeasureCapabilities : null;

            _PossibleMvUnits = new System.Collections.ObjectModel.ObservableCollection<milador.evvodor.wrapper.MVCode>();

            System.Collections.Generic.List<QuaviTra.Measurement.MVCode> supportedMvCodes;
            // Falls back to the two default codes when the attribute is absent or parses to an
            // empty list, so _PossibleMvUnits is never empty afterwards and First() below is
            // valid.
            if (XmlExtension.GetAttributeAsEnumList(stdnavi, "SupportedMVCodes", out supportedMvCodes) && supportedMvCodes.Any())
            {
                foreach (QuaviTra.Measurement.MVCode mvCode in supportedMvCodes)
                {
                    _PossibleMvUnits.Add(milador.evvodor.wrapper.MVCode.FromCommProtMvCode(mvCode));
                }
            }
            else
            {
                _PossibleMvUnits.Add(milador.evvodor.wrapper.MVCode.FromCommProtMvCode(QuaviTra.Measurement.MVCode.T));
                _PossibleMvUnits.Add(milador.evvodor.wrapper.MVCode.FromCommProtMvCode(QuaviTra.Measurement.MVCode.Td));
            }

            if (Device != null)
            {
                // The first possible unit is passed as the requested code, but the reply may carry
                // a different code, which is handled below.
                MinFlux mf = Device.Port.GetMinFlux(Device, 1, _PossibleMvUnits.First().CommProtMvCode);
                Conversions conv = Conversions.Instance;

                // Both values go through the same conversion strategy, so the hysteresis stays in
                // the same unit as the switch point.
                mf.SwitchValue = conv.ApplyUnitConversionStrategy(Device.CommProtDevice, mf.SwitchValue);
                mf.Hysteresis = conv.ApplyUnitConversionStrategy(Device.CommProtDevice, mf.Hysteresis);

                wrapper.MVCode setting = milador.evvodor.wrapper.MVCode.FromCommProtMvCode(mf.SwitchValue.Code);
                // Adds the unit the device reported when the list does not contain it, so the
                // selection below has a matching entry.
                if (!_PossibleMvUnits.Contains(setting))
                {
                    _PossibleMvUnits.Add(setting);
                }

                // The unit is set before the values. At this point the old unit is null, so
                // PossibleMvUnits_UnitChanged converts nothing and only sets
                // _firstTimePossibleMvUnitsInitDone. The values assigned next are therefore taken
                // unscaled.
                SelectedMvUnit = setting;
                SwitchPointValue = mf.SwitchValue.Value;
                HysteresisValue = mf.Hysteresis.Value;
            }
        }

        private bool _mayChangeSwitchPointValue;
        private bool _mayChangeSwitchPointUnit;

        /// <summary>
        /// Returns false when there is no device connection. The two permission flags default to
        /// true and the toggle defaults to false.
        /// </summary>
        public override bool ParseXmlConfig(XPathNavigator stdnavi, XPathNavigator rootNavigator)
        {
            if (Device == null || Device.CommProtDevice == null)
            {
                return false;
            }

            _mayChangeSwitchPointValue = XmlExtension.GetAttributeAsBool(stdnavi, "MayChangeSwitchPointValue", true);
            _mayChangeSwitchPointUnit = XmlExtension.GetAttributeAsBool(stdnavi, "MayChangeSwitchPointUnit", true);
            ShowOnOffToggle = XmlExtension.GetAttributeAsBool(stdnavi, "ShowOnOffToggle", false);

            if (ShowOnOffToggle)
            {
                // Example: switch point 0 with hysteresis 0 gives Off, while switch point 5 with
                // hysteresis 0 gives On.
                FuncState = (SwitchPointValue == 0 && HysteresisValue == 0) ? FuncStateEnum.Off : FuncStateEnum.On;
            }
            return true;
        }

        protected override void dispose()
        {
        }
        public override ACustomControlFactory GetNewFactory() { return new milador.evvodor.loaddata.customcontrolfactories.MinFlux(); }

        /// <summary>
        /// Runs on the background worker that save() starts. Result is true even when
        /// saveDetailValueChanges skipped the write because of a missing device, port or unit.
        /// </summary>
        protected override void _bgw_DoWork(object sender, DoWorkEventArgs e)
        {
            saveDetailValueChanges();

            e.Result = true;
        }

        /// <summary>
        /// Captured once in the constructor and null when no device was present then.
        /// </summary>
        private readonly ReadOnlyCollection<MeasureCapability> _deviceMeasureCapabilities;

        public ReadOnlyCollection<MeasureCapability> DeviceMeasureCapabilities
        {
            get
            {
                return _deviceMeasureCapabilities;
            }
        }

        public bool MayChangeSwitchPointValue
        {
            get { return _mayChangeSwitchPointValue; }
            set { SetNotifyValue(ref _mayChangeSwitchPointValue, value, "MayChangeSwitchPointValue"); }
        }

        public bool MayChangeSwitchPointUnit
        {
            get { return _mayChangeSwitchPointUnit; }
            set { SetNotifyValue(ref _mayChangeSwitchPointUnit, value, "MayChangeSwitchPointUnit"); }
        }

        private string _SwitchPointLabel;

        public string SwitchPointLabel
        {
            get { return _SwitchPointLabel; }
            set { this.SetNotifyValue(ref _SwitchPointLabel, value, "SwitchPointLabel"); }
        }

        private double _SwitchPointValue;

        public double SwitchPointValue
        {
            get { return _SwitchPointValue; }
            set
            {
                this.SetNotifyValue(ref _SwitchPointValue, value, "SwitchPointValue");
            }
        }

        private readonly ObservableCollection<milador.evvodor.wrapper.MVCode> _PossibleMvUnits;

        public ObservableCollection<MVCode> PossibleMvUnits
        {
            get 
            { 
                return _PossibleMvUnits; 
            }
        }

        private MVCode _SelectedMvUnit;
        /// <summary>
        /// The previous unit is read before SetNotifyValue overwrites the field. The change handler
        /// then runs on every assignment and decides for itself whether to rescale.
        /// </summary>
        public MVCode SelectedMvUnit
        {
            get { return _SelectedMvUnit; }
            set
            {
                MVCode oldCode = _SelectedMvUnit;

                this.SetNotifyValue(ref _SelectedMvUnit, value, "SelectedMvUnit");

                PossibleMvUnits_UnitChanged(oldCode, value);
            }
        }

        private string _HysteresisLabel;

        public string HysteresisLabel
        {
            get { return _HysteresisLabel; }
            set { this.SetNotifyValue(ref _HysteresisLabel, value, "HysteresisLabel"); }
        }

        private double _HysteresisValue;

        public double HysteresisValue
        {
            get { return _HysteresisValue; }
            set
            {
                this.SetNotifyValue(ref _HysteresisValue, value, "HysteresisValue");
            }
        }
        private string _warningText;
        public string WarningText
        {
            get { return _warningText; }
            set { this.SetNotifyValue(ref _warningText, value, "WarningText"); }
        }

        private string _LabelButtonSave;

        public string LabelButtonSave
        {
            get { return _LabelButtonSave; }
            set { this.SetNotifyValue(ref _LabelButtonSave, value, "LabelButtonSave"); }
        }

        private RelayCommand _saveCommand;

        public ICommand SaveCommand
        {
            get
            {
                if (_saveCommand == null)
                {
                    // Created lazily on first access and reused, so bindings share one command
                    // instance.
                    _saveCommand = new RelayCommand(
                         (a) => save(),
                         (b) => canSave()
                        );
                }

                return _saveCommand;
            }
        }

        private void save()
        {
            startBackgroundWorker();
        }

        /// <summary>
        /// The command is disabled while a save is running or validation reports errors. Because
        /// detailValuesChanged always returns true, it is enabled otherwise.
        /// </summary>
        private bool canSave()
        {
            if (isBgwRunning() || HasErrors)
            {
                return false;
            }

            return detailValuesChanged();
        }
        private bool _showOnOffToggle;
        public bool ShowOnOffToggle
        {
            get { return _showOnOffToggle; }
            set { SetNotifyValue(ref _showOnOffToggle, value, "ShowOnOffToggle"); }
        }

        private string _funcOnOffLabel;
        public string FuncOnOffLabel
        {
            get { return _funcOnOffLabel; }
            set { SetNotifyValue(ref _funcOnOffLabel, value, "FuncOnOffLabel"); }
        }

        private string _funcOnLabel;
        public string FuncOnLabel
        {
            get { return _funcOnLabel; }
            set { SetNotifyValue(ref _funcOnLabel, value, "FuncOnLabel"); }
        }

        private string _funcOffLabel;
        public string FuncOffLabel
        {
            get { return _funcOffLabel; }
            set { SetNotifyValue(ref _funcOffLabel, value, "FuncOffLabel"); }
        }
        private FuncStateEnum _funcState;

        public FuncStateEnum FuncState
        {
            get { return _funcState; }
            set { SetNotifyValue(ref _funcState, value, "FuncState"); }
        }

        /// <summary>
        /// Becomes true after the first unit assignment. Until then, a call whose new code equals
        /// the old one is not filtered out early.
        /// </summary>
        private bool _firstTimePossibleMvUnitsInitDone;

        void PossibleMvUnits_UnitChanged(MVCode oldCode, MVCode newCode)
        {
            // Stops on a null unit, and also on a repeat of the same code once initialization is
            // done.
            if (newCode == null || (oldCode != null && newCode.CommProtMvCode == oldCode.CommProtMvCode && _firstTimePossibleMvUnitsInitDone))
            {
                return;
            }

            // Wert umrechnen gleicher Gruppe neuer Einheit
            if (oldCode != null && !MVEnumerator.IsDifferentClass(newCode.CommProtMvCode, oldCode.CommProtMvCode))
            {
                // Passing the new code as the last argument yields the value expressed in the new
                // unit. The hysteresis is a difference, so it is converted as a relative value, as
                // saveDetailValueChanges writes it, and keeps its meaning against the switch point.
                MeasValue oldValue = new MeasValue(oldCode.CommProtMvCode, MVOrigin.DirectRequest, SwitchPointValue, newCode.CommProtMvCode);
                SwitchPointValue = oldValue.Value;

                oldValue = new MeasValue(oldCode.CommProtMvCode, MVOrigin.DirectRequest, HysteresisValue, newCode.CommProtMvCode, true);
                HysteresisValue = oldValue.Value;
            }

            // Validation is refreshed even when the units belong to different classes and the
            // values were left unscaled.
            RefreshInputValidations();

            // Set only once; later calls leave it unchanged.
            if (!_firstTimePossibleMvUnitsInitDone)
            {
                _firstTimePossibleMvUnitsInitDone = true;
            }
        }

        /// <summary>
        /// Writes only when a device, a port and a selected unit exist. Validation is refreshed in
        /// every case.
        /// </summary>
        protected void saveDetailValueChanges()
        {
            if (Device != null && Device.Port != null && SelectedMvUnit != null)
            {
                double SwitchPointValueOut = SwitchPointValue;
                double HysteresisValueOut = HysteresisValue;
                // With the toggle shown and set to Off, zeros are written in place of the entered
                // values, and ParseXmlConfig reads such a pair back as Off.
                if (ShowOnOffToggle && FuncState == FuncStateEnum.Off)
                {
                    SwitchPointValueOut = 0;
                    HysteresisValueOut = 0;
                }

                // Both values are tagged with the selected unit, and the hysteresis is marked as
                // relative with the trailing true, as in the unit conversion.
                MeasValue switchValue = new MeasValue(SelectedMvUnit.CommProtMvCode, MVOrigin.DirectRequest, SwitchPointValueOut);
                MeasValue hysteresis = new MeasValue(SelectedMvUnit.CommProtMvCode, MVOrigin.DirectRequest, HysteresisValueOut, true);

                MinFlux mf1 = new MinFlux(switchValue, hysteresis);

                // Like the read in the constructor, this passes 1 and the first possible unit as
                // the request code.
                Device.Port.SetMinFlux(Device, 1, mf1, PossibleMvUnits.First().CommProtMvCode);
            }

            RefreshInputValidations();
        }

        protected bool detailValuesChanged()
        {
            return true;
        }

        private bool _noErrorCheck;

        /// <summary>
        /// Only SwitchPointValue is checked, and the hysteresis is never validated here. Returning
        /// null means no error.
        /// </summary>
        protected override object getError(string columnName)
        {
            if (_noErrorCheck)
            {
                return null;
            }

            if (columnName == "SwitchPointValue")
            {
                // NaN and infinity are rejected before the range query, because neither compares
                // meaningfully against the limits.
                if (Double.IsNaN(SwitchPointValue) || Double.IsInfinity(SwitchPointValue))
                {
                    return new CultureAwareString("error.entered.value.invalid");
                }

                double min, max;
                // The limits are fetched from the device in the currently selected unit on every
                // validation, so they follow unit changes.
                Device.Port.GetMeasureValueRange(Device, 0, SelectedMvUnit, out min, out max);

                if (SwitchPointValue < min)
                {
                    // The limit is shown with at most two decimals, so a minimum of 3.14159 reads
                    // as 3.14 and a minimum of -40 reads as -40.
                    return CultureAwareString.Create("error.entered.value.below.min", min.ToString("0.##"));
                }

                if (SwitchPointValue > max)
                {
                    return CultureAwareString.Create("error.entered.value.above.max", max.ToString("0.##"));
                }
            }

            return null;
        }

        void RefreshInputValidations()
        {
        }
    }
}
