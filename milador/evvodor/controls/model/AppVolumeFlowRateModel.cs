/*
 * Reads a flow-rate K-factor and a medium density from the connected device, lets the user edit
 * them with range checks, and writes them back on a background worker. ParseXmlConfig fills the
 * properties from the device. Each property raises change notification through SetNotifyValue so
 * bound views refresh. SaveCommand starts the worker, which enables the application mode and
 * stores both values; getError supplies the per-field messages that gate saving through canSave.
 */
using System;
using System.ComponentModel;
using System.Windows.Input;
using System.Xml.XPath;
using milador.core;
using milador.evvodor.loaddata.customcontrolfactories;
using milador.evvodor.viewTypes;
using QuaviTra.CommProt;
using QuaviTra.DataTypeConverter;
using ByteConverter = QuaviTra.DataTypeConverter.ByteConverter;
using Index = QuaviTra.CommProt.EE31ModeConfig.Index;

namespace milador.evvodor.controls.model
{
	internal class AppVolumeFlowRateModel : SelectableControlBase
	{
		private string _KFactorLabel;

		private double _KFactorValue;

		private double _KFactorMin;

		private double _KFactorMax;

		private string _MediumDensityLabel;

		private string _MediumDensityUnit;

		private double _MediumDensityValue;

		private double _MediumDensityMin;

		private double _MediumDensityMax;

		private string _StdCondLabel;

		private string _StdCondDescription;

		private bool _StandardConditions;

		private string _warningText;

		private string _LabelButtonSave;

		private RelayCommand _saveCommand;

		/// <summary>
		/// Reference density used for standard conditions; a read-back density within 0.0001 of it
		/// is treated as standard.
		/// </summary>
		private readonly double _StandardDensity = 1.204;

		public string KFactorLabel
		{
			get
			{
				return _KFactorLabel;
			}
			set
			{
				SetNotifyValue(ref _KFactorLabel, value, "KFactorLabel");
			}
		}

		public double KFactorValue
		{
			get
			{
				return _KFactorValue;
			}
			set
			{
				SetNotifyValue(ref _KFactorValue, value, "KFactorValue");
			}
		}

		public string MediumDensityLabel
		{
			get
			{
				return _MediumDensityLabel;
			}
			set
			{
				SetNotifyValue(ref _MediumDensityLabel, value, "MediumDensityLabel");
			}
		}

		public string MediumDensityUnit
		{
			get
			{
				return _MediumDensityUnit;
			}
			set
			{
				SetNotifyValue(ref _MediumDensityUnit, value, "MediumDensityUnit");
			}
		}

		public double MediumDensityValue
		{
			get
			{
				return _MediumDensityValue;
			}
			set
			{
				SetNotifyValue(ref _MediumDensityValue, value, "MediumDensityValue");
			}
		}

		public string StdCondDescription
		{
			get
			{
				return _StdCondDescription;
			}
			set
			{
				SetNotifyValue(ref _StdCondDescription, value, "StdCondDescription");
			}
		}

		public string StdCondLabel
		{
			get
			{
				return _StdCondLabel;
			}
			set
			{
				SetNotifyValue(ref _StdCondLabel, value, "StdCondLabel");
			}
		}

		public bool StandardConditions
		{
			get
			{
				return _StandardConditions;
			}
			set
			{
				SetNotifyValue(ref _StandardConditions, value, "StandardConditions");
			}
		}

		public string WarningText
		{
			get
			{
				return _warningText;
			}
			set
			{
				SetNotifyValue(ref _warningText, value, "WarningText");
			}
		}

		public string LabelButtonSave
		{
			get
			{
				return _LabelButtonSave;
			}
			set
			{
				SetNotifyValue(ref _LabelButtonSave, value, "LabelButtonSave");
			}
		}

		/// <summary>
		/// The command is created on first access and reused afterwards, so every binding shares
		/// one instance and one canSave check.
		/// </summary>
		public ICommand SaveCommand
		{
			get
			{
				if (_saveCommand == null)
				{
					_saveCommand = new RelayCommand(delegate
					{
						save();
					}, (object b) => canSave());
				}
				return _saveCommand;
			}
		}

