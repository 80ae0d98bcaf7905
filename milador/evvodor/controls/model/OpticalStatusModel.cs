/*
 * Builds the view model for a control that switches one device function on or off and lets the
 * user narrow the measured-value range of each configured measurand. ParseXmlConfig reads the
 * PossibleModes and PossibleMVClassAndCode attributes and creates one
 * OpticalStatusMeasurandRangeViewModel per class entry. It fills each entry's Limit from the
 * port's measure value range and its Range from process parameter 3 at 0xff02, then picks a mode
 * and reads the on/off state. A SelectedMode above zero enables range editing and validation on
 * every entry. Saving runs on the background worker: it writes the on/off byte first and then an
 * eight-byte min/max pair per measurand.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using System.Xml.XPath;

using QuaviTra;
using QuaviTra.CommProt;
using QuaviTra.Measurement;
using QuaviTra.DataTypeConverter;

using milador.evvodor.loaddata.customcontrolfactories;
using milador.evvodor.viewTypes;
using milador.evvodor.wrapper;
using milador.evvodor.connection;
using milador.evvodor.connection.model;
using milador.evvodor.culture;

using milador.core;
using System.Collections.ObjectModel;
using Device = milador.evvodor.connection.model.Device;

namespace milador.evvodor.controls.model
{
	/// <summary>
	/// Holds one measurand's editable range (Range) and the bounds it must stay within (Limit).
	/// Validation errors are reported only while Enabled is true.
	/// </summary>
	public class OpticalStatusMeasurandRangeViewModel : PropertyNotificationValidationObject
	{
		/// <summary>
		/// Limit is checked in getError against both RangeFrom and RangeTo, and is written back in
		/// place of Range when range editing is off.
		/// </summary>
		public MeasValueMinMax Limit { get; } = new MeasValueMinMax();
		public MeasValueMinMax Range { get; } = new MeasValueMinMax();

		private bool _Enabled;
		private MVUnit _SelectedUnit;

		public OpticalStatusMeasurandRangeViewModel()
		{
			// Re-raises Measurand after a language switch so that bindings to it read it again.
			CultureLoader.Instance.LanguageChanged += Instance_LanguageChanged;
		}

		public bool Enabled
		{
			get { return _Enabled; }
			set
			{
				// getError returns nothing while disabled, so RangeFrom and RangeTo are re-raised
				// to make bound views ask for their errors again when editing is switched on or
				// off.
				if (SetNotifyValue(ref _Enabled, value, nameof(Enabled)))
				{
					NotifyPropertyChanged(nameof(RangeFrom));
					NotifyPropertyChanged(nameof(RangeTo));
				}
			}
		}

		/// <summary>
		/// InitialUnit is the unit the range was read in; saving calls EnsureMVCode with it before
		/// packing, and it serves as the process parameter subindex.
		/// </summary>
		public QuaviTra.Measurement.MVCode InitialUnit { get; set; }

		public wrapper.MVClass Measurand { get; set; }

		/// <summary>
		/// RangeFrom reads and writes Range.Min directly, in whatever code SelectedUnit last
		/// applied to it.
		/// </summary>
		public double RangeFrom
		{
			get { return Range.Min.Value; }
			set
			{
				// SetNotifyValue needs a ref target, so the current value goes through a local
				// copy; the real store into Range.Min happens before the change is raised.
				double OldValue = Range.Min.Value;
				Range.Min.Value = value;

				// OldValue is a local, so whatever SetNotifyValue stores through the ref is
				// discarded; the call only decides whether a change is raised by comparing old and
				// new.
				SetNotifyValue(ref OldValue, value, nameof(RangeFrom));
			}
		}

		public double RangeTo
		{
			get { return Range.Max.Value; }
			set
			{
				// Same pattern as RangeFrom, applied to Range.Max.
				double OldValue = Range.Max.Value;
				Range.Max.Value = value;

				SetNotifyValue(ref OldValue, value, nameof(RangeTo));
			}
		}

		public MVUnit SelectedUnit
		{
			get { return _SelectedUnit; }
			set
			{
				// EnsureMVCode is called with the new code on all four values before RangeFrom and
				// RangeTo are raised, so the displayed range and the limits it is checked against
				// carry the same unit code.
				if (SetNotifyValue(ref _SelectedUnit, value, nameof(SelectedUnit)))
				{
					Limit.Min.EnsureMVCode(_SelectedUnit.Code);
					Limit.Max.EnsureMVCode(_SelectedUnit.Code);
					Range.Min.EnsureMVCode(_SelectedUnit.Code);
					Range.Max.EnsureMVCode(_SelectedUnit.Code);

					NotifyPropertyChanged(nameof(RangeFrom));
					NotifyPropertyChanged(nameof(RangeTo));
				}
			}
		}

		/// <summary>
		/// Returns null while disabled or for any other column. NaN or infinity gives the
		/// invalid-value error. A value below Limit.Min or above Limit.Max names that bound,
		/// formatted with at most two decimals (3.14159 shows as "3.14", 12.5 as "12.5").
		/// </summary>
		protected override object getError(string columnName)
		{
			if (!Enabled)
			{
				return null;
			}

			double ValueToTest;

			if (columnName == nameof(RangeFrom))
			{
				ValueToTest = RangeFrom;
			}
			else if (columnName == nameof(RangeTo))
			{
				ValueToTest = RangeTo;
			}
			else
			{
				return null;
			}

			// NaN fails both comparisons below and would otherwise pass unnoticed, so it is tested
			// first.
			if (double.IsNaN(ValueToTest) || double.IsInfinity(ValueToTest))
			{
				return new CultureAwareString("error.entered.value.invalid");
			}
			
			if (ValueToTest < Limit.Min.Value)
			{
				return CultureAwareString.Create("error.entered.value.below.min", Limit.Min.Value.ToString("0.##"));
			}

			if (ValueToTest > Limit.Max.Value)
			{
				return CultureAwareString.Create("error.entered.value.above.max", Limit.Max.Value.ToString("0.##"));
			}

			return null;
		}

		private void Instance_LanguageChanged(CultureLoader cl)
		{
			NotifyPropertyChanged(nameof(Measurand));
		}
	}

	/// <summary>
	/// Owns the MeasurandRanges list built in ParseXmlConfig. SelectedMode drives each entry's
	/// Enabled flag, and IsRangePossible decides whether Range or Limit is saved.
	/// </summary>
	public class OpticalStatusModel : ACustomControlModel
	{
		#region Engineering

		/// <summary>
		/// Saving writes byte 1 for On and 0 for Off, and reading treats any nonzero first byte as
		/// On. The enum's own numeric values are never sent.
		/// </summary>
		public enum FuncStateEnum : int
		{
			On  = 0,
			Off = 1,
		}

		#endregion

		#region Properties

		/// <summary>
		/// Entries are added in ParseXmlConfig in the order of the PossibleMVClassAndCode items.
		/// </summary>
		public List<OpticalStatusMeasurandRangeViewModel> MeasurandRanges { get; } = new List<OpticalStatusMeasurandRangeViewModel>();

		private string _funcOnOffLabel;
		private string _funcOnLabel;
		private string _funcOffLabel;
		private bool   _isRangePossible;
		private string _labelButtonSave;
		private string _modeLabel;
		private ReadOnlyCollection<CultureAwareString> _possibleModes;
		private string _rangeLabel;
		private RelayCommand _saveCommand;
		private int    _selectedMode;
		private string _warningText;
		private FuncStateEnum _funcState;

		#endregion

		#region Constructors

		public OpticalStatusModel(string name, bool baseVisibility)
			: base(name, baseVisibility)
		{
			AddLocalizedString("opticalstatus.warning", "WarningText");
			AddLocalizedString("opticalstatus.button.save", "LabelButtonSave");
			AddLocalizedString("opticalstatus.func.label", "FuncOnOffLabel");
			AddLocalizedString("opticalstatus.on.label", "FuncOnLabel");
			AddLocalizedString("opticalstatus.off.label", "FuncOffLabel");
			AddLocalizedString("opticalstatus.mode.label", "ModeLabel");
			AddLocalizedString("opticalstatus.range.label", "RangeLabel");

			ReThrowErrors = false;
		}

		#endregion

		#region data binding property definitions

		public string FuncOnOffLabel
		{
			get { return _funcOnOffLabel; }
			set { SetNotifyValue(ref _funcOnOffLabel, value, nameof(FuncOnOffLabel)); }
		}

		public string FuncOnLabel
		{
			get { return _funcOnLabel; }
			set { SetNotifyValue(ref _funcOnLabel, value, nameof(FuncOnLabel)); }
		}

		public string FuncOffLabel
		{
			get { return _funcOffLabel; }
			set { SetNotifyValue(ref _funcOffLabel, value, nameof(FuncOffLabel)); }
		}

		public FuncStateEnum FuncState
		{
			get { return _funcState; }
			set { SetNotifyValue(ref _funcState, value, nameof(FuncState)); }
		}

		public bool IsRangePossible
		{
			get { return _isRangePossible; }
			set { SetNotifyValue(ref _isRangePossible, value, nameof(IsRangePossible)); }
		}

		public string LabelButtonSave
		{
			get { return _labelButtonSave; }
			set { SetNotifyValue(ref _labelButtonSave, value, nameof(LabelButtonSave)); }
		}

		public string ModeLabel
		{
			get { return _modeLabel; }
			set { SetNotifyValue(ref _modeLabel, value, nameof(ModeLabel)); }
		}

		public ReadOnlyCollection<CultureAwareString> PossibleModes
		{
			get { return _possibleModes; }
			set { SetNotifyValue(ref _possibleModes, value, nameof(PossibleModes)); }
		}

		public string RangeLabel
		{
			get { return _rangeLabel; }
			set { SetNotifyValue(ref _rangeLabel, value, nameof(RangeLabel)); }
		}

		public int SelectedMode
		{
			get { return _selectedMode; }
			set
			{
				// Mode 0 turns range editing off and any higher mode turns it on. The loop pushes
				// that to every measurand, which switches their validation and decides which
				// values are saved.
				if (SetNotifyValue(ref _selectedMode, value, nameof(SelectedMode)))
				{
					IsRangePossible = (_selectedMode > 0);

					foreach (OpticalStatusMeasurandRangeViewModel MeasurandRange in MeasurandRanges)
					{
						MeasurandRange.Enabled = IsRangePossible;
					}
				}
			}
		}

		public string WarningText
		{
			get { return _warningText; }
			set { SetNotifyValue(ref _warningText, value, nameof(WarningText)); }
		}

		#endregion

		public override ACustomControlFactory GetNewFactory()
		{
			return new OpticalStatus();
		}
		
		public override bool ParseXmlConfig(XPathNavigator stdnavi, XPathNavigator rootNavigator)
		{
			if (Device == null || Device.CommProtDevice == null)
			{
				// Don't enable saving, if we don't have a device
				return false;
			}

			// Each comma-separated token becomes one CultureAwareString, in attribute order.
			string   PossibleModesString = stdnavi.GetAttributeAsString("PossibleModes", null, string.Empty);
			string[] Modes = PossibleModesString.Split( ',' );

			List<CultureAwareString> Strings = new List<CultureAwareString>();

			foreach (string Mode in Modes)
			{
				Strings.Add(new CultureAwareString(Mode));
			}

			PossibleModes = Strings.AsReadOnly();

			// Items are "Class:Code" or just "Class", separated by commas. For example "A:B,C"
			// yields two measurands, and the second uses the first code of class C as its unit.
			string   PossibleMVClassAndCodeString = stdnavi.GetAttributeAsString("PossibleMVClassAndCode", null, string.Empty);
			string[] MVClassAndCodeArray          = PossibleMVClassAndCodeString.Split(',');

			// Starts at 0 (range editing off) and becomes 1 once any measurand's stored range is
			// narrower than its device limits.
			int ActiveOpticalStatusMeasurandRangeViewModel = 0;

			foreach (string MVClassAndCodeItem in MVClassAndCodeArray)
			{
				string[] ClassCodeSplitted = MVClassAndCodeItem.Split(':');

				if (ClassCodeSplitted.Length >= 1)
				{
					QuaviTra.Measurement.MVClass Class = MVClassHelper.ParseSafe(ClassCodeSplitted[0]);
					QuaviTra.Measurement.MVCode  InitialUnit;

					// With no code part, the class's first code is used as the unit.
					if (ClassCodeSplitted.Length > 1)
					{
						InitialUnit = MVCodeHelper.ParseSafe(ClassCodeSplitted[1], true);
					}
					else
					{
						InitialUnit = MVEnumerator.GetFirstCodeOfClass(Class);
					}

					OpticalStatusMeasurandRangeViewModel MeasurandRange = new OpticalStatusMeasurandRangeViewModel
					{
						Measurand = wrapper.MVClass.FromCommProtMvClass(Class),
						InitialUnit = InitialUnit
					};

					// The device's measure value range for the initial unit becomes the Limit, and
					// both bounds are tagged with that unit code.
					Device.Port.GetMeasureValueRange(Device, 0, wrapper.MVCode.FromCommProtMvCode(InitialUnit), out double fMin, out double fMax);
					MeasurandRange.Limit.Min = new MeasValue(InitialUnit, MVOrigin.Prescribed, fMin, false);
					MeasurandRange.Limit.Max = new MeasValue(InitialUnit, MVOrigin.Prescribed, fMax, false);

					byte[] returnValue;

					// Index 3 with the unit as subindex returns the stored range as two floats,
					// min at offset 0 and max at offset 4. If the call fails or the reply is
					// shorter than 8 bytes, Range is left as constructed.
					if (Device.Port.GetProcessParameter(Device, 3, (byte)InitialUnit, 0, 0xff02, out returnValue) && returnValue != null && returnValue.Length >= 8)
					{
						float RangeMin = ByteConverter.ToFloat(returnValue, 0, false);
						float RangeMax = ByteConverter.ToFloat(returnValue, 4, false);
						MeasurandRange.Range.Min = new MeasValue(InitialUnit, MVOrigin.Prescribed, RangeMin, false);
						MeasurandRange.Range.Max = new MeasValue(InitialUnit, MVOrigin.Prescribed, RangeMax, false);

						// Example: limits 0..100 with a stored range 0..50 gives RangeMax < fMax,
						// so mode 1 is chosen. A stored range of 0..100 leaves the mode at 0.
						if (RangeMin > fMin || RangeMax < fMax)
						{
							ActiveOpticalStatusMeasurandRangeViewModel = 1;
						}
					}

					// Setting SelectedUnit converts Limit and Range to that unit, so this has to
					// come after both are filled.
					MeasurandRange.SelectedUnit = MeasurandRange.Measurand.AvailableUnits.FirstOrDefault(x => x.Code == InitialUnit);

					MeasurandRanges.Add(MeasurandRange);
				}
			}

			// Set after all entries exist, so the setter's loop reaches every one of them.
			SelectedMode = ActiveOpticalStatusMeasurandRangeViewModel;

			// Reads the function state from the same index and origin that saveDetailValueChanges
			// writes to.
			Device.Port.GetProcessParameter(Device, 0x000d, 0, 0, 0x00020000, out byte[] InBuf);
			// A missing or empty InBuf counts as Off; any nonzero first byte counts as On.
			FuncState = (InBuf != null && InBuf.Length > 0 && InBuf[0] > 0 ? FuncStateEnum.On : FuncStateEnum.Off);

			return true;
		}


		#region methods

		protected override void dispose()
		{
		}

		/// <summary>
		/// Runs on the background worker and reports true once saveDetailValueChanges returns.
		/// </summary>
		protected override void _bgw_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
		{
			saveDetailValueChanges();

			e.Result = true;
		}
		#endregion

		#region handle save
		/// <summary>
		/// The command is created lazily, once. Executing it starts the background save, and its
		/// CanExecute is answered by canSave.
		/// </summary>
		public System.Windows.Input.ICommand SaveCommand
		{
			get
			{
				if (_saveCommand == null)
				{
					_saveCommand = new RelayCommand(delegate (object a)
					{
						this.save();
					},
					delegate (object b)
					{
						return this.canSave();
					});
				}

				return _saveCommand;
			}
		}

		private void save()
		{
			startBackgroundWorker();
		}

		/// <summary>
		/// Saving is blocked while a save runs or while this model or any measurand reports errors.
		/// Otherwise detailValuesChanged decides, and it returns true.
		/// </summary>
		private bool canSave()
		{
			if (isBgwRunning() || HasErrors || MeasurandRanges.Any(x => x.HasErrors))
			{
				return false;
			}

			return detailValuesChanged();
		}

		#endregion

		/// <summary>
		/// Writes the on/off byte (1 or 0) first. Then, for each measurand, it takes Range when
		/// IsRangePossible is true or Limit when it is false, applies InitialUnit, and writes min
		/// and max as floats to parameter 3 at 0xff02 with the unit as subindex.
		/// </summary>
		protected void saveDetailValueChanges()
		{
			if (Device?.Port != null)
			{
				Port Port = Device.Port;
				Device CurrentDevice = Device;

				ushort Index     = 0x000d;
				ushort Subindex  = 0;
				byte   ValueType = 0;
				uint   Origin    = 0x00020000;

				byte[] Value= new byte[1];
				Value[0] = (byte)(FuncState == FuncStateEnum.On ? 1 : 0);

				Port.SetProcessParameter(CurrentDevice, Index, Subindex, ValueType, Origin, Value);

				foreach (OpticalStatusMeasurandRangeViewModel MeasurandRange in MeasurandRanges)
				{
					// This part is only needed for setting the measure value range out of the possible range manually.
					MeasValue ValueMin;
					MeasValue ValueMax;

					// With range editing off, the full limits are written, so the stored range
					// becomes the device's whole range again.
					if (IsRangePossible)
					{
						ValueMin = new MeasValue(MeasurandRange.Range.Min);
						ValueMax = new MeasValue(MeasurandRange.Range.Max);
					}
					else
					{
						ValueMin = new MeasValue(MeasurandRange.Limit.Min);
						ValueMax = new MeasValue(MeasurandRange.Limit.Max);
					}

					// The user may have changed SelectedUnit, so the values are brought back to
					// the unit the parameter was read in before packing.
					ValueMin.EnsureMVCode(MeasurandRange.InitialUnit);
					ValueMax.EnsureMVCode(MeasurandRange.InitialUnit);

					// Same layout as the read in ParseXmlConfig: the min float at offset 0 and the
					// max float at offset 4.
					byte[] ReturnValue= new byte[8];

					ByteConverter.CopyToArray((float)ValueMin.Value, ReturnValue, 0);
					ByteConverter.CopyToArray((float)ValueMax.Value, ReturnValue, 4);

					Device.Port.SetProcessParameter(Device, 3, (byte)MeasurandRange.InitialUnit, 0, 0xff02, ReturnValue);
				}
			}
		}

		protected bool detailValuesChanged()
		{
			return true;
		}


		#region overwrite error handling methods for propertyValidationErrors
		/// <summary>
		/// This model reports no property errors of its own; range errors live on each measurand
		/// and are checked in canSave.
		/// </summary>
		protected override object getError(string columnName)
		{
			return null;
		}
		#endregion
	}
}
