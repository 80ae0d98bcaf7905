/*
 * Edits four device environment settings: standard temperature, working pressure, process pressure
 * and pipe diameter. ParseXmlConfig reads per-field edit permissions and optional working-pressure
 * ranges from the XML config, then loads the current values from the device port, converts them
 * and selects their units. Assigning a selected unit runs the matching _UnitChanged handler, which
 * converts the shown value when the old and new codes are of the same class. getError checks each
 * value against the range the port reports. SaveCommand starts the background worker, whose DoWork
 * writes all values back in one SetEnvSettings call; unsupported fields are skipped both when
 * loading and when saving.
 */
using milador.core;
using milador.evvodor.connection.model;
using milador.evvodor.loaddata.customcontrolfactories;
using milador.evvodor.viewTypes;
using milador.evvodor.wrapper;
using QuaviTra;
using QuaviTra.CommProt;
using QuaviTra.Measurement;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using System.Xml.XPath;
using MVCode = milador.evvodor.wrapper.MVCode;

namespace milador.evvodor.controls.model
{
    /// <summary>
    /// View model for the environment settings control. Most properties raise change notifications
    /// through SetNotifyValue, and the unit lists are fixed collections that ParseXmlConfig may
    /// extend.
    /// </summary>
    public class EnvSettingsModel : ACustomControlModel
	{
		/// <summary>
		/// Probe ids passed to the port (Location.LOCAL below): LOCAL is the device's own
		/// measurement, probe 0 (the id the library itself uses for it, e.g. in ACommProtBase's
		/// range checks). Hides the Location UserControl, which has no such member.
		/// </summary>
		private static class Location
		{
			public const int LOCAL = 0;
		}

		/// <summary>
		/// Working-pressure limits keyed by unit code, filled from the WorkingPressureRange
		/// attribute. When the selected unit has an entry, getError uses it instead of the range
		/// the port reports.
		/// </summary>
		private readonly IDictionary<QuaviTra.Measurement.MVCode, Limit<double>> _WorkingPressureRangesOverride =
			new Dictionary<QuaviTra.Measurement.MVCode, Limit<double>>();
		
		/// <summary>
		/// Set from the config's ...NotSupported attributes; they decide whether process pressure
		/// and pipe diameter are read, converted, shown and saved.
		/// </summary>
		private bool _supportsProcessPressure;
		private bool _supportsPipeDiameter;

		/// <summary>
		/// Captured once in the constructor; it is null when there is no Device at that time.
		/// </summary>
		private readonly ReadOnlyCollection<MeasureCapability> _deviceMeasureCapabilities;

		private bool _mayChangeStdTemperatureValue;
		private bool _mayChangeStdTemperatureUnit;
		private string _StdTemperatureLabel;
		private double _StdTemperatureValue;
		/// <summary>
		/// Seeded with two codes in the constructor. ParseXmlConfig appends the device's current
		/// code if it is missing, so the selected unit is always in the list.
		/// </summary>
		private readonly ObservableCollection<MVCode> _StdTemperatureUnits;
		private MVCode _StdTemperatureSelectedUnit;

		private bool _mayChangeWorkingPressureValue;
		private bool _mayChangeWorkingPressureUnit;
		private string _WorkingPressureLabel;
		private double _WorkingPressureValue;
		private readonly ObservableCollection<MVCode> _WorkingPressureUnits;
		private MVCode _WorkingPressureSelectedUnit;

		private bool _mayChangeProcessPressureValue;
		private bool _mayChangeProcessPressureUnit;
		private string _ProcessPressureLabel;
		private double _ProcessPressureValue;
		private readonly ObservableCollection<MVCode> _ProcessPressureUnits;
		private MVCode _ProcessPressureSelectedUnit;

		private bool _mayChangePipeDiameterValue;
		private bool _mayChangePipeDiameterUnit;
		private string _PipeDiameterLabel;
		private double _PipeDiameterValue;
		private readonly ObservableCollection<MVCode> _PipeDiameterUnits;
		private MVCode _PipeDiameterSelectedUnit;
		/// <summary>
		/// The chosen entry of PipeDiameters. Its Value, not PipeDiameterValue, is what
		/// saveDetailValueChanges sends to the device.
		/// </summary>
		private PipeDiameterOption _PipeDiameterSelected;
		private string _warningText;
		private string _LabelButtonSave;