		public AppVolumeFlowRateModel(string name, bool baseVisibility)
			: base(name, baseVisibility)
		{
			AddLocalizedString("app.kfactor.label", "KFactorLabel");
			AddLocalizedString("app.volumeflowrate.mediumdensity.label", "MediumDensityLabel");
			AddLocalizedString("app.volumeflowrate.mediumdensity.unit", "MediumDensityUnit");
			AddLocalizedString("app.standardcondition.description", "StdCondDescription");
			AddLocalizedString("app.standardcondition.label", "StdCondLabel");
			AddLocalizedString("app.volumeflowrate.warning", "WarningText");
			AddLocalizedString("app.volumeflowrate.button.save", "LabelButtonSave");
			// Defaults to standard conditions until ParseXmlConfig compares the device's stored
			// density against the reference value.
			StandardConditions = true;
			// These bounds are what getError checks against, for example a K-factor of 100001
			// exceeds the maximum of 100000.
			_KFactorMin = 0.0;
			_KFactorMax = 100000.0;
			_MediumDensityMin = 1.0;
			_MediumDensityMax = 9999.9999;
		}

		/// <summary>
		/// Returns false without touching the properties when no device or protocol device is
		/// attached; otherwise it queries the device for the control's state.
		/// </summary>
		public override bool ParseXmlConfig(XPathNavigator stdnavi, XPathNavigator rootNavigator)
		{
			if (Device == null || Device.CommProtDevice == null)
			{
				return false;
			}
			Device.Port.GetModeConfiguration(Device, Index.APPLICATION, out byte value);
			// Bit 1 of the application mode byte marks this application as active, for example 3
			// selects it and 1 does not.
			IsSelected = (value & 2) == 2;
			// Offset 0 holds the K-factor and offset 256 the medium density, each decoded as a
			// float from the start of the returned bytes.
			Device.Port.GetProcessParameter(Device, 0, 5, 0, 0u, out byte[] data);
			KFactorValue = ByteConverter.ToFloat(data, 0, false);
			Device.Port.GetProcessParameter(Device, 0, 5, 0, 256u, out byte[] data2);
			MediumDensityValue = ByteConverter.ToFloat(data2, 0, false);
			StandardConditions = Math.Abs(MediumDensityValue - _StandardDensity) < 0.0001;
			return true;
		}

		protected override void dispose()
		{
		}

		public override ACustomControlFactory GetNewFactory()
		{
			return new AppVolumeFlowRate();
		}

		protected override void _bgw_DoWork(object sender, DoWorkEventArgs e)
		{
			// Only the outcome of setting the mode is reported as the worker result; the later
			// parameter writes do not affect it.
			bool flag = Device.Port.SetModeConfiguration(Device, Index.APPLICATION, 2);
			// The application is refreshed after switching the mode and before the two process
			// parameters are written.
			Device.UpdateApplication();
			Device.Port.SetProcessParameter(Device, 0, 5, 0, 0u, BitConverter.GetBytes((float)KFactorValue));
			// Under standard conditions the reference density is written and the edited density is
			// ignored.
			Device.Port.SetProcessParameter(Device, 0, 5, 0, 256u, BitConverter.GetBytes(StandardConditions ? ((float)_StandardDensity) : ((float)MediumDensityValue)));
			e.Result = flag;
		}

		private void save()
		{
			startBackgroundWorker();
		}

		/// <summary>
		/// Saving is blocked while a save is still running or while any field reports a validation
		/// error.
		/// </summary>
		private bool canSave()
		{
			if (!isBgwRunning())
			{
				return !HasErrors;
			}
			return false;
		}

		/// <summary>
		/// Fields other than the two numeric values never produce an error; the limit shown in a
		/// message is formatted with at most three decimals.
		/// </summary>
		protected override object getError(string columnName)
		{
			double num = double.MinValue;
			double num2 = double.MaxValue;
			double num3 = 0.0;
			switch (columnName)
			{
			case "KFactorValue":
				num = _KFactorMin;
				num2 = _KFactorMax;
				num3 = KFactorValue;
				break;
			case "MediumDensityValue":
				num = _MediumDensityMin;
				num2 = _MediumDensityMax;
				num3 = MediumDensityValue;
				break;
			default:
				return null;
			}
			if (num3 < num)
			{
				return CultureAwareString.Create("error.entered.value.below.min", num.ToString("0.###"));
			}
			if (num3 > num2)
			{
				return CultureAwareString.Create("error.entered.value.above.max", num2.ToString("0.###"));
			}
			return null;
		}
	}
}
