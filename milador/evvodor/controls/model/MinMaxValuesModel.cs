/*
 * Shows the device's stored minimum and maximum measurement values as a table in which each row
 * can be shown in any unit of its measurand class and marked for reset. ParseXmlConfig reads the
 * comma-separated HideMeasurands attribute into a list of codes left out of the unit choices, then
 * loads the rows from the device's port. The save command runs on the base class's background
 * worker, where saveDetailValueChanges sends the original records of the marked rows back to the
 * device and reloads the table. Saving is enabled only while no worker runs, HasErrors is false
 * and at least one row is marked.
 */
using milador.core;
using milador.evvodor.connection.model;
using QuaviTra.CommProt;
using QuaviTra.Measurement;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Input;
using System.Xml.XPath;
using milador.evvodor.loaddata.customcontrolfactories;
using System.Linq;

namespace milador.evvodor.controls.model
{
    internal class MinMaxValuesModel : ACustomControlModel
    {
        /// <summary>
        /// Raw records from the port. Each row keeps its own record in OriginalMinMax, and resets
        /// send that record back rather than the converted values.
        /// </summary>
        private IList<MeasValueMinMax> _minMax;
        private readonly ReadOnlyCollection<MeasureCapability> _deviceMeasureCapabilities;

        private IList<MinMaxEntry> _Entries;
        private string _ColHeaderMeasurand;
        private string _ColHeaderMinValue;
        private string _ColHeaderMaxValue;
        private string _ColHeaderUnit;
        private string _ColHeaderReset;
        private string _warningText;
        private string _LabelButtonSave;
        private RelayCommand _saveCommand;
        /// <summary>
        /// Codes excluded from every row's unit list. Adds are checked with Contains, so it holds
        /// no duplicates.
        /// </summary>
        private IList<MVCode> _hideMeasurands = new List<MVCode>();
        

        private Conversions _conv = Conversions.Instance;
        private bool _noErrorCheck;

        /// <summary>
        /// Registers the localization keys for the column headers, the warning and the save button
        /// label against the bindable string properties of those names.
        /// </summary>
        public MinMaxValuesModel(string name, bool baseVisibility)
            : base(name, baseVisibility)
        {
            AddLocalizedString("minmaxvalues.colheader.measurand", "ColHeaderMeasurand");
            AddLocalizedString("minmaxvalues.colheader.minvalue", "ColHeaderMinValue");
            AddLocalizedString("minmaxvalues.colheader.maxvalue", "ColHeaderMaxValue");
            AddLocalizedString("minmaxvalues.colheader.unit", "ColHeaderUnit");
            AddLocalizedString("minmaxvalues.colheader.reset", "ColHeaderReset");

            AddLocalizedString("minmaxvalues.warning", "WarningText");
            AddLocalizedString("minmaxvalues.button.save", "LabelButtonSave");

            ReThrowErrors = false;

            // Read once at construction; without a device there are none.
            _deviceMeasureCapabilities = Device?.MeasureCapabilities;
        }

        /// <summary>
        /// Returns false and loads nothing when there is no device or CommProtDevice, so Entries
        /// stays null.
        /// </summary>
        public override bool ParseXmlConfig(XPathNavigator stdnavi, XPathNavigator rootNavigator)
        {
            if (Device == null || Device.CommProtDevice == null)
            {
                return false;
            }

            string hideMeasurands = stdnavi.GetAttribute("HideMeasurands", string.Empty);
            if (string.IsNullOrWhiteSpace(hideMeasurands)) { hideMeasurands = null; }
            
            if (hideMeasurands != null)
            {
                // Each token may name a single code or a whole class. A parsed code other than
                // Unknown is added alone. Otherwise a known class adds all of its codes, and a
                // token that matches neither is ignored.
                foreach (string singleMeasurand in hideMeasurands.Split(','))
                {
                    MVCode? mvCode;
                    mvCode = null;
                    MVClass mvClass = Device.CommProtDevice.ParseMVClass(singleMeasurand, out mvCode);
                    if (mvCode.HasValue && (mvCode != MVCode.Unknown))
                    {
                        if (!_hideMeasurands.Contains(mvCode.Value))
                        {
                            _hideMeasurands.Add(mvCode.Value);
                        }
                    }
                    else if (mvClass != MVClass.Unknown)
                    {
                        foreach (MVCode code in MVEnumerator.GetCodesOfClass(mvClass))
                        {
                            if (!_hideMeasurands.Contains(code))
                            {
                                _hideMeasurands.Add(code);
                            }
                        }
                    }
                }
            }

            // Loading comes after the hide list is built, because the unit lists are filtered
            // against it.
            ReadMinMaxValuesFromDevice();
            return true;
        }

