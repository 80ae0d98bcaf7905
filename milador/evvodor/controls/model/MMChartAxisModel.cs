/*
 * Keeps the display range, unit, chart side and number format of one chart axis, raising change
 * notifications for bound views. The axis finds its measurement line by matching its Name against
 * the ChartAxisName of the lines in the assigned MultiPeriodicMeasurementModel. Setting Unit first
 * converts the current range, and the default range when the code really changes, from the old
 * unit into the new one, and only then stores the new unit. Format comes from the constructor
 * argument, then from the device's default for the unit, then from the matched line's
 * DisplayFormat.
 */
using milador.core;
using milador.evvodor.connection.model;
using milador.evvodor.viewTypes;
using milador.evvodor.wrapper;
using QuaviTra.Measurement;
using MVCode = QuaviTra.Measurement.MVCode;

namespace milador.evvodor.controls.model
{
    public class MMChartAxisModel : PropertyNotificationObject
    {
        public enum ChartPosition
        {
            Left, Right
        }

        private readonly Device _device;
        private MultiPeriodicMeasurementModel _multiPeriodicMeasurementModel;
        private readonly string _name;
        private readonly CultureAwareString _rawLabel;
        private double _minValue;
        private double _maxValue;
        private double _defaultMinValue;
        private double _defaultMaxValue;
        private ChartPosition _position;
        private MVUnit _unit;
        private readonly string _format;

        /// <summary>
        /// The default range starts equal to the initial range. When format is null or empty and a
        /// unit is given, _device is dereferenced, so a device is required in that case.
        /// </summary>
        public MMChartAxisModel(Device device,
                                string name,
                                string labelKey,
                                double minValue,
                                double maxValue,
                                MVUnit unit,
                                string format)
        {
            _device = device;
            _name = name;
            _rawLabel = new CultureAwareString(labelKey);
            _minValue = minValue;
            _maxValue = maxValue;
            _defaultMinValue = minValue;
            _defaultMaxValue = maxValue;
            _unit = unit;
            if (string.IsNullOrEmpty(format) && unit != null)
            {
                format = _device.CommProtDevice.GetDefaultStringFormatNoFixedDecimals(unit.Code);
            }
            _format = format;
        }

        public Device Device
        {
            get { return _device; }
        }

        public MultiPeriodicMeasurementModel MultiPeriodicMeasurementModel
        {
            get { return _multiPeriodicMeasurementModel; }
            set { _multiPeriodicMeasurementModel = value; }
        }

        /// <summary>
        /// Searches the lines in order, and the first one whose ChartAxisName equals Name wins. It
        /// returns null when no multi-periodic model is assigned or when no line matches.
        /// </summary>
        public MMeasurementModel MMeasurementModel
        {
            get
            {
                if (_multiPeriodicMeasurementModel == null) { return null; }
                foreach (MMeasurementModel values in _multiPeriodicMeasurementModel.MeasurementLines)
                {
                    if (values.ChartAxisName.Equals(Name))
                    {
                        return values;
                    }
                }
                return null;
            }
        }
        public string Name { get { return _name; } }
        public double MinValue
        {
            get { return _minValue; }
            set
            {
                SetNotifyValue(ref _minValue, value, "MinValue");
            }
        }
        public double MaxValue
        {
            get { return _maxValue; }
            set
            {
                SetNotifyValue(ref _maxValue, value, "MaxValue");
            }
        }

        public double DefaultMinValue
        {
            get { return _defaultMinValue; }
            set
            {
                SetNotifyValue(ref _defaultMinValue, value, "DefaultMinValue");
            }
        }

        public double DefaultMaxValue
        {
            get { return _defaultMaxValue; }
            set
            {
                SetNotifyValue(ref _defaultMaxValue, value, "DefaultMaxValue");
            }
        }

        public ChartPosition Position
        {
            get { return _position; }
            set
            {
                SetNotifyValue(ref _position, value, "Position");
            }
        }

        public MVUnit Unit
        {
            get { return _unit; }
            set
            {
                // recalculateMinMax must run before the new unit is stored, because it reads _unit
                // as the code to convert from.
                recalculateMinMax(value);
                SetNotifyValue(ref _unit, value, "Unit");
            }
        }

        public string Format
        {
            get
            {
                // A whitespace-only format counts as missing here, although the constructor only
                // replaced null or empty ones. When no line matches, the stored _format is still
                // returned.
                if (string.IsNullOrWhiteSpace(_format))
                {
                    // current: if no format could be found, simply use the one from measurementmodel, if any
                    MMeasurementModel mMeasModel = MMeasurementModel;
                    if (mMeasModel != null)
                    {
                        return mMeasModel.DisplayFormat;
                    }
                }
                return _format;
            }
        }

        /// <summary>
        /// Does nothing when there is no previous unit. Otherwise it builds user-origin MeasValues
        /// in the old code and converts them with EnsureMVCode. Because the points pair maps
        /// newCode back to the old code, that switch leaves every value as it is.
        /// </summary>
        private void recalculateMinMax(MVUnit newUnit)
        {
            if (_unit != null)
            {
                MVCode newCode = newUnit.Code;

                // hack for calculating points in percent
                if ((newUnit.Code == MVCode.PointsPercent && _unit.Code == MVCode.PointsZero) ||
                    (newUnit.Code == MVCode.PointsZero && _unit.Code == MVCode.PointsPercent))
                {
                    newCode = _unit.Code;
                }

                // remember current value
                double curMinValue = MinValue;

                // this has to be done to allow conversion from e.z. g/m  to mg/m even with values close to 0
                MinValue = double.MinValue;

                // Max is converted while Min is held at the lowest double. curMinValue keeps the
                // original minimum.
                MeasValue measTemp = new MeasValue(_unit.Code, MVOrigin.User, MaxValue);
                measTemp.EnsureMVCode(newCode);
                MaxValue = measTemp.Value;

                // Uses the saved curMinValue, since MinValue now holds double.MinValue.
                measTemp = new MeasValue(_unit.Code, MVOrigin.User, curMinValue);
                measTemp.EnsureMVCode(newCode);
                MinValue = measTemp.Value;

                // The defaults are only converted on a real code change, so the points
                // percent/zero switch never touches them.
                if (_unit.Code != newCode)
                {
                    measTemp = new MeasValue(_unit.Code, MVOrigin.User, _defaultMinValue);
                    measTemp.EnsureMVCode(newCode);
                    DefaultMinValue = measTemp.Value;

                    measTemp = new MeasValue(_unit.Code, MVOrigin.User, _defaultMaxValue);
                    measTemp.EnsureMVCode(newCode);
                    DefaultMaxValue = measTemp.Value;
                }
            }
        }
    }
}
