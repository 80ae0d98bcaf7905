namespace milador.evvodor.controls.custom.model
{
	#region using

	using System;
	using System.Collections.Generic;
 	using milador.evvodor.viewTypes;
	using milador.evvodor.wrapper;
    	using System.Runtime.Remoting;
	using System.ComponentModel;
    	using System.Linq;
	using milador.evvodor.error;
	using CommProt;
	using System.Windows.Threading;
	using milador.evvodor.connection;
	#endregion

	/// <summary>
	/// The reader of measurement values
	/// </summary>
	public class MMeasurementModel : ACustomControlModel
	{
		#region private members
		private DateTime _beginOfMeasurement;
		private DateTime _lastPullValueStart;

		/// <summary>
		/// counts consecutive timeout exceptions, see <see cref="_measureValueBGW_DoWork"/>
		/// </summary>
		private int _timeoutCounter = 0;

		/// <summary>
		/// Internally used for object unambiguous references, namely by user visible name string (same name at both ends allowed in one configuration!)
		/// </summary>
		private readonly int _probeId;

		/// <summary>
		/// All instances are bound to a MultiPeriodicMeasurementModel instance
		/// </summary>
		private readonly MultiPeriodicMeasurementModel _parent;

		/// <summary>
		/// The selected and used unit for any measurement value returned by the device for this instance
		/// </summary>
		private MVUnit _selectedUnit;

		/// <summary>
		/// The label text
		/// </summary>
		private readonly CultureAwareString _rawLabel;
		private string _label;

		/// <summary>
		/// The chart axes name, e.g. 'Velocity'
		/// </summary>
		private readonly string _chartAxisName;

		/// <summary>
		/// The type of measurand, e.g. MV_Temperature
		/// </summary>
		private readonly MVClass _mvClass;

		/// <summary>
		/// The text to display in a LED-Like Control 
		/// </summary>
		private string _textContent;

		/// <summary>
		/// For scaling, for lowest value in this instances unit
		/// </summary>
		private double _minValue;

		/// <summary>
		/// For scaling, for highest value in this instances unit
		/// </summary>
		private double _maxValue;

		/// <summary>
		/// The last measurement value result
		/// </summary>
		private double _rawValue;

		/// <summary>
		/// List of measurement values arrived
		/// </summary>
		private readonly BindingList<MeasureValue> _measureValues = new BindingList<MeasureValue>();
		#endregion

		/// <summary>
		/// A common event registry to dispatch on new measurement values
		/// </summary>
		public event MeasureValueArrivedEventHandler MeasureValueArrived;

		public event UnitChangedEventHandler UnitChanged;

		#region public methods and constructor
		/// <summary>
		/// Creates a new instance
		/// </summary>
		/// <param name="name">The name</param>
		/// <param name="mvClass">The measurement value class</param>
		/// <param name="probeId">The communication probe identifier</param>
		/// <param name="axisName">The axes name</param>
		/// <param name="parent">Common parent instance</param>
		/// <param name="labelKey">The resource key of the label</param>
		public MMeasurementModel(string name, MVClass mvClass, int probeId, MultiPeriodicMeasurementModel parent, string labelKey, string axisName, bool baseVisibility)
            : base(name, baseVisibility)
        {
			// An empty or whitespace label key falls back to the resource key of the measurement
			// value class.
			if (string.IsNullOrWhiteSpace(labelKey)) labelKey = mvClass.GetStringResourceKey();
            _rawLabel = new CultureAwareString(labelKey);
			_rawLabel.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(_label_PropertyChanged);
			_parent = parent;
			_mvClass = mvClass;
			_probeId = probeId;
			if (null != parent)
			{
				// The lines of one parent share its timer, so each tick makes every line pull
				// once.
				parent.DispatcherTimer.Tick += new EventHandler(_dispatcherTimer_Tick);
				parent.TimerStarted += new EventHandler(parent_TimerStarted);
				parent.TimerStopped += new EventHandler(parent_TimerStopped);
				// Adding to the parent's list fires its ListChanged, which hooks the chart to
				// MeasureValueArrived and UnitChanged. That happens before the UnitChanged
				// subscription below, so on a unit change the chart's handler runs first, while
				// Label and MinValue/MaxValue still reflect the old unit.
				parent.MeasurementLines.Add(this);
			}

			_measureValues.ListChanged += new ListChangedEventHandler(_measureValues_ListChanged);
			_chartAxisName = axisName;
			// SelectedUnit is still null here, so the label comes out as "<text> []".
			setDisplayLabel();
			UnitChanged += new UnitChangedEventHandler(_on_UnitChanged);
			Tendency = TendencyEnum.EQUAL;
		}

		void _label_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			if (e.PropertyName == "StringRepresentation") setDisplayLabel();
		}

		/// <summary>
		/// Disposes all resources, items and subscriptions
		/// </summary>
		protected override void dispose()
		{
			try
			{
				_measureValues.Clear();
			}
			catch { }
			// no New measurements
			try
			{
				_backgroundWorkers.AsParallel().ForAll(bgw => bgw.CancelAsync());
			}
			catch { }

			// Removal works with a new delegate instance because delegates compare equal by target
			// and method.
			_measureValues.ListChanged -= new ListChangedEventHandler(_measureValues_ListChanged);
			if (null != _parent)
			{
				_parent.DispatcherTimer.Tick -= new EventHandler(_dispatcherTimer_Tick);
				_parent.TimerStarted -= new EventHandler(parent_TimerStarted);
				_parent.TimerStopped -= new EventHandler(parent_TimerStopped);
			}
		}

        /// <summary>
        /// Shall never be used by design. We create configuration ourselves.
        /// </summary>
        /// <returns>Always null</returns>
        public override loaddata.customcontrolfactories.ACustomControlFactory GetNewFactory()
		{
            return null;
		}

		/// <summary>
		/// Gets or sets the currently selected/used unit, initially the well-known unit implementation
		/// </summary>
		public MVUnit SelectedUnit
		{
			get { return _selectedUnit; }
			set 
			{
				// The previous unit is kept for the event's From.
				MVUnit two = _selectedUnit;
				SetNotifyValue(ref _selectedUnit, value); 
				// The event fires on every assignment, even of the same unit, so setting a unit
				// always resets min, max and mean.
				UnitChangedEventHandler ev = UnitChanged;
				if (null != ev) ev(this, new UnitChangedEventArgs() { From = two, To = value });
			}
		}

		/// <summary>
		/// Gets the rudimental label of the resulting chart element 
		/// </summary>
		public CultureAwareString RawLabel
		{
			get { return _rawLabel; }
		}

		private void setDisplayLabel()
		{
			Label = string.Format("{0} [{1}]", _rawLabel == null ? null : _rawLabel.StringRepresentation, SelectedUnit);
		}

		/// <summary>
		/// Gets the label of the assigned chart series
		/// </summary>
		public string Label
		{
			get { return _label; }
			set { SetNotifyValue(ref _label, value); }
		}

		/// <summary>
		/// Gets the available units of this instances measurement value class
		/// </summary>
		public List<MVUnit> AvailableUnits
		{
			get { return _mvClass.AvailableUnits; }
		}

		/// <summary>
		/// Gets the chart axis name associated with this instance
		/// </summary>
		public string ChartAxisName
		{
			get { return _chartAxisName; }
		}

		/// <summary>
		/// Gets the measured value associated with this instance
		/// </summary>
		public MVClass MVClass
		{
			get { return _mvClass; }
		}

		/// <summary>
		/// The text content (for LED-like textbox)
		/// </summary>
		public string TextContent
		{
			get { return _textContent; }
			set { SetNotifyValue(ref _textContent, value); }
		}

		private string _displayFormat = null;
		public string DisplayFormat
		{
			get {
				// Without an explicit format this needs both Device and SelectedUnit to be
				// non-null.
				if (string.IsNullOrWhiteSpace(_displayFormat)) return Device.CommProtDevice.GetDefaultStringFormat(SelectedUnit.Code);
				else return _displayFormat;
			}
			set { _displayFormat = value; }
		}

		/// <summary>
		/// Gets or sets the minimum measured value in the instances unit output
		/// </summary>
		public double MinValue
		{
			get { return _minValue; }
			set { SetNotifyValue(ref _minValue, value); }
		}

		/// <summary>
		/// Gets or sets the maximum measured value in the instances unit output
		/// </summary>
		public double MaxValue
		{
			get { return _maxValue; }
			set { SetNotifyValue(ref _maxValue, value); }
		}

		/// <summary>
		/// Gets or sets the last measured value result from device
		/// </summary>
		public double RawValue
		{
			get { return _rawValue; }
			set
			{
				SetNotifyValue(ref _rawValue, value);
				// The text is formatted with DisplayFormat, so that format must accept one value
				// at index 0.
				updateText();
			}
		}

		private bool _chartVisible = true;
		/// <summary>
		/// Gets or sets the visibility for the linked chart series
		/// </summary>
		public bool ChartVisible
		{
			get { return _chartVisible; }
			set { SetNotifyValue(ref _chartVisible, value); }
		}

		/// <summary>
		/// Gets the list of measurement values (created by <see cref="PullValue()"/>)
		/// </summary>
		public BindingList<MeasureValue> MeasureValues
		{
			get { return _measureValues; }
		}

		public enum TendencyEnum : int { DOWN = 0, EQUAL = 1, UP = 2 }
		TendencyEnum _tendency;
		public TendencyEnum Tendency
		{
			get { return _tendency; }
			set { SetNotifyValue(ref _tendency, value); }
		}

		private readonly List<System.ComponentModel.BackgroundWorker> _backgroundWorkers = new List<System.ComponentModel.BackgroundWorker>();

		public bool PullValue()
		{
			// Only one read per line is in flight. A tick that arrives while a read is still
			// running is skipped and returns false.
			if (0 != _backgroundWorkers.Count) return false;

			// wir starten aber sicher per Hand neue Abfragen bei inaktivem speziellen Timer
			_lastPullValueStart = DateTime.Now;
			
                
				try
				{
					bgw_measure_param bgwparam = new bgw_measure_param()
					{
						mvclass = _mvClass,
						mvunit = _selectedUnit,
						probeId = _probeId
					};
					
					System.ComponentModel.BackgroundWorker _measureValueBGW = new System.ComponentModel.BackgroundWorker() { WorkerSupportsCancellation = true };
					_measureValueBGW.DoWork += new DoWorkEventHandler(_measureValueBGW_DoWork);
					_measureValueBGW.RunWorkerCompleted += new RunWorkerCompletedEventHandler(_measureValueBGW_RunWorkerCompleted);
					_backgroundWorkers.Add(_measureValueBGW);
					_measureValueBGW.RunWorkerAsync(bgwparam);

				}
				catch (ArgumentException aex)
				{
					System.Windows.MessageBox.Show(aex.Message);
					return false;
				}
				
			return true;
		}
		#endregion

		void _dispatcherTimer_Tick(object sender, EventArgs e)
		{
			PullValue();
		}

		#region private methods
		private void updateText()
		{
			TextContent = string.Format(DisplayFormat, RawValue);
		}

		private void _on_UnitChanged(object sender, UnitChangedEventArgs e)
		{
			// The fields are set directly, so no change notification goes out for
			// MinValue/MaxValue. The mean restarts from the next value in the new unit.
			_minValue = _maxValue = 0;
			_meanValue = null;
			this.setDisplayLabel();
		}

		/// <summary>
		/// Keeps track of min/max value
		/// </summary>
		/// <param name="mv"></param>
		private void calcMinMax(MeasureValue mv)
		{
			double value = mv.Value;

			// The first value after a Clear sets both bounds.
			if (1 == _measureValues.Count)
			{
				// Starting from 0/0, this order keeps MinValue <= MaxValue at every notification.
				// For 5, Max becomes 5 while Min is still 0. For -3, Min becomes -3 while Max is
				// still 0.
				if (value > 0) 
				{
					MaxValue = value;
					MinValue = value;
				}
				else
				{
					MinValue = value;
					MaxValue = value;
				}
			}
			else
			{
				// Once Min <= Max holds, a value cannot exceed Max and fall below Min at the same
				// time, so else-if suffices.
				if (value > MaxValue) MaxValue = value;
				else if (value < MinValue) MinValue = value;
			}
		}

		private void _measureValueBGW_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			System.ComponentModel.BackgroundWorker bgw = sender as System.ComponentModel.BackgroundWorker;
			try
			{
				// Error must be tested before Result, because reading Result rethrows the worker's
				// exception when Error is set.
				if (null != e.Error || null == e.Result) return;
				if (e.Cancelled) return; // are we still ok?

				// A successful read withdraws the error reported earlier for this line.
				if (null != _error)
				{
					ErrorCollector.Instance.Remove(_error);
					_error = null;
				}

				MeasValue mv = e.Result as MeasValue;
				if (null != mv)
				{
					RawValue = mv.Value;
					// x-value = seconds from the timer start to this read's start. A read begun
					// 5.5 s after TimerStarted gets 5.5. If the timer never started,
					// _beginOfMeasurement is DateTime.MinValue and the value is very large.
					MeasureValue m_mv = new MeasureValue(mv, (_lastPullValueStart - _beginOfMeasurement).TotalSeconds, ChartAxisName, MVUnit.FromCommProtMvCode(mv.Code), this);
					// Adding runs _measureValues_ListChanged, which updates the tendency and
					// min/max and raises MeasureValueArrived.
					MeasureValues.Add(m_mv);
				}
			}
			finally
			{
				// This runs in finally so a failure while handling the result cannot block later
				// PullValue calls.
				_backgroundWorkers.Remove(bgw);
			}
		}

		/// <summary>
		/// The asynchronous read-out of measurement values
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void _measureValueBGW_DoWork(object sender, DoWorkEventArgs e)
		{
			// fetch arguments
			bgw_measure_param bgwp = (bgw_measure_param)e.Argument;
			
			if (!e.Cancel)
			{
				if (null != Device)
				{
					try
					{
						// Only the first line of the parent revives the device, so there is at
						// most one revive per read cycle rather than one per line.
						if (null != _parent && _parent.MeasurementLines.Count > 0 && this == _parent.MeasurementLines[0])
						{
							if (0 < _timeoutCounter && 0 == _timeoutCounter % 2) // 0 nur beim 1. Einlesen in MeanTBPIndicatorMeasurementStuff
							{

								Device.RevitalizeDevice();
							}
						}

						// do the call
						MeasValue mv = Device.ReadMeasValue(bgwp.mvclass, bgwp.mvunit, bgwp.probeId, 0);

						// The unit was changed while this read was running. The result gets the
						// code of the unit selected now.
						if (_selectedUnit != bgwp.mvunit && null != mv)
						{
							// we have an artificial or implicit MVCode
							MVCode tmp = MVCode.Get(bgwp.mvclass, _selectedUnit);
							mv.EnsureMVCode(tmp.CommProtMvCode);
						}
						e.Result = mv; // pass by message/event
						// Only a non-null result resets the count. A null result leaves it
						// unchanged.
						if (null != mv) { _timeoutCounter = 0; }
					}
					catch
					{
						// Any exception counts as a timeout. e.Result stays null, so the
						// completion handler adds no value.
						_timeoutCounter++;
						return;
					}
				}
			}
		}
		#endregion

		/// <summary>
		/// Parameterizes <see cref="System.ComponentModel.BackgroundWorker"/>
		/// </summary>
		private struct bgw_measure_param
		{
			/// <summary>
			/// Snapshot taken on the calling thread when the read is queued.
			/// </summary>
			public MVClass mvclass;
			public MVUnit mvunit;
			public int probeId;
		}

		#region pull routine support
		private void _measureValues_ListChanged(object sender, ListChangedEventArgs e)
		{
			// we are interested in changes
			if (e.ListChangedType == ListChangedType.ItemAdded)
			{
				MeasureValue mv = _measureValues[e.NewIndex];

				#region mean value around tendency of measured values ± .2% (or minimal epsilon) statements
				// The first value seeds the mean, so the first tendency is EQUAL.
				if (!_meanValue.HasValue)
				{
					_meanValue = mv.Value;
				}

				// This needs a non-null Device.
				double epsilon = Device.CommProtDevice.GetEpsilonForTendency(mv.CommProtValue);
				// Running mean with weight 1/2 that already includes the new value. Example: mean
				// 10 and new value 14 give mean 12. 14 > 12 + epsilon gives UP when epsilon < 2.
				_meanValue = _meanValue / 2 + mv.Value / 2;

				if (mv.Value < _meanValue - epsilon) Tendency = TendencyEnum.DOWN;
				else if (mv.Value > _meanValue + epsilon) Tendency = TendencyEnum.UP;
				else Tendency = TendencyEnum.EQUAL;
				#endregion

				// fire certain event
				calcMinMax(mv);

				MeasureValueArrivedEventHandler h = MeasureValueArrived;
				if (null != h) h(this, new MeasureValueArrivedEventArgs(mv));
			}
		}


		#endregion

		public void parent_TimerStopped(object sender, System.EventArgs e)
		{
			// abort reading and remove old values
			_backgroundWorkers.AsParallel().ForAll(bgw => bgw.CancelAsync());
			// The next value has Count == 1 and re-seeds min/max. _meanValue is kept, so the
			// tendency carries on from earlier readings.
			_measureValues.Clear();
		}

		public void parent_TimerStarted(object sender, EventArgs e)
		{
			// Time origin for the x-values of all later reads.
			_beginOfMeasurement = DateTime.Now;
		}

		private double? _meanValue = null;
	}

	/// <summary>
	/// galling event argument class
	/// </summary>
	public class MeasureValueArrivedEventArgs : EventArgs
	{
		private readonly MeasureValue _value;
		/// <summary>
		/// Gets the property <see cref="MeasureValue"/>
		/// </summary>
		public MeasureValue MeasureValue
		{
			get { return this._value; }
		}

		/// <summary>
		/// ctor.
		/// </summary>
		/// <param name="value"></param>
		public MeasureValueArrivedEventArgs(MeasureValue value)
		{
			this._value = value;
		}
	}

	/// <summary>
	/// event delegate
	/// </summary>
	/// <param name="sender"></param>
	/// <param name="e"></param>
	public delegate void MeasureValueArrivedEventHandler(object sender, MeasureValueArrivedEventArgs e);
}
