/*
 * Edits the flow-rate application. Its settings are a K-factor, a medium density that can be fixed
 * to the standard 1.204, and a duct cross-section. The cross-section is given as a round diameter
 * or as a square width and height, in millimetres or inches. Each dimension setter recomputes
 * TubeShapeAreaValue. Switching unit rescales all three dimensions, which then recomputes the area
 * in the new unit. Parsing reads mode bit 0x04 and process parameters at offsets 0, 256 and 512,
 * then derives the dimensions from the stored area. Saving writes the parameters back with the
 * area converted to square metres.
 */
using QuaviTra.CommProt;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Input;
using System.Xml.XPath;
using milador.evvodor.loaddata.customcontrolfactories;
using milador.evvodor.viewTypes;

namespace milador.evvodor.controls.model
{
    class AppFlowRateModel : milador.evvodor.controls.model.SelectableControlBase
    {
        private string _KFactorLabel;
        /// <summary>
        /// K-factor and its limits; getError compares it against _KFactorMin and _KFactorMax.
        /// </summary>
        private double _KFactorValue;
        private double _KFactorMin;
        private double _KFactorMax;
        private string _MediumDensityLabel;
        private string _MediumDensityUnit;
        private double _MediumDensityValue;
        private double _MediumDensityMin;
        private double _MediumDensityMax;
        private string _StdCondLabel;
        private string _StdCondDescription;
        private bool _StandardConditions;
        /// <summary>
        /// Text of the area unit, swapped between square millimetres and square inches whenever the
        /// length unit changes.
        /// </summary>
        private string _TubeShapeAreaValueUnit;
        /// <summary>
        /// Area in the square of the selected length unit. It is recomputed from the dimensions, or
        /// set directly from the device during parsing.
        /// </summary>
        private double _TubeShapeAreaValue;
        private string _TubeShapeDiameterLabel;
        private double _TubeShapeDiameterValue;
        private string _TubeShapeHeightLabel;
        private double _TubeShapeHeightValue;
        private string _TubeShapeLabel;
        private string _TubeShapeRoundLabel;
        /// <summary>
        /// _TubeShapeRound and _TubeShapeSquare are always opposite because UpdateTubeShapeForm is
        /// the only code that sets them.
        /// </summary>
        private bool _TubeShapeRound;
        private string _TubeShapeSquareLabel;
        private bool _TubeShapeSquare;
        private string _TubeShapeSelectedUnit;
        private string _TubeShapeUnitInch;
        private string _TubeShapeUnitMm;
        private string _TubeShapeUnitSqIn;
        private string _TubeShapeUnitSqMm;
        private string _TubeShapeWidthLabel;
        private double _TubeShapeWidthValue;
        private double _TubeShapeValueMin;
        private double _TubeShapeValueMax;
        private string _warningText;
        private string _LabelButtonSave;
        private milador.core.RelayCommand _saveCommand;
        /// <summary>
        /// Density written on save when StandardConditions is true. Parsing also compares the
        /// device's density against this value to decide that flag.
        /// </summary>
        private readonly double _StandardDensity = 1.204;

        /// <summary>
        /// Holds the localized mm and inch strings. TubeShapeSelectedUnit and the save routine
        /// compare against these same strings, so the unit choice depends on string equality.
        /// </summary>
        public System.Collections.Generic.IList<string> TubeShapeUnits { get; } = new System.Collections.Generic.List<string>();


