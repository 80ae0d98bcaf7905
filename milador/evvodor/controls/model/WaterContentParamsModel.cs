/*
 * View model for a control that edits water-content parameters and an oil name on the device. It
 * works in one of two modes chosen by ShowC1ToC4: four coefficients C1–C4, or two coefficients a
 * and b that are shown in the C1 and C2 slots. ParseXmlConfig fixes the mode, registers the
 * matching labels and reads the values from Device.Port, so no device values exist before it runs.
 * Save packs all four numbers and the oil name into an array. _bgw_DoWork writes either the
 * four-value or the two-value set depending on the same flag.
 */
using milador.core;
using milador.evvodor.loaddata.customcontrolfactories;
using System;
using System.ComponentModel;
using System.Xml.XPath;
using System.Windows.Input;
using QuaviTra;

namespace milador.evvodor.controls.model
{
    class WaterContentParamsModel : ACustomControlModel
    {
        #region member
        /// <summary>
        /// The mode flag. It is false from the constructor and set in ParseXmlConfig, and it
        /// decides which labels are registered, which port read runs and which port write runs.
        /// </summary>
        private bool _showC1ToC4;

        private bool _mayChangeC1Value;

        private bool _mayChangeC2Value;

        private bool _mayChangeC3Value;

        private bool _mayChangeC4Value;

        private bool _mayChangeOilNameValue;

        private string _buttonSave;

       

        private string _C1Label;

        private double _C1Value;

        private string _C1Unit;

        private string _C2Label;

        private double _C2Value;

        private string _C2Unit;

        private string _C3Label;

        private double _C3Value;

        private string _C3Unit;

        private string _C4Label;

        private double _C4Value;

        private string _C4Unit;

        private string _OilNameLabel;

        private string _OilNameValue;

        private string _OilNameUnit;

        

        private string _warningText;

        private RelayCommand _saveCommand;
        
       
        #endregion

        #region constructor
        /// <summary>
        /// Registers only the texts that do not depend on the mode. The C labels wait for
        /// ParseXmlConfig, where the mode is known.
        /// </summary>
        public WaterContentParamsModel(string name, bool baseVisibility)
            : base(name, baseVisibility)
        {
            AddLocalizedString("watercontentparams.button.save", "ButtonSave");

            AddLocalizedString("watercontentparams.oilname.label", "OilNameLabel");
            AddLocalizedString("watercontentparams.oilname.unit", "OilNameUnit");

            AddLocalizedString("watercontentparams.warning", "WarningText");

            // SorptionIsothermModel sets this to false, so the two models differ here.
            ReThrowErrors = true;

            _showC1ToC4 = false;
        }
        #endregion

        #region public properties

        #region config-file properties
        /// <summary>
        /// Returns false and leaves every flag false when there is no device. Otherwise it sets the
        /// flags, registers mode-specific labels, reads values and returns true.
        /// </summary>
        public override bool ParseXmlConfig(XPathNavigator stdnavi, XPathNavigator rootNavigator)
        {
            if (Device == null || Device.CommProtDevice == null)
            {
                return false;
            }

            // standard config
            _showC1ToC4 = stdnavi.GetAttributeAsBool("ShowC1ToC4", false);
            _mayChangeC1Value = stdnavi.GetAttributeAsBool("MayChangeC1Value", false);
            _mayChangeC2Value = stdnavi.GetAttributeAsBool("MayChangeC2Value", false);
            _mayChangeC3Value = stdnavi.GetAttributeAsBool("MayChangeC3Value", false) && _showC1ToC4;
            _mayChangeC4Value = stdnavi.GetAttributeAsBool("MayChangeC4Value", false) && _showC1ToC4;
            _mayChangeOilNameValue = stdnavi.GetAttributeAsBool("MayChangeOilNameValue", false);

            

            // If GetOilName fails, OilNameValue keeps its previous value, which is null on the
            // first parse.
            String oilname = null;
            // The getter returns the field assigned just above, so this branch follows the config
            // attribute.
            if (ShowC1ToC4)
            {
                AddLocalizedString("watercontentparams.c1.label", "C1Label");
                AddLocalizedString("watercontentparams.c1.unit", "C1Unit");

                AddLocalizedString("watercontentparams.c2.label", "C2Label");
                AddLocalizedString("watercontentparams.c2.unit", "C2Unit");

                AddLocalizedString("watercontentparams.c3.label", "C3Label");
                AddLocalizedString("watercontentparams.c3.unit", "C3Unit");

                AddLocalizedString("watercontentparams.c4.label", "C4Label");
                AddLocalizedString("watercontentparams.c4.unit", "C4Unit");

                double c1, c2, c3, c4;
                // When the read fails, the C values keep whatever they held before.
                if (Device.Port.GetWaterContentParametersC1ToC4(Device, out c1, out c2, out c3, out c4))
                {

                    C1Value = c1;
                    C2Value = c2;
                    C3Value = c3;
                    C4Value = c4;

                }
            }
            else
            {
                // In A/B mode the a and b texts are bound to the C1 and C2 properties. C3 and C4
                // get no labels and stay 0.
                AddLocalizedString("watercontentparams.a.label", "C1Label");
                AddLocalizedString("watercontentparams.a.unit", "C1Unit");

                AddLocalizedString("watercontentparams.b.label", "C2Label");
                AddLocalizedString("watercontentparams.b.unit", "C2Unit");

                double c1, c2;
                if (Device.Port.GetWaterContentParametersAB(Device, out c1, out c2))
                {

                    C1Value = c1;
                    C2Value = c2;

                }
            }

            // The oil name is read in both modes.
            if (Device.Port.GetOilName(Device, out oilname))
            {
                OilNameValue = oilname;
            }      

            // now true
            return true;
        }
        #region properties enabling and disabling controls

