/*
 * Edits the device's output freeze time. The constructor reads the current value from the port
 * when a device is already set, and ParseXmlConfig takes the edit permission from the
 * MayChangeFreezeTimeValue attribute. SaveCommand hands the current FreezeTimeValue to the
 * background worker, which writes it through the port. Saving is possible only while no save runs,
 * no errors exist and editing is allowed.
 */
using milador.core;
using milador.evvodor.culture;
using milador.evvodor.loaddata.customcontrolfactories;
using QuaviTra;
using QuaviTra.CommProt;
using System;
using System.Windows;
using System.Windows.Input;
using System.Xml.XPath;

namespace milador.evvodor.controls.model
{
	internal class OutputFreezeTimeModel : ACustomControlModel
	{
		#region Binding

		#region Property - MayChangeFreezeTimeValue
		private bool _mayChangeFreezeTimeValue;

		public bool MayChangeFreezeTimeValue
		{
			get { return _mayChangeFreezeTimeValue; }
			set { SetNotifyValue(ref _mayChangeFreezeTimeValue, value, nameof(MayChangeFreezeTimeValue)); }
		}
		#endregion

		#region Property - ButtonSave
		private string _buttonSave;

		public string ButtonSave
		{
			get { return _buttonSave; }
			set { SetNotifyValue(ref _buttonSave, value, nameof(ButtonSave)); }
		}
		#endregion

		#region Property - FreezeTimeLabel
		private string _freezeTimeLabel;

		public string FreezeTimeLabel
		{
			get { return _freezeTimeLabel; }
			set { SetNotifyValue(ref _freezeTimeLabel, value, nameof(FreezeTimeLabel)); }
		}
		#endregion

		#region Property - FreezeTimeValue
		private TimeSpan _freezeTimeValue;

		public TimeSpan FreezeTimeValue
		{
			get { return _freezeTimeValue; }
			set { SetNotifyValue(ref _freezeTimeValue, value, nameof(FreezeTimeValue)); }
		}
		#endregion

		#region Property - FreezeTimeUnit
		private string _freezeTimeUnit;

		public string FreezeTimeUnit
		{
			get { return _freezeTimeUnit; }
			set { SetNotifyValue(ref _freezeTimeUnit, value, nameof(FreezeTimeUnit)); }
		}
		#endregion

		#region Property - WarningText
		private string _warningText;

		public string WarningText
		{
			get { return _warningText; }
			set { SetNotifyValue(ref _warningText, value, nameof(WarningText)); }
		}
		#endregion

		#endregion

		#region methods

		public OutputFreezeTimeModel(string name, bool baseVisibility)
			: base(name, baseVisibility)
		{
			AddLocalizedString("outputfreezetime.button.save", "ButtonSave");
			AddLocalizedString("outputfreezetime.freezetime.label", "FreezeTimeLabel");
			AddLocalizedString("outputfreezetime.freezetime.unit", "FreezeTimeUnit");
			AddLocalizedString("outputfreezetime.warning", "WarningText");
			
			ReThrowErrors = false;

			// If no device is set yet, FreezeTimeValue keeps default(TimeSpan), which is zero.
			if (Device != null)
			{
				TimeSpanObj ExistingValue = Device.Port.GetOutputFreezeTime(Device);

				if (ExistingValue != null)
				{
					FreezeTimeValue = ExistingValue.Value.Value;
				}
			}
		}
		#endregion

		public override bool ParseXmlConfig(XPathNavigator stdnavi, XPathNavigator rootNavigator)
		{
			if (Device == null || Device.CommProtDevice == null)
			{
				// Don't enable saving, if we don't have a device
				return false;
			}

			// The backing field is written directly, so no change notification is raised for
			// MayChangeFreezeTimeValue. canSave reads the new value the next time CanExecute is
			// queried, and the second argument is the fallback when the attribute is absent.
			_mayChangeFreezeTimeValue = stdnavi.GetAttributeAsBool("MayChangeFreezeTimeValue", false);

			return true;
		}

		#region methods

		protected override void dispose()
		{
		}

		public override ACustomControlFactory GetNewFactory()
		{
			return new OutputFreezeTime();
		}

		#endregion

		#region backgroundworker

		/// <summary>
		/// Expects an object[] whose first item is the TimeSpan. A missing or empty array returns
		/// early without setting e.Result. A null value or missing device skips the write but still
		/// reports true.
		/// </summary>
		protected override void _bgw_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
		{
			object[] eachBgwArg = e.Argument as object[];

			if (eachBgwArg == null || eachBgwArg.Length < 1)
			{
				return;
			}

			// The `as TimeSpan?` cast yields null for anything that is not a TimeSpan, and
			// Value.HasValue below then skips the write.
			TimeSpan? Value = eachBgwArg[0] as TimeSpan?;

			if (Device != null && Device.Port != null && Value.HasValue)
			{
				Device.Port.SetOutputFreezeTime(Device, new TimeSpanObj(Value));
			}

			e.Result = true;
		}

		#endregion

		#region handle save
		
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

		private RelayCommand _saveCommand;

		private void save()
		{
			// TimeSpan is a value type, so boxing it into the argument array fixes the value to be
			// written at the moment save is pressed.
			startBackgroundWorker(new object[] { FreezeTimeValue });
		}

		private bool canSave()
		{
			return !isBgwRunning() && !HasErrors && MayChangeFreezeTimeValue;
		}
		#endregion

		#region overwrite error handling methods for propertyValidationErrors

		/// <summary>
		/// The FreezeTimeValue case performs no check, so every column returns null.
		/// </summary>
		protected override object getError(string columnName)
		{
			switch (columnName)
			{
				case nameof(FreezeTimeValue):
					break;
			}

			return null;
		}

		#endregion
	}
}
