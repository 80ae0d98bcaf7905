/*
 * Shows and edits which media correction a device uses: calibration media, or process media with a
 * chosen entry from the locally loaded MediaCorrection list. The constructor loads candidate
 * corrections and EF parameter sets, reads the device's entry at index 1, and sets the two
 * mutually exclusive flags, whose setters pick SelectedMediaType through ShowMediaInfo.
 * SaveCommand starts the background worker, and saveDetailValueChanges copies the selection into
 * entry 1, attaches the last matching EF set and writes back through the port. Editing stays
 * locked unless process media is active and the device allows switching; an XML attribute can
 * offer an unlock dialog.
 */
using milador.core;
using milador.evvodor.connection;
using milador.evvodor.connection.model;
using milador.evvodor.core;
using milador.evvodor.loaddata;
using milador.evvodor.loaddata.customcontrolfactories;
using milador.evvodor.viewTypes;
using milador.evvodor.wrapper;
using milador.framework;
using QuaviTra;
using QuaviTra.Measurement;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using System.Xml.XPath;
using MediaCorrectionType = QuaviTra.CommProt.MediaCorrectionType;

namespace milador.evvodor.controls.model
{
    class MediaCorrectionModel : ACustomControlModel
    {
        /// <summary>
        /// Corrections read from the device. The entry at index 1 is the only one this class reads
        /// or changes, and the whole array is passed back on save.
        /// </summary>
        private QuaviTra.CommProt.MediaCorrection[] _mcsFromDevice;
        private MediaCorrectionType _mcActiveType;
        private QuaviTra.CommProt.EFParameterSet _efFromDevice;
        /// <summary>
        /// Every EF parameter set loaded for the device; GetMatchingEFParams searches it by
        /// MediaId.
        /// </summary>
        private IList<QuaviTra.CommProt.EFParameterSet> _efAvailable;
        /// <summary>
        /// Switch permission reported by the device. When false, editing stays locked whatever type
        /// is active.
        /// </summary>
        private bool _maySwitch;
        /// <summary>
        /// Set from the XML attribute in ParseXmlConfig, with a default of false.
        /// </summary>
        private bool _mayUnlockMediaSwitch;
        private RelayCommand _ShowUnlockMediaSwitchDialogCommand;
        private readonly System.Collections.ObjectModel.ReadOnlyCollection<MeasureCapability> _deviceMeasureCapabilities;
        private Conversions _conv = Conversions.Instance;

        /// <summary>
        /// Each AddLocalizedString call pairs a resource id with the named label property.
        /// </summary>
        public MediaCorrectionModel(string name, bool baseVisibility) : base(name, baseVisibility)
        {
            AddLocalizedString("mediacorrection.calibrationmediaactive.label", "CalibrationMediaActiveLabel");
            AddLocalizedString("mediacorrection.processmediaactive.label", "ProcessMediaActiveLabel");
            AddLocalizedString("mediacorrection.mediadescription.label", "MediaDescriptionLabel");
            AddLocalizedString("mediacorrection.warning", "WarningText");
            AddLocalizedString("mediacorrection.button.save", "LabelButtonSave");
            ReThrowErrors = false;

            // Captured once here, and null when there is no Device.
            _deviceMeasureCapabilities = Device?.MeasureCapabilities;

            if (Device != null)
            {
                // get list of MediaCorrections parameter sets available for the device from parameter sets
                IList<QuaviTra.CommProt.MediaCorrection> mediatypes = Engine.LoadMediaCorrectionFiles(Device.CommProtDevice);
                // remove the MCs that don't have ef variable or ef variable array
                bool bufferEmpty;
                _efAvailable = Engine.LoadEFParameterFiles(Device.CommProtDevice, out bufferEmpty);
                // reduce i.e. join with MCs filtering for only those that have matching EF.
                // for loading later the EFs of a particular selected MC, since EF's only sense as pairs
                if (bufferEmpty)
                {
                    // Join emits one MC for each matching pair. An MC with no EF set of the same
                    // MediaId is dropped, and one whose MediaId occurs in two EF sets appears
                    // twice. When bufferEmpty is false the list is left unfiltered.
                    mediatypes = mediatypes
                        .Join(_efAvailable, id => id.MediaId, id => id.MediaId, (x, y) => x).ToList();
                }
                MediaTypes = mediatypes; // this is the final list of MCs that are available

                // get current active mcs
                Device.Port.GetMediaCorrections(Device, 1, out _mcsFromDevice, out _mcActiveType, out _maySwitch, out _efFromDevice);

                // Setting either flag here also clears the other and selects the matching
                // MediaTypes entry. Any other type sets neither flag and leaves
                // _mayChangeMediaType false. The field is assigned directly, so no
                // MayChangeMediaType notification is raised.
                switch (_mcActiveType)
                {
                    case MediaCorrectionType.Calibration: CalibrationMediaActive = true; _mayChangeMediaType = false; break;
                    case MediaCorrectionType.Process: ProcessMediaActive = true; _mayChangeMediaType = true; break;
                }
                // Process media with maySwitch false ends up locked, just like calibration media.
                if (!_maySwitch)
                {
                    _mayChangeMediaType = false;
                }
        }

        }

