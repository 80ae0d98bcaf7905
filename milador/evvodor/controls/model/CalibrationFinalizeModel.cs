using System;
using System.ComponentModel;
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
    /// Last step of a customer calibration (form element CalibrationFinalize; the wizard also
    /// creates one without a form element for its exception page and calls ExecuteAction):
    /// Finish ends the calibration begun by CalibrationInit with Device.TryFinalizeCalibration ->
    /// Port.FinalizeCalibration (library MultiPointCalibrationFinalize: a calibration whose points
    /// were not all set is rolled back to the adjustment it replaced), then shows the class's
    /// calibration state (Port.IsCustomerCalibrated). Attribute: MVClass (default the form's
    /// MVClass, else the class of the calibration in progress).
    /// </summary>
    public class CalibrationFinalizeModel : ACustomControlModel
    {
        private string _buttonFinish;
        private CultureAwareString _calibrationState;
        private MVClass _mvClass;
        private RelayCommand _finishCommand;

        public CalibrationFinalizeModel(string name, bool baseVisibility)
            : base(name, baseVisibility)
        {
            AddLocalizedString("calibrationfinalize.button.finish", "ButtonFinish");
            ReThrowErrors = false;
        }

        #region properties
        public string ButtonFinish
        {
            get { return _buttonFinish; }
            set { SetNotifyValue(ref _buttonFinish, value, "ButtonFinish"); }
        }

        /// <summary>
        /// The class's calibration state after finishing; null before.
        /// </summary>
        public CultureAwareString CalibrationState
        {
            get { return _calibrationState; }
            private set { SetNotifyValue(ref _calibrationState, value, "CalibrationState"); }
        }

        public ICommand FinishCommand
        {
            get
            {
                if (_finishCommand == null)
                    _finishCommand = new RelayCommand(a => ExecuteAction(), b => canFinish());
                return _finishCommand;
            }
        }
        #endregion

        public override bool ParseXmlConfig(XPathNavigator stdnavi, XPathNavigator rootNavigator)
        {
            if (Device == null || Device.CommProtDevice == null)
                return false;

            _mvClass = CalibrationInitModel.ReadMVClass(stdnavi, rootNavigator, Device.CommProtDevice);
            return true;
        }

        public override ACustomControlFactory GetNewFactory()
        {
            return new CalibrationFinalize();
        }

        /// <summary>
        /// Finalizes on the worker; ExecutionFinished follows. Without a calibration in progress
        /// only the state is read.
        /// </summary>
        public override void ExecuteAction()
        {
            startBackgroundWorker();
        }

        #region background worker
        /// <summary>
        /// Result: the ReadCalibrationState of the class, or null when no class is known.
        /// </summary>
        protected override void _bgw_DoWork(object sender, DoWorkEventArgs e)
        {
            if (Device == null)
                return;

            MVClass mvClass = _mvClass;
            if (mvClass == null && Device.CalibrationInitializeData != null)
                mvClass = MVClass.FromCommProtMvClass(Device.CalibrationInitializeData.MVClass);

            // On the UI thread: finalizing also updates the device info panel's bound lists.
            UiDispatcherHolder.Instance.BlockingUiExecute(() => { Device.TryFinalizeCalibration(); return true; });

            e.Result = mvClass == null ? null : CalibrationInitModel.ReadCalibrationState(Device, mvClass);
        }

        protected override void _bgw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null || e.Cancelled)
                return;

            if (e.Result != null)
                CalibrationState = CalibrationInitModel.CalibrationStateText((object[])e.Result);
            ThrowExecutionFinishedEvent(this, EventArgs.Empty);
        }
        #endregion

        private bool canFinish()
        {
            return Device != null && !isBgwRunning() && Device.IsCustomerCalibrationInProgress();
        }
    }
}
