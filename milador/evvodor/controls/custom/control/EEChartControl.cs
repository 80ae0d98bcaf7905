/*
 * Plots a live list of MeasureValue items as line charts in a DevExpress XY diagram. The list is
 * assigned through PointDataSource, and its ListChanged events drive bl_ListChanged. ItemAdded
 * creates one line series per measurement source, adds a point at the value's Age, recomputes the
 * padded range of that value's Y axis, then trims old points according to AxisType and
 * SamplingLength. ItemChanged updates an existing point, and Reset empties every series. Y axes
 * come from the AxisY helper: each axis it raises is added to the diagram's secondary Y axes, and
 * values find their axis by name.
 */
#region Using directives



using System;

using System.Windows;

using System.Windows.Data;

using System.Windows.Media;

using DevExpress.Xpf.Charts;

using CommProt;

using System.ComponentModel;

using System.Collections.Generic;

using System.Linq;

using milador.evvodor.controls.custom.model;



#endregion



namespace milador.evvodor.controls.custom.control {

	public class EEChartControl : ChartControl {

		/// <summary>
		/// Fraction of the combined value span added above and below a Y axis range as padding.
		/// </summary>
		private const double OffsetFactor = 0.05;

		#region Fields ##############################################################################

		/// <summary>
		/// The only visible X axis, shared by every series; the primary axes are created hidden in
		/// the constructor.
		/// </summary>
		private readonly DevExpress.Xpf.Charts.SecondaryAxisX2D _xAxis = new DevExpress.Xpf.Charts.SecondaryAxisX2D();

		private static readonly Dictionary<MVClass, SolidColorBrush> _colorsByMVClass = new Dictionary<MVClass, SolidColorBrush>();

		#endregion

		#region Dependency Properties ###############################################################

		public static readonly DependencyProperty PointDataSourceProperty = DependencyProperty.Register(

			"PointDataSource",

			typeof(BindingList<MeasureValue>),

			typeof(EEChartControl),

			new FrameworkPropertyMetadata(OnPointDataSourceChanged));

		#endregion

		#region Attached Properties #################################################################

		#endregion

		#region Constructor #########################################################################

		static EEChartControl() {

			DefaultStyleKeyProperty.OverrideMetadata(typeof(EEChartControl), new FrameworkPropertyMetadata(typeof(EEChartControl)));

		}

		/// <summary>
		/// The diagram is created first because the _diagram accessor casts Diagram, and every
		/// later axis setup step reads it.
		/// </summary>
		public EEChartControl() {

			Diagram = new XYDiagram2D();

			AxisType = AxisType.Auto;

       

			// Subscribes only if a list is already set at this point; later lists are wired by the
			// setter or the change callback.
			if (PointDataSource != null) PointDataSource.ListChanged += bl_ListChanged;



			// The diagram must exist before this handler can fire, because it adds axes to
			// _diagram.SecondaryAxesY.
			_axisY.SecondaryAxisAdded += axisDefinition_SecondaryAxisAdded;



			_diagram.AxisY = new DevExpress.Xpf.Charts.AxisY2D();

			_diagram.AxisY.Visible = false;

			_diagram.AxisX = new DevExpress.Xpf.Charts.AxisX2D();

			_diagram.AxisX.Visible = false;



			_diagram.SecondaryAxesX.Add(_xAxis);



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

			// Arguments are a value's Age, so axis labels get a seconds suffix.
			_xAxis.Label.EndText = "s";



			Legend = new Legend() { 

				Orientation = System.Windows.Controls.Orientation.Horizontal, 

				HorizontalPosition = HorizontalPosition.Center,

				VerticalPosition = VerticalPosition.BottomOutside,

				FontSize = 12

			};

 

		}

		#endregion

		#region Properties ##########################################################################



		/// <summary>
		/// The setter unhooks the previous list before storing the new one, so a replaced list no
		/// longer feeds this chart.
		/// </summary>
		public BindingList<MeasureValue> PointDataSource {

			get { return (BindingList<MeasureValue>)GetValue(PointDataSourceProperty); }

			set {

				if (PointDataSource != null) PointDataSource.ListChanged -= bl_ListChanged;

				SetValue(PointDataSourceProperty, value);

				if (PointDataSource != null) {

					PointDataSource.ListChanged += bl_ListChanged;

				}

				DataSource = PointDataSource;

			}

		}