        /// <summary>
        /// Returns false when the device or its CommProtDevice is missing, which leaves
        /// _mayUnlockMediaSwitch false.
        /// </summary>
        public override bool ParseXmlConfig(XPathNavigator stdnavi, XPathNavigator rootNavigator)
        {
            if (Device == null || Device.CommProtDevice == null)
            {
                return false;
            }
            // 'maySwitch' doesn't seem to be guaranteed (devices have been observed that have too old versions of the ee_media_correction_type2 interface definition)
            _mayUnlockMediaSwitch = stdnavi.GetAttributeAsBool("MayUnlockMediaSwitch", false);
            return true;
        }

        protected override void dispose()
        {
            
        }

        public override ACustomControlFactory GetNewFactory()
        {
            return new MediaCorrection();
        }

        protected override void _bgw_DoWork(object sender, DoWorkEventArgs e)
        {
            // Performs the whole write and reports true as the result regardless of what
            // SetMediaCorrections did; exceptions are not caught here.
            saveDetailValueChanges();
            e.Result = true;
        }

        private void ShowMediaInfo()
        {
            // A null entry yields a null id, which equals no ushort MediaId, so the selection
            // becomes null; an id absent from MediaTypes has the same effect.
            ushort? mediaId = _mcsFromDevice[1]?.MediaId;
            SelectedMediaType = MediaTypes.FirstOrDefault(x => x.MediaId == mediaId);
        }

        public bool MayUnlockMediaSwitch
        {
            // True only when the XML allows unlocking and editing is currently locked. For
            // example, with the attribute set and calibration media active, this returns true.
            get { return _mayUnlockMediaSwitch && !_mayChangeMediaType; }
            set { SetNotifyValue(ref _mayUnlockMediaSwitch, value, "MayUnlockMediaSwitch"); }
        }

        public ICommand ShowUnlockMediaSwitchDialogCommand
        {
            get
            {
                if (_ShowUnlockMediaSwitchDialogCommand == null)
                    _ShowUnlockMediaSwitchDialogCommand = new RelayCommand(a => ShowUnlockMediaSwitchDialog(), b => canShowUnlockMediaSwitchDialog());
                return _ShowUnlockMediaSwitchDialogCommand;
            }
        }

        private bool canShowUnlockMediaSwitchDialog()
        {
            // The unlock dialog can be opened only while the media type is locked.
            return !_mayChangeMediaType;
        }

        private void ShowUnlockMediaSwitchDialog()
        {
            // Runs on the UI dispatcher; the current view is reloaded once Show returns.
            UiDispatcherHolder.Instance.UiExecute(() =>
            {
                UnlockMediaSwitchDialog.Show(Device);
                EENavBarModel.Instance.ReloadCurrentView();
            });
        }