        public AppFlowRateModel(string name, bool baseVisibility)
            : base(name, baseVisibility)
        {
            this.AddLocalizedString("app.kfactor.label", "KFactorLabel");
            this.AddLocalizedString("app.flowrate.mediumdensity.label", "MediumDensityLabel");
            this.AddLocalizedString("app.flowrate.mediumdensity.unit", "MediumDensityUnit");
            this.AddLocalizedString("app.standardcondition.description", "StdCondDescription");
            this.AddLocalizedString("app.standardcondition.label", "StdCondLabel");
            this.AddLocalizedString("app.tubeshape.diameter.label", "TubeShapeDiameterLabel");
            this.AddLocalizedString("app.tubeshape.height.label", "TubeShapeHeightLabel");
            this.AddLocalizedString("app.tubeshape.label", "TubeShapeLabel");
            this.AddLocalizedString("app.tubeshape.round.label", "TubeShapeRoundLabel");
            this.AddLocalizedString("app.tubeshape.square.label", "TubeShapeSquareLabel");
            this.AddLocalizedString("app.unit.inch", "TubeShapeUnitInch");
            this.AddLocalizedString("app.unit.mm", "TubeShapeUnitMm");
            this.AddLocalizedString("app.unit.sqin", "TubeShapeUnitSqIn");
            this.AddLocalizedString("app.unit.sqmm", "TubeShapeUnitSqMm");
            this.AddLocalizedString("app.tubeshape.width.label", "TubeShapeWidthLabel");
            this.AddLocalizedString("app.flowrate.warning", "WarningText");
            this.AddLocalizedString("app.flowrate.button.save", "LabelButtonSave");

            // Standard conditions start switched on, so saving before parsing writes 1.204
            // whatever MediumDensityValue holds.
            this.StandardConditions = true;
            this.TubeShapeUnits.Add(TubeShapeUnitMm);
            this.TubeShapeUnits.Add(TubeShapeUnitInch);
            // If this assignment counts as a change, the mm branch of the setter runs. With all
            // dimensions still zero, the 25.4 scaling leaves them at zero.
            this.TubeShapeSelectedUnit = TubeShapeUnitMm;

            // Limits used by getError. The checks use strict less-than and greater-than, so a
            // value equal to a limit passes; for example, a density of exactly 1.0 is accepted.
            this._KFactorMin = 0.0;
            this._KFactorMax = 100000.0;
            this._MediumDensityMin = 1.0;
            this._MediumDensityMax = 9999.9999;
            this._TubeShapeValueMin = 0.001;
            this._TubeShapeValueMax = 10000.0;
        }