        protected override void dispose()
        {
        }

        public override ACustomControlFactory GetNewFactory()
        {
            return new MinMaxValues();
        }

        /// <summary>
        /// Runs the save off the UI thread, and the result is set to true in every case.
        /// </summary>
        protected override void _bgw_DoWork(object sender, DoWorkEventArgs e)
        {
            saveDetailValueChanges();
            e.Result = true;
        }

        /// <summary>
        /// Calls GetMinMaxValues with the argument 1, the same value that SetMinMaxValues gets on
        /// save. If the port returns null, _Entries keeps its previous rows, but Entries is still
        /// notified.
        /// </summary>
        private void ReadMinMaxValuesFromDevice()
        {
            if (Device != null)
            {
                Device.Port.GetMinMaxValues(Device, 1, out _minMax);
                Conversions conv = Conversions.Instance;
                if (_minMax != null)
                {
                    _Entries = new List<MinMaxEntry>();
                    foreach (MeasValueMinMax minMax in _minMax)
                    {
                        // Records without a min or a max produce no row.
                        if (minMax == null || minMax.Min == null || minMax.Max == null) { continue; }

                        // Both values go through the device's unit conversion strategy. The class
                        // comes from the converted min's code, so the unit list fits the unit that
                        // is shown.
                        MeasValue minclone = conv.ApplyUnitConversionStrategy(Device.CommProtDevice, minMax.Min);
                        MeasValue maxclone = conv.ApplyUnitConversionStrategy(Device.CommProtDevice, minMax.Max);

                        MVClass mvClass = MVEnumerator.GetClass(minclone.Code);

                        MinMaxEntry newEntry = new MinMaxEntry();
                        newEntry.OriginalMinMax = minMax;

                        newEntry.MVClass = wrapper.MVClass.FromCommProtMvClass(mvClass);
                        newEntry.Min = minclone;
                        newEntry.Max = maxclone;

                        newEntry.SelectedUnit = wrapper.MVCode.FromCommProtMvCode(minclone.Code);
                        IList<wrapper.MVCode> units = new List<wrapper.MVCode>();
                        foreach (MVCode code in MVEnumerator.GetCodesOfClass(mvClass))
                        {
                            if (_hideMeasurands != null && _hideMeasurands.Contains(code)) { continue; }
                            units.Add(wrapper.MVCode.FromCommProtMvCode(code));
                        }
                        // The current unit is added back even when it is hidden. For example, when
                        // the converted code is in the hide list, the loop skips it and it is
                        // appended here, so the selected unit is always among the choices.
                        if (!units.Contains(newEntry.SelectedUnit))
                        {
                            units.Add(newEntry.SelectedUnit);
                        }
                        newEntry.AvailableUnits = units;

                        _Entries.Add(newEntry);
                    }
                }

                NotifyPropertyChanged("Entries");
            } // END if (Device != null)
        }

        /// <summary>
        /// One table row: converted Min and Max, their class, the choosable units, the reset mark,
        /// and the untouched record from the device.
        /// </summary>
        public class MinMaxEntry : PropertyNotificationObject
        {
            private wrapper.MVClass _MVClass;
            private wrapper.MVCode _SelectedUnit;
            private bool _ResetFlag;

            public wrapper.MVClass MVClass
            {
                get { return this._MVClass; }
                set
                {
                    this.SetNotifyValue(ref this._MVClass, value, "MVClass");
                }
            }

            public MeasValue Min { get; set; }
            public MeasValue Max { get; set; }
            public IList<wrapper.MVCode> AvailableUnits { get; set; }
            /// <summary>
            /// On a new non-null unit, Min and Max are converted in place with EnsureMVCode and
            /// both are re-notified. Setting null clears the selection without converting.
            /// </summary>
            public wrapper.MVCode SelectedUnit
            {
                get { return this._SelectedUnit; }
                set
                {
                    if (this._SelectedUnit != value)
                    {
                        this.SetNotifyValue(ref this._SelectedUnit, value, "SelectedUnit");
                        if (value != null)
                        {
                            this.Min.EnsureMVCode(value.CommProtMvCode);
                            this.Max.EnsureMVCode(value.CommProtMvCode);
                            this.NotifyPropertyChanged("Min");
                            this.NotifyPropertyChanged("Max");
                        }
                    }
                }
            }

            public bool ResetFlag
            {
                get { return this._ResetFlag; }
                set
                {
                    this.SetNotifyValue(ref this._ResetFlag, value, "ResetFlag");
                }
            }

