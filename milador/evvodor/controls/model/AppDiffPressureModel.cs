/*
 * Exposes the differential-pressure application as a selectable option for a connected device.
 * Parsing reads the application mode byte and marks the option selected when bit 0x01 is set.
 * SaveCommand starts the background worker, which writes 0x01 back and refreshes the device's
 * application. This option has no editable values, so getError never reports a problem and saving
 * depends on the worker state.
 */
using QuaviTra.CommProt;
using System.Windows.Input;
using System.Xml.XPath;
using System.ComponentModel;
using milador.evvodor.loaddata.customcontrolfactories;

namespace milador.evvodor.controls.model
{
    class AppDiffPressureModel : SelectableControlBase
    {
        private string _warningText;
        private string _LabelButtonSave;
        private milador.core.RelayCommand _saveCommand;

        public AppDiffPressureModel(string name, bool baseVisibility)
            : base(name, baseVisibility)
        {
            this.AddLocalizedString("app.diffpressure.warning", "WarningText");
            this.AddLocalizedString("app.diffpressure.button.save", "LabelButtonSave");
        }

        public override bool ParseXmlConfig(XPathNavigator stdnavi, XPathNavigator rootNavigator)
        {
            // Without a device or its protocol connection there is nothing to read, so the
            // selection is left as it was and the call reports failure.
            if ((this.Device == null) || (this.Device.CommProtDevice == null))
            {
                return false;
            }

            byte val;
            this.Device.Port.GetModeConfiguration(this.Device, EE31ModeConfig.Index.APPLICATION, out val);
            // Only the lowest bit decides, so a byte of 0x05 also selects this option.
            this.IsSelected = ((val & 0x01) == 0x01);
            return true;
        }

        protected override void dispose()
        {
        }

        public override ACustomControlFactory GetNewFactory()
        {
            return new AppDiffPressure();
        }

        protected override void _bgw_DoWork(object sender, DoWorkEventArgs e)
        {
            // Only the outcome of the mode write becomes the worker's result. UpdateApplication
            // runs whether or not that write succeeded.
            bool ret = this.Device.Port.SetModeConfiguration(this.Device, EE31ModeConfig.Index.APPLICATION, 0x01);
            this.Device.UpdateApplication();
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
                    // Created once on first access, so every binding shares one command and its
                    // save and canSave delegates.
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
            // Disables the command while a save is still running, so writes to the device cannot
            // overlap.
            return (!isBgwRunning()) && (!HasErrors);
        }
        protected override object getError(string columnName)
        {
            return null;
        }

    }
}
