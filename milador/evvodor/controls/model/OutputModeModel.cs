/*
 * Chooses between analog and digital output through one byte in the device's DigitalAnalogSwitch
 * mode configuration: zero means digital and any other value means analog. The constructor copies
 * the device's byte into both the used and the device value. ParseXmlConfig may replace the device
 * value from the SwitchToAnalogSec attribute or default it to 10. The two bool properties toggle
 * the used value between that device value and zero, and saving writes the used value back on the
 * background worker.
 */
using System;
using System.Windows;
using System.Xml.XPath;
using System.Windows.Input;

using QuaviTra;
using QuaviTra.CommProt;

using milador.evvodor.loaddata.customcontrolfactories;
using milador.evvodor.viewTypes;
using milador.evvodor.wrapper;
using milador.evvodor.connection;

using milador.core;

namespace milador.evvodor.controls.model
{
	internal class OutputModeModel : ACustomControlModel
	{
		#region Properties

		private string _ReadmeText;
		private string _OutputModeAnalogLabel;
		private string _OutputModeDigitalLabel;
		private string _warningText;
		private string _LabelButtonSave;

		/// <summary>
		/// _usedPowerOnSwitchToAnlaogSec is the byte that saving writes; 0 selects digital.
		/// _devicePowerOnSwitchToAnlaogSec is the nonzero value stored when analog is selected.
		/// </summary>
		private byte _usedPowerOnSwitchToAnlaogSec;
		private byte _devicePowerOnSwitchToAnlaogSec;

		#endregion

		#region Constructors

		public OutputModeModel(string name, bool baseVisibility)
			: base(name, baseVisibility)
		{
			AddLocalizedString("outputmode.readme", "ReadmeText");
			AddLocalizedString("outputmode.analog.label", "OutputModeAnalogLabel");
			AddLocalizedString("outputmode.digital.label", "OutputModeDigitalLabel");

			AddLocalizedString("outputmode.warning", "WarningText");

			AddLocalizedString("outputmode.button.save", "LabelButtonSave");

			// Both fields start from the device's current byte, so a device already in analog mode
			// keeps its own value.
			Device.Port.GetModeConfiguration(Device, EE31ModeConfig.Index.DigitalAnalogSwitch, out byte OldConfiguration);

			_usedPowerOnSwitchToAnlaogSec = _devicePowerOnSwitchToAnlaogSec = OldConfiguration;
		}

		#endregion


		public override bool ParseXmlConfig(XPathNavigator stdnavi, XPathNavigator rootNavigator)
		{
			if (Device == null || Device.CommProtDevice == null)
			{
				// Don't enable saving, if we don't have a device
				return false;
			}

			int? SwitchToAnalogSec = stdnavi.GetAttributeAsInt32("SwitchToAnalogSec");

			// Only 1..255 is accepted; a missing attribute gives null, and the comparison is then
			// false. In that case the device value is kept unless it is 0, which becomes 10.
			// Example: an attribute of 300 with a device byte of 0 gives 10, and an attribute of 5
			// gives 5. _usedPowerOnSwitchToAnlaogSec is not touched here.
			if (SwitchToAnalogSec > 0 && SwitchToAnalogSec <= byte.MaxValue)
			{
				_devicePowerOnSwitchToAnlaogSec = (byte)SwitchToAnalogSec.Value;
			}
			else
			{
				if (_devicePowerOnSwitchToAnlaogSec == 0)
				{
					_devicePowerOnSwitchToAnlaogSec = 10;
				}
			}

			return true;
		}

		#region methods

		protected override void dispose()
		{
		}

		public override ACustomControlFactory GetNewFactory()
		{
			return new OutputMode();
		}

		#endregion

		#region property definitions

		/// <summary>
		/// Both properties are derived from the same byte. Example: with a device value of 10,
		/// selecting analog stores 10 and selecting digital stores 0.
		/// </summary>
		public bool IsOutputModeAnalog

		{
			get
			{
				return (_usedPowerOnSwitchToAnlaogSec > 0);
			}
			set
			{
				// Setting this to false stores 0, which is the same as selecting digital.
				SetNotifyValue(ref _usedPowerOnSwitchToAnlaogSec, (byte)(value ? _devicePowerOnSwitchToAnlaogSec : 0), nameof(IsOutputModeAnalog));
			}
		}

		public bool IsOutputModeDigital
		{
			get
			{
				return (_usedPowerOnSwitchToAnlaogSec == 0);
			}
			set
			{
				SetNotifyValue(ref _usedPowerOnSwitchToAnlaogSec, (byte)(value ? 0 : _devicePowerOnSwitchToAnlaogSec), nameof(IsOutputModeDigital));
			}
		}

		public string ReadmeText
		{
			get { return _ReadmeText; }
			set { SetNotifyValue(ref _ReadmeText, value, nameof(ReadmeText)); }
		}

		public string OutputModeAnalogLabel
		{
			get { return _OutputModeAnalogLabel; }
			set { SetNotifyValue(ref _OutputModeAnalogLabel, value, nameof(OutputModeAnalogLabel)); }
		}

		public string OutputModeDigitalLabel
		{
			get { return _OutputModeDigitalLabel; }
			set { SetNotifyValue(ref _OutputModeDigitalLabel, value, nameof(OutputModeDigitalLabel)); }
		}

		public string WarningText
		{
			get { return _warningText; }
			set { SetNotifyValue(ref _warningText, value, nameof(WarningText)); }
		}

		public string LabelButtonSave
		{
			get { return _LabelButtonSave; }
			set { SetNotifyValue(ref _LabelButtonSave, value, nameof(LabelButtonSave)); }
		}

		#endregion

		#region handle save

		private RelayCommand _saveCommand;

		public ICommand SaveCommand
		{
			get
			{
				if (_saveCommand == null)
				{
					_saveCommand = new RelayCommand(delegate (object a)
						{
							save();
						},
						delegate (object b)
						{
							return canSave();
						});
				}

				return _saveCommand;
			}
		}

		private void save()
		{
			startBackgroundWorker();
		}

		private bool canSave()
		{
			return !isBgwRunning() && !HasErrors;
		}

		#endregion

		#region backgroundworker

		/// <summary>
		/// The worker result is whatever SetModeConfiguration returns for the used byte.
		/// </summary>
		protected override void _bgw_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
		{
			e.Result = Device.Port.SetModeConfiguration(Device, EE31ModeConfig.Index.DigitalAnalogSwitch, _usedPowerOnSwitchToAnlaogSec);
		}

		#endregion

		#region overwrite error handling methods for propertyValidationErrors

		protected override object getError(string columnName)
		{
			return null;
		}

		#endregion
	}
}
