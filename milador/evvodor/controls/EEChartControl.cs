/*
 * Plots measurement values from a bindable list as live line charts on a DevExpress XY diagram. A
 * list is attached through the PointDataSource dependency property, whose change callback moves
 * the ListChanged subscription to the new list. bl_ListChanged then turns each added MeasureValue
 * into a point on a per-source line series bound to a secondary Y axis found by name, updates
 * drawn points when items change, and clears them on reset. Shared maps tie values to points and
 * sources to series; after each addition the axis model's range is widened to fit the data and old
 * points are pruned according to AxisType and SamplingLength. Secondary Y axes reach the diagram
 * through the SecondaryAxisAdded event of the exposed AxisY object.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

using DevExpress.Xpf.Charts;
using milador.core;
using milador.evvodor.controls.model;
using QuaviTra.Measurement;

namespace milador.evvodor.controls
{
    public class EEChartControl : ChartControl
    {
        /// <summary>
        /// Assigns the static readonly DependencyProperty fields declared further down; each
        /// registered name matches its CLR wrapper property so XAML bindings resolve to it.
        /// </summary>
        static EEChartControl()
        {
            // Only PointDataSource and AxisDataSource get change callbacks; AxisType and
            // SamplingLength are simply read when bl_ListChanged runs.
            PointDataSourceProperty = DependencyProperty.Register(
                "PointDataSource",
                typeof(BindingList<MeasureValue>),
                typeof(EEChartControl),
                new FrameworkPropertyMetadata(OnPointDataSourceChanged)
            );
            AxisTypeProperty = DependencyProperty.Register(
                "AxisType",
                typeof(AxisType),
                typeof(EEChartControl),
                new FrameworkPropertyMetadata()
            );
            AxisDataSourceProperty = DependencyProperty.Register(
                "AxisDataSource",
                typeof(object),
                typeof(EEChartControl),
                new FrameworkPropertyMetadata(OnAxisDataSourceChanged)
            );
            SamplingLengthProperty = DependencyProperty.Register(
                "SamplingLength",
                typeof(int?),
                typeof(EEChartControl),
                new FrameworkPropertyMetadata()
            );
            // Makes the control look up a default style keyed by its own type rather than by
            // ChartControl's.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(EEChartControl),
                new FrameworkPropertyMetadata(typeof(EEChartControl)));
        }

        /// <summary>
        /// Builds a 2D XY diagram whose primary axes are hidden; points are drawn against the
        /// secondary X axis and the secondary Y axes added later, so the Diagram assignment must
        /// come before anything that uses _diagram.
        /// </summary>
        public EEChartControl() : base()
        {
            base.Diagram = new XYDiagram2D();
            this.AxisType = AxisType.Auto;
            if (PointDataSource != null)
            {
                PointDataSource.ListChanged += bl_ListChanged;
            }
            // Secondary Y axes enter the diagram only through this event, which is what lets the
            // ItemAdded path find an axis by name.
            _axisY.SecondaryAxisAdded += new SecondaryAxisAddedHandler(axisDefinition_SecondaryAxisAdded);
            _diagram.AxisY = new AxisY2D();
            _diagram.AxisY.Visible = false;
            _diagram.AxisX = new AxisX2D();
            _diagram.AxisX.Visible = false;
            // This visible X axis carries each point's Age as a numerical argument, labelled with
            // an "s" suffix.
            this._diagram.SecondaryAxesX.Add(_xAxis);
            _xAxis.Label = new AxisLabel();
            _xAxis.Label.FontSize = 12;
            _xAxis.DateTimeGridAlignment = DateTimeMeasurementUnit.Minute;
            _xAxis.DateTimeMeasureUnit = DateTimeMeasurementUnit.Second;
            _xAxis.DateTimeOptions = new DateTimeOptions();
            _xAxis.DateTimeOptions.Format = DateTimeFormat.Custom;
            _xAxis.DateTimeOptions.FormatString = "";
            _xAxis.TickmarksVisible = false;
            _xAxis.Alignment = AxisAlignment.Near;
            _xAxis.GridLinesVisible = true;
            _xAxis.GridLinesMinorVisible = true;
            _xAxis.Label.EndText = "s";
            base.Legend = new Legend()
            {
                Orientation = Orientation.Horizontal,
                HorizontalPosition = HorizontalPosition.Center,
                VerticalPosition = VerticalPosition.BottomOutside,
                FontSize = 12,
            };
        }

        /// <summary>
        /// Fraction of the data span added above and below the Y range as padding; 0.05 gives 5
        /// percent on each side.
        /// </summary>
        private double OffsetFactor = 0.05;

        /// <summary>
        /// Setting this through the wrapper moves the ListChanged handler from the old list to the
        /// new one and makes the list the chart's DataSource.
        /// </summary>
        public BindingList<MeasureValue> PointDataSource
        {
            get => (BindingList<MeasureValue>)GetValue(PointDataSourceProperty);
            set
            {
                if (PointDataSource != null)
                {
                    PointDataSource.ListChanged -= bl_ListChanged;
                }

                SetValue(PointDataSourceProperty, value);

                if (PointDataSource != null)
                {
                    PointDataSource.ListChanged += bl_ListChanged;
                }
                this.DataSource = PointDataSource;
            }
        }

        private static Dictionary<MVClass, SolidColorBrush> _colorsByMVClass = new Dictionary<MVClass, SolidColorBrush>();

        private readonly SecondaryAxisX2D _xAxis = new SecondaryAxisX2D();
        public static readonly DependencyProperty PointDataSourceProperty;

        /// <summary>
        /// Maps each plotted MeasureValue to its drawn point; used to update values on ItemChanged
        /// and to find the points to prune.
        /// </summary>
        private readonly Dictionary<MeasureValue, SeriesPoint> _link = 
            new Dictionary<MeasureValue, SeriesPoint>();

        /// <summary>
        /// One line series per measurement source, created the first time that source has a value
        /// whose axis exists; entries survive a Reset.
        /// </summary>
        private readonly Dictionary<MMeasurementModel, Series> _seriesBySource = 
            new Dictionary<MMeasurementModel, Series>();

        /// <summary>
        /// Points in the order they were added; searched to skip a new value that repeats an
        /// existing Age on the same series.
        /// </summary>
        private readonly LinkedList<SeriesPoint> _pointsByAppearance =
            new LinkedList<SeriesPoint>();
        private readonly AxisY _axisY = new AxisY();

        /// <summary>
        /// Triggered when data source point data have changed.
        /// </summary>
        private static void OnPointDataSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // The handler is attached here only when the new list is a TorvivanBindingList.
            TorvivanBindingList<MeasureValue> pdataobv = e.NewValue as TorvivanBindingList<MeasureValue>;
            var cc = d as EEChartControl;
            var oldList = e.OldValue as BindingList<MeasureValue>;
            if (oldList != null)
            {
                oldList.ListChanged -= cc.bl_ListChanged;
            }
            if (pdataobv != null)
            {
                // add eventhandler for list changed events.
                pdataobv.ListChanged += cc.bl_ListChanged;
            }
            // A BindingList that is not a TorvivanBindingList leaves pdataobv null, so DataSource
            // is cleared in that case too.
            cc.DataSource = pdataobv;
        }


        /// <summary>
        /// Mirrors list changes into the chart: Reset drops all points and links but keeps the
        /// series, ItemChanged updates the linked point's value, and ItemAdded plots the new value,
        /// rescales its axis and prunes. No branch handles other change types.
        /// </summary>
        private void bl_ListChanged(object sender, ListChangedEventArgs e)
        {
            if (e.ListChangedType == ListChangedType.Reset)
            {
                _pointsByAppearance.Clear();
                _link.Clear();
                // ToList takes a copy of the series collection; only their points are cleared, so
                // the series stay in the diagram and in _seriesBySource.
                _diagram.Series.ToList().ForEach(ser => { ser.Points.Clear(); });
                return;
            }

            // An index at or beyond Count has no item to read, so the event is ignored.
            if (e.NewIndex >= PointDataSource.Count)
            {
                return;
            }
            MeasureValue changedItem = PointDataSource[e.NewIndex];
            Series series = null;
            // series stays null when no series exists yet for this value's source.
            _seriesBySource.TryGetValue(changedItem.Source, out series);

            if (e.ListChangedType == ListChangedType.ItemChanged)
            {
                if (series != null && _link.ContainsKey(changedItem))
                {
                    var seriesPoint = _link[changedItem];
                    if (seriesPoint != null)
                    {
                        seriesPoint.Value = changedItem.Value;
                    }
                }
                else
                {
                    // Items without a drawn point have nothing to update.
                    return;
                }
            }
            else if (e.ListChangedType == ListChangedType.ItemAdded)
            {
                // Retrieving an axis to bind this series.
                var axisY = _diagram.SecondaryAxesY.FirstOrDefault(say => say.Name == changedItem.AxisName);


                if (axisY == null)
                {
                    // No axis exists for this type of MeasureValue yet.
                    return;
                }

                // is the required axis the first (main) axis?
                bool isMainAxis = axisY == _diagram.SecondaryAxesY.First();

                // retrieving a series for the new point.
                if (series == null)
                {
                    // A new series uses circle markers of size 6 and 3-pixel lines, coloured from
                    // an application resource keyed by the source's MVClass.
                    series = new LineSeries2D();
                    series.Label = new SeriesLabel();
                    series.Label.Visible = false;
                    (series as LineSeries2D).MarkerModel = new CircleMarker2DModel();
                    (series as LineSeries2D).MarkerSize = 6;
                    (series as LineSeries2D).MarkerVisible = true;
                    (series as LineSeries2D).LineStyle = new LineStyle();
                    (series as LineSeries2D).LineStyle.Thickness = 3;
                    // FindResource throws when the key is missing, and the catch falls back to
                    // black.
                    try
                    {
                        (series as LineSeries2D).Brush = Application.Current.FindResource
                        ("MVClass." + changedItem.Source.MVClass.CommProtMVClass + ".Color") as SolidColorBrush;
                    }
                    catch
                    {
                        (series as LineSeries2D).Brush = new SolidColorBrush(Colors.Black);
                    }


                    // Binding DisplayName to the source's Label keeps the legend text in step with
                    // the model.
                    Binding bindingLabel = new Binding("Label") { Source = changedItem.Source };
                    BindingOperations.SetBinding(series, Series.DisplayNameProperty, bindingLabel);
                    series.SetValue(XYDiagram2D.SeriesAxisYProperty, axisY);
                    series.SetValue(XYDiagram2D.SeriesAxisXProperty, _xAxis);
                    series.ValueScaleType = ScaleType.Numerical;
                    series.ArgumentScaleType = ScaleType.Numerical;
                    

                    _diagram.Series.Add(series);
                    // Registering the series here makes later values from the same source reuse
                    // it.
                    _seriesBySource.Add(changedItem.Source, series);
                }
                // A value with the same Age on the same series counts as an overlap: it is neither
                // plotted nor linked, so later ItemChanged events for it return early.
                if (_pointsByAppearance.Any(sp => sp.NumericalArgument == changedItem.Age && sp.Series == series))
                {
                    // Overlapping point in seek mode: nothing is added.
                }
                else
                {
                    // Age becomes the X argument and Value the Y; the tooltip shows the raw value.
                    var seriesPoint = new SeriesPoint(changedItem.Age, changedItem.Value);
                    seriesPoint.ToolTip = changedItem.Value;
                    _pointsByAppearance.AddLast(seriesPoint);
                    series.Points.Add(seriesPoint);
                    _link.Add(changedItem, seriesPoint);

                    // Adjust the axes values.
                    // Useful in Auto and Samples mode to scale axis properly. 

                    // Receiving actual axis-max-value. This respects datacontext rather then design-time axis unit settings.
                    MMChartAxisModel model = axisY.DataContext as MMChartAxisModel;

                    // Rescaling happens only when the axis DataContext is an MMChartAxisModel.
                    if (model != null)
                    {
                        // The range starts from this series' own points and is widened by every
                        // other series whose source names the same chart axis.
                        double y_max = series.Points.Max(p => p.Value);
                        double y_min = series.Points.Min(p => p.Value);

                        
                        // Traversing through other series itself, that might have an axismodel with the same ReferenceName.
                        foreach (var keyval in _seriesBySource)
                        {
                            if (series != keyval.Value  // skip self
                                && keyval.Key.ChartAxisName.Equals(axisY.Name)
                                && keyval.Value.Points.Count > 0)
                            {
                                double max_stor = keyval.Value.Points.Max(p => p.Value);
                                double min_stor = keyval.Value.Points.Min(p => p.Value);
                                if (max_stor > y_max)
                                {
                                    y_max = max_stor;
                                }
                                if (min_stor < y_min)
                                {
                                    y_min = min_stor;
                                }
                            }
                        }
                        double top;
                        double bottom;
                        // The defaults act as a minimum extent: data 20..80 with defaults 0..100
                        // gives top 100, bottom 0 and offset 5, so the model range is -5..105;
                        // data peaking at 120 gives top 120, offset 6, range -6..126.
                        if (model.DefaultMaxValue > y_max)
                        {
                            top = model.DefaultMaxValue;
                        } else
                        {
                            top = y_max;
                        }
                        if (model.DefaultMinValue < y_min)
                        {
                            bottom = model.DefaultMinValue;
                        } else
                        {
                            bottom = y_min;
                        }
                        var offset = Math.Abs(top - bottom) * OffsetFactor;
                        model.MaxValue = top + offset;
                        model.MinValue = bottom - offset;
                        // Only the first secondary Y axis also drives the range of the hidden
                        // primary Y axis.
                        if (isMainAxis)
                        {
                            _diagram.AxisY.ActualRange.SetMinMaxValues(model.MinValue, model.MaxValue);
                        }
                    }
                }

                #region Pruning to save CPU-Resource

                // pruning the series to save draw-resource.
                if (this.AxisType != AxisType.Duration
                    && (this.SamplingLength == null || this.SamplingLength == 0))
                {
                    // Without a SamplingLength other than null or zero, any mode except Duration,
                    // Samples included, is forced to Auto, and that value stays in the AxisType
                    // property.
                    this.AxisType = AxisType.Auto;
                }
                // Pruning runs after every ItemAdded that reaches this point, including values
                // skipped as duplicates.
                switch (this.AxisType)
                {
                    case AxisType.Duration:
                        // Duration keeps values created within the last SamplingLength seconds (30
                        // when null), comparing CreateDt with the current UTC time, and it prunes
                        // across all series, not just the current one.
                        DateTime expiryDate = DateTime.UtcNow.AddSeconds(-1 * (this.SamplingLength ?? 30));
                        foreach (var item in _link.Keys.Where(mv => mv.CreateDt < expiryDate).ToList())
                        {
                            var p = _link[item];
                            _pointsByAppearance.Remove(p);
                            p.Series.Points.Remove(p);
                            // Pruned values are disposed as well as removed from the chart and
                            // from both tracking collections.
                            item.Dispose();
                            _link.Remove(item);
                        }
                        break;
                    case AxisType.Auto:

                        // Auto caps each series at 30 points: when a 31st arrives, every value of
                        // this series that shares the earliest CreateDt is removed, so ties can
                        // take the count below 30.
                        if (series.Points.Count > 30)
                        {
                            var minimum = _link.Where(kvp => kvp.Value.Series == series).Min(kvp => kvp.Key.CreateDt);
                            var oldest = _link.Where(kvp => kvp.Key.CreateDt == minimum
                                && kvp.Value.Series == series)
                                .ToDictionary(kvp => kvp.Key, kvp => kvp.Value)
                                .ToList();
                            foreach (var kvp in oldest)
                            {
                                MeasureValue mv = kvp.Key;
                                SeriesPoint point = kvp.Value;
                                _pointsByAppearance.Remove(point);
                                series.Points.Remove(point);
                                mv.Dispose();
                                _link.Remove(mv);
                            }
                            // An empty removal set is treated as an error.
                            if (oldest.Count() == 0)
                            {
                                throw new Exception("No oldest value found.");
                            }
                        }
                        break;
                    case AxisType.Samples:
                        // Samples applies the same removal with SamplingLength as the cap; with
                        // SamplingLength 50, the 51st point on a series removes its oldest value
                        // or values.
                        if (series.Points.Count > this.SamplingLength && this.SamplingLength != null)
                        {
                            var minimum = _link.Where(kvp => kvp.Value.Series == series).Min(kvp => kvp.Key.CreateDt);
                            var oldest = _link.Where(kvp => kvp.Key.CreateDt == minimum
                                && kvp.Value.Series == series)
                                .ToDictionary(kvp => kvp.Key, kvp => kvp.Value)
                                .ToList();
                            foreach (var kvp in oldest)
                            {
                                MeasureValue mv = kvp.Key;
                                SeriesPoint point = kvp.Value;
                                _pointsByAppearance.Remove(point);
                                series.Points.Remove(point);
                                mv.Dispose();
                                _link.Remove(mv);
                            }
                            if (oldest.Count() == 0)
                            {
                                throw new Exception("No oldest value found.");
                            }
                        }
                        break;
                    default:
                        break;
                }
                #endregion
            }
        }

        /// <summary>
        /// Null if Diagram is replaced by something other than an XYDiagram2D; every use here
        /// relies on the diagram set in the constructor.
        /// </summary>
        private XYDiagram2D _diagram => Diagram as XYDiagram2D;

        /// <summary>
        /// Exposes the axis-definition object whose SecondaryAxisAdded events fill the diagram's Y
        /// axes and whose DataSource follows AxisDataSource.
        /// </summary>
        public AxisY AxisY
        {
            get
            {
                return _axisY;
            }
        }

        /// <summary>
        /// The first secondary Y axis keeps its grid lines and interlacing; each later one has them
        /// turned off, so only one grid is drawn.
        /// </summary>
        void axisDefinition_SecondaryAxisAdded(object d, SecondaryAxisAddedEventArgs args)
        {
            // The direct cast throws if the added axis is not a SecondaryAxisY2D.
            SecondaryAxisY2D say = (SecondaryAxisY2D)args.NewAxis;
            if (this._diagram.SecondaryAxesY != null
                && this._diagram.SecondaryAxesY.Count > 0)
            {
                say.GridLinesVisible = false;
                say.Interlaced = false;
                say.GridLinesMinorVisible = false;
            }
            this._diagram.SecondaryAxesY.Add(say);
        }

        #region  AxisType

        /// <summary>
        /// Selects the pruning mode used in bl_ListChanged; set to Auto in the constructor and may
        /// be rewritten to Auto there.
        /// </summary>
        public AxisType AxisType
        {
            get { return (AxisType)GetValue(AxisTypeProperty); }
            set { SetValue(AxisTypeProperty, value); }
        }
        public static readonly DependencyProperty AxisTypeProperty;

        #endregion

        #region AxisDataSource

        public object AxisDataSource
        {
            get { return GetValue(AxisDataSourceProperty); }
            set { SetValue(AxisDataSourceProperty, value); }
        }
        public static readonly DependencyProperty AxisDataSourceProperty;


        /// <summary>
        /// Triggered when data source of the axis has changed.
        /// </summary>
        private static void OnAxisDataSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // A null new value is ignored, leaving the previous data source on the axis.
            var ecc = d as EEChartControl;
            if (e.NewValue != null)
            {
                ecc._axisY.DataSource = e.NewValue;
            }
        }

        #endregion

        #region SamplingLength

        /// <summary>
        /// Acts as the per-series point cap in Samples mode and as the maximum age in seconds in
        /// Duration mode; null or zero forces Auto.
        /// </summary>
        public int? SamplingLength
        {
            get { return (int?)GetValue(SamplingLengthProperty); }
            set { SetValue(SamplingLengthProperty, value); }
        }
        public static readonly DependencyProperty SamplingLengthProperty;

        #endregion
    }
}