            public MeasValueMinMax OriginalMinMax { get; set; }

            public MinMaxEntry()
            {
                // Re-raising MVClass, Min and Max on a language change lets the bound texts be
                // rebuilt in the new culture.
                culture.CultureLoader.Instance.LanguageChanged += Instance_LanguageChanged;
            }

            void Instance_LanguageChanged(culture.CultureLoader cl)
            {
                this.NotifyPropertyChanged("MVClass");
                this.NotifyPropertyChanged("Min");
                this.NotifyPropertyChanged("Max");
            }
        }

        public IList<MinMaxEntry> Entries
        {
            get { return _Entries; }
            set
            {
                SetNotifyValue(ref _Entries, value, "Entries");
            }
        }

        public ReadOnlyCollection<MeasureCapability> DeviceMeasureCapabilities => _deviceMeasureCapabilities;

        public string ColHeaderMeasurand
        {
            get { return _ColHeaderMeasurand; }
            set
            {
                SetNotifyValue(ref _ColHeaderMeasurand, value, "ColHeaderMeasurand");
            }
        }

        public string ColHeaderMinValue
        {
            get { return _ColHeaderMinValue; }
            set
            {
                SetNotifyValue(ref _ColHeaderMinValue, value, "ColHeaderMinValue");
            }
        }

        public string ColHeaderMaxValue
        {
            get { return _ColHeaderMaxValue; }
            set
            {
                SetNotifyValue(ref _ColHeaderMaxValue, value, "ColHeaderMaxValue");
            }
        }

        public string ColHeaderUnit
        {
            get { return _ColHeaderUnit; }
            set
            {
                SetNotifyValue(ref _ColHeaderUnit, value, "ColHeaderUnit");
            }
        }

        public string ColHeaderReset
        {
            get { return _ColHeaderReset; }
            set
            {
                SetNotifyValue(ref _ColHeaderReset, value, "ColHeaderReset");
            }
        }

        public string WarningText
        {
            get { return _warningText; }
            set
            {
                SetNotifyValue(ref _warningText, value, "WarningText");
            }
        }

        public string LabelButtonSave
        {
            get { return _LabelButtonSave; }
            set
            {
                SetNotifyValue(ref _LabelButtonSave, value, "LabelButtonSave");
            }
        }

        /// <summary>
        /// Created once on first access. canSave is asked again whenever the command's can-execute
        /// state is queried.
        /// </summary>
        public ICommand SaveCommand
        {
            get
            {
                if (_saveCommand == null)
                {
                    _saveCommand = new RelayCommand(a => { save(); }, b => { return canSave(); });
                }
                return _saveCommand;
            }
        }

        private void save()
        {
            startBackgroundWorker();
        }

        /// <summary>
        /// Checks that the worker is not running, then HasErrors, then whether any row is marked.
        /// </summary>
        private bool canSave()
        {
            if (isBgwRunning())
            {
                return false;
            }
            if (HasErrors)
            {
                return false;
            }
            return detailValuesChanged();
        }

        /// <summary>
        /// Each marked row is unmarked and its original device record is collected. When no row is
        /// marked it returns early and skips RefreshInputValidations. After SetMinMaxValues the
        /// table is read again, which replaces Entries with fresh rows.
        /// </summary>
        protected void saveDetailValueChanges()
        {
            if (Device != null && Device.Port != null && Entries != null)
            {
                IList<MeasValueMinMax> resetMinMax = new List<MeasValueMinMax>();

                foreach (MinMaxEntry entry in Entries)
                {
                    if (entry.ResetFlag)
                    {
                        entry.ResetFlag = false;
                        resetMinMax.Add(entry.OriginalMinMax);

                    }
                }

                if(resetMinMax.Count == 0) { return; } // nothing to reset
                Device.Port.SetMinMaxValues(Device, 1, resetMinMax);
                ReadMinMaxValuesFromDevice();
            }
            RefreshInputValidations();
        }

        /// <summary>
        /// True as soon as one row is marked for reset. With no rows loaded it is false, so the
        /// save command stays disabled.
        /// </summary>
        protected bool detailValuesChanged()
        {
            bool retVal = false;

            if (Entries != null)
            {
                foreach (MinMaxEntry entry in Entries)
                {
                    if (entry.ResetFlag)
                    {
                        retVal = true;
                        break;
                    }
                }
            }

            return retVal;
        }

        protected override object getError(string columnName)
        {
            if (_noErrorCheck) { return null; }
            return null;
		}

        private void RefreshInputValidations()
        {
        }
    }
}