        public string KFactorLabel
        {
            get { return _KFactorLabel; }
            set { SetNotifyValue<string>(ref this._KFactorLabel, value, "KFactorLabel"); }
        }
        public double KFactorValue
        {
            get { return _KFactorValue; }
            set { SetNotifyValue<double>(ref this._KFactorValue, value, "KFactorValue"); }
        }
        public string MediumDensityLabel
        {
            get { return _MediumDensityLabel; }
            set { SetNotifyValue<string>(ref this._MediumDensityLabel, value, "MediumDensityLabel"); }
        }
        public string MediumDensityUnit
        {
            get { return _MediumDensityUnit; }
            set { SetNotifyValue<string>(ref this._MediumDensityUnit, value, "MediumDensityUnit"); }
        }
        public double MediumDensityValue
        {
            get { return _MediumDensityValue; }
            set { SetNotifyValue<double>(ref this._MediumDensityValue, value, "MediumDensityValue"); }
        }
        public string StdCondDescription
        {
            get { return _StdCondDescription; }
            set { SetNotifyValue<string>(ref this._StdCondDescription, value, "StdCondDescription"); }
        }
        public string StdCondLabel
        {
            get { return _StdCondLabel; }
            set { SetNotifyValue<string>(ref this._StdCondLabel, value, "StdCondLabel"); }
        }
        public bool StandardConditions
        {
            get { return _StandardConditions; }
            set { SetNotifyValue<bool>(ref this._StandardConditions, value, "StandardConditions"); }
        }
        public string TubeShapeAreaValueUnit
        {
            get { return _TubeShapeAreaValueUnit; }
            set { SetNotifyValue<string>(ref this._TubeShapeAreaValueUnit, value, "TubeShapeAreaValueUnit"); }
        }
        public double TubeShapeAreaValue
        {
            get { return _TubeShapeAreaValue; }
            set { SetNotifyValue<double>(ref this._TubeShapeAreaValue, value, "TubeShapeAreaValue"); }
        }
        public string TubeShapeDiameterLabel
        {
            get { return _TubeShapeDiameterLabel; }
            set { SetNotifyValue<string>(ref this._TubeShapeDiameterLabel, value, "TubeShapeDiameterLabel"); }
        }
        public double TubeShapeDiameterValue
        {
            get { return _TubeShapeDiameterValue; }
            // The area is recomputed only when SetNotifyValue reports a change, so an unchanged
            // assignment leaves it alone. Width and height follow the same pattern.
            set { if (SetNotifyValue<double>(ref this._TubeShapeDiameterValue, value, "TubeShapeDiameterValue")) UpdateTubeShapeAreaValue(); }
        }
        public string TubeShapeHeightLabel
        {
            get { return _TubeShapeHeightLabel; }
            set { SetNotifyValue<string>(ref this._TubeShapeHeightLabel, value, "TubeShapeHeightLabel"); }
        }
        public double TubeShapeHeightValue
        {
            get { return _TubeShapeHeightValue; }
            set { if (SetNotifyValue<double>(ref this._TubeShapeHeightValue, value, "TubeShapeHeightValue")) UpdateTubeShapeAreaValue(); }
        }
        public string TubeShapeLabel
        {
            get { return _TubeShapeLabel; }
            set { SetNotifyValue<string>(ref this._TubeShapeLabel, value, "TubeShapeLabel"); }
        }
        public string TubeShapeRoundLabel
        {
            get { return _TubeShapeRoundLabel; }
            set { SetNotifyValue<string>(ref this._TubeShapeRoundLabel, value, "TubeShapeRoundLabel"); }
        }
        public bool TubeShapeRound
        {
            get { return _TubeShapeRound; }
            // Both shape setters go through UpdateTubeShapeForm, and TubeShapeSquare passes the
            // negated value. Setting either flag therefore sets the other to its opposite.
            set { UpdateTubeShapeForm(value); }
        }
        public string TubeShapeSquareLabel
        {
            get { return _TubeShapeSquareLabel; }
            set { SetNotifyValue<string>(ref this._TubeShapeSquareLabel, value, "TubeShapeSquareLabel"); }
        }
        public bool TubeShapeSquare
        {
            get { return _TubeShapeSquare; }
            set { UpdateTubeShapeForm(!value); }
        }
        public string TubeShapeSelectedUnit
        {
            get { return _TubeShapeSelectedUnit; }
            set
            {
                // Only an actual unit change rescales the values, so selecting the same unit twice
                // does not multiply them again.
                if (SetNotifyValue<string>(ref this._TubeShapeSelectedUnit, value, "TubeShapeSelectedUnit"))
                {
                    if (TubeShapeSelectedUnit == TubeShapeUnitMm)
                    {
                        // The area unit text changes first. Each dimension then converts at 25.4
                        // mm per inch, and each setter recomputes the area. For example, a 4 in
                        // diameter becomes 101.6 mm, and the round area becomes about 8107.3 mm².
                        TubeShapeAreaValueUnit = TubeShapeUnitSqMm;
                        TubeShapeDiameterValue *= 25.4;
                        TubeShapeWidthValue *= 25.4;
                        TubeShapeHeightValue *= 25.4;
                    }
                    else
                    {
                        // Any unit other than the mm string is treated as inches, so the
                        // dimensions are divided by 25.4.
                        TubeShapeAreaValueUnit = TubeShapeUnitSqIn;
                        TubeShapeDiameterValue /= 25.4;
                        TubeShapeWidthValue /= 25.4;
                        TubeShapeHeightValue /= 25.4;
                    }
                }
            }
        }
        public string TubeShapeUnitInch
        {
            get { return _TubeShapeUnitInch; }
            set { SetNotifyValue<string>(ref this._TubeShapeUnitInch, value, "TubeShapeUnitInch"); }
        }
        public string TubeShapeUnitMm
        {
            get { return _TubeShapeUnitMm; }
            set { SetNotifyValue<string>(ref this._TubeShapeUnitMm, value, "TubeShapeUnitMm"); }
        }
        public string TubeShapeUnitSqIn
        {
            get { return _TubeShapeUnitSqIn; }
            set { SetNotifyValue<string>(ref this._TubeShapeUnitSqIn, value, "TubeShapeUnitSqIn"); }
        }
        public string TubeShapeUnitSqMm
        {
            get { return _TubeShapeUnitSqMm; }
            set { SetNotifyValue<string>(ref this._TubeShapeUnitSqMm, value, "TubeShapeUnitSqMm"); }
        }
        public string TubeShapeWidthLabel
        {
            get { return _TubeShapeWidthLabel; }
            set { SetNotifyValue<string>(ref this._TubeShapeWidthLabel, value, "TubeShapeWidthLabel"); }
        }
        public double TubeShapeWidthValue
        {
            get { return _TubeShapeWidthValue; }
            set { if (SetNotifyValue<double>(ref this._TubeShapeWidthValue, value, "TubeShapeWidthValue")) UpdateTubeShapeAreaValue(); }
        }