		private RelayCommand _saveCommand;

		/// <summary>
		/// One flag per field. While a flag is false, the matching _UnitChanged handler runs even
		/// when the old and new codes are equal, so the first unit assignment is never skipped.
		/// </summary>
		private bool _firstTimeStdTemperatureInitDone;
		private bool _firstTimeWorkingPressureInitDone;
		private bool _firstTimeProcessPressureInitDone;
		private bool _firstTimePipeDiameterInitDone;
		
		/// <summary>
		/// Filled from the port's possible pipe diameters in ParseXmlConfig; entries are appended
		/// there.
		/// </summary>
		private ObservableCollection<PipeDiameterOption> _PipeDiameters = new ObservableCollection<PipeDiameterOption>();

		private bool _noErrorCheck;

		private Conversions _conv = QuaviTra.Measurement.Conversions.Instance;

		/// <summary>
		/// The unit lists are built here rather than in ParseXmlConfig, so they exist before any
		/// binding or parse, even when ParseXmlConfig returns false early.
		/// </summary>
		public EnvSettingsModel(string name, bool baseVisibility)
			: base(name, baseVisibility)
		{
			// Each resource key is paired with the name of a string property of this class, so
			// renaming one of those properties also needs its string here changed.
			AddLocalizedString("envsettings.stdtemperature.label", "StdTemperatureLabel");
			AddLocalizedString("envsettings.workingpressure.label", "WorkingPressureLabel");
			AddLocalizedString("envsettings.processpressure.label", "ProcessPressureLabel");
			AddLocalizedString("envsettings.pipediameter.label", "PipeDiameterLabel");
			AddLocalizedString("envsettings.warning", "WarningText");
            AddLocalizedString("envsettings.button.save", "LabelButtonSave");

            ReThrowErrors = false;

			// The null-conditional leaves the capabilities null rather than throwing when the
			// model is built without a device.
			_deviceMeasureCapabilities = Device?.MeasureCapabilities;

			_StdTemperatureUnits = new ObservableCollection<MVCode>();
			_StdTemperatureUnits.Add(MVCode.FromCommProtMvCode(QuaviTra.Measurement.MVCode.TEMP));
			_StdTemperatureUnits.Add(MVCode.FromCommProtMvCode(QuaviTra.Measurement.MVCode.TEMP_K));

			_WorkingPressureUnits = new ObservableCollection<MVCode>();
			_WorkingPressureUnits.Add(MVCode.FromCommProtMvCode(QuaviTra.Measurement.MVCode.P_A));
			_WorkingPressureUnits.Add(MVCode.FromCommProtMvCode(QuaviTra.Measurement.MVCode.P_PA));

			_ProcessPressureUnits = new ObservableCollection<MVCode>();
            _ProcessPressureUnits.Add(MVCode.FromCommProtMvCode(QuaviTra.Measurement.MVCode.P_A));
            _ProcessPressureUnits.Add(MVCode.FromCommProtMvCode(QuaviTra.Measurement.MVCode.P_PA));

            _PipeDiameterUnits = new ObservableCollection<MVCode>();
            _PipeDiameterUnits.Add(MVCode.FromCommProtMvCode(QuaviTra.Measurement.MVCode.PIPE_DIAMETER));
		}
		/// <summary>
		/// Returns false without touching any state when there is no device or protocol device.
		/// Otherwise it returns true after loading, and the port reads happen synchronously in this
		/// call.
		/// </summary>
		public override bool ParseXmlConfig(XPathNavigator stdnavi, XPathNavigator rootNavigator)
		{
			if (Device == null || Device.CommProtDevice == null)
				return false;

			// Missing attributes allow editing; only the pipe diameter unit defaults to not
			// editable.
			_mayChangeStdTemperatureValue = stdnavi.GetAttributeAsBool("MayChangeStdTemperatureValue", true);
			_mayChangeStdTemperatureUnit = stdnavi.GetAttributeAsBool("MayChangeStdTemperatureUnit", true);
			_mayChangeWorkingPressureValue = stdnavi.GetAttributeAsBool("MayChangeWorkingPressureValue", true);
			_mayChangeWorkingPressureUnit = stdnavi.GetAttributeAsBool("MayChangeWorkingPressureUnit", true);
			_mayChangeProcessPressureValue = stdnavi.GetAttributeAsBool("MayChangeProcessPressureValue", true);
			_mayChangeProcessPressureUnit = stdnavi.GetAttributeAsBool("MayChangeProcessPressureUnit", true);
			_mayChangePipeDiameterValue = stdnavi.GetAttributeAsBool("MayChangePipeDiameterValue", true);
			_mayChangePipeDiameterUnit = stdnavi.GetAttributeAsBool("MayChangePipeDiameterUnit", false);

			// Comma-separated entries, each with a unit code and a bracketed lower..upper range.
			// An absent attribute yields an empty string, which splits into no entries.
			string rangeOverride = stdnavi.GetAttributeAsString("WorkingPressureRange", null, String.Empty);
			// Cleared first, so a later parse replaces earlier overrides instead of adding to
			// them.
			_WorkingPressureRangesOverride.Clear();
			foreach (var pressure in rangeOverride.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries))
			{
				try
				{
					// For an entry whose bracketed text is 0.8..1.2, splitting on ".." yields two
					// parts, which are parsed with the invariant culture into lower 0.8 and upper
					// 1.2. The invariant culture is what lets '.' be the decimal mark here, since
					// ',' already separates entries.
					var rng = StringHelper.GetSubstringInsideOf("[", "]", pressure);
					var code = MVCodeHelper.ParseSafe(pressure, true);
					// An entry without a bracketed range adds nothing.
					if (!String.IsNullOrWhiteSpace(rng))
					{
						var limits = rng.Split(new[] { ".." }, StringSplitOptions.RemoveEmptyEntries);
						// Exactly two parts are required, so a range like 1..2..3 or one with an
						// empty side is ignored.
						if (2 == limits.Count())
						{
							var lower = QuaviTra.DataTypeConverter.DoubleConverter.ParseInvariantCulture(limits[0], null);
							var upper = QuaviTra.DataTypeConverter.DoubleConverter.ParseInvariantCulture(limits[1], null);
							// Dictionary.Add throws on a code that is already present. The catch
							// below turns that into skipping the later entry, so the first range
							// given for a unit wins.
							_WorkingPressureRangesOverride.Add(code, new Limit<double>(lower, upper));
						}
					}
				}
				catch (Exception)
				{
				}
			}

