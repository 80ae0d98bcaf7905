/*
 * Represents one measured sample for a chart axis, with its age, creation time, protocol value,
 * numeric value and unit. It subscribes to its source model's UnitChanged event. A unit change
 * starts a BackgroundWorker that brings a new MeasValue, built from the current one, to the new
 * unit code, and the completion handler stores the result, which also refreshes Value. If the unit
 * changes again while a conversion is running, one more conversion is queued. Dispose removes the
 * source and worker handlers.
 */
using System;
using System.ComponentModel;
using milador.core;
using milador.evvodor.wrapper;

namespace milador.evvodor.controls.custom.model
{
    public class MeasureValue : PropertyNotificationObject, IDisposable
    {
        CommProt.MeasValue _commProtValue;
        double _value;
        MVUnit _unit;
        readonly MMeasurementModel _source;
        readonly DateTime _createDt;
        readonly BackgroundWorker bgw = new BackgroundWorker();
        /// <summary>
        /// Several unit changes during one running conversion collapse into a single rerun, which
        /// uses whatever _unit holds when the first conversion completes.
        /// </summary>
        bool _convertAgain;
        public MeasureValue(CommProt.MeasValue value, double age, string axisName, MVUnit unit, MMeasurementModel source)
        {
            Age = age;
            // The value must not be null, because the CommProtValue setter reads value.Value. This
            // assignment happens before the source check, so a null source still throws after
            // these fields are set.
            CommProtValue = value;
            AxisName = axisName;
            _unit = unit;
            _source = source;
            if (_source != null)
                _source.UnitChanged += new UnitChangedEventHandler(_source_UnitChanged);
            else
                throw new ArgumentException("Source must not be null.");

            _createDt = DateTime.Now;

            bgw.DoWork += new DoWorkEventHandler(bgw_DoWork);
            bgw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bgw_RunWorkerCompleted);
        }

        /// <summary>
        /// A failed or cancelled conversion leaves the old CommProtValue, and a queued rerun still
        /// starts. For example, unit A→B starts the worker, then B→C arrives while it is busy: the
        /// flag is set and _unit becomes C. On completion the B result is stored and the worker
        /// reruns toward C.
        /// </summary>
        void bgw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (!e.Cancelled && e.Error == null)
                CommProtValue = e.Result as CommProt.MeasValue;
            if (_convertAgain)
            {
                _convertAgain = false;
                bgw.RunWorkerAsync(_unit);
            }
        }

        void bgw_DoWork(object sender, DoWorkEventArgs e)
        {
            var unit = e.Argument as MVUnit;
            // EnsureMVCode is applied to a new MeasValue, and only the completion handler assigns
            // it back to CommProtValue.
            var v = new CommProt.MeasValue(CommProtValue);
            v.EnsureMVCode(unit.Code);
            e.Result = v;
        }

        void _source_UnitChanged(object sender, UnitChangedEventArgs e)
        {
            Unit = e.To;
        }

        public double Age { get; private set; }
        public CommProt.MeasValue CommProtValue
        {
            get { return _commProtValue; }
            set
            {
                // Value is set first and only when the number differs; the protocol value is
                // notified afterwards.
                if (_value != value.Value)
                   Value = value.Value;
                SetNotifyValue(ref _commProtValue, value);
            }
        }
        public double Value
        {
            get { return _value; }
            private set
            {
                SetNotifyValue(ref _value, value);
            }
        }
        public string AxisName { get; private set; }

        public MVUnit Unit
        {
            get { return _unit; }
            private set
            {
                // No conversion starts when the new unit compares equal to the current one.
                if (_unit != value)
                {
                    // The conversion starts (or is queued behind a running one) before the unit is
                    // announced, so listeners see the new unit first and the converted value later.
                    if (bgw.IsBusy)
                        _convertAgain = true;
                    else
                        bgw.RunWorkerAsync(value);
                    SetNotifyValue(ref _unit, value);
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

        #region IDisposable Members

        /// <summary>
        /// Each removal uses a new delegate for the same target and method, which delegate equality
        /// treats as the subscribed handler. A conversion still running finishes without updating
        /// this value.
        /// </summary>
        public void Dispose()
        {
            if (_source != null)
                _source.UnitChanged -= new UnitChangedEventHandler(_source_UnitChanged);
            if (bgw != null)
            {
                bgw.DoWork -= new DoWorkEventHandler(bgw_DoWork);
                bgw.RunWorkerCompleted -= new RunWorkerCompletedEventHandler(bgw_RunWorkerCompleted);
            }
        }

        #endregion
    }
}
