/*
 * Copies the transmitter's current target, source and both ranges into local fields in the
 * constructor, so edits stay local until SaveCommand hands all six values to the transmitter.
 * Errors come from getError, keyed by property name, which asks the transmitter whether a value
 * fits the selected target or source. Changing a selection re-raises the notifications of its two
 * range values, so they are checked again against the new limits. The save command is gated on
 * both selections and on HasErrors.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using milador.core;
using milador.evvodor.viewTypes;
using milador.evvodor.wrapper;
using ExternalTransmitter = milador.evvodor.connection.model.ExternalTransmitter;
using MVCode = milador.evvodor.wrapper.MVCode;

namespace milador.evvodor.controls.model
{
    /// <summary>
    /// One external transmitter of ExternalTransmittersControlModel (ExternalTransmitterControl):
    /// the source (transmitter type and its range) mapped onto a target measurand and its range.
    /// The values are checked against the limits of the transmitter's capabilities; SaveCommand
    /// writes them (ExternalTransmitter.Save -> Port.SetExternalTransmitter).
    /// </summary>
    public class ExternalTransmitterViewModel : PropertyNotificationValidationObject
    {
        /// <summary>
        /// Supplies the choice lists, the limits and the save; it is fixed for the lifetime of this
        /// view model.
        /// </summary>
        private readonly ExternalTransmitter _transmitter;
        private MVCode _selectedTarget;
        private TransmitterType _selectedSource;
        private double _targetLowValue;
        private double _targetHighValue;
        private double _sourceLowValue;
        private double _sourceHighValue;
        private RelayCommand _saveCommand;

        /// <summary>
        /// The fields are set directly rather than through the properties, so construction raises
        /// no change notifications.
        /// </summary>
        public ExternalTransmitterViewModel(ExternalTransmitter transmitter)
        {
            _transmitter = transmitter;
            _selectedTarget = transmitter.TargetMVCode;
            _targetLowValue = transmitter.TargetLowerValue;
            _targetHighValue = transmitter.TargetUpperValue;
            _selectedSource = transmitter.SourceType;
            _sourceLowValue = transmitter.SourceLowerValue;
            _sourceHighValue = transmitter.SourceUpperValue;
        }

        public ExternalTransmitter Transmitter
        {
            get { return _transmitter; }
        }

        public uint Id
        {
            get { return _transmitter.CommProtTransmitter.Id; }
        }

        public ReadOnlyCollection<MVCode> PossibleTargets
        {
            get { return _transmitter.PossibleTargets; }
        }

        public ReadOnlyCollection<TransmitterType> PossibleSources
        {
            get { return _transmitter.PossibleSources; }
        }

        public MVCode SelectedTarget
        {
            get { return _selectedTarget; }
            set
            {
                // The range notifications follow only when SetNotifyValue reports a real change.
                if (SetNotifyValue(ref _selectedTarget, value, "SelectedTarget"))
                {
                    // Re-raising these makes the view check both target values again against the
                    // limits of the new target; without it, an error shown for the old target
                    // would stay until a value is edited.
                    NotifyPropertyChanged("TargetLowValue");
                    NotifyPropertyChanged("TargetHighValue");
                }
            }
        }

        public TransmitterType SelectedSource
        {
            get { return _selectedSource; }
            set
            {
                if (SetNotifyValue(ref _selectedSource, value, "SelectedSource"))
                {
                    NotifyPropertyChanged("SourceLowValue");
                    NotifyPropertyChanged("SourceHighValue");
                }
            }
        }

        public double TargetLowValue
        {
            get { return _targetLowValue; }
            set { SetNotifyValue(ref _targetLowValue, value, "TargetLowValue"); }
        }

        public double TargetHighValue
        {
            get { return _targetHighValue; }
            set { SetNotifyValue(ref _targetHighValue, value, "TargetHighValue"); }
        }

        public double SourceLowValue
        {
            get { return _sourceLowValue; }
            set { SetNotifyValue(ref _sourceLowValue, value, "SourceLowValue"); }
        }

        public double SourceHighValue
        {
            get { return _sourceHighValue; }
            set { SetNotifyValue(ref _sourceHighValue, value, "SourceHighValue"); }
        }

        /// <summary>
        /// Enabled while every value lies within the limits of the chosen target and source.
        /// </summary>
        public ICommand SaveCommand
        {
            get
            {
                // Built once on first access; the execute step passes the current field values,
                // not the transmitter's originals, and the can-execute step also requires both
                // selections to be non-null.
                if (_saveCommand == null)
                    _saveCommand = new RelayCommand(
                        a => _transmitter.Save(_selectedTarget, _targetLowValue, _targetHighValue,
                                               _selectedSource, _sourceLowValue, _sourceHighValue),
                        b => _selectedTarget != null && _selectedSource != null && !HasErrors);
                return _saveCommand;
            }
        }

        /// <summary>
        /// Returns null for any other property name, and for a range value whose target or source
        /// is not chosen, so such values show no error; saving is still blocked by the command's
        /// null checks.
        /// </summary>
        protected override object getError(string columnName)
        {
            CultureAwareString error = null;
            switch (columnName)
            {
                case "TargetLowValue":
                    // Only the out message is used and the returned bool is ignored, so a value
                    // counts as faulty exactly when IsValid hands back a non-null message.
                    if (_selectedTarget != null) _transmitter.IsValid(_selectedTarget, _targetLowValue, out error);
                    break;
                case "TargetHighValue":
                    if (_selectedTarget != null) _transmitter.IsValid(_selectedTarget, _targetHighValue, out error);
                    break;
                case "SourceLowValue":
                    if (_selectedSource != null) _transmitter.IsValid(_selectedSource, _sourceLowValue, out error);
                    break;
                case "SourceHighValue":
                    if (_selectedSource != null) _transmitter.IsValid(_selectedSource, _sourceHighValue, out error);
                    break;
            }
            // Null means no error for this property.
            return error;
        }
    }
}
