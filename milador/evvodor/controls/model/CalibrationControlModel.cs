using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows.Input;
using System.Xml.XPath;
using milador.core;
using milador.evvodor.culture;
using milador.evvodor.loaddata.customcontrolfactories;
using milador.evvodor.viewTypes;
using QuaviTra;
using QuaviTra.CommProt;
using MVClass = milador.evvodor.wrapper.MVClass;
using MVCode = milador.evvodor.wrapper.MVCode;
using MVUnit = milador.evvodor.wrapper.MVUnit;

namespace milador.evvodor.controls.model
{
    /// <summary>
    /// One point of a customer calibration (form element Calibration) begun by CalibrationInit:
    /// the user reads the device's value, types the reference value and applies it with
    /// Device.CalibrationSetPoint -> Port.CalibrationSetPoint (library MultiPointCalibrationSetPoint;
    /// the library reads the measured value itself). Attributes: MVClass (default the form's
    /// MVClass), MVCode (unit of the reference, e.g. "rH"; default the code the device measures in
    /// that class), ProbeId (default 1), Point (number of the point, default 1), PointType (a
    /// CalibrationPointType name: Low, High or Dflt = decided by the value; default Dflt).
    /// </summary>
    public class CalibrationControlModel : ACustomControlModel
    {
        private string _labelReference;
        private string _labelMeasured;
        private string _buttonRead;
        private string _buttonApply;
        private string _referenceValue;
        private string _measuredValue;
        private CultureAwareString _statusText;
        private MVClass _mvClass;
        private MVCode _mvCode;
        private int _probeId = 1;
        private int _point = 1;
        private CalibrationPointType _pointType = CalibrationPointType.Dflt;
        private RelayCommand _readCommand;
        private RelayCommand _applyCommand;

        public CalibrationControlModel(string name, bool baseVisibility)
            : base(name, baseVisibility)
        {
            AddLocalizedString("calibration.reference.label", "LabelReference");
            AddLocalizedString("calibration.measured.label", "LabelMeasured");
            AddLocalizedString("calibration.button.read", "ButtonRead");
            AddLocalizedString("calibration.button.apply", "ButtonApply");
            ReThrowErrors = false;
        }

        #region properties
        public string LabelReference
        {
            get { return _labelReference; }
            set { SetNotifyValue(ref _labelReference, value, "LabelReference"); }
        }

        public string LabelMeasured
        {
            get { return _labelMeasured; }
            set { SetNotifyValue(ref _labelMeasured, value, "LabelMeasured"); }
        }

        public string ButtonRead
        {
            get { return _buttonRead; }
            set { SetNotifyValue(ref _buttonRead, value, "ButtonRead"); }
        }

        public string ButtonApply
        {
            get { return _buttonApply; }
            set { SetNotifyValue(ref _buttonApply, value, "ButtonApply"); }
        }

        /// <summary>
        /// Unit of the reference and the measured value.
        /// </summary>
        public MVUnit Unit
        {
            get { return _mvCode == null ? null : _mvCode.MvUnit; }
        }

        /// <summary>
        /// Reference value as typed, in the selected language.
        /// </summary>
        public string ReferenceValue
        {
            get { return _referenceValue; }
            set { SetNotifyValue(ref _referenceValue, value, "ReferenceValue"); }
        }

        /// <summary>
        /// Value the device measures now, in Unit; null until read.
        /// </summary>
        public string MeasuredValue
        {
            get { return _measuredValue; }
            private set { SetNotifyValue(ref _measuredValue, value, "MeasuredValue"); }
        }

        /// <summary>
        /// Point applied or failed; null before.
        /// </summary>
        public CultureAwareString StatusText
        {
            get { return _statusText; }
            private set { SetNotifyValue(ref _statusText, value, "StatusText"); }
        }

        public ICommand ReadCommand
        {
            get
            {
                if (_readCommand == null)
                    _readCommand = new RelayCommand(a => startBackgroundWorker(null), b => !isBgwRunning());
                return _readCommand;
            }
        }