        /// <summary>
        /// Setting this after ParseXmlConfig does not re-register the labels or reload the values.
        /// </summary>
        public bool ShowC1ToC4
        {
            get
            {
                return _showC1ToC4;
            }
            set
            {
                SetNotifyValue(ref _showC1ToC4, value, "ShowC1ToC4");
            }
        }
        public bool MayChangeC1Value
        {
            get
            {
                return _mayChangeC1Value;
            }
            set
            {
                SetNotifyValue(ref _mayChangeC1Value, value, "MayChangeC1Value");
            }
        }

        public bool MayChangeC2Value
        {
            get
            {
                return _mayChangeC2Value;
            }
            set
            {
                SetNotifyValue(ref _mayChangeC2Value, value, "MayChangeC2Value");
            }
        }

        public bool MayChangeC3Value
        {
            get
            {
                return _mayChangeC3Value;
            }
            set
            {
                SetNotifyValue(ref _mayChangeC3Value, value, "MayChangeC3Value");
            }
        }

        public bool MayChangeC4Value
        {
            get
            {
                return _mayChangeC4Value;
            }
            set
            {
                SetNotifyValue(ref _mayChangeC4Value, value, "MayChangeC4Value");
            }
        }
        

        public bool MayChangeOilNameValue
        {
            get
            {
                return _mayChangeOilNameValue;
            }
            set
            {
                SetNotifyValue(ref _mayChangeOilNameValue, value, "MayChangeOilNameValue");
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

        /// <summary>
        /// the current label string
        /// </summary>
        public string C1Label
        {
            get
            {
                return _C1Label;
            }
            set
            {
                SetNotifyValue(ref _C1Label, value, "C1Label");
            }
        }

        /// <summary>
        /// the current value
        /// </summary>
        public double C1Value
        {
            get
            {
                return _C1Value;
            }
            set
            {
                SetNotifyValue(ref _C1Value, value, "C1Value");
            }
        }

        /// <summary>
        /// the current unit's name
        /// </summary>
        public string C1Unit
        {
            get
            {
                return _C1Unit;
            }
            set
            {
                SetNotifyValue(ref _C1Unit, value, "C1Unit");
            }
        }
        public string C2Label
        {
            get
            {
                return _C2Label;
            }
            set
            {
                SetNotifyValue(ref _C2Label, value, "C2Label");
            }
        }

        /// <summary>
        /// the current value
        /// </summary>
        public double C2Value
        {
            get
            {
                return _C2Value;
            }
            set
            {
                SetNotifyValue(ref _C2Value, value, "C2Value");
            }
        }

        /// <summary>
        /// the current unit's name
        /// </summary>
        public string C2Unit
        {
            get
            {
                return _C2Unit;
            }
            set
            {
                SetNotifyValue(ref _C2Unit, value, "C2Unit");
            }
        }
        public string C3Label
        {
            get
            {
                return _C3Label;
            }
            set
            {
                SetNotifyValue(ref _C3Label, value, "C3Label");
            }
        }

        /// <summary>
        /// the current value
        /// </summary>
        public double C3Value
        {
            get
            {
                return _C3Value;
            }
            set
            {
                SetNotifyValue(ref _C3Value, value, "C3Value");
            }
        }

        /// <summary>
        /// the current unit's name
        /// </summary>
        public string C3Unit
        {
            get
            {
                return _C3Unit;
            }
            set
            {
                SetNotifyValue(ref _C3Unit, value, "C3Unit");
            }
        }

        public string C4Label
        {
            get
            {
                return _C4Label;
            }
            set
            {
                SetNotifyValue(ref _C4Label, value, "C4Label");
            }
        }

        /// <summary>
        /// the current value
        /// </summary>
        public double C4Value
        {
            get
            {
                return _C4Value;
            }
            set
            {
                SetNotifyValue(ref _C4Value, value, "C4Value");
            }
        }

        /// <summary>
        /// the current unit's name
        /// </summary>
        public string C4Unit
        {
            get
            {
                return _C4Unit;
            }
            set
            {
                SetNotifyValue(ref _C4Unit, value, "C4Unit");
            }
        }
        public string OilNameLabel
        {
            get
            {
                return _OilNameLabel;
            }
            set
            {
                SetNotifyValue(ref _OilNameLabel, value, "OilNameLabel");
            }
        }


        public string OilNameValue
        {
            get
            {
                return _OilNameValue;
            }
            set
            {
                SetNotifyValue(ref _OilNameValue, value, "OilNameValue");
            }
        }

        public string OilNameUnit
        {
            get
            {
                return _OilNameUnit;
            }
            set
            {
                SetNotifyValue(ref _OilNameUnit, value, "OilNameUnit");
            }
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
                    _saveCommand = new RelayCommand((a) => save(), (b) => canSave());
                }
                return _saveCommand;
            }
        }