		private static void OnPointDataSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {

			// Through the dependency property path, only a TorvivanBindingList gets the
			// ListChanged handler. Any other list type is passed on as null.
			var newvalue = e.NewValue as milador.core.TorvivanBindingList<MeasureValue>;

			EEChartControl chart = d as EEChartControl;

			var oldvalue = e.OldValue as BindingList<MeasureValue>;

			if (oldvalue != null) oldvalue.ListChanged -= chart.bl_ListChanged;

			if (newvalue != null) {

				newvalue.ListChanged += chart.bl_ListChanged;

			}

			chart.DataSource = newvalue;

		}

		/// <summary>
		/// Maps each plotted value to its point, so ItemChanged can find the point and trimming can
		/// dispose the value and remove its point.
		/// </summary>
		private readonly Dictionary<MeasureValue, SeriesPoint> _link = new Dictionary<MeasureValue, SeriesPoint>();

		/// <summary>
		/// One series per measurement source, kept across Reset so a source keeps its series,
		/// colour and axis.
		/// </summary>
		private readonly Dictionary<MMeasurementModel, Series> _seriesBySource = new Dictionary<MMeasurementModel, Series>();

		/// <summary>
		/// All points in insertion order, searched to detect a repeated Age within the same series.
		/// </summary>
		private readonly LinkedList<SeriesPoint> _pointsByAppearance = new LinkedList<SeriesPoint>();