			// These must be set before the port read below, because their negations tell
			// GetEnvSettings which values to leave out.
			SupportsProcessPressure =
				!stdnavi.GetAttributeAsBool("ProcessPressureNotSupported", false);
			SupportsPipeDiameter =
				!stdnavi.GetAttributeAsBool("PipeDiameterNotSupported", false);

			if (Device != null)
			{
				MeasValue mvTStd, mvPWork, mvPProcess, mvPipeDia;
				// Reads all four settings for the local probe in one port call.
				Device.Port.GetEnvSettings(Device, Location.LOCAL, out mvTStd, out mvPWork,
					out mvPProcess, out mvPipeDia, !SupportsProcessPressure, !SupportsPipeDiameter);

				var conv = QuaviTra.Measurement.Conversions.Instance;

				// Every value read is passed through the device's unit conversion strategy before
				// it is shown. Process pressure and pipe diameter are only converted when they are
				// supported.
				mvTStd = conv.ApplyUnitConversionStrategy(Device.CommProtDevice, mvTStd);
				mvPWork = conv.ApplyUnitConversionStrategy(Device.CommProtDevice, mvPWork);
				if (SupportsProcessPressure)
				{
					mvPProcess = conv.ApplyUnitConversionStrategy(Device.CommProtDevice, mvPProcess);
				}

				if (SupportsPipeDiameter)
				{
					mvPipeDia = conv.ApplyUnitConversionStrategy(Device.CommProtDevice, mvPipeDia);
				}

				// Each block below sets the unit before the value. The unit setter may convert the
				// old value into the new unit, and assigning the device value afterwards makes
				// sure the device value is what stays.
				var code = MVCode.FromCommProtMvCode(mvTStd.Code);
				if (!_StdTemperatureUnits.Contains(code))
				{
					_StdTemperatureUnits.Add(code);
				}
				// On the first parse the old unit is null, so the handler skips conversion and
				// just marks the field initialised.
				StdTemperatureSelectedUnit = code;
				StdTemperatureValue = mvTStd.Value;

				code = MVCode.FromCommProtMvCode(mvPWork.Code);
				if (!_WorkingPressureUnits.Contains(code))
				{
					_WorkingPressureUnits.Add(code);
				}
				WorkingPressureSelectedUnit = code;
				WorkingPressureValue = mvPWork.Value;

				if (SupportsProcessPressure)
				{
					code = MVCode.FromCommProtMvCode(mvPProcess.Code);
					if (!_ProcessPressureUnits.Contains(code))
					{
						_ProcessPressureUnits.Add(code);
					}
					ProcessPressureSelectedUnit = code;
					ProcessPressureValue = mvPProcess.Value;
				}

				if (SupportsPipeDiameter)
				{
					code = MVCode.FromCommProtMvCode(mvPipeDia.Code);
					if (!_PipeDiameterUnits.Contains(code))
					{
						_PipeDiameterUnits.Add(code);
					}
					PipeDiameterSelectedUnit = code;
					PipeDiameterValue = mvPipeDia.Value;

					IList<QuaviTra.CommProt.PipeDiameterOption> options;
					MeasValue dflDiameter;
					// Fetches the selectable diameters and a default. The default is not used
					// here.
					Device.Port.GetPossiblePipeDiameters(Device, Location.LOCAL, out options, out dflDiameter);
					// A null option list is treated as empty, which leaves PipeDiameters empty.
					foreach (var option in options ?? new List<QuaviTra.CommProt.PipeDiameterOption>())
						PipeDiameters.Add(new PipeDiameterOption { FriendlyName = option.FriendlyName, Value = option.Value });
					// Matched by exact double equality with the device's diameter. If no option
					// matches, nothing is selected and saving sends no pipe diameter.
					PipeDiameterSelected =
						PipeDiameters.FirstOrDefault(x => x.Value == mvPipeDia.Value);
				}
			}

