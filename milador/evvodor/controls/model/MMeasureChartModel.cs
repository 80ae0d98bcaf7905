/*
 * Holds the state of one measurement chart: the axis type, the sampling length and the main axis
 * are fixed at construction, while the axes list and the measure values list change over time. Two
 * handlers update the chart. One appends arriving values. The other copies a measurement's unit
 * change onto its named axis.
 */
using System;
using System.ComponentModel;
using System.Linq;

using milador.core;

namespace milador.evvodor.controls.model
{
    public class MMeasureChartModel : PropertyNotificationObject
    {
        private readonly BindingList<MMChartAxisModel> _axes = new BindingList<MMChartAxisModel>();
        private readonly TorvivanBindingList<MeasureValue> _measureValues = new TorvivanBindingList<MeasureValue>();
        private int? _samplingLength;
        private readonly MMChartAxisModel _mainAxis;
        private readonly AxisType _type;

        /// <summary>
        /// When type is null the chart falls back to AxisType.Auto and discards samplingLength; for
        /// example (null, 100, axis) gives Auto with SamplingLength null.
        /// </summary>
        public MMeasureChartModel(AxisType? type, int? samplingLength, MMChartAxisModel mainAxis)
        {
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
            get { return _samplingLength; }
        }

        public MMChartAxisModel MainAxis
        {
            get { return _mainAxis; }
        }

        public BindingList<MMChartAxisModel> Axes
        {
            get { return _axes; }
        }

        public AxisType Type
        {
            get { return _type; }
        }

        public TorvivanBindingList<MeasureValue> MeasureValues
        {
            get { return _measureValues; }
        }

        /// <summary>
        /// Values with a null AxisName are dropped, and stored values are not checked against Axes.
        /// </summary>
        public void newModel_MeasureValueArrived(object sender, MeasureValueArrivedEventArgs e)
        {
            if (e.MeasureValue.AxisName != null)
            {
                _measureValues.Add(e.MeasureValue);
            }
        }

        /// <summary>
        /// Change Chart axis unit if the model unit of the measurement bind at this axis changes
        /// </summary>
        public void model_unitChanged(object sender, UnitChangedEventArgs e)
        {
            MMeasurementModel model = (sender as MMeasurementModel);
            string axisName = model.ChartAxisName;
            // Axes are matched by exact name and only the first match is used; if none matches,
            // the unit change is ignored.
            var axis = Axes.FirstOrDefault(ax => ax.Name == axisName);
            if (axis != null)
            {
                axis.Unit = e.To;
            }

        }

        /// <summary>
        /// Only the measure values are emptied; axes, main axis, type and sampling length stay as
        /// they are.
        /// </summary>
        public void clear()
        {
            _measureValues.Clear();
        }
    }
}
