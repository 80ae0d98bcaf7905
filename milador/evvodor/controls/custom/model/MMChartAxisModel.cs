/*
 * Holds the state of one chart axis: its name, label, current and default value range, side, unit
 * and number format, and raises change notifications through SetNotifyValue. The constructor sets
 * the current and default ranges from the same bounds. When no format is given but a unit is, it
 * asks the device's protocol layer for a default format for that unit's code. The measurement line
 * that belongs to this axis is looked up on demand from the assigned
 * MultiPeriodicMeasurementModel, and Format falls back to that line's DisplayFormat when its own
 * format is blank. Setting Unit converts the current range into the new unit before the unit
 * itself is stored.
 */
using System;
using milador.core;
using milador.evvodor.wrapper;
using milador.evvodor.viewTypes;
using milador.evvodor.i18n;
using milador.evvodor.controls.custom.control;
using milador.evvodor.connection.model;
using milador.utils;

namespace milador.evvodor.controls.custom.model
{
    public class MMChartAxisModel : PropertyNotificationObject
    {
        #region properties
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
        /// <summary>
        /// Assigned once in the constructor; a blank value makes Format defer to the matching
        /// measurement line.
        /// </summary>
        private readonly string _format = null;

        #endregion

        #region ctor

        public MMChartAxisModel(Device device, string name, string labelKey, double minValue, double maxValue, MVUnit unit, string format)
        {
            _device = device;
            _name = name;
            _rawLabel = new CultureAwareString(labelKey);
            _minValue = minValue;
            _maxValue = maxValue;
            _defaultMinValue = minValue;
            _defaultMaxValue = maxValue;
            _unit = unit;
            // The format is taken from the protocol layer only when it is null or empty and a unit
            // exists, which also needs a non-null device. Otherwise the format is kept as given,
            // even if blank.
            if (string.IsNullOrEmpty(format) && null != unit)
            {
                format = _device.CommProtDevice.GetDefaultStringFormatNoFixedDecimals(unit.Code, 0);
            }
            _format = format;
        }

        #endregion

        #region accessors

        public Device Device
        {
            get
            {
                return _device;
            }
        }

        public MultiPeriodicMeasurementModel MultiPeriodicMeasurementModel
        {
            get
            {
                return _multiPeriodicMeasurementModel;
            }
            set
            {
                _multiPeriodicMeasurementModel = value;
            }
        }

        /// <summary>
        /// Scans the lines of the multi-periodic model in order and returns the first one whose
        /// ChartAxisName equals Name with ordinal comparison. It returns null when no model is
        /// assigned or no line matches.
        /// </summary>
        public MMeasurementModel MMeasurementModel
        {
            get
            {
                if (null == _multiPeriodicMeasurementModel)
                    return null;
                foreach (var l in _multiPeriodicMeasurementModel.MeasurementLines)
                {
                    if (l.ChartAxisName.Equals(Name))
                    {
                        return l;
                    }
                }
                return null;
            }
        }

        public string Name
        {
            get
            {
                return _name;
            }
        }

        public double MinValue
        {
            get
            {
                return _minValue;
            }
            set
            {
                SetNotifyValue(ref _minValue, value);
            }
        }

        public double MaxValue
        {
            get
            {
                return _maxValue;
            }
            set
            {
                SetNotifyValue(ref _maxValue, value);
            }
        }

        /// <summary>
        /// recalculateMinMax converts only MinValue and MaxValue, so the default bounds stay in the
        /// unit they were given in.
        /// </summary>
        public double DefaultMinValue
        {
            get
            {
                return _defaultMinValue;
            }
            set
            {
                SetNotifyValue(ref _defaultMinValue, value);
            }
        }
        public double DefaultMaxValue
        {
            get
            {
                return _defaultMaxValue;
            }
            set
            {
                SetNotifyValue(ref _defaultMaxValue, value);
            }
        }

        public ChartPosition Position
        {
            get
            {
                return _position;
            }
            set
            {
                SetNotifyValue(ref _position, value);
            }
        }

        public MVUnit Unit
        {
            get
            {
                return _unit;
            }
            set
            {
                // This must run before SetNotifyValue, because recalculateMinMax reads _unit as
                // the old unit. If the order were swapped, the range would be converted from the
                // new unit to itself.
                recalculateMinMax(value);
                SetNotifyValue(ref _unit, value);
            }
        }

        public string Format
        {
            get
            {
                if (string.IsNullOrWhiteSpace(_format))
                {
                    MMeasurementModel mmChart = this.MMeasurementModel;
                    if (null != mmChart)
                        return mmChart.DisplayFormat;
                }
                return _format;
            }
        }

        #region aux methods

        /// <summary>
        /// Does nothing on the first assignment, when no unit is stored yet. Once a unit exists,
        /// newUnit must be non-null because its Code is read.
        /// </summary>
        private void recalculateMinMax(MVUnit newUnit)
        {
            if (_unit != null)
            {
                CommProt.MVCode newMVCode = newUnit.Code;
                // When switching between these two active-power codes, the target code is kept
                // equal to the old one, so the range values pass through unconverted.
                if (CommProt.MVCode.MV_CODE_ACC_PWR_ACTIVE_PAR_E2 == newMVCode && CommProt.MVCode.MV_CODE_ACC_PWR_ACTIVE_QUAD_E3 == _unit.Code ||
                    CommProt.MVCode.MV_CODE_ACC_PWR_ACTIVE_QUAD_E3 == newMVCode && CommProt.MVCode.MV_CODE_ACC_PWR_ACTIVE_PAR_E2 == _unit.Code)
                {
                    newMVCode = _unit.Code;
                }
                // MinValue is saved and parked at Double.MinValue while MaxValue is rewritten,
                // then receives its own converted value. Listeners therefore see three
                // notifications in that order. Each bound is wrapped in a MeasValue tagged with
                // the old unit's code and then brought to the target code.
                double ndmin = MinValue;
                MinValue = Double.MinValue;
                CommProt.MeasValue MaxValue_new_sample =
                    new CommProt.MeasValue(_unit.Code, CommProt.MVOrigin.MV_SOURCE_CORRECTED,
                  MaxValue);
                MaxValue_new_sample.EnsureMVCode(newMVCode);
                MaxValue = MaxValue_new_sample.Value;
                CommProt.MeasValue MinValue_new_sample =
                    new CommProt.MeasValue(_unit.Code, CommProt.MVOrigin.MV_SOURCE_CORRECTED,
                  ndmin);
                MinValue_new_sample.EnsureMVCode(newMVCode);
                MinValue = MinValue_new_sample.Value;
            }
        }
        #endregion

        #endregion

        /// <summary>
        /// The two sides an axis can take through Position.
        /// </summary>
        public enum ChartPosition
        {
            Left,
            Right
        }
    }
}
