/*
 * Wraps a measured value for display, exposing its number, axis name, age and unit with change
 * notifications, and converts the value on a BackgroundWorker whenever the source model reports a
 * new unit. The source's UnitChanged sets Unit, which starts a conversion or parks the unit while
 * one runs. On completion the converted MeasValue replaces CommProtValue, which also refreshes
 * Value. Dispose detaches the source and worker handlers. MeasureValueSimple pairs a plain number
 * with its UTC creation time.
 */
using System;
using System.ComponentModel;
using QuaviTra.Measurement;
using milador.core;
using milador.evvodor.wrapper;


namespace milador.evvodor.controls.model
{
    public class MeasureValue : PropertyNotificationObject ,IDisposable
    {
        private MeasValue _commProtValue;
        private double _value;
        private MVUnit _unit;
        private readonly MMeasurementModel _source;
        private readonly DateTime _createDt;
        private readonly BackgroundWorker bgw = new BackgroundWorker();
        private MVUnit _pendingUnit;

        /// <summary>
        /// value must be non-null, because the CommProtValue setter reads value.Value. A null
        /// source throws ArgumentException after Age, CommProtValue and AxisName are already
        /// assigned.
        /// </summary>
        public MeasureValue(MeasValue value,double age,string axisName,MVUnit unit,MMeasurementModel source)
        {
            Age = age;
            CommProtValue = value;
            AxisName = axisName;
            _unit = unit;
            _source = source;

            if (_source != null)
            {
                _source.UnitChanged += _source_UnitChanged;
            }
            else
            {
                throw new ArgumentException("Source must not be null.");
            }
            
            _createDt = DateTime.UtcNow;

            bgw.DoWork += bgw_DoWork;
            bgw.RunWorkerCompleted += bgw_RunWorkerCompleted;
        }

        /// <summary>
        /// A cancelled or failed conversion leaves the previous CommProtValue in place, but a
        /// parked unit is still converted. The field is cleared before restarting so the same unit
        /// is not run twice. RunWorkerAsync is allowed here because the worker is no longer busy
        /// when RunWorkerCompleted is raised.
        /// </summary>
        private void bgw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (!e.Cancelled && e.Error == null)
            {
                CommProtValue = e.Result as MeasValue;
            }

            if (_pendingUnit != null)
            {
                var next = _pendingUnit;
                _pendingUnit = null;
                bgw.RunWorkerAsync(next);
            }
        }


        /// <summary>
        /// Runs off the UI thread. It builds a new MeasValue from the current CommProtValue and
        /// calls EnsureMVCode on that new object with the target unit's code, so the instance bound
        /// to the view is not the one being converted.
        /// </summary>
        private void bgw_DoWork(object sender, DoWorkEventArgs e)
        {
            var unit = e.Argument as MVUnit;
            var mv = new MeasValue(CommProtValue);
            mv.EnsureMVCode(unit.Code);
            e.Result = mv;
        }

        private void _source_UnitChanged(object sender, UnitChangedEventArgs e)
        {
            Unit = e.To;
        }

        public double Age { get; private set; }

        public MeasValue CommProtValue
        {
            get { return _commProtValue; }
            set
            {
                // Value is set before CommProtValue, so its notification is raised first. An equal
                // number raises no Value notification.
                if (_value != value.Value)
                {
                    Value = value.Value;
                }

                SetNotifyValue(ref _commProtValue, value, "CommProtValue");
            }
        }


        public double Value
        {
            get
            {
                return _value;
            }
            private set
            {
                SetNotifyValue(ref _value, value, "Value");
            }
        }

        public string AxisName { get; private set; }

        public MVUnit Unit
        {
            get { return _unit; }
            private set
            {
                if (_unit != value)
                {
                    // The conversion starts before Unit is updated and finishes later, when
                    // CommProtValue is replaced. A unit change while a conversion is still
                    // running is kept and converted once the running conversion completes.
                    if (bgw.IsBusy)
                    {
                        _pendingUnit = value;
                    }
                    else
                    {
                        bgw.RunWorkerAsync(value);
                    }
                    // _unit changes at once. Until the conversion completes, Unit shows the new
                    // unit while CommProtValue and Value still hold the number in the old unit.
                    SetNotifyValue(ref _unit, value, "Unit");
                }
            }
        }

        public MMeasurementModel Source
        {
            get { return _source; }
        }

        public DateTime CreateDt
        {
            get { return _createDt; }
        }

        /// <summary>
        /// After unsubscribing from UnitChanged, later unit changes on the source no longer reach
        /// this instance.
        /// </summary>
        public void Dispose()
        {
            if (_source != null)
            {
                _source.UnitChanged -= _source_UnitChanged;
            }

            if (bgw != null)
            {
                bgw.DoWork -= bgw_DoWork;
                bgw.RunWorkerCompleted -= bgw_RunWorkerCompleted;
            }
        }
    }

    /// <summary>
    /// Fixed number and creation time with no change notification or unit tracking.
    /// </summary>
    public class MeasureValueSimple
    {
        private readonly DateTime _createDt;
        private readonly double _value;

        public MeasureValueSimple(double value)
        {
            _value = value;
            _createDt = DateTime.UtcNow;
        }

        public DateTime CreateDt
        {
            get { return _createDt; }
        }

        public double Value
        {
            get { return _value; }
        }
    }
}
