using milador.core;
using milador.evvodor.wrapper;

namespace milador.evvodor.connection.model
{
    /// <summary>
    /// One measurand a probe of the device delivers: its code (class and unit) and the value range
    /// of the device. IsCalculated tells a calculated value from a physically measured one and
    /// changes when the device switches between them (Device.UpdateMeasureCapabilities).
    /// </summary>
    public class MeasureCapability : PropertyNotificationObject
    {
        private readonly Device _device;
        private readonly int _probeId;
        private readonly MVCode _code;
        private readonly double _minValue;
        private readonly double _maxValue;
        private bool _isCalculated;

        public MeasureCapability(Device device, int probeId, MVCode code, double minValue, double maxValue, bool isCalculated)
        {
            _device = device;
            _probeId = probeId;
            _code = code;
            _minValue = minValue;
            _maxValue = maxValue;
            _isCalculated = isCalculated;
        }

        public int ProbeId
        {
            get { return _probeId; }
        }

        public MVCode Code
        {
            get { return _code; }
        }

        public double MinValue
        {
            get { return _minValue; }
        }

        public double MaxValue
        {
            get { return _maxValue; }
        }

        public bool IsCalculated
        {
            get { return _isCalculated; }
            set { SetNotifyValue(ref _isCalculated, value, "IsCalculated"); }
        }

        /// <summary>
        /// The device's format string for values of this code, e.g. "{0:0.0}".
        /// </summary>
        public string GetDefaultStringFormat()
        {
            return _device.CommProtDevice.GetDefaultStringFormat(_code.CommProtMvCode);
        }

        public override string ToString()
        {
            string format = GetDefaultStringFormat();
            return string.Format("{0}: {1} .. {2}", _code, string.Format(format, _minValue), string.Format(format, _maxValue));
        }
    }
}