			return true;
		}

		protected override void dispose()
		{
			//no cleanup to do (currently)
		}

		public override ACustomControlFactory GetNewFactory()
		{
			return new EnvSettings();
		}
		#region property declaration
		public bool SupportsProcessPressure
        {
            get { return _supportsProcessPressure; }
            set { SetNotifyValue(ref _supportsProcessPressure, value, "SupportsProcessPressure"); }
        }

		public bool SupportsPipeDiameter
		{
			get { return _supportsPipeDiameter; }
			set { SetNotifyValue(ref _supportsPipeDiameter, value, "SupportsPipeDiameter"); }
		}

        public ReadOnlyCollection<MeasureCapability> DeviceMeasureCapabilities
        {
            get { return _deviceMeasureCapabilities;}
        }


		public bool MayChangeStdTemperatureValue
		{
			get { return _mayChangeStdTemperatureValue; }
			set { SetNotifyValue(ref _mayChangeStdTemperatureValue, value, "MayChangeStdTemperatureValue"); }
		}

		public bool MayChangeStdTemperatureUnit
		{
			get { return _mayChangeStdTemperatureUnit; }
			set { SetNotifyValue(ref _mayChangeStdTemperatureUnit, value, "MayChangeStdTemperatureUnit"); }
		}

		public string StdTemperatureLabel
		{
			get { return _StdTemperatureLabel; }
			set { SetNotifyValue(ref _StdTemperatureLabel, value, "StdTemperatureLabel"); }
		}

		public double StdTemperatureValue
		{
			get { return _StdTemperatureValue; }
			set { SetNotifyValue(ref _StdTemperatureValue, value, "StdTemperatureValue"); }
		}

		public ObservableCollection<MVCode> StdTemperatureUnits
		{
			get { return _StdTemperatureUnits; }
		}

		public MVCode StdTemperatureSelectedUnit
		{
			get {return _StdTemperatureSelectedUnit;}
			set
			{
				// The previous unit is captured before SetNotifyValue overwrites it, so the
				// handler can convert from it. The handler runs even when the unit is unchanged
				// and decides itself whether to act.
				var oldValue = _StdTemperatureSelectedUnit;
				SetNotifyValue(ref _StdTemperatureSelectedUnit, value, "StdTemperatureSelectedUnit");
				StdTemperature_UnitChanged(oldValue, value);
			}
		}

