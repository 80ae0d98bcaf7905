// Part of a stand-in for the DevExpress WPF controls (not the real library): only the types and
// members the NorveRix application uses, built on plain WPF.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace DevExpress.Xpf.Charts
{
    /// <summary>
    /// Holds only Center, unlike the DevExpress HorizontalPosition, which also has Left, Right and
    /// outside positions.
    /// </summary>
    public enum HorizontalPosition { Center }

    /// <summary>
    /// Holds only BottomOutside, unlike the DevExpress VerticalPosition, which also has Top,
    /// Center, Bottom and TopOutside.
    /// </summary>
    public enum VerticalPosition { BottomOutside }

    /// <summary>Legend settings; the ChartControl draws one entry per series below the plot.</summary>
    public class Legend
    {
        public Legend()
        {
            FontSize = 12;
        }

        /// <summary>
        /// In this stub, Orientation, HorizontalPosition and VerticalPosition are stored but never
        /// read: OnRender always draws the legend in one row below the plot, whereas DevExpress
        /// places and orients the legend by them.
        /// </summary>
        public Orientation Orientation { get; set; }
        public HorizontalPosition HorizontalPosition { get; set; }
        public VerticalPosition VerticalPosition { get; set; }
        public double FontSize { get; set; }
    }

    public abstract class Diagram : DependencyObject
    {
    }

    /// <summary>
    /// A 2D diagram with primary axes, secondary axes and its series. The attached properties
    /// SeriesAxisX/YProperty, set on a Series, name the axes the series is drawn against (default:
    /// the primary axes).
    /// </summary>
    public class XYDiagram2D : Diagram
    {
        public static readonly DependencyProperty SeriesAxisXProperty = DependencyProperty.RegisterAttached(
            "SeriesAxisX", typeof(Axis2D), typeof(XYDiagram2D), new PropertyMetadata(null, (d, e) => ChartControl.Touch()));

        public static readonly DependencyProperty SeriesAxisYProperty = DependencyProperty.RegisterAttached(
            "SeriesAxisY", typeof(Axis2D), typeof(XYDiagram2D), new PropertyMetadata(null, (d, e) => ChartControl.Touch()));

        public XYDiagram2D()
        {
            SecondaryAxesX = new ObservableCollection<SecondaryAxisX2D>();
            SecondaryAxesY = new ObservableCollection<SecondaryAxisY2D>();
            Series = new ObservableCollection<Series>();
            SecondaryAxesX.CollectionChanged += (s, e) => ChartControl.Touch();
            SecondaryAxesY.CollectionChanged += (s, e) => ChartControl.Touch();
            Series.CollectionChanged += (s, e) => ChartControl.Touch();
        }

        public AxisX2D AxisX { get; set; }
        public AxisY2D AxisY { get; set; }
        public ObservableCollection<SecondaryAxisX2D> SecondaryAxesX { get; private set; }
        public ObservableCollection<SecondaryAxisY2D> SecondaryAxesY { get; private set; }
        public ObservableCollection<Series> Series { get; private set; }
    }

    /// <summary>
    /// Holds a Diagram, a Legend and a DataSource, and draws the line series of an XYDiagram2D:
    /// each series scaled to its own X and Y axis, visible Y axes labelled with their bounds
    /// (Near on the left, Far on the right), and the legend below. It redraws whenever chart data
    /// change.
    /// </summary>
    public class ChartControl : Control
    {
        public static readonly DependencyProperty DataSourceProperty = DependencyProperty.Register(
            "DataSource", typeof(object), typeof(ChartControl));

        private const double AxisBand = 50;
        private static event Action DataChanged;
        private bool _redrawPending;
        private Diagram _diagram;
        private Legend _legend;

        public ChartControl()
        {
            Loaded += (s, e) => { DataChanged -= OnDataChanged; DataChanged += OnDataChanged; InvalidateVisual(); };
            Unloaded += (s, e) => DataChanged -= OnDataChanged;
        }

        public Diagram Diagram
        {
            get { return _diagram; }
            set { _diagram = value; InvalidateVisual(); }
        }

        public Legend Legend
        {
            get { return _legend; }
            set { _legend = value; InvalidateVisual(); }
        }

        /// <summary>
        /// In this stub, DataSource is stored but never read while drawing, so series show only the
        /// points added to Points; in DevExpress the chart's DataSource supplies the data of series
        /// that name data members.
        /// </summary>
        public object DataSource
        {
            get { return GetValue(DataSourceProperty); }
            set { SetValue(DataSourceProperty, value); }
        }

        /// <summary>Called by chart elements whenever something that is drawn changes.</summary>
        internal static void Touch()
        {
            DataChanged?.Invoke();
        }

        private void OnDataChanged()
        {
            if (_redrawPending) { return; }
            _redrawPending = true;
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => { _redrawPending = false; InvalidateVisual(); }));
        }

        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);
            dc.DrawRectangle(Background ?? Brushes.Transparent, null, new Rect(RenderSize));
            var diagram = Diagram as XYDiagram2D;
            if (diagram == null) { return; }
            var series = diagram.Series.Where(s => s.Points.Count > 0).ToList();
            var yAxes = diagram.SecondaryAxesY.Where(a => a.Visible).Cast<Axis2D>().ToList();
            if (diagram.AxisY != null && diagram.AxisY.Visible) { yAxes.Insert(0, diagram.AxisY); }
            int near = yAxes.Count(a => a.Alignment == AxisAlignment.Near);
            int far = yAxes.Count - near;
            double textSize = Legend != null ? Legend.FontSize : 12;
            double legendHeight = Legend != null && series.Count > 0 ? textSize * 2 : 0;
            var plot = new Rect(AxisBand * Math.Max(near, 1), textSize, 0, 0);
            plot.Width = Math.Max(1, RenderSize.Width - plot.X - AxisBand * Math.Max(far, 1));
            plot.Height = Math.Max(1, RenderSize.Height - plot.Y - legendHeight - textSize * 2);
            dc.DrawRectangle(null, new Pen(Brushes.Gray, 1), plot);

            // Axis bounds: the axis' own range if set, else the data drawn against it.
            Func<Series, Axis2D> xAxisOf = s => (s.GetValue(XYDiagram2D.SeriesAxisXProperty) as Axis2D) ?? diagram.AxisX;
            Func<Series, Axis2D> yAxisOf = s => (s.GetValue(XYDiagram2D.SeriesAxisYProperty) as Axis2D) ?? diagram.AxisY;
            Func<Axis2D, bool, Tuple<double, double>> rangeOf = (axis, isX) =>
            {
                double min, max;
                if (axis != null && axis.TryGetRange(out min, out max)) { return Tuple.Create(min, max); }
                var values = series.Where(s => (isX ? xAxisOf(s) : yAxisOf(s)) == axis)
                                   .SelectMany(s => s.Points.Select(p => isX ? p.NumericalArgument : p.Value)).ToList();
                min = values.Count > 0 ? values.Min() : 0;
                max = values.Count > 0 ? values.Max() : 1;
                return max > min ? Tuple.Create(min, max) : Tuple.Create(min - 1, max + 1);
            };

            int nearIndex = 0, farIndex = 0;
            foreach (Axis2D axis in yAxes)
            {
                var r = rangeOf(axis, false);
                bool isNear = axis.Alignment == AxisAlignment.Near;
                double x = isNear ? plot.Left - AxisBand * ++nearIndex + 2 : plot.Right + AxisBand * farIndex++ + 2;
                DrawText(dc, r.Item2.ToString("G4", CultureInfo.CurrentCulture), x, plot.Top - textSize / 2, textSize, Foreground);
                DrawText(dc, r.Item1.ToString("G4", CultureInfo.CurrentCulture), x, plot.Bottom - textSize / 2, textSize, Foreground);
                if (axis.GridLinesVisible)
                {
                    var gridPen = new Pen(Brushes.LightGray, 1);
                    for (int i = 1; i < 4; i++) { double y = plot.Top + plot.Height * i / 4; dc.DrawLine(gridPen, new Point(plot.Left, y), new Point(plot.Right, y)); }
                }
            }
            var xAxis = diagram.SecondaryAxesX.FirstOrDefault(a => a.Visible);
            if (xAxis != null)
            {
                var r = rangeOf(xAxis, true);
                string end = xAxis.Label != null ? xAxis.Label.EndText : null;
                DrawText(dc, r.Item1.ToString("G4", CultureInfo.CurrentCulture) + end, plot.Left, plot.Bottom + 2, textSize, Foreground);
                DrawText(dc, r.Item2.ToString("G4", CultureInfo.CurrentCulture) + end, plot.Right - AxisBand, plot.Bottom + 2, textSize, Foreground);
            }

            dc.PushClip(new RectangleGeometry(plot));
            // Every series with points is drawn here as a polyline, and only a LineSeries2D's
            // brush, thickness and markers are used, unlike DevExpress, which draws each series
            // type in its own way.
            foreach (Series s in series)
            {
                var xr = rangeOf(xAxisOf(s), true);
                var yr = rangeOf(yAxisOf(s), false);
                var line = s as LineSeries2D;
                Brush brush = (line != null ? line.Brush : null) ?? Brushes.Black;
                var pen = new Pen(brush, line != null && line.LineStyle != null ? line.LineStyle.Thickness : 1);
                Point? previous = null;
                foreach (SeriesPoint p in s.Points.OrderBy(p => p.NumericalArgument))
                {
                    var pt = new Point(plot.Left + (p.NumericalArgument - xr.Item1) / (xr.Item2 - xr.Item1) * plot.Width,
                                       plot.Bottom - (p.Value - yr.Item1) / (yr.Item2 - yr.Item1) * plot.Height);
                    if (previous.HasValue) { dc.DrawLine(pen, previous.Value, pt); }
                    if (line != null && line.MarkerVisible) { dc.DrawEllipse(brush, null, pt, line.MarkerSize / 2.0, line.MarkerSize / 2.0); }
                    previous = pt;
                }
            }
            dc.Pop();

            if (legendHeight > 0)
            {
                double x = plot.Left;
                foreach (Series s in series)
                {
                    var line = s as LineSeries2D;
                    dc.DrawRectangle((line != null ? line.Brush : null) ?? Brushes.Black, null, new Rect(x, RenderSize.Height - legendHeight / 2 - 4, 8, 8));
                    x += 12 + DrawText(dc, s.DisplayName ?? string.Empty, x + 12, RenderSize.Height - legendHeight / 2 - textSize * 0.65, textSize, Foreground) + 16;
                }
            }
        }

        /// <summary>Draws a text at (x, y) and returns its width.</summary>
        private double DrawText(DrawingContext dc, string text, double x, double y, double size, Brush brush)
        {
            var ft = new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                new Typeface(FontFamily, FontStyle, FontWeight, FontStretch), size, brush ?? Brushes.Black,
                VisualTreeHelper.GetDpi(this).PixelsPerDip);
            dc.DrawText(ft, new Point(x, y));
            return ft.Width;
        }
    }
}
