using System;
using System.ComponentModel;
using System.Windows.Input;
using System.Xml.XPath;
using milador.core;
using milador.evvodor.loaddata.customcontrolfactories;
using QuaviTra;

namespace milador.evvodor.controls.model
{
    /// <summary>
    /// Button (or the wizard's ExecuteAction) that restores the factory settings of the device
    /// (FactoryResetControl). Attributes:
    /// ResetGroup and ResetElement (default 0: every setting; otherwise only that group and
    /// element, see ICommProtBase.FactoryReset). The reset runs on the background worker:
    /// Device.FactoryReset -> Port.FactoryReset -> ICommProtBase.FactoryReset; afterwards the
    /// device's cached data is dropped so the pages read the restored values.
    /// </summary>
    public class FactoryResetModel : ACustomControlModel
    {
        private string _buttonText;
        private string _buttonLabel;
        private string _warningText;
        private bool _showSuccess;
        private ushort _resetGroup;
        private ushort _resetElement;
        private RelayCommand _resetCommand;

        public FactoryResetModel(string name, bool baseVisibility) : base(name, baseVisibility)
        {
            AddLocalizedString("factoryreset.button", "ButtonText");
            AddLocalizedString("factoryreset.labeltext", "ButtonLabel");
            AddLocalizedString("factoryreset.warning", "WarningText");
            ReThrowErrors = false;
        }

        public override bool ParseXmlConfig(XPathNavigator stdnavi, XPathNavigator rootNavigator)
        {
            if (Device == null)
                return false;
            _resetGroup = (ushort)stdnavi.GetAttributeAsInt32("ResetGroup", 0);
            _resetElement = (ushort)stdnavi.GetAttributeAsInt32("ResetElement", 0);
            return true;
        }

        public override ACustomControlFactory GetNewFactory()
        {
            return new FactoryReset();
        }

        public string ButtonText
        {
            get { return _buttonText; }
            set { SetNotifyValue(ref _buttonText, value, "ButtonText"); }
        }

        public string ButtonLabel
        {
            get { return _buttonLabel; }
            set { SetNotifyValue(ref _buttonLabel, value, "ButtonLabel"); }
        }

        public string WarningText
        {
            get { return _warningText; }
            set { SetNotifyValue(ref _warningText, value, "WarningText"); }
        }

        public bool ShowSuccess
        {
            get { return _showSuccess; }
            set { SetNotifyValue(ref _showSuccess, value, "ShowSuccess"); }
        }

        public ICommand ResetCommand
        {
            get
            {
                if (_resetCommand == null)
                    _resetCommand = new RelayCommand(a => startReset(null), b => !isBgwRunning());
                return _resetCommand;
            }
        }

        /// <summary>
        /// Starts the reset; arg reaches the worker.
        /// </summary>
        protected void startReset(object arg)
        {
            ShowSuccess = false;
            ShowFail = false;
            startBackgroundWorker(arg);
        }

        /// <summary>
        /// On a wizard page: the same reset as the button; ExecutionFinished follows when the
        /// device is done.
        /// </summary>
        public override void ExecuteAction()
        {
            startReset(null);
        }

        protected override void _bgw_DoWork(object sender, DoWorkEventArgs e)
        {
            Device.FactoryReset(_resetGroup, _resetElement);
            Device.ResetCachedData();
        }

        protected override void _bgw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            ShowSuccess = e.Error == null;
            ShowFail = e.Error != null;
            if (e.Error == null)
                ThrowExecutionFinishedEvent(this, EventArgs.Empty);
        }
    }
}
