/*
 * Edits the Niveau application, whose only setting is the medium density. Parsing reads the
 * application mode byte, marks the option selected when bit 0x10 is set, and reads the density
 * float from the process parameter at offset 256. Saving runs on the background worker: it writes
 * mode 0x10, refreshes the device's application and writes the density back as a float at the same
 * offset. getError keeps the density between 1.0 and 9999.9999. canSave also requires HasErrors to
 * be false.
 */
using System;
using System.ComponentModel;
using System.Windows.Input;
using System.Xml.XPath;
using QuaviTra.CommProt;
using milador.evvodor.loaddata.customcontrolfactories;
using milador.evvodor.viewTypes;

namespace milador.evvodor.controls.model
{
    class AppNiveauModel : milador.evvodor.controls.model.SelectableControlBase
    {
        private string _MediumDensityLabel;
        private string _MediumDensityUnit;
        private double _MediumDensityValue;
        private double _MediumDensityMin;
        private double _MediumDensityMax;
        private string _warningText;
        private string _LabelButtonSave;
        private milador.core.RelayCommand _saveCommand;


        /// <summary>
        /// The constructor sets no density, so it stays 0.0 until parsing succeeds. That value is
        /// below the minimum, so getError reports it.
        /// </summary>
        public AppNiveauModel(string name, bool baseVisibility)
            : base(name, baseVisibility)
        {
            this.AddLocalizedString("app.niveau.mediumdensity.label", "MediumDensityLabel");
            this.AddLocalizedString("app.niveau.mediumdensity.unit", "MediumDensityUnit");
            this.AddLocalizedString("app.niveau.warning", "WarningText");
            this.AddLocalizedString("app.niveau.button.save", "LabelButtonSave");

            // Limits read by getError. The checks use strict less-than and greater-than, so
            // exactly 1.0 or 9999.9999 is accepted.
            this._MediumDensityMin = 1.0;
            this._MediumDensityMax = 9999.9999;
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

        public override bool ParseXmlConfig(XPathNavigator stdnavi, XPathNavigator rootNavigator)
        {
            if ((this.Device == null) || (this.Device.CommProtDevice == null))
            {
                // Without a device or its protocol connection nothing can be read, so the density
                // and selection keep their values and the call reports failure.
                return false;
            }

            byte val;
            this.Device.Port.GetModeConfiguration(this.Device, EE31ModeConfig.Index.APPLICATION, out val);
            // Bit 0x10 marks this application as selected; for example, a byte of 0x14 selects it.
            this.IsSelected = ((val & 0x10) == 0x10);

            Byte[] buf;
            // Offset 256 is the same density parameter that AppFlowRateModel reads and writes.
            this.Device.Port.GetProcessParameter(this.Device, 0, 5, 0, 256u, out buf);
            MediumDensityValue = QuaviTra.DataTypeConverter.ByteConverter.ToFloat(buf, 0, false);

            return true;
        }

        protected override void dispose()
        {
        }

        public override ACustomControlFactory GetNewFactory()
        {
            return new AppNiveau();
        }

        protected override void _bgw_DoWork(object sender, DoWorkEventArgs e)
        {
            // Only the outcome of the mode write becomes the worker result. UpdateApplication and
            // the density write run regardless, and their outcome is not checked.
            bool ret = this.Device.Port.SetModeConfiguration(this.Device, EE31ModeConfig.Index.APPLICATION, 0x10);
            this.Device.UpdateApplication();
            // The double is narrowed to float, so the device stores the nearest float value rather
            // than the exact number entered.
            this.Device.Port.SetProcessParameter(this.Device, 0, 5, 0, 256u, BitConverter.GetBytes((float)MediumDensityValue));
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
            // Disables saving while a write is still running or while HasErrors is true.
            return (!isBgwRunning()) && (!HasErrors);
        }
        protected override object getError(string columnName)
        {
            double min = double.MinValue;
            double max = double.MaxValue;
            double val = 0.0;
            // Only the density is validated; any other property name returns no error.
            if (columnName == "MediumDensityValue")
            {
                min = _MediumDensityMin;
                max = _MediumDensityMax;
                val = MediumDensityValue;
            }
            else
            {
                return null;
            }
            // The limit is formatted with at most three decimals, so the maximum appears as
            // "10000" and the minimum as "1".
            if (val < min) { return CultureAwareString.Create("error.entered.value.below.min", min.ToString("0.###")); }
            else if (val > max) { return CultureAwareString.Create("error.entered.value.above.max", max.ToString("0.###")); }
            return null;
        }

    }
}
