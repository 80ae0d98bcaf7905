/*
 * Edits the device's response time, which is read and written through the port's averaging values
 * at index 1 as a single byte. The constructor loads the current byte into ResponseTimeValue, the
 * view edits it, and getError keeps it within 1 to 50. SaveCommand runs save, which starts the
 * background worker whose DoWork override writes the value back. ParseXmlConfig sets the two
 * MayChange flags from the control's XML node. A unit change can convert the current value between
 * units of the same class before validation is refreshed.
 */
using System;
using System.Collections.ObjectModel;
using System.Xml.XPath;
using QuaviTra;
using QuaviTra.Measurement;
using milador.core;
using milador.evvodor.viewTypes;
using System.ComponentModel;
using milador.evvodor.connection.model;
using milador.evvodor.loaddata.customcontrolfactories;
using milador.evvodor.wrapper;
using System.Windows.Input;
using MVCode = milador.evvodor.wrapper.MVCode;

namespace milador.evvodor.controls.model
{

    public class ResponseTimeModel : ACustomControlModel
    {
        private readonly ReadOnlyCollection<MeasureCapability> _deviceMeasureCapabilities;

        /// <summary>
        /// Set from the XML attributes in ParseXmlConfig, with true passed as the fallback.
        /// </summary>
        private bool _mayChangeResponseTimeValue;
        private bool _mayChangeResponseTimeUnit;

        #region translatable strings: variable, property and collection

        private string _ResponseTimeLabel;
        private double _ResponseTimeValue;
        private string _ResponseTimeUnit;

        private string _warningText;
        private string _LabelButtonSave;

        #endregion

        private RelayCommand _saveCommand;

		/// <summary>
		/// Lets the first unit change with a non-null new code through even when old and new codes
		/// match, so the initial unit is processed once.
		/// </summary>
		private bool _firstTimeResponseTimeInitDone;

		private Conversions _conv = Conversions.Instance;

 		private bool _noErrorCheck;

		#region init

		public ResponseTimeModel(string name, bool baseVisibility) : base(name, baseVisibility)
        {
            #region Localization Strings

            AddLocalizedString("responsetime.responsetime.label", "ResponseTimeLabel");
            AddLocalizedString("responsetime.responsetime.unit", "ResponseTimeUnit");
            AddLocalizedString("responsetime.warning", "WarningText");
            AddLocalizedString("responsetime.button.save", "LabelButtonSave");

            #endregion

            ReThrowErrors = false;

			// Without a device there are no measure capabilities to offer.
			_deviceMeasureCapabilities = Device != null ? Device.MeasureCapabilities : null;

		    if (Device != null)
		    {
		        // The port fills tValue with the stored byte, which is widened to double, so a
		        // stored 12 shows as 12.
		        byte tValue = 0;
		        Device.Port.GetAveragingValues(Device, 1, out tValue);
                ResponseTimeValue = (double)tValue;
		    }
        }

        public override bool ParseXmlConfig(XPathNavigator stdnavi, XPathNavigator rootNavigator)
        {
            // Without a device or its protocol device the config is rejected, and both flags keep
            // their field default of false.
            if (Device == null || Device.CommProtDevice == null )
            {
                return false;
            }

            _mayChangeResponseTimeValue = stdnavi.GetAttributeAsBool("MayChangeResponseTimeValue", true );
            _mayChangeResponseTimeUnit = stdnavi.GetAttributeAsBool("MayChangeResponseTimeUnit", true);

            return true;
        }

        protected override void dispose()
        {
        }

        public override ACustomControlFactory GetNewFactory()
        {
            return new ResponseTime();
        }

        #endregion

        /// <summary>
        /// Runs on the background worker started by save; it writes the value and reports true as
        /// the result.
        /// </summary>
        protected override void _bgw_DoWork(object sender, DoWorkEventArgs e)
        {
            saveDetailValueChanges();
            e.Result = true;
        }

        #region properties

        public ReadOnlyCollection<MeasureCapability> DeviceMeasureCapabilities { get { return _deviceMeasureCapabilities; } }
		
        public bool MayChangeResponseTimeValue
        {
	        get { return _mayChangeResponseTimeValue; }
	        set { SetNotifyValue(ref _mayChangeResponseTimeValue, value); }
        }

