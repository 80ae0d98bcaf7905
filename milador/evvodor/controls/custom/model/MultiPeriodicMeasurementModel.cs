using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Threading;
using milador.evvodor.connection;
using milador.evvodor.controls.model;
using milador.evvodor.loaddata.customcontrolfactories;
using CommProt;
namespace milador.evvodor.controls.custom.model
{
	#region using
	#endregion

	/// <summary>
	/// Contains one or more measurement readers 
	/// </summary>
	/// <remarks>
	/// Is able to perform the measurements at a predefined time interval.
	/// </remarks>
	public class MultiPeriodicMeasurementModel : ACustomControlModel
	{
		/// <summary>
		/// Initialize the multi periodic measurement
		/// </summary>
		public MultiPeriodicMeasurementModel(string name, MMeasureChartModel chartModel, double minimum, double maximum, bool baseVisibility)
            : base(name, baseVisibility)
        {
			AddLocalizedString("periodicmeasurement.checkbox.text", "LabelPeriodicMeasurementCheckbox");

			this._chart = chartModel;

			// Subscribed before any line exists, so every line added from the MMeasurementModel
			// constructor is hooked to the chart.
			_measurementLines.ListChanged += m_collection_ListChanged;

			_minimum = minimum;
			_maximum = maximum;

			// Snapshot at construction. Afterwards only selectedDeviceChanged updates it.
			_selectedDeviceExists = null != Device;

			Engine.Instance.SelectedDeviceChanged += selectedDeviceChanged;

			MainViewModel.Instance.PropertyChanged += MainViewModel_PropertyChanged;
		}

		#region public methods
		private string _labelPeriodicMeasurementCheckbox;
		/// <summary>
		/// Gets or sets the label text of the periodic measurement checkbox
		/// </summary>
		public string LabelPeriodicMeasurementCheckbox
		{
			get { return _labelPeriodicMeasurementCheckbox; }
			set
			{
				SetNotifyValue(ref _labelPeriodicMeasurementCheckbox, value);
			}
		}

		/// <summary>
		/// Clean up the resources
		/// </summary>
		protected override void dispose()
		{
			try { DispatcherTimer.Stop(); }
			catch { }
			try
			{
				// Each line cancels its workers and unsubscribes from this timer and its events.
				MeasurementLines.ToList().ForEach(ml => ml.Dispose());
			}
			catch { }

			try { Engine.Instance.SelectedDeviceChanged -= selectedDeviceChanged; }
			catch { }

			try { MainViewModel.Instance.PropertyChanged -= MainViewModel_PropertyChanged; }
			catch { }
		}

		private void MainViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if(e.PropertyName == "DynXamlModel")
			{
				stopTimer();
			}
			//Timer is stopped on model change to stop Requests before resetting MVClasses.
			//Reading MeasValues on other device after these have been reset to previous gives 'null'
		}

		private void selectedDeviceChanged(object sender, SelectedDeviceChangedArgs e)
		{
			if (e.NewDevice == null)
			{
				_selectedDeviceExists = false;
				// Stopping raises TimerStopped, which clears every line's values.
				stopTimer();
			}
			else
			{
				_selectedDeviceExists = true;
				checkTimerActivation();
			}
		}

		/// <summary>
		/// Returns a factory instance
		/// </summary>
		/// <returns>A factory for this kind of control model</returns>
		public override ACustomControlFactory GetNewFactory()
		{
		    return new MultiPeriodicMeasurement();
		}
		#endregion


		/// <summary>
		/// CommProt.MVClass to query data from
		/// </summary>
		public IList<MVClassOrMVCode> DynMeasurands = null;
		/// <summary>
		/// The timer triggering the periodic measurements
		/// </summary>
		public readonly DispatcherTimer DispatcherTimer = new DispatcherTimer();

		private bool _selectedDeviceExists = false;
		private bool _initializing = true;
		private bool _isChecked = false;
		/// <summary>
		/// Gets or sets whether or not this instance queries device data at specific intervals
		/// </summary>
		public bool IsChecked
		{
			get { return _isChecked; }
            set
            {
                // The chart is wiped before the timer starts, so old and new runs never share a
                // chart.
                SetNotifyValue(ref _isChecked, value);
                // when activated we wipe the chart (data)
                if ( _isChecked && null != _chart) _chart.clear();
                checkTimerActivation();
            }
		}

		private int _sliderWidth;
		/// <summary>
		/// Gets or sets the input field length for manual setting of a time interval
		/// </summary>
		public int SliderWidth { get { return _sliderWidth; } set { SetNotifyValue(ref _sliderWidth, value); } }

		public double Maximum { get { return _maximum; } }

		/// <summary>
		/// Formatted with the current culture, so 0.5 may show as "0,5s".
		/// </summary>
		public string MaximumString { get { return _maximum.ToString() + "s"; } }

		public double Minimum { get { return _minimum; } }

		public string MinimumString { get { return _minimum.ToString() + "s"; } }

