using System;
using System.Windows.Input;
using milador.core;
using milador.evvodor.connection.model;
using milador.evvodor.viewTypes;

namespace milador.evvodor.controls.model
{
    /// <summary>
    /// Cross-section calculator of KanalquerschnittControl: the user enters the area directly or
    /// the dimensions of a round, rectangular or triangular duct; Save writes the resulting area
    /// (m², the unit of ICommProtBase.SetCrossSection) to the device. Lengths are in m.
    /// </summary>
    public class KanalquerschnittViewModel : PropertyNotificationValidationObject
    {
        private readonly CrossSection _crossSection;
        private KanalquerschnittEnum _shape = KanalquerschnittEnum.AREA;
        private double _area;
        private double _circleDiameter;
        private double _rectBase;
        private double _rectHeight;
        private double _triaBase;
        private double _triaHeight;
        private double _pTriaSide;
        private RelayCommand _saveCommand;

        /// <summary>
        /// Starts with the area the device holds, entered directly (shape AREA).
        /// </summary>
        public KanalquerschnittViewModel(CrossSection crossSection)
        {
            _crossSection = crossSection;
            _area = crossSection.Area;
        }

        #region shape
        public KanalquerschnittEnum Shape
        {
            get { return _shape; }
            set
            {
                if (SetNotifyValue(ref _shape, value, "Shape"))
                {
                    OnPropertyChanged("IsArea");
                    OnPropertyChanged("IsCirc");
                    OnPropertyChanged("IsRect");
                    OnPropertyChanged("IsTria1");
                    OnPropertyChanged("IsTria2");
                    OnPropertyChanged("IsCalculated");
                    updateArea();
                }
            }
        }

        // One flag per shape for the radio buttons of the view.
        public bool IsArea { get { return _shape == KanalquerschnittEnum.AREA; } set { if (value) Shape = KanalquerschnittEnum.AREA; } }
        public bool IsCirc { get { return _shape == KanalquerschnittEnum.CIRC; } set { if (value) Shape = KanalquerschnittEnum.CIRC; } }
        public bool IsRect { get { return _shape == KanalquerschnittEnum.RECT; } set { if (value) Shape = KanalquerschnittEnum.RECT; } }
        /// <summary>Triangle given by base and height.</summary>
        public bool IsTria1 { get { return _shape == KanalquerschnittEnum.TRIA1; } set { if (value) Shape = KanalquerschnittEnum.TRIA1; } }
        /// <summary>Equilateral triangle given by its side.</summary>
        public bool IsTria2 { get { return _shape == KanalquerschnittEnum.TRIA2; } set { if (value) Shape = KanalquerschnittEnum.TRIA2; } }

        /// <summary>
        /// True when the area follows from the dimensions of a shape and cannot be typed.
        /// </summary>
        public bool IsCalculated { get { return _shape != KanalquerschnittEnum.AREA; } }
        #endregion

        #region values
        /// <summary>
        /// The area in m²: typed for shape AREA, otherwise calculated from the dimensions.
        /// </summary>
        public double Area
        {
            get { return _area; }
            set { SetNotifyValue(ref _area, value, "Area"); }
        }

        public double CircleDiameter
        {
            get { return _circleDiameter; }
            set { if (SetNotifyValue(ref _circleDiameter, value, "CircleDiameter")) updateArea(); }
        }

        public double RectBase
        {
            get { return _rectBase; }
            set { if (SetNotifyValue(ref _rectBase, value, "RectBase")) updateArea(); }
        }

        public double RectHeight
        {
            get { return _rectHeight; }
            set { if (SetNotifyValue(ref _rectHeight, value, "RectHeight")) updateArea(); }
        }

        public double TriaBase
        {
            get { return _triaBase; }
            set { if (SetNotifyValue(ref _triaBase, value, "TriaBase")) updateArea(); }
        }

        public double TriaHeight
        {
            get { return _triaHeight; }
            set { if (SetNotifyValue(ref _triaHeight, value, "TriaHeight")) updateArea(); }
        }

        public double PTriaSide
        {
            get { return _pTriaSide; }
            set { if (SetNotifyValue(ref _pTriaSide, value, "PTriaSide")) updateArea(); }
        }

        private void updateArea()
        {
            switch (_shape)
            {
                case KanalquerschnittEnum.CIRC: Area = Math.PI * _circleDiameter * _circleDiameter / 4.0; break;
                case KanalquerschnittEnum.RECT: Area = _rectBase * _rectHeight; break;
                case KanalquerschnittEnum.TRIA1: Area = _triaBase * _triaHeight / 2.0; break;
                case KanalquerschnittEnum.TRIA2: Area = Math.Sqrt(3.0) / 4.0 * _pTriaSide * _pTriaSide; break;
            }
        }
        #endregion

        #region save
        /// <summary>
        /// Writes Area to the device (connection.Port.SetCrossSection); enabled while the area is
        /// valid.
        /// </summary>
        public ICommand SaveCommand
        {
            get
            {
                if (_saveCommand == null)
                    _saveCommand = new RelayCommand(a => _crossSection.SetArea(Area), b => !HasErrors);
                return _saveCommand;
            }
        }
        #endregion

        #region validation
        /// <summary>
        /// The area must be positive (a value of 0 or below means "no cross-section" to the
        /// device); the dimensions of the selected shape must be positive.
        /// </summary>
        protected override object getError(string columnName)
        {
            double value;
            switch (columnName)
            {
                case "Area": value = _area; break;
                case "CircleDiameter": if (_shape != KanalquerschnittEnum.CIRC) return null; value = _circleDiameter; break;
                case "RectBase": if (_shape != KanalquerschnittEnum.RECT) return null; value = _rectBase; break;
                case "RectHeight": if (_shape != KanalquerschnittEnum.RECT) return null; value = _rectHeight; break;
                case "TriaBase": if (_shape != KanalquerschnittEnum.TRIA1) return null; value = _triaBase; break;
                case "TriaHeight": if (_shape != KanalquerschnittEnum.TRIA1) return null; value = _triaHeight; break;
                case "PTriaSide": if (_shape != KanalquerschnittEnum.TRIA2) return null; value = _pTriaSide; break;
                default: return null;
            }
            if (double.IsNaN(value) || double.IsInfinity(value))
                return new CultureAwareString("error.entered.value.invalid");
            if (value <= 0)
                return CultureAwareString.Create("error.entered.value.below.min", "0");
            return null;
        }
        #endregion
    }
}
