using System;
using milador.core;
using milador.evvodor.wrapper;

namespace milador.evvodor.connection.model
{
    /// <summary>
    /// A measurand class of the device with its customer calibration state.
    /// </summary>
    public class CapabilityClass : PropertyNotificationObject
    {
        private readonly MVClass _mvClass;
        private readonly DateTime? _customerCalibrationDate;
        private bool _isCustomerCalibrated;

        public CapabilityClass(MVClass mvClass, DateTime? customerCalibrationDate, bool isCustomerCalibrated)
        {
            _mvClass = mvClass;
            _customerCalibrationDate = customerCalibrationDate;
            _isCustomerCalibrated = isCustomerCalibrated;
        }

        public MVClass MvClass
        {
            get { return _mvClass; }
        }

        /// <summary>
        /// Date of the customer calibration as the device reports it; null when unknown.
        /// </summary>
        public DateTime? CustomerCalibrationDate
        {
            get { return _customerCalibrationDate; }
        }

        public bool IsCustomerCalibrated
        {
            get { return _isCustomerCalibrated; }
            set { SetNotifyValue(ref _isCustomerCalibrated, value, "IsCustomerCalibrated"); }
        }

        public override string ToString()
        {
            return _customerCalibrationDate.HasValue
                ? string.Format("{0} ({1:d})", _mvClass, _customerCalibrationDate.Value)
                : _mvClass.ToString();
        }
    }
}