		public bool MayChangeResponseTimeUnit
		{
			get { return _mayChangeResponseTimeUnit; }
			set { SetNotifyValue(ref _mayChangeResponseTimeUnit, value); }
		}

        public string ResponseTimeLabel
        {
            get { return _ResponseTimeLabel; }
            set { SetNotifyValue(ref _ResponseTimeLabel, value); }
        }

        public double ResponseTimeValue
        {
            get { return _ResponseTimeValue; }
            set { SetNotifyValue(ref _ResponseTimeValue, value); }
        }

        public string ResponseTimeUnit
        {
            get { return _ResponseTimeUnit; }
            set { SetNotifyValue(ref _ResponseTimeUnit, value); }
        }

        public string WarningText
        {
            get { return _warningText; }
            set { SetNotifyValue(ref _warningText, value); }
        }

        public string LabelButtonSave
        {
            get { return _LabelButtonSave; }
            set { SetNotifyValue(ref _LabelButtonSave, value); }
        }

        public ICommand SaveCommand
        {
            get
            {
                // Created once and reused, so bindings and CanExecute queries see the same command
                // instance.
                if (_saveCommand == null)
                {
                    _saveCommand = new RelayCommand(a => save(), b => canSave());
                }
                return _saveCommand;
            }
        }

        #endregion

        void save()
        {
            startBackgroundWorker();
        }

        /// <summary>
        /// Save is offered only when no background save is running and no validation error is
        /// present; detailValuesChanged returns true, so an unchanged value can still be saved.
        /// </summary>
        private bool canSave()
        {
            if (isBgwRunning() || HasErrors)
            {
                return false;
            }
            return detailValuesChanged();
        }

        #region event handler

        void ResponseTime_UnitChanged(MVCode oldCode, MVCode newCode)
        {
            // Ignores a null new code, and after the first call also ignores a change to the same
            // code.
            if (newCode == null || (oldCode != null
                && newCode.CommProtMvCode == oldCode.CommProtMvCode
                && _firstTimeResponseTimeInitDone)) { return; }

            // is a conversion necessary?
            if (oldCode != null &&
                MVEnumerator.IsDifferentClass(newCode.CommProtMvCode, oldCode.CommProtMvCode) == false)
            {
                // Only units of the same class are converted: MeasValue takes the value in the old
                // unit and yields it in the new one, so the number keeps the same physical
                // response time; across classes the number is left as it is.
                MeasValue mv = new MeasValue(oldCode.CommProtMvCode, MVOrigin.DeviceValue, ResponseTimeValue,
                    newCode.CommProtMvCode, false);
                ResponseTimeValue = mv.Value;
            }

            RefreshInputValidations();

			if (_firstTimeResponseTimeInitDone == false) { _firstTimeResponseTimeInitDone = true; }

        }

        #endregion

        #region handling for clicked save-button

        protected void saveDetailValueChanges()
        {
            if (Device != null && Device.Port != null)
            {
                // The double is cast to byte, truncating any fraction, so 12.7 is stored as 12;
                // the 1 to 50 range checked in getError keeps the value within a byte.
                Device.Port.SetAveragingValues(Device, 1, (byte)ResponseTimeValue);
            }
            RefreshInputValidations();
        }

        protected bool detailValuesChanged()
        {
			return true;
        }

        #endregion

        #region validation

        protected override object getError(string columnName)
        {
	        if (_noErrorCheck) { return null; }

	        if (columnName == "ResponseTimeValue")
	        {
		        // Checked first because NaN compares false against both limits and would otherwise
		        // pass the range checks.
		        if (Double.IsNaN(ResponseTimeValue) || Double.IsInfinity(ResponseTimeValue))
		        {
		            return new CultureAwareString("error.entered.value.invalid");
		        }

		        // The range is inclusive: 1 and 50 are valid, while 0.5 yields the below-min error
		        // with "1" and 51 yields the above-max error with "50".
		        double minValue = 1;
		        double maxValue = 50;

		        if (ResponseTimeValue < minValue)
		        {
			        return CultureAwareString.Create("error.entered.value.below.min", minValue.ToString("0.##"));
				}
				if (ResponseTimeValue > maxValue)
				{
					return CultureAwareString.Create("error.entered.value.above.max", maxValue.ToString("0.##"));
				}
			}
			return null;
		}

		private void RefreshInputValidations()
		{
		}

		#endregion

	}
}
