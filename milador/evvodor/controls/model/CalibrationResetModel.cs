using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Xml.XPath;
using milador.core;
using milador.evvodor.loaddata.customcontrolfactories;
using milador.evvodor.viewTypes;
using milador.framework;
using MVClass = milador.evvodor.wrapper.MVClass;

namespace milador.evvodor.controls.model
{
    /// <summary>
    /// Removes the customer calibration of one measurand class after a confirmation (form element
    /// CalibrationReset): Device.ResetCalibration -> Port.ResetCalibration (library
    /// ResetCustomerCalibration), then shows the class's calibration state
    /// (Port.IsCustomerCalibrated). Attribute: MVClass (default the form's MVClass; the library's
    /// MayShowUIControl also reads it to hide the element when the class cannot be reset).
    /// </summary>
    public class CalibrationResetModel : ACustomControlModel
    {
        private string _buttonReset;
        private CultureAwareString _calibrationState;
        private MVClass _mvClass;
        private RelayCommand _resetCommand;

        public CalibrationResetModel(string name, bool baseVisibility)
            : base(name, baseVisibility)
        {
            AddLocalizedString("calibrationreset.button.reset", "ButtonReset");
            ReThrowErrors = false;
        }

        #region properties
        public string ButtonReset
        {
            get { return _buttonReset; }
            set { SetNotifyValue(ref _buttonReset, value, "ButtonReset"); }
        }

        /// <summary>
        /// Whether the class is customer calibrated, and since when; null until read.
        /// </summary>
        public CultureAwareString CalibrationState
        {
            get { return _calibrationState; }
            private set { SetNotifyValue(ref _calibrationState, value, "CalibrationState"); }
        }

        public ICommand ResetCommand
        {
            get
            {
                if (_resetCommand == null)
                    _resetCommand = new RelayCommand(a => reset(), b => canReset());
                return _resetCommand;
            }
        }
        #endregion

        public override bool ParseXmlConfig(XPathNavigator stdnavi, XPathNavigator rootNavigator)
        {
            if (Device == null || Device.CommProtDevice == null)
                return false;

            _mvClass = CalibrationInitModel.ReadMVClass(stdnavi, rootNavigator, Device.CommProtDevice);
            if (_mvClass == null)
                return false;

            startBackgroundWorker(false);
            return true;
        }

        public override ACustomControlFactory GetNewFactory()
        {
            return new CalibrationReset();
        }

        #region background worker
        /// <summary>
        /// Argument true resets first; the result is the ReadCalibrationState of the class.
        /// </summary>
        protected override void _bgw_DoWork(object sender, DoWorkEventArgs e)
        {
            // On the UI thread: resetting also updates the device info panel's bound lists.
            if ((bool)e.Argument)
                UiDispatcherHolder.Instance.BlockingUiExecute(() => { Device.ResetCalibration(_mvClass); return true; });
            e.Result = CalibrationInitModel.ReadCalibrationState(Device, _mvClass);
        }

        protected override void _bgw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null || e.Cancelled)
                return;

            CalibrationState = CalibrationInitModel.CalibrationStateText((object[])e.Result);
        }
        #endregion

        private void reset()
        {
            if (CustomMessageBox.ShowWarnYNC("#CAW:calibrationreset.question") == MessageBoxResult.Yes)
                startBackgroundWorker(true);
        }

        /// <summary>
        /// Not while a calibration is in progress (finalizing it would write the old data back).
        /// </summary>
        private bool canReset()
        {
            return !isBgwRunning() && !Device.IsCustomerCalibrationInProgress();
        }
    }
}
