/*
 * Holds one chart's axes, its main axis, its axis type and optional sampling length, plus a list
 * of received measurement values. Two public methods act as event handlers. The first appends
 * arriving values that carry an axis name. The second finds the axis whose Name matches the
 * sending measurement model's ChartAxisName and passes it the new unit, which makes that axis
 * convert its range. clear empties the value list but keeps the axes.
 */
using System;
using System.Linq;
using System.ComponentModel;
using milador.core;
using milador.evvodor.wrapper;
using milador.evvodor.i18n;

using milador.evvodor.controls.custom.control;
using System.Windows;

namespace milador.evvodor.controls.custom.model
{
    /// <summary>
    /// Model of single measurement chart.
    /// </summary>
    public class MMeasureChartModel : PropertyNotificationObject
    {
        readonly BindingList<MMChartAxisModel> _axes = new BindingList<MMChartAxisModel>();

        readonly TorvivanBindingList<MeasureValue> _measureValues = new TorvivanBindingList<MeasureValue>();

        private int? _samplingLength;
        private readonly MMChartAxisModel _mainAxis;
        private readonly AxisType _type;

        public MMeasureChartModel(AxisType? type, int? samplingLength, MMChartAxisModel mainAxis)
        {
            // With no type given, the type becomes Auto and the samplingLength argument is
            // ignored, so SamplingLength stays null.
            if (!type.HasValue)
            {
                _type = AxisType.Auto;
            }
            else
            {
                _type = type.Value;
                _samplingLength = samplingLength;
            }
            _mainAxis = mainAxis;
        }

        public int? SamplingLength
        {
            get
            {
                return _samplingLength;
            }
        }

        public MMChartAxisModel MainAxis
        {
            get
            {
                return _mainAxis;
            }
        }

        public BindingList<MMChartAxisModel> Axes
        {
            get
            {
                return _axes;
            }
        }

        public AxisType Type
        {
            get
            {
                return _type;
            }
        }
        public TorvivanBindingList<MeasureValue> MeasureValues { get { return _measureValues; } }

        public void newModel_MeasureValueArrived(object sender, MeasureValueArrivedEventArgs e)
        {
            // Values without an axis name are dropped and never reach the chart list.
            if (e.MeasureValue.AxisName != null)
            {
                _measureValues.Add(e.MeasureValue);
            }
        }

        public void model_unitChanged(object sender, UnitChangedEventArgs e)
        {
            // The sender must be an MMeasurementModel, since its ChartAxisName is read without a
            // null check.
            var model = sender as MMeasurementModel;

            var axisName = model.ChartAxisName;
            // Only the first axis with that name is updated; if no axis matches, the unit change
            // is ignored.
            var ax = Axes.FirstOrDefault(axQ => axQ.Name == axisName);
            if (ax != null)
            {
                ax.Unit = e.To;
            }
        }

        public void clear()
        {
            _measureValues.Clear();
        }
    }
}