        #endregion

        #region public methods

       

        protected override void dispose()
        {
        }

        #region deprecated

        public override ACustomControlFactory GetNewFactory()
        {
            return new WaterContentParams();
        }

        #endregion

        /// <summary>
        /// Saves back all read in values to current device
        /// </summary>
        /// <param name="sender">{@inheritDoc}</param>
        /// <param name="e">{@inheritDoc}</param>
        protected override void _bgw_DoWork(object sender, DoWorkEventArgs e)
        {
            // Expects five entries in save's order: C1, C2, C3, C4, then the oil name.
            object[] args = e.Argument as object[];
            if(args == null || args.Length < 5)
            {
                return;
            }

            // An entry that is not a boxed double becomes null and causes its group write to be
            // skipped.
            double? c1 = args[0] as double?;
            double? c2 = args[1] as double?;
            double? c3 = args[2] as double?;
            double? c4 = args[3] as double?;
            // A null oil name, for example one that was never read from the device, means
            // SetOilName is not called.
            String oilname = args[4] as String;

            // A missing device or port skips every write, but Result is still set to true below.
            if (Device != null && Device.Port != null)
            {
                // The flag is read again on the worker thread. It was set during config, so the
                // write path matches the read path, and in A/B mode c3 and c4 are ignored.
                if (ShowC1ToC4)
                {
                    if (c1.HasValue && c2.HasValue && c3.HasValue && c4.HasValue)
                    {
                        // All four values are written together, even if only some of them were
                        // editable.
                        Device.Port.SetWaterContentParametersC1ToC4(Device, c1.Value, c2.Value, c3.Value, c4.Value);
                    }
                }
                else
                {
                    if (c1.HasValue && c2.HasValue)
                    {
                        Device.Port.SetWaterContentParametersAB(Device, c1.Value, c2.Value);
                    }
                }
                // The oil name is written independently of the coefficient set, in both modes.
                if (oilname != null)
                {
                    Device.Port.SetOilName(Device, oilname);
                }
            }

            e.Result = true;
        }

        #endregion

        #region private methods

        private void save()
        {
            // All four C values are sent whatever the mode, and _bgw_DoWork decides which of them
            // reach the device.
            startBackgroundWorker(new object[] { C1Value, C2Value, C3Value, C4Value, OilNameValue });
        }

        private bool canSave()
        {
            // Saving needs an idle worker and no errors, and at least one editable field. In A/B
            // mode, C3 and C4 can never enable it because ParseXmlConfig forces those flags to
            // false.
            return !isBgwRunning() && !HasErrors &&
                (MayChangeC1Value || MayChangeC2Value || MayChangeC3Value || MayChangeC4Value ||MayChangeOilNameValue);
        }

        protected override object getError(string columnName)
        {
            // No property of this model reports a validation error.
            return null;
        }

        #endregion
    }
}