		public bool MayChangeWorkingPressureValue
		{
			get { return _mayChangeWorkingPressureValue; }
			set { SetNotifyValue(ref _mayChangeWorkingPressureValue, value, "MayChangeWorkingPressureValue"); }
		}

		public bool MayChangeWorkingPressureUnit
		{
			get { return _mayChangeWorkingPressureUnit; }
			set { SetNotifyValue(ref _mayChangeWorkingPressureUnit, value, "MayChangeWorkingPressureUnit"); }
		}

		public string WorkingPressureLabel
		{
			get { return _WorkingPressureLabel; }
			set { SetNotifyValue(ref _WorkingPressureLabel, value, "WorkingPressureLabel"); }
		}

		public double WorkingPressureValue
		{
			get { return _WorkingPressureValue; }
			set { SetNotifyValue(ref _WorkingPressureValue, value, "WorkingPressureValue"); }
		}

		public ObservableCollection<MVCode> WorkingPressureUnits
		{
			get { return _WorkingPressureUnits; }
		}

		public MVCode WorkingPressureSelectedUnit
		{
			get { return _WorkingPressureSelectedUnit; }
			set
			{
				var oldValue = _WorkingPressureSelectedUnit;
				SetNotifyValue(ref _WorkingPressureSelectedUnit, value, "WorkingPressureSelectedUnit");
				WorkingPressure_UnitChanged(oldValue, value);
			}
		}

		public bool MayChangeProcessPressureValue
		{
			get { return _mayChangeProcessPressureValue; }
			set { SetNotifyValue(ref _mayChangeProcessPressureValue, value, "MayChangeProcessPressureValue"); }
		}

		public bool MayChangeProcessPressureUnit
		{
			get { return _mayChangeProcessPressureUnit; }
			set { SetNotifyValue(ref _mayChangeProcessPressureUnit, value, "MayChangeProcessPressureUnit"); }
		}

		public string ProcessPressureLabel
		{
			get { return _ProcessPressureLabel; }
			set { SetNotifyValue(ref _ProcessPressureLabel, value, "ProcessPressureLabel"); }
		}

		public double ProcessPressureValue
		{
			get { return _ProcessPressureValue; }
			set { SetNotifyValue(ref _ProcessPressureValue, value, "ProcessPressureValue"); }
		}

		public ObservableCollection<MVCode> ProcessPressureUnits
		{
			get { return _ProcessPressureUnits; }
		}

		public MVCode ProcessPressureSelectedUnit
		{
			get { return _ProcessPressureSelectedUnit; }
			set
			{
				var oldValue = _ProcessPressureSelectedUnit;
				SetNotifyValue(ref _ProcessPressureSelectedUnit, value, "ProcessPressureSelectedUnit");
				ProcessPressure_UnitChanged(oldValue, value);
			}
		}

		public bool MayChangePipeDiameterValue
		{
			get { return _mayChangePipeDiameterValue; }
			set { SetNotifyValue(ref _mayChangePipeDiameterValue, value, "MayChangePipeDiameterValue"); }
		}

		public bool MayChangePipeDiameterUnit
		{
			get { return _mayChangePipeDiameterUnit; }
			set { SetNotifyValue(ref _mayChangePipeDiameterUnit, value, "MayChangePipeDiameterUnit"); }
		}

		public string PipeDiameterLabel
		{
			get { return _PipeDiameterLabel; }
			set { SetNotifyValue(ref _PipeDiameterLabel, value, "PipeDiameterLabel"); }
		}

		public double PipeDiameterValue
		{
			get { return _PipeDiameterValue; }
			set { SetNotifyValue(ref _PipeDiameterValue, value, "PipeDiameterValue"); }
		}

		public ObservableCollection<MVCode> PipeDiameterUnits
		{
			get { return _PipeDiameterUnits; }
		}

		public MVCode PipeDiameterSelectedUnit
		{
			get { return _PipeDiameterSelectedUnit; }
			set
			{
				var oldValue = _PipeDiameterSelectedUnit;
				SetNotifyValue(ref _PipeDiameterSelectedUnit, value, "PipeDiameterSelectedUnit");
				PipeDiameter_UnitChanged(oldValue, value);
			}
		}