		void bl_ListChanged(object sender, ListChangedEventArgs e) {

			if (e.ListChangedType == ListChangedType.Reset) {

				// Everything loaded will be discarded when the dictionary is cleared.

				_pointsByAppearance.Clear();

				_link.Clear();

				_diagram.Series.ToList().ForEach(ser => ser.Points.Clear());

			} else if (e.NewIndex < PointDataSource.Count) {

				// The index is checked against Count first so that a stale index is ignored rather
				// than throwing.
				MeasureValue changedItem = PointDataSource[e.NewIndex];

				Series series;

				_seriesBySource.TryGetValue(changedItem.Source, out series);



				if (e.ListChangedType == ListChangedType.ItemChanged) {



					if (series != null && _link.ContainsKey(changedItem)) {

						SeriesPoint point = _link[changedItem];

						if (point != null) point.Value = changedItem.Value;

					} else {

						// ItemChanged is only valid for values that already have a point. A value
						// that never got a point, or was already trimmed, is ignored here.
						return;

					}



				} else if (e.ListChangedType == ListChangedType.ItemAdded) {



					// A value whose AxisName matches no secondary Y axis is dropped without
					// creating a series.
					SecondaryAxisY2D yAxis = _diagram.SecondaryAxesY.FirstOrDefault(say => say.Name == changedItem.AxisName);

					if (yAxis == null) return;

					// Only the first secondary axis also drives the hidden primary Y axis range,
					// further down.
					bool isMainAxis = yAxis == _diagram.SecondaryAxesY.First();

					if (series == null) {

						var lineSeries2D = new LineSeries2D();

						series = lineSeries2D;

						series.Label = new SeriesLabel();

						series.Label.Visible = false;

						lineSeries2D.MarkerModel = new CircleMarker2DModel();

						lineSeries2D.MarkerSize = 6;

						lineSeries2D.MarkerVisible = true;

						lineSeries2D.LineStyle = new LineStyle();

						lineSeries2D.LineStyle.Thickness = 3;

						try {

							// FindResource throws when the key is missing, so any source without a
							// configured colour is drawn in black.
							lineSeries2D.Brush = Application.Current.FindResource("MVClass." + changedItem.Source.MVClass.CommProtMVClass + ".Color") as SolidColorBrush;

						} catch {

							lineSeries2D.Brush = new SolidColorBrush(Colors.Black);

						}

						// The legend name follows the source's Label, because the binding keeps it
						// updated.
						var axisBind = new System.Windows.Data.Binding("Label") { Source = changedItem.Source };

						BindingOperations.SetBinding(series, Series.DisplayNameProperty, axisBind);

						series.SetValue(XYDiagram2D.SeriesAxisYProperty, yAxis);

						series.SetValue(XYDiagram2D.SeriesAxisXProperty, _xAxis);

						series.ValueScaleType = ScaleType.Numerical;		//numerical

						series.ArgumentScaleType = ScaleType.Numerical;

						_diagram.Series.Add(series);

						_seriesBySource.Add(changedItem.Source, series);

					}



					// A second value with the same Age in the same series gets no new point and no
					// entry in _link, so a later ItemChanged for it is ignored.
					if (_pointsByAppearance.Any(sp => sp.NumericalArgument == changedItem.Age && sp.Series == series)) {

						SeriesPoint valueToUpdate = _pointsByAppearance.FirstOrDefault(sp => sp.NumericalArgument == changedItem.Age && sp.Series == series);

					} else {

						var sp = new SeriesPoint(changedItem.Age, changedItem.Value) { ToolTip = changedItem.Value };

                        _pointsByAppearance.AddLast(sp);

						series.Points.Add(sp);

						_link.Add(changedItem, sp);



						// The axis range is only recomputed when the axis carries an
						// MMChartAxisModel as its DataContext.
						var mm = yAxis.DataContext as MMChartAxisModel;

						if (mm != null) {

							var maxOfYAxis = series.Points.Max(p => p.Value);

							var minOfYAxis = series.Points.Min(p => p.Value);



							// Widens the range with every other non-empty series whose source
							// names the same axis, so series that share an axis share its scale.
							foreach (var item in _seriesBySource) {

								if (series == item.Value) continue;

								if (item.Value.Points.Count == 0) continue;

								if (item.Key.ChartAxisName.Equals(yAxis.Name)) {

									var max = item.Value.Points.Max(p => p.Value);

									var min = item.Value.Points.Min(p => p.Value);

									if (max > maxOfYAxis) maxOfYAxis = max;

									if (min < minOfYAxis) minOfYAxis = min;

								}

							}



							// The model defaults act as a minimum span. For example, data spanning
							// 0 to 10 with defaults 0 to 5 gives limits 0 and 10, an offset of
							// 0.5, and a range of -0.5 to 10.5.
							var maxLimit = mm.DefaultMaxValue > maxOfYAxis ? mm.DefaultMaxValue : maxOfYAxis;

							var minLimit = mm.DefaultMinValue < minOfYAxis ? mm.DefaultMinValue : minOfYAxis;



							var offset = Math.Abs(maxLimit - minLimit) * OffsetFactor;



							mm.MaxValue = maxLimit + offset;

							mm.MinValue = minLimit - offset;



							if (isMainAxis) _diagram.AxisY.ActualRange.SetMinMaxValues(mm.MinValue, mm.MaxValue);



						}

					}



					// Duration and Samples need a positive SamplingLength. Without one, the
					// control falls back to Auto before the switch.
					if (this.AxisType != AxisType.Auto && (!SamplingLength.HasValue || SamplingLength == 0)) this.AxisType = AxisType.Auto;



					switch (this.AxisType) {

						case AxisType.Duration: {

								// SamplingLength is guaranteed here by the guard above. With 60,
								// values created more than 60 seconds ago are removed from every
								// series, not just the current one.
								var expiryDate = DateTime.Now.AddSeconds(-1 * SamplingLength ?? 30);

								var mvsToRemove = _link.Keys.Where(mv => mv.CreateDt < expiryDate).ToList();

								foreach (var mvToRemove in mvsToRemove) {

									SeriesPoint spToRemove = _link[mvToRemove];

									_pointsByAppearance.Remove(spToRemove);

									spToRemove.Series.Points.Remove(spToRemove);

									// Trimmed values are disposed here, so callers must not keep
									// using a MeasureValue after it leaves the chart.
									mvToRemove.Dispose();

									_link.Remove(mvToRemove);

								}

								break;
							}

						case AxisType.Auto: {

								// Caps each series at 30 points. When the 31st arrives, every
								// point sharing the oldest CreateDt in that series is removed,
								// which can drop more than one point.
								if (series.Points.Count > 30) {

									var minimum = _link.Where(kvp => kvp.Value.Series == series).Min(kvp => kvp.Key.CreateDt);

									var oldestPairs = _link.Where(kvp => kvp.Key.CreateDt == minimum & kvp.Value.Series == series).ToList();

									foreach (var pair in oldestPairs) {

										var mvToRemove = pair.Key;

										SeriesPoint spToRemove = pair.Value;

										_pointsByAppearance.Remove(spToRemove);

										series.Points.Remove(spToRemove);

										mvToRemove.Dispose();

										_link.Remove(mvToRemove);

									}

									if (oldestPairs.Count == 0) throw new Exception("No oldest value found.");

								}

								break;

							}

						case AxisType.Samples:

							// Same trimming as Auto, but the cap is SamplingLength points per
							// series.
							if (series.Points.Count > SamplingLength) {

								var minimum = _link.Where(kvp => kvp.Value.Series == series).Min(kvp => kvp.Key.CreateDt);

								var oldestPairs = _link.Where(kvp => kvp.Key.CreateDt == minimum & kvp.Value.Series == series).ToList();

								foreach (var pair in oldestPairs) {

									var mvToRemove = pair.Key;

									SeriesPoint spToRemove = pair.Value;

									_pointsByAppearance.Remove(spToRemove);

									series.Points.Remove(spToRemove);

									mvToRemove.Dispose();

									_link.Remove(mvToRemove);

								}

								if (oldestPairs.Count == 0) throw new Exception("No oldest value found.");

							}

							break;

					}

				}

			}

		}