		private int _interval;
		/// <summary>
		/// Gets or sets the interval for measurements in seconds
		/// </summary>
		public int Interval
		{
			get { return _interval; }
			set
			{
				SetNotifyValue(ref this._interval, value);
				IntervalChanged();
				// Remembered so that PresetInterval on a later instance reuses it.
				Engine.MultiPeriodicMeasurement_LastInterval = value;
			}
		}

		private string _trackbarToolTip;
		/// <summary>
		/// Currently selected <see cref="Interval"/> as text in seconds
		/// </summary>
		public string TrackbarToolTip
		{
			get { return _trackbarToolTip; }
			set { SetNotifyValue(ref this._trackbarToolTip, value); }
		}

		readonly BindingList<MMeasurementModel> _measurementLines = new BindingList<MMeasurementModel>();

		/// <summary>
		/// The list of chart lines to dispatch new values to
		/// </summary>
		public BindingList<MMeasurementModel> MeasurementLines
		{
			get { return _measurementLines; }
		}

		readonly MMeasureChartModel _chart;

		/// <summary>
		/// Gets the chart instance, if any. Might be null
		/// </summary>
		public MMeasureChartModel Chart
		{
			get { return _chart; }
		}

		/// <summary>
		/// True, if there is a chart since lines maybe wanted also without
		/// </summary>
		public bool HasChart { get { return null != _chart; } }
		#region private members
		#endregion

		/// <summary>
		/// For one time initialization support, if wanted
		/// </summary>
		/// <param name="interval"></param>
		public void PresetInterval(int interval)
		{
			// -1 means nothing is remembered. Otherwise the remembered interval wins over the
			// argument.
			if (-1 != Engine.MultiPeriodicMeasurement_LastInterval)
			{
				interval = Engine.MultiPeriodicMeasurement_LastInterval;
			}
			this.Interval = interval;
		}

		/// <summary>
		/// Gets a MMeasurementModel instance by its given name
		/// </summary>
		/// <param name="name">The name of the requested line</param>
		/// <returns>A MMeasurementModel instance or null if no line with the given name was found</returns>
		public MMeasurementModel GetMMeasurementModelByName(string name)
		{
			return this.MeasurementLines.FirstOrDefault(ml => ml.Name == name);
		}

		#region private methods
		private double _minimum;
		private double _maximum;
		/// <summary>
		/// Checks the IsChecked flag and the existence of any connected device and starts the timer
		/// </summary>
		private void checkTimerActivation()
		{
			if (IsChecked && _selectedDeviceExists)
			{
				// On the first activation the lines are not pulled directly. The 100 ms tick
				// triggers their pulls, and DispatcherTimer_FirstTick then switches to the real
				// interval.
				if (_initializing)
				{
					// on inital call we use a short timeout to prevent direct asynchronous measurements, see below
					_initializing = false;
					this.DispatcherTimer.Interval = new TimeSpan(0, 0, 0, 0, 100);
					DispatcherTimer.Tick += DispatcherTimer_FirstTick;
				}
				else
				{
					// force immediate initial measurement
					foreach (MMeasurementModel mml in this.MeasurementLines) mml.PullValue();
				}
				DispatcherTimer.Start();
				// This fires on every activation, so each line resets its time origin.
				EventHandler h = TimerStarted;
				if (null != h) h(this, new EventArgs());
			}
			else stopTimer();
			// our timer is now handled in the MMeasurementModel
		}

		private void DispatcherTimer_FirstTick(object sender, EventArgs e)
		{
			// set proper values
			DispatcherTimer.Tick -= DispatcherTimer_FirstTick;
			IntervalChanged();
		}

		internal void stopTimer()
		{
			// TimerStopped is raised only when the timer was running, so repeated stops clear the
			// values only once.
			if (DispatcherTimer.IsEnabled)
			{
				DispatcherTimer.Stop();
				EventHandler h = TimerStopped;
				if (null != h) h(this, new EventArgs());
			}
		}

		private void IntervalChanged()
		{
			// Interval is in whole seconds. A negative value makes the DispatcherTimer.Interval
			// setter throw ArgumentOutOfRangeException.
			DispatcherTimer.Interval = new System.TimeSpan(0, 0, this.Interval);
			// Example: Interval 5 gives "5 s".
			TrackbarToolTip = this.DispatcherTimer.Interval.TotalSeconds + " s"; // this is unit as suffix for selected interval
		}

		/// <summary>
		/// Event handler for the collection
		/// </summary>
		private void m_collection_ListChanged(object sender, ListChangedEventArgs e)
		{
			// Without a chart the lines are not hooked to anything here.
			if (e.ListChangedType == ListChangedType.ItemAdded && _chart != null)
			{
				MMeasurementModel mml = _measurementLines[e.NewIndex];
				mml.MeasureValueArrived += _chart.newModel_MeasureValueArrived;
                mml.UnitChanged += _chart.model_unitChanged;
			}
		}
        #endregion
        public event EventHandler TimerStarted;
        public event EventHandler TimerStopped;
	}
}