		public ObservableCollection<PipeDiameterOption> PipeDiameters
		{
			get { return _PipeDiameters; }
			set { SetNotifyValue(ref _PipeDiameters, value, "PipeDiameters"); }
		}

		public PipeDiameterOption PipeDiameterSelected
		{
			get { return _PipeDiameterSelected; }
			set { SetNotifyValue(ref _PipeDiameterSelected, value, "PipeDiameterSelected"); }
		}

		public string WarningText
		{
			get { return _warningText; }
			set { SetNotifyValue(ref _warningText, value, "WarningText"); }
		}
		
        public string LabelButtonSave
		{
			get { return _LabelButtonSave; }
			set { SetNotifyValue(ref _LabelButtonSave, value, "LabelButtonSave"); }
		}

		/// <summary>
		/// Created lazily on first access and then reused. WPF re-queries canSave to enable or
		/// disable the save button.
		/// </summary>
		public ICommand SaveCommand
		{
			get
			{
				if (_saveCommand == null)
				{
					_saveCommand = new RelayCommand(
						x => { save(); },
						x => canSave());
				}
				return _saveCommand;
			}
		}
		#endregion
		#region  eventhandling
		/// <summary>
		/// The device write happens in _bgw_DoWork on the worker, not on the calling thread.
		/// </summary>
		private void save()
		{
			startBackgroundWorker();
		}

		/// <summary>
		/// Saving is blocked while a save is still running or while any field has a validation
		/// error.
		/// </summary>
		private bool canSave()
		{
			if (isBgwRunning() || HasErrors)
			{
				return false;
			}
			return detailValuesChanged();
		}

		/// <summary>
		/// A null newCode always returns at once. The first call, made from ParseXmlConfig with a
		/// null oldCode, passes the guard, skips conversion and sets the init flag. After that,
		/// assigning the same code again returns early. For example, selecting the current unit
		/// again does nothing, while selecting another unit runs the conversion below.
		/// </summary>
		private void StdTemperature_UnitChanged(MVCode oldCode, MVCode newCode)
		{
			//No oldCode = is a call on ParseXml/Intitial AND MvCode has changed = is a call by user interaction
			if (newCode == null || (oldCode != null && (newCode.CommProtMvCode == oldCode.CommProtMvCode) && _firstTimeStdTemperatureInitDone))
				return;

			//ok convert current value to new unit
			if (oldCode != null && MVEnumerator.IsDifferentClass(newCode.CommProtMvCode, oldCode.CommProtMvCode) == false)
			{
				// The MeasValue is built from the old code and the current value with the new code
				// as target, and its Value is read back as the converted number. Codes of
				// different classes skip this step and keep the number as it is.
				MeasValue mv = new MeasValue(oldCode.CommProtMvCode, MVOrigin.MEASURED, (double)StdTemperatureValue, newCode.CommProtMvCode);
				StdTemperatureValue = (double)mv.Value;
			}
			RefreshInputValidations();

			// From here on, a same-code assignment hits the early return above.
			if (!_firstTimeStdTemperatureInitDone)
				_firstTimeStdTemperatureInitDone = true;
		}

		/// <summary>
		/// Works the same way as StdTemperature_UnitChanged, using the working-pressure value and
		/// its own init flag.
		/// </summary>
		private void WorkingPressure_UnitChanged(MVCode oldCode, MVCode newCode)
		{
			//No oldCode = is a call on ParseXml/Intitial AND MvCode has changed = is a call by user interaction
			if (newCode == null || (oldCode != null && (newCode.CommProtMvCode == oldCode.CommProtMvCode) && _firstTimeWorkingPressureInitDone))
				return;

			//ok convert current value to new unit
			if (oldCode != null && MVEnumerator.IsDifferentClass(newCode.CommProtMvCode, oldCode.CommProtMvCode) == false)
			{
				MeasValue mv = new MeasValue(oldCode.CommProtMvCode, MVOrigin.MEASURED, (double)WorkingPressureValue, newCode.CommProtMvCode);
				WorkingPressureValue = (double)mv.Value;
			}
			RefreshInputValidations();

			if (!_firstTimeWorkingPressureInitDone)
				_firstTimeWorkingPressureInitDone = true;
		}

