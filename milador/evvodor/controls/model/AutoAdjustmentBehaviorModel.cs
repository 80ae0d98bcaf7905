/*
 * Shows and stores how the device's outputs behave during auto adjustment: they either freeze or
 * stay constant. The current mode is read from the device when the model is built and mapped onto
 * two flags. Saving passes both flags to a background worker, which turns them back into a single
 * mode byte and sends it to the device. No field is validated, so only a running save blocks the
 * command.
 */
using System.ComponentModel;
using System.Windows.Input;
using System.Xml.XPath;
using milador.core;
using milador.evvodor.loaddata.customcontrolfactories;

namespace milador.evvodor.controls.model
{
	internal class AutoAdjustmentBehaviorModel : ACustomControlModel
	{
		private bool _IsOutputBehaviorFreeze;

		private bool _IsOutputBehaviorConstant;

		private string _buttonSave;

		private string _OutputBehaviorFreezeLabel;

		private string _OutputBehaviorConstantLabel;

		private string _warningText;

		private RelayCommand _saveCommand;

		public bool IsOutputBehaviorFreeze
		{
			get
			{
				return _IsOutputBehaviorFreeze;
			}
			set
			{
				SetNotifyValue(ref _IsOutputBehaviorFreeze, value, "IsOutputBehaviorFreeze");
			}
		}

		public bool IsOutputBehaviorConstant
		{
			get
			{
				return _IsOutputBehaviorConstant;
			}
			set
			{
				SetNotifyValue(ref _IsOutputBehaviorConstant, value, "IsOutputBehaviorConstant");
			}
		}

		public string ButtonSave
		{
			get
			{
				return _buttonSave;
			}
			set
			{
				SetNotifyValue(ref _buttonSave, value, "ButtonSave");
			}
		}

		public string OutputBehaviorFreezeLabel
		{
			get
			{
				return _OutputBehaviorFreezeLabel;
			}
			set
			{
				SetNotifyValue(ref _OutputBehaviorFreezeLabel, value, "OutputBehaviorFreezeLabel");
			}
		}

		public string OutputBehaviorConstantLabel
		{
			get
			{
				return _OutputBehaviorConstantLabel;
			}
			set
			{
				SetNotifyValue(ref _OutputBehaviorConstantLabel, value, "OutputBehaviorConstantLabel");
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

		public AutoAdjustmentBehaviorModel(string name, bool baseVisibility)
			: base(name, baseVisibility)
		{
			AddLocalizedString("autoadjustmentbehavior.button.save", "ButtonSave");
			AddLocalizedString("autoadjustmentbehavior.freeze.label", "OutputBehaviorFreezeLabel");
			AddLocalizedString("autoadjustmentbehavior.constant.label", "OutputBehaviorConstantLabel");
			AddLocalizedString("autoadjustmentbehavior.warning", "WarningText");
			// Errors raised while this control works are not rethrown to the caller.
			ReThrowErrors = false;
			// A failed read is handled as mode 0, so the freeze option is shown whenever the
			// device cannot report its setting.
			if (Device != null)
			{
				if (!Device.Port.GetAutoAdjustmentBehavior(Device, out byte mode))
				{
					mode = 0;
				}
				// Exactly one flag is set here: mode 0 selects freeze and any other value selects
				// constant.
				if (mode == 0)
				{
					IsOutputBehaviorFreeze = true;
				}
				else
				{
					IsOutputBehaviorConstant = true;
				}
			}
		}

		/// <summary>
		/// Nothing is read from the configuration; the result only reports whether a device with a
		/// protocol device is present.
		/// </summary>
		public override bool ParseXmlConfig(XPathNavigator stdnavi, XPathNavigator rootNavigator)
		{
			if (Device == null || Device.CommProtDevice == null)
			{
				return false;
			}
			return true;
		}

		protected override void dispose()
		{
		}

		public override ACustomControlFactory GetNewFactory()
		{
			return new AutoAdjustmentBehavior();
		}

		/// <summary>
		/// The worker expects an array of at least two booleans in the order freeze, constant; with
		/// a shorter or missing argument no result is set.
		/// </summary>
		protected override void _bgw_DoWork(object sender, DoWorkEventArgs e)
		{
			object[] array = e.Argument as object[];
			if (array != null && array.Length >= 2)
			{
				bool flag = (bool)array[0];
				bool flag2 = (bool)array[1];
				if (Device != null && Device.Port != null)
				{
					byte mode = 0;
					// The mode byte is decided by the constant flag alone: 1 when it is set,
					// otherwise 0.
					if (flag2)
					{
						mode = 1;
					}
					Device.Port.SetAutoAdjustmentBehavior(Device, mode);
				}
				// The result is true even when no device or port was available to receive the
				// mode.
				e.Result = true;
			}
		}

		private bool canSave()
		{
			if (!isBgwRunning())
			{
				return !HasErrors;
			}
			return false;
		}

		private void save()
		{
			// The flags are copied into the argument array here, so edits made while the worker
			// runs do not change what is written.
			startBackgroundWorker(new object[2] { IsOutputBehaviorFreeze, IsOutputBehaviorConstant });
		}

		protected override object getError(string columnName)
		{
			return null;
		}
	}
}