        public ICommand ApplyCommand
        {
            get
            {
                if (_applyCommand == null)
                    _applyCommand = new RelayCommand(a => ExecuteAction(), b => canApply());
                return _applyCommand;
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

            _probeId = stdnavi.GetAttributeAsInt32("ProbeId", _probeId);
            QuaviTra.Measurement.MVCode code = Device.CommProtDevice.ParseMVCode(stdnavi.GetAttribute("MVCode", string.Empty));
            if (code == QuaviTra.Measurement.MVCode.INVALID || !QuaviTra.Measurement.MVEnumerator.IsMemberOf(code, _mvClass.CommProtMVClass))
            {
                // the unit the device measures this class in at this probe
                milador.evvodor.connection.model.MeasureCapability capability = Device.MeasureCapabilities == null ? null
                    : Device.MeasureCapabilities.FirstOrDefault(c => c.ProbeId == _probeId && !c.IsCalculated && c.Code.MVClass == _mvClass);
                code = capability != null ? capability.Code.CommProtMvCode
                    : QuaviTra.Measurement.MVEnumerator.GetFirstCodeOfClass(_mvClass.CommProtMVClass);
            }
            _mvCode = MVCode.FromCommProtMvCode(code);

            _point = stdnavi.GetAttributeAsInt32("Point", _point);
            CalibrationPointType pointType;
            if (stdnavi.GetAttributeAsEnum("PointType", out pointType))
                _pointType = pointType;

            startBackgroundWorker(null);
            return true;
        }

        public override ACustomControlFactory GetNewFactory()
        {
            return new Calibration();
        }

        /// <summary>
        /// Applies the typed reference as this point; ExecutionFinished follows when it is set.
        /// Throws when no valid reference has been typed (a wizard page then shows the error).
        /// </summary>
        public override void ExecuteAction()
        {
            double reference;
            if (!TryGetValidatedValue(ReferenceValue, out reference))
                throw new ArgumentException(CultureAwareString.Create("error.entered.value.invalid", ReferenceValue).StringRepresentation);
            StatusText = null;
            startBackgroundWorker(reference);
        }

        #region background worker
        /// <summary>
        /// Argument null reads the measured value; a double sets it as the reference of this point
        /// first. Result: [point set, measured value or null].
        /// </summary>
        protected override void _bgw_DoWork(object sender, DoWorkEventArgs e)
        {
            double? reference = e.Argument as double?;
            if (reference.HasValue)
                Device.CalibrationSetPoint(_probeId, _mvCode, _point, reference.Value, _pointType);

            QuaviTra.Measurement.MeasValue measured = Device.ReadMeasValue(_mvClass, _mvCode.MvUnit, _probeId, 0);
            if (measured != null)
                measured.EnsureMVCode(_mvCode.CommProtMvCode);
            e.Result = new object[] { reference.HasValue, measured == null ? (double?)null : measured.Value };
        }

        protected override void _bgw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null || e.Cancelled)
            {
                StatusText = new CultureAwareString("calibration.status.failed");
                return;
            }

            object[] result = (object[])e.Result;
            double? measured = (double?)result[1];
            if (measured.HasValue)
                MeasuredValue = measured.Value.ToString("0.###", CultureLoader.Instance.CurrentCultureInfo ?? CultureInfo.CurrentCulture);
            if ((bool)result[0])
            {
                StatusText = CultureAwareString.Create("calibration.status.pointset", _point);
                ThrowExecutionFinishedEvent(this, EventArgs.Empty);
            }
        }
        #endregion

        /// <summary>
        /// A point can be set only while a calibration begun by CalibrationInit is in progress.
        /// </summary>
        private bool canApply()
        {
            return !isBgwRunning() && ReferenceValue != null && !HasErrors && Device.IsCustomerCalibrationInProgress();
        }

        protected override object getError(string columnName)
        {
            if (columnName != "ReferenceValue" || string.IsNullOrEmpty(ReferenceValue))
                return null;

            double reference;
            if (!TryGetValidatedValue(ReferenceValue, out reference))
                return CultureAwareString.Create("error.entered.value.invalid", ReferenceValue);
            return null;
        }
    }
}