		/// <summary>
		/// Works the same way as StdTemperature_UnitChanged, using the process-pressure value and
		/// its own init flag.
		/// </summary>
		private void ProcessPressure_UnitChanged(MVCode oldCode, MVCode newCode)
		{
			//No oldCode = is a call on ParseXml/Intitial AND MvCode has changed = is a call by user interaction
			if (newCode == null || (oldCode != null && (newCode.CommProtMvCode == oldCode.CommProtMvCode) && _firstTimeProcessPressureInitDone))
				return;

			//ok convert current value to new unit
			if (oldCode != null && MVEnumerator.IsDifferentClass(newCode.CommProtMvCode, oldCode.CommProtMvCode) == false)
			{
				MeasValue mv = new MeasValue(oldCode.CommProtMvCode, MVOrigin.MEASURED, (double)ProcessPressureValue, newCode.CommProtMvCode);
				ProcessPressureValue = (double)mv.Value;
			}
			RefreshInputValidations();

			if (!_firstTimeProcessPressureInitDone)
				_firstTimeProcessPressureInitDone = true;
		}

		/// <summary>
		/// Works the same way as StdTemperature_UnitChanged, using the pipe diameter value and its
		/// own init flag.
		/// </summary>
		private void PipeDiameter_UnitChanged(MVCode oldCode, MVCode newCode)
		{
			//No oldCode = is a call on ParseXml/Intitial AND MvCode has changed = is a call by user interaction
			if (newCode == null || (oldCode != null && (newCode.CommProtMvCode == oldCode.CommProtMvCode) && _firstTimePipeDiameterInitDone))
				return;

			//ok convert current value to new unit
			if (oldCode != null && MVEnumerator.IsDifferentClass(newCode.CommProtMvCode, oldCode.CommProtMvCode) == false)
			{
				MeasValue mv = new MeasValue(oldCode.CommProtMvCode, MVOrigin.MEASURED, (double)PipeDiameterValue, newCode.CommProtMvCode);
				PipeDiameterValue = (double)mv.Value;
			}
			RefreshInputValidations();

			if (!_firstTimePipeDiameterInitDone)
				_firstTimePipeDiameterInitDone = true;
		}
		#endregion
		#region event handling (backgroundworker)
		/// <summary>
		/// Runs on the background worker thread. It builds one MeasValue per field from the
		/// selected unit and the current value, then writes them all in a single SetEnvSettings
		/// call.
		/// </summary>
		protected void saveDetailValueChanges()
		{
			if (Device != null && Device.Port != null)
			{
				// Process pressure and pipe diameter start as null and stay null when they are
				// unsupported, and null is what SetEnvSettings receives for those fields.
				MeasValue mvTStd, mvPWork, mvPProcess = null, mvPipeDia = null;
				mvTStd = new MeasValue(StdTemperatureSelectedUnit.CommProtMvCode, MVOrigin.MEASURED,
					StdTemperatureValue, false);
				mvPWork = new MeasValue(WorkingPressureSelectedUnit.CommProtMvCode, MVOrigin.MEASURED,
					WorkingPressureValue, false);

				if (SupportsProcessPressure)
				{
					mvPProcess = new MeasValue(ProcessPressureSelectedUnit.CommProtMvCode, MVOrigin.MEASURED,
						ProcessPressureValue, false);
				}
				// The pipe diameter is taken from the selected option and always sent with the
				// PIPE_DIAMETER code, whatever unit is selected. With no option selected, null is
				// sent.
				if (SupportsPipeDiameter && PipeDiameterSelected != null)
				{
					mvPipeDia = new MeasValue(QuaviTra.Measurement.MVCode.PIPE_DIAMETER, MVOrigin.MEASURED,
						PipeDiameterSelected.Value, false);
				}

				Device.Port.SetEnvSettings(Device, Location.LOCAL,
					mvTStd, mvPWork, mvPProcess, mvPipeDia);
			}

			RefreshInputValidations();
		}

		#endregion
		#region device value related methods