		//only functional for xy-chart...

		private DevExpress.Xpf.Charts.XYDiagram2D _diagram { get { return this.Diagram as DevExpress.Xpf.Charts.XYDiagram2D; } }



		/// <summary>
		/// Axis-definition helper whose SecondaryAxisAdded event supplies the diagram's Y axes; its
		/// DataSource is set from AxisDataSource.
		/// </summary>
		private readonly AxisY _axisY = new AxisY();

		public AxisY AxisY {

			get { return _axisY; }

		}

		/// <summary>
		/// Receives each new Y axis from the helper and adds it last to the diagram, so the first
		/// axis added becomes the main axis for range syncing.
		/// </summary>
		private void axisDefinition_SecondaryAxisAdded(object d, SecondaryAxisAddedEventArgs args) {

			var axis = (DevExpress.Xpf.Charts.SecondaryAxisY2D)args.NewAxis;



			// Only the first axis keeps its grid lines and interlacing. Later axes have them
			// turned off so the plot shows a single grid.
			bool empty = _diagram.SecondaryAxesY == null || _diagram.SecondaryAxesY.Count == 0;

			if (empty) {

			} else {

				//ui hack to keep orientation when removing axis

				axis.GridLinesVisible = false;

				axis.Interlaced = false;

				axis.GridLinesMinorVisible = false;

			}



			_diagram.SecondaryAxesY.Add(axis);

		}

		#endregion

		#region DependencyProperties ################################################################

		/// <summary>
		/// Chooses the trimming rule used after each added value: Auto (30 points), Samples
		/// (SamplingLength points) or Duration (SamplingLength seconds).
		/// </summary>
		public static readonly DependencyProperty AxisTypeProperty = DependencyProperty.Register(

					"AxisType",

					typeof(AxisType),

					typeof(EEChartControl),

					new FrameworkPropertyMetadata());



		public AxisType AxisType {

			get { return (AxisType)GetValue(AxisTypeProperty); }

			set { SetValue(AxisTypeProperty, value); }

		}



		public static readonly DependencyProperty AxisDataSourceProperty = DependencyProperty.Register(

				"AxisDataSource",

				typeof(object),

				typeof(EEChartControl),

				new FrameworkPropertyMetadata(OnAxisDataSourceChanged)

		);

		

		public object AxisDataSource {

			get { return GetValue(AxisDataSourceProperty); }

			set { SetValue(AxisDataSourceProperty, value); }

		}



		/// <summary>
		/// A null new value is ignored, so the helper keeps its previous axis source.
		/// </summary>
		private static void OnAxisDataSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {

			EEChartControl chart = d as EEChartControl;

			if(e.NewValue != null) chart._axisY.DataSource = e.NewValue;

		}



		/// <summary>
		/// Interpreted as a point count for Samples and as seconds for Duration. Null or zero
		/// forces AxisType back to Auto on the next added value.
		/// </summary>
		public static readonly DependencyProperty SamplingLengthProperty = DependencyProperty.Register(

			"SamplingLength",

			typeof(int?),

			typeof(EEChartControl),

			new FrameworkPropertyMetadata()

		);



		public int? SamplingLength {

			get { return (int?)GetValue(SamplingLengthProperty); }

			set { SetValue(SamplingLengthProperty, value); }

		}





		#endregion

	}

}