        public override bool ParseXmlConfig(XPathNavigator stdnavi, XPathNavigator rootNavigator)
        {
            if ((this.Device == null) || (this.Device.CommProtDevice == null))
            {
                // Without a device or its protocol connection nothing can be read, so the fields
                // keep their values and the call reports failure.
                return false;
            }

            byte val;
            this.Device.Port.GetModeConfiguration(this.Device, EE31ModeConfig.Index.APPLICATION, out val);
            // Bit 0x04 marks flow rate as the selected application.
            this.IsSelected = ((val & 0x04) == 0x04);

            Byte[] buf;
            this.Device.Port.GetProcessParameter(this.Device, 0, 5, 0, 0u, out buf);
            KFactorValue = QuaviTra.DataTypeConverter.ByteConverter.ToFloat(buf, 0, false);

            this.Device.Port.GetProcessParameter(this.Device, 0, 5, 0, 256u, out buf);
            MediumDensityValue = QuaviTra.DataTypeConverter.ByteConverter.ToFloat(buf, 0, false);

            // A tolerance is needed because the density arrives as a float. The float nearest
            // 1.204 differs from it by only a few billionths, well within 0.0001, while 1.21 is
            // not counted as standard.
            StandardConditions = Math.Abs(MediumDensityValue - _StandardDensity) < 0.0001;

            this.Device.Port.GetProcessParameter(this.Device, 0, 5, 0, 512u, out buf);
            // Multiplying by 1,000,000 matches the division applied on save when mm is selected.
            // For example, 0.00785398 read from the device gives 7853.98.
            TubeShapeAreaValue = QuaviTra.DataTypeConverter.ByteConverter.ToFloat(buf, 0, false) * 1000000.0;

            // Both shapes are derived from the same area, so switching form keeps it: diameter =
            // √(4A/π) and side = √A. For A = 7853.98 mm² the diameter is 100 mm and each side is
            // about 88.62 mm.
            _TubeShapeDiameterValue = System.Math.Sqrt(TubeShapeAreaValue * 4.0 / Math.PI);
            // The backing fields are written directly so the dimension setters do not recompute
            // the area that was just read. The three notifications below update the view instead.
            _TubeShapeHeightValue = _TubeShapeWidthValue = System.Math.Sqrt(TubeShapeAreaValue);
            NotifyPropertyChanged("TubeShapeDiameterValue");
            NotifyPropertyChanged("TubeShapeWidthValue");
            NotifyPropertyChanged("TubeShapeHeightValue");
            // Selects the round form. If the form was already round nothing runs. Otherwise the
            // area is recomputed from the diameter derived above, which gives back the same area.
            TubeShapeRound = true;

            return true;
        }

        protected override void dispose()
        {
        }

        public override ACustomControlFactory GetNewFactory()
        {
            return new AppFlowRate();
        }

        protected override void _bgw_DoWork(object sender, DoWorkEventArgs e)
        {
            bool ret = true;
            // The initial true is overwritten, so the worker reports only the mode write's
            // outcome. The parameter writes that follow are not checked.
            ret = this.Device.Port.SetModeConfiguration(this.Device, EE31ModeConfig.Index.APPLICATION, 0x04);
            this.Device.UpdateApplication();
            this.Device.Port.SetProcessParameter(this.Device, 0, 5, 0, 0u, BitConverter.GetBytes((float)KFactorValue));
            // With standard conditions on, the fixed 1.204 is written whatever density is being
            // edited.
            this.Device.Port.SetProcessParameter(this.Device, 0, 5, 0, 256u, BitConverter.GetBytes((float)(StandardConditions ? _StandardDensity : MediumDensityValue)));
            float a;
            // The device receives square metres; inches use 645.16 mm² per square inch. For
            // example, 12.17 sq in × 645.16 / 1,000,000 ≈ 0.00785 m², the same as 7853.98 mm² /
            // 1,000,000.
            if (TubeShapeUnitInch == TubeShapeSelectedUnit)
            {
                a = (float)((TubeShapeAreaValue * 645.16) / 1000000.0);
            }
            else { a = (float)(TubeShapeAreaValue / 1000000.0); }
            this.Device.Port.SetProcessParameter(this.Device, 0, 5, 0, 512u, BitConverter.GetBytes(a));
            e.Result = ret;
        }