		/// <summary>
		/// canSave's last check; its result decides whether saving is offered once there are no
		/// errors and no save is running.
		/// </summary>
		protected bool detailValuesChanged()
		{
            return true;
		}
		#endregion
		#region public methods
		/// <summary>
		/// Validates one bound property by its name and returns a localized error, or null if it
		/// passes. Names other than the four value properties always pass.
		/// </summary>
		protected override object getError(string columnName)
		{
			if (_noErrorCheck) return null;

			double lower, upper;
			
			if (columnName == "StdTemperatureValue")
			{ 
				// NaN and infinity are caught first because every comparison with NaN is false, so
				// NaN would otherwise pass both range checks below.
				if (Double.IsNaN(StdTemperatureValue) || Double.IsInfinity(StdTemperatureValue))
					return new CultureAwareString("error.entered.value.invalid");

				// Limits are asked from the port in the currently selected unit, so they match the
				// number the user sees. For limits 0 and 50, a value of 50.5 yields the above-max
				// error with "50". The "0.##" format shows at most two decimals, so 1.234 is shown
				// as "1.23" and 2 as "2".
				Device.Port.GetMeasureValueRange(Device, Location.LOCAL, StdTemperatureSelectedUnit, out lower, out upper);
				if (StdTemperatureValue < lower)
					return CultureAwareString.Create("error.entered.value.below.min", lower.ToString("0.##"));
				else if (StdTemperatureValue > upper)
					return CultureAwareString.Create("error.entered.value.above.max", upper.ToString("0.##"));
			}
			
			if (columnName == "WorkingPressureValue")
			{ 
				if (Double.IsNaN(WorkingPressureValue) || Double.IsInfinity(WorkingPressureValue))
					return new CultureAwareString("error.entered.value.invalid");
			
				// The port range is always fetched, and the override only replaces it for unit
				// codes that appear in the WorkingPressureRange attribute.
				Device.Port.GetMeasureValueRange(Device, Location.LOCAL, WorkingPressureSelectedUnit, out lower, out upper);
				Limit<double> rng;

				// For example, an override of 0.8..1.2 for the selected unit makes 1.5 fail with
				// the above-max error, even if the port's range would allow 1.5.
				if (_WorkingPressureRangesOverride.TryGetValue(WorkingPressureSelectedUnit.CommProtMvCode, out rng))
				{
					lower = rng.Lower;
					upper = rng.Upper;
				}

				if (WorkingPressureValue < lower)
					return CultureAwareString.Create("error.entered.value.below.min", lower.ToString("0.##"));
				else if (WorkingPressureValue > upper)
					return CultureAwareString.Create("error.entered.value.above.max", upper.ToString("0.##"));
			}
			
			if (columnName == "ProcessPressureValue")
			{ 
				if (Double.IsNaN(ProcessPressureValue) || Double.IsInfinity(ProcessPressureValue))
					return new CultureAwareString("error.entered.value.invalid");
			
				Device.Port.GetMeasureValueRange(Device, Location.LOCAL, ProcessPressureSelectedUnit, out lower, out upper);
				if (ProcessPressureValue < lower)
					return CultureAwareString.Create("error.entered.value.below.min", lower.ToString("0.##"));
				else if (ProcessPressureValue > upper)
					return CultureAwareString.Create("error.entered.value.above.max", upper.ToString("0.##"));
			}
			
			if (columnName == "PipeDiameterValue")
			{ 
				if (Double.IsNaN(PipeDiameterValue) || Double.IsInfinity(PipeDiameterValue))
					return new CultureAwareString("error.entered.value.invalid");

				// PipeDiameterValue is checked here, but saving sends the value of
				// PipeDiameterSelected instead.
				Device.Port.GetMeasureValueRange(Device, Location.LOCAL, PipeDiameterSelectedUnit, out lower, out upper);
				if (PipeDiameterValue < lower)
					return CultureAwareString.Create("error.entered.value.below.min", lower.ToString("0.##"));
				else if (PipeDiameterValue > upper)
					return CultureAwareString.Create("error.entered.value.above.max", upper.ToString("0.##"));
			}

			return null;
		}
		#endregion
		#region private defs
		private void RefreshInputValidations()
		{
		}

		/// <summary>
		/// The worker's job is to write the settings to the device. Result true is set once
		/// saveDetailValueChanges returns, and any exception it throws leaves the result unset.
		/// </summary>
		protected override void _bgw_DoWork(object sender, DoWorkEventArgs e)
		{
			saveDetailValueChanges();
			e.Result = true;
		}
		#endregion
	}
}
