/*
 * Models one measuring probe of a Device for binding. The constructor looks up the matching
 * capability by probe id and code, fixes the range text and subscribes to language changes. Each
 * reading written to MeasureValue updates a running mean that blends in every new reading at half
 * weight. From that mean it derives a DOWN, EQUAL or UP tendency and pushes formatted value and
 * average strings. Number formats and the tendency threshold come from the device's CommProtDevice
 * for the probe's code, and every property change goes through the base class's SetNotifyValue.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using milador.core;
using milador.evvodor.wrapper;
using milador.evvodor.viewTypes;
using milador.evvodor.culture;
using milador.evvodor.connection.model;

namespace milador.evvodor.controls.model
{
    /// <summary>
    /// A single probe that can be used to measure the real world. 
    /// The health parameters like battery charge and temperature are
    /// not relevant.
    /// </summary>
    public class DeviceProbe : PropertyNotificationObject
    {
        public enum TendencyEnum { DOWN, EQUAL, UP };
        /// <summary>
        /// Running mean used for the tendency and shown as AverageValue; null until the first
        /// non-null, non-NaN reading.
        /// </summary>
        private double? _meanValue;

        private MeasureCapability _capab;
        /// <summary>
        /// Holds the CultureAwareString objects made by AddLocalizedString, each tied to this probe
        /// and one property name.
        /// </summary>
        private readonly IList<CultureAwareString> _listCAS = new List<CultureAwareString>();

        private string _measurand;
        private readonly int _id;
        private readonly double _maxValue;
        private readonly double _minValue;
        private readonly MVCode _code;
        private readonly Device _device;
        private readonly string _minMaxRangeString;
        private bool _isActive;
        private MVUnit _unit;
        private double? _measureValue;
        private string _measureValueString;
        private TendencyEnum? _tendency;
        private readonly TorvivanBindingList<MeasureValue> _measureValues;
        private double? _averageValue;
        private string _averageValueString;




        public DeviceProbe(Device device, MVCode code, double minValue, double maxValue, int probeId)
        {
            // Get Capability for Device and ProbeId
            _device = device;
            // A capability counts only if both its ProbeId and its Code match the arguments.
            _capab = device.MeasureCapabilities.FirstOrDefault(cap => ( cap.ProbeId == probeId) && (cap.Code == code ));

            // With no match the constructor fails with ArgumentException, so every constructed
            // probe has a capability.
            if (_capab == null)
            {
                throw new ArgumentException("Device does not have a probe " + probeId);
            }
            _measurand = _capab.Code.MVClass.ToString();
            _code = code;
            _unit = _code.MvUnit;
            _minValue = minValue;
            _maxValue = maxValue;
            string minMaxFormatString;
            // Formats are asked for positions 0 and 1 to line up with minValue and maxValue in the
            // Format call below, while the appended {2} takes the unit.
            minMaxFormatString = _device.CommProtDevice.GetDefaultStringFormatNoFixedDecimals(_code.CommProtMvCode, 0)
                + " .. "
                + _device.CommProtDevice.GetDefaultStringFormatNoFixedDecimals(_code.CommProtMvCode, 1)
                + " {2}";

            // Built once here, so a later change to Unit does not change this text.
            _minMaxRangeString = string.Format(minMaxFormatString, _minValue, _maxValue, _unit);

            // Beside from the capabilities, relevant data are remembered separately for convenience.
            _id = probeId;

            _measureValues = new TorvivanBindingList<MeasureValue>();
            
            // Subscribes to the shared CultureLoader so Measurand is refreshed whenever the
            // language changes.
            CultureLoader.Instance.LanguageChanged += CultureLoader_LanguageChanged;
        }

        private void CultureLoader_LanguageChanged(CultureLoader cl)
        {
            // Goes through the Measurand setter rather than the field so bound views get a change
            // notification after a language switch.
            Measurand = _capab.Code.MVClass.ToString();
        }

        public void AddLocalizedString(string resourceId, string propName)
        {
            // Keeping the object in _listCAS holds a reference to it for as long as this probe
            // holds the list.
            _listCAS.Add(new CultureAwareString(resourceId, this, propName, null));
        }

        public string Measurand
        {
            get
            {
                return _measurand;
            }
            set
            {
                SetNotifyValue<string>(ref _measurand, value, "Measurand");
            }
        }

        public int Id
        {
            get
            {
                return _id;
            }
        }

        public double MaxValue
        {
            get
            {
                return _maxValue;
            }
        }

        public double MinValue
        {
            get
            {
                return _minValue;
            }
        }


        public MVCode Code
        {
            get
            {
                return _code;
            }
        }

        public Device Device
        {
            get
            {
                return _device;
            }
        }
        public string MinMaxRangeString
        {
            get
            {
                return _minMaxRangeString;
            }
        }


        public bool IsActive
        {
            get
            {
                return _isActive;
            }
            set
            {
                SetNotifyValue<bool>(ref _isActive, value, "IsActive");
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
                SetNotifyValue<MVUnit>(ref _unit, value, "Unit");
            }
        }

        
        /// <summary>
        /// The most recently measured value.
        /// When this value is set the tendency will be recalculated, and also the mean value.
        /// </summary>
        public double? MeasureValue
        {
            get
            {
                return _measureValue;
            }
            set
            {
                // A missing or NaN reading shows as steady rather than keeping the last direction.
                if (value == null || Double.IsNaN((double)value))
                {
                    Tendency = TendencyEnum.EQUAL;
                }
                else
                {
                    // To decide where the measure value is going, define a curve that runs below and
                    // above (epsilon value) the last "mean" value.
                    // As long as the measure value is within this epsilon environment the tendency
                    // is declared to be EQUAL.
                    // If the value exceeds the lower environment, the tendency is DOWN and if it exceeds the upper
                    // value of the environment it is UP.

                    if (_meanValue == null)
                    {
                        // The first valid reading primes the mean with itself.
                        _meanValue = (double)value;
                    }

                    // MeasureValue still returns the previous reading here, because _measureValue
                    // is only assigned further down. On the first reading, or right after a null
                    // one, the blend and tendency step is skipped and the mean stays as it was.
                    if (MeasureValue != null)
                    {
                        MeasureValueSimple inline = new MeasureValueSimple((double)value);
                        double epsilon = _device.CommProtDevice.GetEpsilonForTendency(_code.CommProtMvCode);
                        // Each reading moves the mean halfway towards it, for example a mean of 20
                        // and a reading of 22 give a new mean of 21.
                        _meanValue = (_meanValue / 2) + (inline.Value / 2);
                        // The reading is compared with the mean that already includes it, so their
                        // gap is half the jump from the old mean. With epsilon 0.5 and an old mean
                        // of 20, a reading of 22 gives mean 21 and 22 > 21.5, so UP. A reading of
                        // 20.8 gives mean 20.4, and 20.8 is not above 20.9, so EQUAL.
                        if (inline.Value < _meanValue - epsilon)
                        {
                            Tendency = TendencyEnum.DOWN;
                        }
                        else if (inline.Value > _meanValue + epsilon)
                        {
                            Tendency = TendencyEnum.UP;
                        }
                        else
                        {
                            Tendency = TendencyEnum.EQUAL;
                        }
                    }

                    // Set only for non-null, non-NaN readings, so such a reading leaves the last average
                    // and its text on display.
                    AverageValue = _meanValue;
                }


                // Assigned after Tendency and AverageValue, so listeners of MeasureValue find both
                // already updated.
                SetNotifyValue<double?>(ref _measureValue, value, "MeasureValue");

                // The null test runs first so the casts never see null; NaN and infinite readings
                // are shown as empty text.
                if (value == null || Double.IsNaN((double)value) || Double.IsInfinity((double)value))
                {
                    MeasureValueString = string.Empty;
                }
                else
                {
                    // The display format comes from the device's protocol for this probe's code,
                    // so two probes with different codes can show different precision.
                    MeasureValueString = string.Format(_device.CommProtDevice.GetDefaultStringFormat(_code.CommProtMvCode), value);
                }
            }
        }

        public string MeasureValueString
        {
            get
            {
                return _measureValueString;
            }
            set
            {
                SetNotifyValue<string>(ref _measureValueString, value, "MeasureValueString");
            }
        }

        public TendencyEnum? Tendency
        {
            get
            {
                return _tendency;
            }
            set
            {
                SetNotifyValue<TendencyEnum?>(ref _tendency, value, "Tendency");
            }
        }

        /// <summary>
        /// Created empty in the constructor and never replaced; nothing in this class adds entries
        /// to it.
        /// </summary>
        public TorvivanBindingList<MeasureValue> MeasureValues
        {
            get
            {
                return _measureValues;
            }
        }

        public double? AverageValue
        {
            get
            {
                return _averageValue;
            }
            set
            {
                SetNotifyValue<double?>(ref _averageValue, value, "AverageValue");

                // A null, NaN or infinite average is shown as empty text instead of a formatted
                // number.
                if (value == null || Double.IsNaN((double)value) || Double.IsInfinity((double)value))
                {
                    AverageValueString = string.Empty;
                }
                else
                {
                    AverageValueString = string.Format(_device.CommProtDevice.GetDefaultStringFormat(_code.CommProtMvCode), value);
                }
            }
        }

        public string AverageValueString
        {
            get
            {
                return _averageValueString;
            }
            set
            {
                SetNotifyValue<string>(ref _averageValueString, value, "AverageValueString");
            }
        }
    }
}
