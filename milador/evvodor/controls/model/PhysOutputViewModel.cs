using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using milador.core;
using milador.evvodor.wrapper;
using PhysOutput = milador.evvodor.connection.model.PhysOutput;
using PhysOutputType = milador.evvodor.wrapper.PhysOutputType;
using MVCode = milador.evvodor.wrapper.MVCode;
using MVClass = milador.evvodor.wrapper.MVClass;

namespace milador.evvodor.controls.model
{
    /// <summary>
    /// One row of the physical output list (PhysOutputListControlModel): the output's type, its
    /// measurand (class and unit, chosen from the codes its capabilities offer) and, in the
    /// derived classes, the settings of its kind. Type, PossibleMvUnits and SelectedMvUnit are set
    /// through SetNotifyValue, so the list model sees them in PropertyChanging (type change,
    /// shared units). SaveCommand writes the row to the device.
    /// </summary>
    public abstract class PhysOutputViewModel : PropertyNotificationObject
    {
        private readonly PhysOutput _physOutput;
        private readonly PhysOutput _physOutputOriginal;
        private readonly ReadOnlyCollection<PhysOutputType> _possibleTypes;
        private readonly ReadOnlyCollection<MVCode> _possibleCodes;
        private readonly ReadOnlyCollection<MVClass> _possibleMvClasses;
        private readonly bool _mayChangeType;
        private PhysOutputType _type;
        private MVClass _selectedMvClass;
        private MVUnit _selectedMvUnit;
        private ReadOnlyCollection<MVUnit> _possibleMvUnits;
        private bool _typeChangeActive;
        private RelayCommand _saveCommand;

        /// <summary>
        /// original is the output as read from the device when this row replaces another one after
        /// a type change; null means output itself.
        /// </summary>
        protected PhysOutputViewModel(PhysOutput output, PhysOutput original, bool mayChangeType)
        {
            _physOutput = output;
            _physOutputOriginal = original ?? output;
            QuaviTra.CommProt.PhysOutputCapabilities capabilities = output.CommProtOutput.Capabilities;

            // The outputs read by Port.GetPhysicalOutputs carry no PossibleTypes; the types of the
            // capabilities (SupportedPhysOutputTypes of the device description) are offered then.
            _possibleTypes = output.PossibleTypes
                ?? capabilities.Types.Select(PhysOutputType.FromCommProtType).Distinct().ToList().AsReadOnly();
            _possibleCodes = capabilities.Codes.Select(MVCode.FromCommProtMvCode).Distinct().ToList().AsReadOnly();
            _possibleMvClasses = _possibleCodes.Select(c => c.MVClass).Distinct().ToList().AsReadOnly();
            _mayChangeType = mayChangeType;

            _type = PhysOutputType.FromCommProtType(output.CommProtOutput.Type);
            MVCode code = output.Code;
            _selectedMvClass = code.MVClass;
            _possibleMvUnits = unitsOf(_selectedMvClass);
            _selectedMvUnit = code.MvUnit;
        }

        public int OutputId
        {
            get { return _physOutput.OutputId; }
        }

        public int IdForDisplay
        {
            get { return _physOutput.IdForDisplay; }
        }

        /// <summary>
        /// Probe whose value the output shows.
        /// </summary>
        public int SourceProbeId
        {
            get { return _physOutput.CommProtOutput.ProbeId; }
        }

        public PhysOutput PhysOutput
        {
            get { return _physOutput; }
        }

        public PhysOutput PhysOutputOriginal
        {
            get { return _physOutputOriginal; }
        }

        public ReadOnlyCollection<PhysOutputType> PossibleTypes
        {
            get { return _possibleTypes; }
        }

        public PhysOutputType Type
        {
            get { return _type; }
            set
            {
                SetNotifyValue(ref _type, value, "Type");
                TypeChangeActive = false;
            }
        }

        /// <summary>
        /// The type may be changed when the device allows it and offers more than one type.
        /// </summary>
        public bool TypeIsEnabled
        {
            get { return _mayChangeType && _possibleTypes.Count > 1; }
        }

        /// <summary>
        /// True while the type choice is shown (set by a click on the type, PhysOutputListControl).
        /// </summary>
        public bool TypeChangeActive
        {
            get { return _typeChangeActive; }
            set { SetNotifyValue(ref _typeChangeActive, value, "TypeChangeActive"); }
        }

        public ReadOnlyCollection<MVClass> PossibleMvClasses
        {
            get { return _possibleMvClasses; }
        }

        /// <summary>
        /// Choosing another class offers its units; the unit is then chosen by the list model (or
        /// the first unit when no list model listens).
        /// </summary>
        public MVClass SelectedMvClass
        {
            get { return _selectedMvClass; }
            set
            {
                if (!SetNotifyValue(ref _selectedMvClass, value, "SelectedMvClass"))
                    return;
                PossibleMvUnits = unitsOf(value);
                if (_possibleMvUnits != null && !_possibleMvUnits.Contains(_selectedMvUnit))
                    SelectedMvUnit = _possibleMvUnits.FirstOrDefault();
            }
        }

        public ReadOnlyCollection<MVUnit> PossibleMvUnits
        {
            get { return _possibleMvUnits; }
            set { SetNotifyValue(ref _possibleMvUnits, value, "PossibleMvUnits"); }
        }

        public MVUnit SelectedMvUnit
        {
            get { return _selectedMvUnit; }
            set { SetNotifyValue(ref _selectedMvUnit, value, "SelectedMvUnit"); }
        }

        /// <summary>
        /// The measured value code of the chosen unit (the unit wrapper holds the full code).
        /// </summary>
        protected MVCode SelectedCode
        {
            get { return _selectedMvUnit == null ? null : MVCode.FromCommProtMvCode(_selectedMvUnit.Code); }
        }

        /// <summary>
        /// Writes the row to the device (Port.SetPhysicalOutput). A failure is shown by the
        /// command's message box provider.
        /// </summary>
        public ICommand SaveCommand
        {
            get
            {
                if (_saveCommand == null)
                    _saveCommand = new RelayCommand(a => save(), b => _selectedMvUnit != null);
                return _saveCommand;
            }
        }

        protected abstract void save();

        private ReadOnlyCollection<MVUnit> unitsOf(MVClass mvClass)
        {
            return _possibleCodes.Where(c => c.MVClass == mvClass).Select(c => c.MvUnit).Distinct().ToList().AsReadOnly();
        }
    }
}