        public System.Collections.ObjectModel.ReadOnlyCollection<MeasureCapability> DeviceMeasureCapabilities
        {
            get { return _deviceMeasureCapabilities; }
        }

        public bool NewEFParamsAvailable
        {
            get
            {
                // if there's a MC from a ParameterSet library hat has a namematch, and if that parameter set is newer, return true
                IEnumerable<QuaviTra.CommProt.EFParameterSet> mced = GetMatchingEFParams();
                // A null result (nothing selected) or an empty one means no newer set.
                if (mced != null && mced.Count() > 0)
                {
                    // With no EF set on the device, any match counts as newer. Otherwise one match
                    // with a higher version is enough: device version 3 with available versions 2
                    // and 4 gives true, while 2 and 3 gives false.
                    if (_efFromDevice == null || mced.Where(ef => ef.ParameterVersion > _efFromDevice.ParameterVersion).Count() > 0)
                        return true;
                }
                return false;
            }
        }

        private bool _CalibrationMediaActive;
        public bool CalibrationMediaActive
        {
            get { return _CalibrationMediaActive; }
            set
            {
                // The inequality guard ends the mutual update. Setting ProcessMediaActive to true
                // while CalibrationMediaActive is true sets Process, then sets Calibration to
                // false, whose nested Process assignment finds no change and stops; ShowMediaInfo
                // therefore runs twice in that chain.
                if (_CalibrationMediaActive != value)
                {
                    SetNotifyValue(ref _CalibrationMediaActive, value, "CalibrationMediaActive");
                    ProcessMediaActive = !value;
                    ShowMediaInfo();
                }
            }
        }

        private bool _ProcessMediaActive;
        public bool ProcessMediaActive
        {
            get { return _ProcessMediaActive; }
            set
            {
                if (_ProcessMediaActive != value)
                {
                    SetNotifyValue(ref _ProcessMediaActive, value, "ProcessMediaActive");
                    CalibrationMediaActive = !value;
                    ShowMediaInfo();
                }
            }
        }

        private bool _mayChangeMediaType;
        public bool MayChangeMediaType
        {
            get { return _mayChangeMediaType; }
            set { SetNotifyValue(ref _mayChangeMediaType, value, "MayChangeMediaType"); }
        }
      
        private IList<QuaviTra.CommProt.MediaCorrection> _MediaTypes;
        public IList<QuaviTra.CommProt.MediaCorrection> MediaTypes
        {
            get { return _MediaTypes; }
            set { SetNotifyValue(ref _MediaTypes, value, "MediaTypes"); }
        }

        private QuaviTra.CommProt.MediaCorrection _SelectedMediaType;
        public QuaviTra.CommProt.MediaCorrection SelectedMediaType
        {
            get { return _SelectedMediaType; }
            set
            {
                SetNotifyValue(ref _SelectedMediaType, value, "SelectedMediaType");
                // NewEFParamsAvailable depends on the selection, so it is re-announced on every
                // assignment.
                NotifyPropertyChanged("NewEFParamsAvailable");
            }
        }

        private string _CalibrationMediaActiveLabel;
        public string CalibrationMediaActiveLabel
        {
            get { return _CalibrationMediaActiveLabel; }
            set { SetNotifyValue(ref _CalibrationMediaActiveLabel, value, "CalibrationMediaActiveLabel"); }
        }

        private string _ProcessMediaActiveLabel;
        public string ProcessMediaActiveLabel
        {
            get { return _ProcessMediaActiveLabel; }
            set { SetNotifyValue(ref _ProcessMediaActiveLabel, value, "ProcessMediaActiveLabel"); }
        }

        private string _MediaDescriptionLabel;
        public string MediaDescriptionLabel
        {
            get { return _MediaDescriptionLabel; }
            set { SetNotifyValue(ref _MediaDescriptionLabel, value, "MediaDescriptionLabel"); }
        }

