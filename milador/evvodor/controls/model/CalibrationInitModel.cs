using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows.Input;
using System.Xml.XPath;
using milador.core;
using milador.evvodor.culture;
using milador.evvodor.loaddata.customcontrolfactories;
using milador.evvodor.viewTypes;
using QuaviTra;
using QuaviTra.CommProt;
using Device = milador.evvodor.connection.model.Device;
using MVClass = milador.evvodor.wrapper.MVClass;

namespace milador.evvodor.controls.model
{
    /// <summary>
    /// First step of a customer calibration (form element CalibrationInit): Start (or the wizard's
    /// ExecuteAction) begins a multipoint calibration of one measurand class with
    /// Device.MultipointCalibrationInit -> Port.CalibrationInit (library MultiPointCalibrationInit);
    /// the Calibration elements then set its points and CalibrationFinalize ends it. Also shows
    /// whether the class carries a customer calibration (Port.IsCustomerCalibrated).
    /// Attributes: MVClass (class to calibrate, e.g. "RH"; default the form's MVClass),
    /// CalibrationType (a MultiPtCalData.CalibrationTypeEnum name, default TwoPoint),
    /// NumberOfPoints (default 2 for TwoPoint, else 1), DoNotSendCondition (default false).
    /// </summary>
    public class CalibrationInitModel : ACustomControlModel
    {
        private string _buttonStart;
        private CultureAwareString _calibrationState;
        private CultureAwareString _statusText;
        private MVClass _mvClass;
        private MultiPtCalData.CalibrationTypeEnum _calibrationType = MultiPtCalData.CalibrationTypeEnum.TwoPoint;
        private int _numberOfPoints;
        private bool _doNotSendCondition;
        private RelayCommand _startCommand;

        public CalibrationInitModel(string name, bool baseVisibility)
            : base(name, baseVisibility)
        {
            AddLocalizedString("calibrationinit.button.start", "ButtonStart");
            ReThrowErrors = false;
        }

        /// <summary>
        /// The measurand class of a calibration element: its MVClass attribute, else the form's
        /// MVClass; null when neither names a class.
        /// </summary>
        internal static MVClass ReadMVClass(XPathNavigator stdnavi, XPathNavigator rootNavigator, QuaviTra.CommProt.Device commProtDevice)
        {
            QuaviTra.Measurement.MVClass mvClass = QuaviTra.Measurement.MVClass.NoClass;
            string value = stdnavi.GetAttribute("MVClass", string.Empty);
            if (!string.IsNullOrWhiteSpace(value))
                mvClass = commProtDevice.ParseMVClass(value);
            else
                GetGlobalMVClass(rootNavigator, out mvClass, commProtDevice);
            return mvClass == QuaviTra.Measurement.MVClass.NoClass ? null : MVClass.FromCommProtMvClass(mvClass);
        }

        /// <summary>
        /// Whether the class carries a customer calibration and its date, as the device reports
        /// them (worker thread).
        /// </summary>
        internal static object[] ReadCalibrationState(Device device, MVClass mvClass)
        {
            DateTime? date;
            bool calibrated = device.Port.IsCustomerCalibrated(device, mvClass, out date);
            return new object[] { calibrated, date };
        }

        /// <summary>
        /// The text of a ReadCalibrationState result: calibrated on the date, calibrated with no
        /// date, or not calibrated (UI thread).
        /// </summary>
        internal static CultureAwareString CalibrationStateText(object[] state)
        {
            DateTime? date = (DateTime?)state[1];
            if (!(bool)state[0])
                return new CultureAwareString("calibration.state.notcalibrated");
            return date.HasValue
                ? CultureAwareString.Create("calibration.state.calibrated", date.Value.ToString("d", CultureLoader.Instance.CurrentCultureInfo ?? CultureInfo.CurrentCulture))
                : new CultureAwareString("calibration.state.calibrated.nodate");
        }

        #region properties
        public string ButtonStart
        {
            get { return _buttonStart; }
            set { SetNotifyValue(ref _buttonStart, value, "ButtonStart"); }
        }

        /// <summary>
        /// Whether the class is customer calibrated, and since when.
        /// </summary>
        public CultureAwareString CalibrationState
        {
            get { return _calibrationState; }
            private set { SetNotifyValue(ref _calibrationState, value, "CalibrationState"); }
        }

        /// <summary>
        /// Started or failed; null before Start.
        /// </summary>
        public CultureAwareString StatusText
        {
            get { return _statusText; }
            private set { SetNotifyValue(ref _statusText, value, "StatusText"); }
        }

        public MVClass MVClass
        {
            get { return _mvClass; }
        }

        public ICommand StartCommand
        {
            get
            {
                if (_startCommand == null)
                    _startCommand = new RelayCommand(a => ExecuteAction(), b => canStart());
                return _startCommand;
            }
        }
        #endregion

        public override bool ParseXmlConfig(XPathNavigator stdnavi, XPathNavigator rootNavigator)
        {
            if (Device == null || Device.CommProtDevice == null)
                return false;

            _mvClass = ReadMVClass(stdnavi, rootNavigator, Device.CommProtDevice);
            if (_mvClass == null)
                return false;

            MultiPtCalData.CalibrationTypeEnum calibrationType;
            if (stdnavi.GetAttributeAsEnum("CalibrationType", out calibrationType))
                _calibrationType = calibrationType;
            _numberOfPoints = stdnavi.GetAttributeAsInt32("NumberOfPoints",
                _calibrationType == MultiPtCalData.CalibrationTypeEnum.TwoPoint ? 2 : 1);
            _doNotSendCondition = stdnavi.GetAttributeAsBool("DoNotSendCondition", false);

            startBackgroundWorker(false);
            return true;
        }

        public override ACustomControlFactory GetNewFactory()
        {
            return new CalibrationInit();
        }

        /// <summary>
        /// Starts the calibration on the worker; ExecutionFinished follows when it has started.
        /// </summary>
        public override void ExecuteAction()
        {
            StatusText = null;
            startBackgroundWorker(true);
        }

        #region background worker
        /// <summary>
        /// Argument true starts the calibration (result: whether it is now in progress), false
        /// only reads the calibration state.
        /// </summary>
        protected override void _bgw_DoWork(object sender, DoWorkEventArgs e)
        {
            bool start = (bool)e.Argument;
            if (start)
                Device.MultipointCalibrationInit(_mvClass, _calibrationType, _numberOfPoints, _doNotSendCondition);
            e.Result = new object[] { start, start && Device.IsCustomerCalibrationInProgress(), ReadCalibrationState(Device, _mvClass) };
        }

        protected override void _bgw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null || e.Cancelled)
            {
                StatusText = new CultureAwareString("calibrationinit.status.failed");
                return;
            }

            object[] result = (object[])e.Result;
            CalibrationState = CalibrationStateText((object[])result[2]);
            if (!(bool)result[0])
                return;

            if ((bool)result[1])
            {
                StatusText = new CultureAwareString("calibrationinit.status.started");
                ThrowExecutionFinishedEvent(this, EventArgs.Empty);
            }
            else
                StatusText = new CultureAwareString("calibrationinit.status.failed");
        }
        #endregion

        /// <summary>
        /// Only one calibration may run on a device; it must be finalized before the next.
        /// </summary>
        private bool canStart()
        {
            return _mvClass != null && !isBgwRunning() && !Device.IsCustomerCalibrationInProgress();
        }
    }
}
