// Part of a stand-in for the DevExpress WPF controls (not the real library): only the types and
// members the NorveRix application uses, built on plain WPF.
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace DevExpress.Xpf.Charts
{
    public enum ScaleType { Numerical }

    /// <summary>One point: NumericalArgument is X, Value is Y. Series is set when it is added to a series.</summary>
    public class SeriesPoint
    {
        private double _value;

        public SeriesPoint(double argument, double value)
        {
            NumericalArgument = argument;
            _value = value;
        }

        public double NumericalArgument { get; private set; }

        public double Value
        {
            get { return _value; }
            set { _value = value; ChartControl.Touch(); }
        }

        public Series Series { get; internal set; }
        public object ToolTip { get; set; }
    }

    public class SeriesLabel
    {
        public bool Visible { get; set; }
    }

    public class LineStyle
    {
        public LineStyle()
        {
            Thickness = 1;
        }

        public int Thickness { get; set; }
    }

    /// <summary>Round point markers.</summary>
    public class CircleMarker2DModel
    {
    }

    /// <summary>
    /// A data series of a diagram. DisplayName (shown in the legend) is a dependency property so
    /// it can be bound; the axes it is drawn against are set with XYDiagram2D.SeriesAxisX/YProperty.
    /// </summary>
    public abstract class Series : DependencyObject
    {
        public static readonly DependencyProperty DisplayNameProperty = DependencyProperty.Register(
            "DisplayName", typeof(string), typeof(Series), new PropertyMetadata(null, (d, e) => ChartControl.Touch()));

        protected Series()
        {
            Points = new ObservableCollection<SeriesPoint>();
            Points.CollectionChanged += (s, e) =>
            {
                if (e.NewItems != null)
                {
                    foreach (SeriesPoint p in e.NewItems) { p.Series = this; }
                }
                ChartControl.Touch();
            };
        }

        public string DisplayName
        {
            get { return (string)GetValue(DisplayNameProperty); }
            set { SetValue(DisplayNameProperty, value); }
        }

        public ObservableCollection<SeriesPoint> Points { get; private set; }
        public SeriesLabel Label { get; set; }
        public ScaleType ArgumentScaleType { get; set; }
        public ScaleType ValueScaleType { get; set; }
    }

    /// <summary>Points joined by lines of Brush and LineStyle.Thickness, with optional circle markers.</summary>
    public class LineSeries2D : Series
    {
        public Brush Brush { get; set; }
        public LineStyle LineStyle { get; set; }
        public CircleMarker2DModel MarkerModel { get; set; }
        public int MarkerSize { get; set; }
        public bool MarkerVisible { get; set; }
    }

    /// <summary>
    /// Formats a value with the format string given as ConverterParameter, e.g. "{0:F2}". A text
    /// that reads as a number is formatted as that number. Without a format, the value's text is
    /// returned.
    /// </summary>
    public class StringFormatConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string format = parameter as string;
            double number;
            if (value is string text && double.TryParse(text, NumberStyles.Float, culture, out number))
            {
                value = number;
            }
            if (string.IsNullOrEmpty(format))
            {
                return value == null ? string.Empty : value.ToString();
            }
            return string.Format(culture, format, value);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException("StringFormatConverter only converts to text.");
        }
    }
}