        public string WarningText
        {
            get { return _warningText; }
            set { SetNotifyValue<string>(ref this._warningText, value, "WarningText"); }
        }
        public string LabelButtonSave
        {
            get { return _LabelButtonSave; }
            set { SetNotifyValue<string>(ref this._LabelButtonSave, value, "LabelButtonSave"); }
        }

        public ICommand SaveCommand
        {
            get
            {
                if (_saveCommand == null)
                {
                    // Created once on first access, so every binding shares one command.
                    _saveCommand = new milador.core.RelayCommand(
                        (a) => save(),
                        (b) => canSave());
                }
                return _saveCommand;
            }
        }
        private void save()
        {
            startBackgroundWorker();
        }
        private bool canSave()
        {
            // Blocks saving while a write is still running or while HasErrors is true.
            return (!isBgwRunning()) && (!HasErrors);
        }
        protected override object getError(string columnName)
        {
            // Property names not listed in the switch return no error. For the listed ones, only
            // values strictly outside their limits produce one.
            double min = double.MinValue;
            double max = double.MaxValue;
            double val = 0.0;
            switch (columnName)
            {
                case "KFactorValue":
                    min = _KFactorMin;
                    max = _KFactorMax;
                    val = KFactorValue;
                    break;
                case "MediumDensityValue":
                    min = _MediumDensityMin;
                    max = _MediumDensityMax;
                    val = MediumDensityValue;
                    break;
                // Diameter, width and height share one range whatever unit is selected, so the
                // same numeric limits apply in mm and in inches.
                case "TubeShapeDiameterValue":
                    min = _TubeShapeValueMin;
                    max = _TubeShapeValueMax;
                    val = TubeShapeDiameterValue;
                    break;
                case "TubeShapeWidthValue":
                    min = _TubeShapeValueMin;
                    max = _TubeShapeValueMax;
                    val = TubeShapeWidthValue;
                    break;
                case "TubeShapeHeightValue":
                    min = _TubeShapeValueMin;
                    max = _TubeShapeValueMax;
                    val = TubeShapeHeightValue;
                    break;
                default:
                    return null;
            }
            // The limit is formatted with at most three decimals: 0.001 appears as "0.001", and
            // 9999.9999 rounds to "10000".
            if (val < min) { return CultureAwareString.Create("error.entered.value.below.min", min.ToString("0.###")); }
            else if (val > max) { return CultureAwareString.Create("error.entered.value.above.max", max.ToString("0.###")); }
            return null;
        }
        /// <summary>
        /// Round ducts use πd²/4 and square ducts use width × height. The result is in the square
        /// of the current length unit; for example, d = 100 mm gives 7853.98 mm².
        /// </summary>
        private void UpdateTubeShapeAreaValue()
        {
            // Reads the backing fields, so the calculation sees values already stored by the
            // setter that called it.
            if (_TubeShapeRound)
            {
                TubeShapeAreaValue = (_TubeShapeDiameterValue * _TubeShapeDiameterValue * Math.PI) / 4.0;
            }
            else
            {
                TubeShapeAreaValue = _TubeShapeWidthValue * _TubeShapeHeightValue;
            }
        }
        private void UpdateTubeShapeForm(bool round)
        {
            // Repeated assignments of the same form do nothing. Both flags are updated before
            // either notification, so bindings never see them equal, and the area is then
            // recomputed for the new form.
            if (round != this._TubeShapeRound)
            {
                this._TubeShapeRound = round;
                this._TubeShapeSquare = !round;
                NotifyPropertyChanged("TubeShapeRound");
                NotifyPropertyChanged("TubeShapeSquare");
                UpdateTubeShapeAreaValue();
            }
        }
    }
}