        private string _warningText;
        public string WarningText
        {
            get { return _warningText; }
            set { SetNotifyValue(ref _warningText, value, "WarningText"); }
        }

        private string _LabelButtonSave;
        public string LabelButtonSave
        {
            get { return _LabelButtonSave; }
            set { SetNotifyValue(ref _LabelButtonSave, value, "LabelButtonSave"); }
        }

        private RelayCommand _saveCommand;
        public System.Windows.Input.ICommand SaveCommand
        {
            get
            {
                // Created once on first access; both lambdas ignore the command parameter.
                if (_saveCommand == null) _saveCommand = new RelayCommand(a => save(), b => canSave());
                return _saveCommand;
            }
        }

        private void save()
        {
            // all open input validations are handled inside the background worker.
            startBackgroundWorker();
        }

        private bool canSave()
        {
            // Saving is blocked while the worker runs, while errors are reported and while the
            // media type is locked. detailValuesChanged always returns true, so in every other
            // case saving is allowed.
            if (isBgwRunning() || HasErrors || !_mayChangeMediaType)
            {
                return false;
            }
            return detailValuesChanged();
        }

        protected void saveDetailValueChanges()
        {
            // only overwrite variables in memory, actual writing is performed by device.
            if (Device != null && Device.Port != null && SelectedMediaType != null)
            {
                // Only process media copies the selection into entry 1; calibration keeps the
                // array as it was read and changes only the active type.
                if (ProcessMediaActive)
                {
                    _mcActiveType = MediaCorrectionType.Process;
                    _mcsFromDevice[1].MediaId = SelectedMediaType.MediaId;
                    _mcsFromDevice[1].ParameterVersion = SelectedMediaType.ParameterVersion;
                    _mcsFromDevice[1].MediaNames[""] = SelectedMediaType.MediaNameOfAppLocale;
                    _mcsFromDevice[1].MediaFactors = SelectedMediaType.MediaFactors;
                }
                else
                {
                    _mcActiveType = MediaCorrectionType.Calibration;
                }

                // the EF var(s) contain additional information about the current MC:
                IEnumerable<QuaviTra.CommProt.EFParameterSet> efs = GetMatchingEFParams();
                QuaviTra.CommProt.EFParameterSet ef = null;
                // The last matching set in load order is attached; with no match, null is passed
                // on and stored.
                if (efs != null && efs.Count() > 0)
                {
                    ef = efs.ElementAt(efs.Count() - 1);
                }
                Device.Port.SetMediaCorrections(Device, 1, _mcsFromDevice, _mcActiveType, ef);
                // Stored so that NewEFParamsAvailable now compares against the set that was just
                // written.
                _efFromDevice = ef;
                NotifyPropertyChanged("NewEFParamsAvailable");
            }
            RefreshInputValidations();
        }

        protected bool detailValuesChanged()
        {
            return true;
        }

        #region input validation
        
        bool _noErrorCheck = false;

        protected override System.Object getError(string columnName)
        {
            // Both paths return null, so this override reports no error for any column.
            if (_noErrorCheck)
            {
                return null;
            }
            return null;
        }

        /// <summary>
        /// call this method after updating values that are not direction bound to inputfields.
        /// </summary>
        private void RefreshInputValidations()
        {
            
        }

        #endregion

        /// <summary>
        /// Populates list of EF paramater sets that have a media factors variable with the same media name as the variable that was just activated. 
        /// </summary>
        /// <returns></returns>
        private IEnumerable<QuaviTra.CommProt.EFParameterSet> GetMatchingEFParams()
        {
            // With no selection there is nothing to match, and callers treat null as no match.
            if (_SelectedMediaType == null)
            {
                return null;
            }

            // filter for EF matching with MC
            return _efAvailable?.Where(ef => ef.MediaId == _SelectedMediaType.MediaId);
        }
    }
}
