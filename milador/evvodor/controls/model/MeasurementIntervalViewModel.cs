/*
 * Reads a device's measurement intervals through its port into an editable collection of
 * MeasurementPair items, and SaveCommand writes the whole collection back, reporting the outcome
 * through ShowSuccess, ShowFail and FailMessage. Each MeasurementPair holds one MVClass key, its
 * numeric value and optional bounds, and returns a localized error for Value when it falls outside
 * those bounds. The save button is hidden when no intervals could be read.
 */
using milador.core;
using milador.evvodor.connection.model;
using milador.evvodor.viewTypes;
using milador.evvodor.wrapper;
using QuaviTra.CommProt;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using Device = milador.evvodor.connection.model.Device;

namespace milador.evvodor.controls.model
{
    public class MeasurementIntervalViewModel : PropertyNotificationValidationObject
    {
        private string _labelButtonSave;
        /// <summary>
        /// Holds every CultureAwareString created by AddLocalizedString, each tied to this view
        /// model and a property name.
        /// </summary>
        private readonly IList<CultureAwareString> _listCAS = new List<CultureAwareString>();
        private ObservableCollection<MeasurementPair> _measurementIntervals;
        private RelayCommand _saveCommand;
        private bool _showButton;
        private bool _showSuccess;
        private bool _showFail;
        private string _failMessage;
        private bool _enableButton;

        public MeasurementIntervalViewModel(Device device)
        {
            AddLocalizedString("measurementinterval.save", "LabelButtonSave");
            ShowSuccess = false;
            ShowFail = false;
            ShowButton = true; // set default value for ShowButton
            EnableButton = true; // set default value for EnableButton
            Device = device;
            // Starts as null so the check below can tell whether the port returned a list.
            MeasurementIntervals = null;

            // Without a device or a port nothing is read, and the collection stays null.
            if (Device != null && Device.Port != null)
            {
                IList<MeasurementPair> retVal = Device.Port.GetMeasurementInterval(device);
                if (retVal != null)
                {
                    // Copies the returned list into an observable collection so that items added
                    // or removed later raise change events; the MeasurementPair objects themselves
                    // are the same instances the port returned.
                    MeasurementIntervals = new ObservableCollection<MeasurementPair>(retVal);
                }
            }
            // A missing device, a missing port and a null result all end here: with nothing to
            // save, the button is hidden.
            if (MeasurementIntervals == null)
            {
                ShowButton = false;
            }
        }

        public string LabelButtonSave
        {
            get { return _labelButtonSave; }
            set { SetNotifyValue(ref _labelButtonSave, value, "LabelButtonSave"); }
        }

        public void AddLocalizedString(string resourceId, string propName)
        {
            _listCAS.Add(new CultureAwareString(resourceId, this, propName));
        }

        public ObservableCollection<MeasurementPair> MeasurementIntervals
        {
            get { return _measurementIntervals; }
            set { SetNotifyValue(ref _measurementIntervals, value, "MeasurementIntervals"); }
        }

        public Device Device { get; set; }

        public ICommand SaveCommand
        {
            get
            {
                // Created once on first access and then reused; both lambdas ignore the command
                // parameter.
                if (_saveCommand == null) _saveCommand = new RelayCommand(a => save(), b => canSave());
                return _saveCommand;
            }
        }

        private void save()
        {
            // Clears the previous outcome first, so a stale success or failure never shows next to
            // the new result.
            ShowSuccess = false;
            ShowFail = false;
            FailMessage = null;
            try
            {
                // A missing device or port, or a false return from SetMeasurementInterval, counts
                // as failure with no message; only an exception fills FailMessage.
                if (Device != null && Device.Port != null && Device.Port.SetMeasurementInterval(Device, MeasurementIntervals))
                {
                    ShowSuccess = true;
                }
                else
                {
                    ShowFail = true;
                }
            }
            catch (Exception ex)
            {
                FailMessage = ex.Message;
                ShowFail = true;
            }
        }

        private bool canSave()
        {
            // The command is enabled by EnableButton alone, which the constructor sets to true;
            // validation errors on the pairs are not consulted.
            return EnableButton;
        }

        public bool ShowButton
        {
            get { return _showButton; }
            set { SetNotifyValue(ref _showButton, value, "ShowButton"); }

        }

        public bool ShowSuccess
        {
            get { return _showSuccess; }
            set { SetNotifyValue(ref _showSuccess, value, "ShowSuccess"); }
        }

        public bool ShowFail
        {
            get { return _showFail; }
            set { SetNotifyValue(ref _showFail, value, "ShowFail"); }
        }

        public string FailMessage
        {
            get { return _failMessage; }
            set { SetNotifyValue(ref _failMessage, value, "FailMessage"); }
        }

        public bool EnableButton
        {
            get { return _enableButton; }
            set { SetNotifyValue(ref _enableButton, value, "EnableButton"); }
        }

    }



    public class MeasurementPair : PropertyNotificationValidationObject
    {
        private MVClass _key;
        private double _value;

        public MeasurementPair(MVClass key, double value, MinMax<double> range)
        {
            Key = key;
            Value = value;
            Range = range;
        }

        public MVClass Key
        {
            get { return _key; }
            set { SetNotifyValue(ref _key, value, "Key"); }
        }


        public double Value
        {
            get { return _value; }
            set { SetNotifyValue(ref _value, value, "Value"); }
        }

        public MinMax<double> Range { get; set; }


        /// <summary>
        /// Only the "Value" column is checked; every other column, and any Value inside the range,
        /// yields null.
        /// </summary>
        protected override object getError(string columnName)
        {
            if (columnName == "Value")
            {
                double newValue = 0;
                // Value is already a double, so this round-trips its string form: 12.5 becomes
                // "12.5", parses back to 12.5, and the bounds checks follow.
                if (double.TryParse(Value.ToString(), out newValue))
                {
                    // A null Range means no bounds, so any value that parses passes.
                    if (Range != null)
                    {
                        // Bounds are inclusive: with Min 1, a value of 1 passes and 0.5 fails. The
                        // message carries Min with at most two decimals, so 0.126 shows as "0.13".
                        if (newValue < Range.Min)
                        {
                            return CultureAwareString.Create("error.entered.value.below.min", Range.Min.ToString("0.##"));
                        }
                        // The upper bound works the same way: with Max 10, 10 passes and 10.5
                        // returns the above-max message carrying "10".
                        if (newValue > Range.Max)
                        {
                            return CultureAwareString.Create("error.entered.value.above.max", Range.Max.ToString("0.##"));
                        }
                    }
                }
                else
                {
                    return new CultureAwareString("error.entered.value.invalid");
                }
            }
            return null;
        }
    }
}
