// Part of a stand-in for the DevExpress WPF controls (not the real library): only the types and
// members the NorveRix application uses, built on plain WPF.
using System;
using System.Windows;
using System.Windows.Controls;

namespace DevExpress.Xpf.Charts
{
    public enum AxisAlignment { Near, Far }

    public enum DateTimeMeasurementUnit { Second, Minute }

    public enum DateTimeFormat { Custom }

    /// <summary>
    /// Lower and upper bound of an axis. MinValue/MaxValue are dependency properties so they can
    /// be bound; null means "not set" and the chart then fits the axis to its data.
    /// </summary>
    public class AxisRange : DependencyObject
    {
        public static readonly DependencyProperty MinValueProperty = DependencyProperty.Register(
            "MinValue", typeof(object), typeof(AxisRange), new PropertyMetadata(null, (d, e) => ChartControl.Touch()));

        public static readonly DependencyProperty MaxValueProperty = DependencyProperty.Register(
            "MaxValue", typeof(object), typeof(AxisRange), new PropertyMetadata(null, (d, e) => ChartControl.Touch()));

        public object MinValue
        {
            get { return GetValue(MinValueProperty); }
            set { SetValue(MinValueProperty, value); }
        }

        public object MaxValue
        {
            get { return GetValue(MaxValueProperty); }
            set { SetValue(MaxValueProperty, value); }
        }

        public void SetMinMaxValues(object minValue, object maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        /// <summary>True when both bounds are set, numeric, and max is above min.</summary>
        internal bool TryGet(out double min, out double max)
        {
            min = max = 0;
            if (MinValue == null || MaxValue == null) { return false; }
            try
            {
                min = Convert.ToDouble(MinValue);
                max = Convert.ToDouble(MaxValue);
            }
            catch (Exception) { return false; }
            return max > min && !double.IsInfinity(max - min);
        }
    }

    /// <summary>Look of an axis' labels. The chart draws the bound values followed by EndText.</summary>
    public class AxisLabel
    {
        public AxisLabel()
        {
            FontSize = 12;
        }

        public double FontSize { get; set; }
        public string EndText { get; set; }
        public DataTemplate ElementTemplate { get; set; }
    }

    public class DateTimeOptions
    {
        public DateTimeFormat Format { get; set; }
        public string FormatString { get; set; }
    }

    /// <summary>
    /// An axis of an XYDiagram2D. It is a Control only to carry Name, DataContext, ToolTip,
    /// Margin and Padding; the ChartControl draws it. Range is the user range, ActualRange the
    /// range set in code; the chart uses the first one that is set, else the data.
    /// </summary>
    public abstract class Axis2D : Control
    {
        protected Axis2D()
        {
            Visible = true;
            ActualRange = new AxisRange();
        }

        /// <summary>Hides FrameworkElement.Name, which only accepts XAML identifiers; axis names come from device files.</summary>
        public new string Name { get; set; }
        public bool Visible { get; set; }
        public AxisAlignment Alignment { get; set; }
        public AxisLabel Label { get; set; }
        public AxisRange Range { get; set; }
        public AxisRange ActualRange { get; private set; }
        public bool GridLinesVisible { get; set; }
        public bool GridLinesMinorVisible { get; set; }
        public bool Interlaced { get; set; }
        public bool TickmarksVisible { get; set; }
        public bool TickmarksMinorVisible { get; set; }
        public int TickmarksThickness { get; set; }

        internal bool TryGetRange(out double min, out double max)
        {
            return (Range != null && Range.TryGet(out min, out max)) || ActualRange.TryGet(out min, out max);
        }
    }

    public class AxisX2D : Axis2D
    {
        public DateTimeMeasurementUnit DateTimeGridAlignment { get; set; }
        public DateTimeMeasurementUnit DateTimeMeasureUnit { get; set; }
        public DateTimeOptions DateTimeOptions { get; set; }
    }

    public class AxisY2D : Axis2D
    {
    }

    public class SecondaryAxisX2D : AxisX2D
    {
    }

    public class SecondaryAxisY2D : AxisY2D
    {
    }
}
