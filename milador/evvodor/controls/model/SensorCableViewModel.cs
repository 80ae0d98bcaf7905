/*
 * Presents one sensor cable's length as editable text with localized labels. The constructor
 * formats the current length, and getError validates the typed text. SaveCommand parses the text
 * and writes it to the cable only when it is valid and differs from the stored length.
 */
using System.Collections.Generic;
using System.Windows.Input;
using milador.core;
using milador.evvodor.viewTypes;
using milador.evvodor.connection.model;

namespace milador.evvodor.controls.model
{
    public class SensorCableViewModel : PropertyNotificationValidationObject
    {
        private string _labelLength;
        private string _labelButtonSave;
        /// <summary>
        /// Filled by AddLocalizedString; each entry ties a resource id to a property of this model
        /// by name and is kept for the model's lifetime.
        /// </summary>
        private readonly IList<CultureAwareString> _listCAS;

        private readonly SensorCable _sensorCable;
        private string _length;

        private RelayCommand _saveCommand;

        public SensorCableViewModel(SensorCable sensorCable)
		{
			_listCAS = new List<CultureAwareString>();
			AddLocalizedString("sensorcable.label.length", "LabelLength");			
			AddLocalizedString("sensorcable.button.save", "LabelButtonSave");

			_sensorCable = sensorCable;
            // Formatted with at most two decimals, so a length of 1.234 shows as "1.23" and 2.5
            // shows as "2.5".
            Length = _sensorCable.CableLength.ToString("0.##");
		}

        #region Localization

        public string LabelLength
        {
            get { return _labelLength; }
            set { SetNotifyValue(ref _labelLength, value); }
        }

        public string LabelButtonSave
        {
            get { return _labelButtonSave; }
            set { SetNotifyValue(ref _labelButtonSave, value); }
        }

		public void AddLocalizedString(string resourceId, string propName)
		{
			_listCAS.Add(new CultureAwareString(resourceId, this, propName));
		}

        #endregion

        public SensorCable SensorCable
        {
            get { return _sensorCable; }
        }

        public string Length
        {
            get { return _length; }
            set { SetNotifyValue(ref _length, value); }
        }

        protected override object getError(string columnName)
        {
            if (columnName == "Length")
            {
                // Checks run in order: missing text, then a parse error from ValidateValue, then a
                // non-positive length, where 0 or -1 yields the below-min error with "0".
                if (Length == null)
                {
                    return new CultureAwareString("error.entered.value.empty");
                }
                double typedLength;
                CultureAwareString tCAS = ACustomControlModel.ValidateValue(Length, out typedLength);
                if (tCAS != null)
                {
                    return tCAS;
                }
                if (typedLength <= 0)
                {
                    return CultureAwareString.Create("error.entered.value.below.min", 0.ToString("0.##"));
                }
            }
			return null;
		}

		#region save

        public ICommand SaveCommand
        {
            get
            {
                if (_saveCommand == null)
                {
                    _saveCommand = new RelayCommand(a => save(), b => canSave());
                }
                return _saveCommand;
            }
        }

        void save()
        {
            double typedLength;
            // Parses again rather than relying on canSave, and does nothing if the text does not
            // validate.
            if (ACustomControlModel.TryGetValidatedValue(Length, out typedLength))
            {
                SensorCable.SetCableLength(typedLength);
            }
        }

        private bool canSave()
        {
            double typedLength;
            if (!ACustomControlModel.TryGetValidatedValue(Length, out typedLength))
            {
                return false;
            }

            // Disabled when the parsed length equals the stored one, so "2.50" against a stored
            // 2.5 cannot be saved.
            return !HasErrors && SensorCable.CableLength != typedLength;
        }

        #endregion

    }
}
