/*
 * Backs a display-settings panel for one device: it reads the device's current display settings,
 * lets the view edit them, and writes them back on a background worker. The constructor fetches
 * the settings once. ParseXmlConfig then takes the XML configuration node and fills the feature
 * flags, choice lists and editable values. Each feature is shown only when the device reported a
 * non-null value for it. SaveCommand is enabled by canSave only when some reported value differs
 * from the edited one. save copies the edits into the same settings object and hands it to the
 * background worker, whose _bgw_DoWork sends it to the device port.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.XPath;
using System.ComponentModel;

using System.Collections.ObjectModel;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using milador.evvodor.loaddata;
using milador.evvodor.loaddata.customcontrolfactories;
using milador.core;
using milador.evvodor.wrapper;
using milador.evvodor.controls.custom.model;
using milador.evvodor.viewTypes;
using milador.evvodor.devices;
using milador.evvodor.staDevices;
using milador.evvodor.staDevices.custom;
using milador.evvodor.database;
using milador.evvodor.ucf;
using milador.evvodor.staDatabase;

using CommProt;
using CommProt.MethodResults;
using CommProt.Parameters;
using eeconfig;
using milador.evvodor.exceptionHandling;
using milador.evvodor.culture;

using MVCode = CommProt.MVCode;
using DisplaySettings = CommProt.DisplaySettings;

namespace milador.evvodor.controls.custom.model
{
    public class DisplaySettingsModel : ACustomControlModel
    {
        /// <summary>
        /// Edit permissions come from XML attributes in ParseXmlConfig and default to false when an
        /// attribute is absent.
        /// </summary>
        private bool _mayChangeDisplayMode;
        private bool _mayChangeDisplayOrientation;
        private bool _mayChangeSwitchIntervalValue;
        private bool _mayChangeMeasurand;
        /// <summary>
        /// Each Has flag is true only when the device returned a non-null value for that setting,
        /// so the view can hide features the device lacks.
        /// </summary>
        private bool _hasDisplayMode;
        private bool _hasDisplayOrientation;
        private bool _hasSwitchInterval;
        private bool _hasAssignedMeasurands;
        private bool _hasBacklight;
        private bool _hasBacklightBrightness;
        private bool _hasContrast;
        /// <summary>
        /// Label and unit strings are filled through AddLocalizedString registrations in the
        /// constructor, keyed by property name.
        /// </summary>
        private string _displayModeLabel;
        private string _displayOrientationLabel;
        private string _switchIntervalLabel;
        private string _switchIntervalUnit;
        private string _assignedMeasurandsLabel;
        private string _backlightLabel;
        private string _backlightBrightnessLabel;
        private string _backlightBrightnessUnit;
        private string _contrastLabel;
        private string _contrastUnit;
        /// <summary>
        /// Settings as read from the device; the same object is edited by save and sent to the
        /// device, and canSave compares the edit values against it.
        /// </summary>
        private DisplaySettings _settings;
        private ObservableCollection<EnumStringRepresentator> _supportedDisplayModes;
        private ObservableCollection<EnumStringRepresentator> _supportedDisplayOrientations;
        private EnumStringRepresentator _selectedDisplayMode;
        private EnumStringRepresentator _selectedDisplayOrientation;
        private bool _isAlternatingDisplayMode;
        /// <summary>
        /// Held as the device's integer value divided by 1000; save multiplies it back, so 2.5 here
        /// becomes 2500 on the device.
        /// </summary>
        private double _switchIntervalValue;
        private ObservableCollection<milador.evvodor.wrapper.MVCode> _supportedMeasurands;
        private ObservableCollection<AssignedMeasurandHolder> _assignedMeasurands;
        private bool _backlightActive;
        private int _backlightBrightnessValue;
        private int _contrastValue;
        private string _ButtonSave;
        private string _warningText;

        private RelayCommand _saveCommand;

        /// <summary>
        /// Kept from ParseXmlConfig so the measurand list can be rebuilt from the same XML node
        /// after a language change.
        /// </summary>
        private XPathNavigator _stdnavi = null;
        private XPathNavigator _rootNavigator = null;

        public DisplaySettingsModel(string name, bool baseVisibility)
            : base(name, baseVisibility)
        {
            AddLocalizedString("displaysettings.button.save", "ButtonSave");
            AddLocalizedString("displaysettings.displaymode.label", "DisplayModeLabel");
            AddLocalizedString("displaysettings.displayorientation.label", "DisplayOrientationLabel");
            AddLocalizedString("displaysettings.switchinterval.label", "SwitchIntervalLabel");
            AddLocalizedString("displaysettings.switchinterval.unit", "SwitchIntervalUnit");
            AddLocalizedString("displaysettings.assignedmeasurands.label", "AssignedMeasurandsLabel");
            AddLocalizedString("displaysettings.backlight.label", "BacklightLabel");
            AddLocalizedString("displaysettings.backlight.brightness.label", "BacklightBrightnessLabel");
            AddLocalizedString("displaysettings.backlight.brightness.unit", "BacklightBrightnessUnit");
            AddLocalizedString("displaysettings.contrast.label", "ContrastLabel");
            AddLocalizedString("displaysettings.contrast.unit", "ContrastUnit");
            AddLocalizedString("displaysettings.warning", "WarningText");
            ReThrowErrors = false;

            // Settings are only fetched when a device exists; without them ParseXmlConfig returns
            // false and no features are set up.
            if (null != Device)
            {
                _settings = Device.Port.GetDisplaySettings(Device);
            }

            // Subscribing here means every language change rebuilds the measurand list, as long as
            // configuration has been parsed.
            CultureLoader.Instance.LanguageChanged += 
                new CultureLoader.LanguageChangedHandler(CultureLoader_LanguageChanged);
        }

        /// <summary>
        /// Rebuilds and re-sorts the measurand choices, since the list is ordered by each code's
        /// StringRepresentation. The rebuild also recreates AssignedMeasurands from Settings, so it
        /// takes the values currently held in the settings object.
        /// </summary>
        private void CultureLoader_LanguageChanged(CultureLoader cl)
        {
            // Before ParseXmlConfig has run there is no XML node to read the supported codes from,
            // so nothing is rebuilt.
            if (null == _stdnavi || null == Settings)
                return;
            BuildSupportedMeasurands();
            OnPropertyChanged("SupportedMVCodes");
        }

        /// <summary>
        /// Returns false without touching any state when the device, its protocol device or its
        /// settings are missing. Otherwise it stores the navigators and sets each feature's flag
        /// and value from the device settings, then reads the permission attributes and returns
        /// true.
        /// </summary>
        public override bool ParseXmlConfig(XPathNavigator stdnavi, XPathNavigator rootNavigator)
        {
            if (null == Device || null == Device.CommProtDevice || null == Settings)
            {
                return false;
            }

            _stdnavi = stdnavi;
            _rootNavigator = rootNavigator;

            HasDisplayMode = null != Settings.DisplayMode;
            if (HasDisplayMode)
            {
                // The XML attribute lists which display modes the view offers; only these become
                // choices, whatever the device supports.
                List<DisplayMode> supportedDisplayModes;
                List<string> supportedDisplayModesStrings;
                XmlHelper.GetAttributeAsEnumList<DisplayMode>(stdnavi, "SupportedModes", out supportedDisplayModes, out supportedDisplayModesStrings);

                ObservableCollection<EnumStringRepresentator> supportedModes = new ObservableCollection<EnumStringRepresentator>();
                foreach (DisplayMode displayMode in supportedDisplayModes)
                    supportedModes.Add(new EnumStringRepresentator(displayMode));
                this.SupportedDisplayModes = supportedModes;
                
                // Preselects the device's current mode; if that mode is not among the configured
                // ones, the selection is null and canSave sees no mode change.
                SelectedDisplayMode = SupportedDisplayModes.FirstOrDefault(x => (DisplayMode)x.Enm == Settings.DisplayMode);
            }
            
            HasDisplayOrientation = null != Settings.DisplayOrientation;
            if (HasDisplayOrientation)
            {
                List<DisplayOrientation> supportedOrientations;
                XmlHelper.GetAttributeAsEnumList<DisplayOrientation>(stdnavi, "SupportedOrientations", out supportedOrientations);
                ObservableCollection<EnumStringRepresentator> supportedModes = new ObservableCollection<EnumStringRepresentator>();
                foreach (DisplayOrientation displayMode in supportedOrientations)
                    supportedModes.Add(new EnumStringRepresentator(displayMode));
                this.SupportedDisplayOrientations = supportedModes;

                // Same rule as the display mode: null when the device's orientation is not in the
                // configured list.
                SelectedDisplayOrientation = SupportedDisplayOrientations.FirstOrDefault(x => (DisplayOrientation)x.Enm == Settings.DisplayOrientation);
            }
            
            HasSwitchInterval = null != Settings.SwitchInterval;
            if (HasSwitchInterval)
            {
                // The null branch cannot occur here because HasSwitchInterval guarantees a value;
                // for example a device value of 1500 shows as 1.5.
                SwitchIntervalValue = (Settings.SwitchInterval ?? 0) / (double)1000;
            }
            
            BuildSupportedMeasurands();
            
            HasBacklight = null != Settings.BacklightActive;
            if (HasBacklight)
            {
                BacklightActive = Settings.BacklightActive ?? false;
            }

            // An OverrideHasBacklight attribute replaces the device-derived flag after
            // BacklightActive is set. The view can thus hide a reported backlight or show one the
            // device left null.
            String overrideHasBacklight = XmlHelper.GetAttributeAsString(stdnavi, "OverrideHasBacklight", null, String.Empty);
            if (!String.IsNullOrWhiteSpace(overrideHasBacklight)) {
                HasBacklight = BoolConverter.Parse(overrideHasBacklight);
            }

            HasBacklightBrightness = null != Settings.BacklightBrightness;
            if (HasBacklightBrightness)
            {                
                BacklightBrightnessValue = Settings.BacklightBrightness ?? 0;
            }

            HasContrast = null != Settings.Contrast;
            if (HasContrast)
            {                
                ContrastValue = Settings.Contrast ?? 0;
            }

            // These assign the backing fields directly instead of going through the properties, so
            // no change notification is raised for them here.
            _mayChangeDisplayMode = 
                XmlHelper.GetAttributeAsBoolean(stdnavi, "MayChangeDisplayMode", false);
            _mayChangeDisplayOrientation =
                XmlHelper.GetAttributeAsBoolean(stdnavi, "MayChangeDisplayOrientation", false);
            _mayChangeSwitchIntervalValue = 
                XmlHelper.GetAttributeAsBoolean(stdnavi, "MayChangeSwitchIntervalValue", false);
            _mayChangeMeasurand = 
                XmlHelper.GetAttributeAsBoolean(stdnavi, "MayChangeMeasurand", false);
            _mayChangeBacklightBrightnessValue =
                XmlHelper.GetAttributeAsBoolean(stdnavi, "MayChangeBacklightBrightnessValue", false);
            _mayChangeContrastValue =
                XmlHelper.GetAttributeAsBoolean(stdnavi, "MayChangeContrastValue", false);
            
            return true;
        }

        /// <summary>
        /// Builds the measurand choices from four sources. These are the XML SupportedMVCodes list,
        /// every code the device currently has assigned, and, when enabled, the device's measured
        /// codes or all codes of their classes. The result is de-duplicated, sorted and headed by a
        /// single noVal entry.
        /// </summary>
        private void BuildSupportedMeasurands()
        {
            List<MVCode> supportedMVCodes;
            XmlHelper.GetAttributeAsEnumList<MVCode>(_stdnavi, "SupportedMVCodes", out supportedMVCodes);

            // The class-expansion flag defaults to true, unlike the plain add flag, so without
            // either attribute the measured codes' whole classes are added.
            bool addMeasuredMvCodes =
                XmlHelper.GetAttributeAsBoolean(_stdnavi, "SupportedMVCodes_AddMeasuredMVCodes", false);
            bool allOfMvClass =
                XmlHelper.GetAttributeAsBoolean(_stdnavi, "SupportedMVCodes_AddMeasuredMVCodes_AllOfMVClass", true);

            HasAssignedMeasurands = null != Settings.AssignedMeasurands;

            // Every assigned code is also put into the supported list, so the view can always show
            // the current assignment even when the XML omits it.
            if (HasAssignedMeasurands)
            {
                // Assignment numbers start at 1 and follow the device's order; for three assigned
                // codes they are 1, 2 and 3.
                int number = 1;
                AssignedMeasurands = new ObservableCollection<AssignedMeasurandHolder>();
                foreach (MVCode mvCode in Settings.AssignedMeasurands)
                {
                    MVCode _mvCode = mvCode;
                    if (!supportedMVCodes.Contains(_mvCode))
                    {
                        supportedMVCodes.Add(_mvCode);
                    }
                    AssignedMeasurands.Add(new AssignedMeasurandHolder()
                    {
                        AssignmentNumber = number,
                        MVCode = milador.evvodor.wrapper.MVCode.FromCommProtMvCode(_mvCode)
                    });
                    number++;
                }
            }

            // The expansion runs when either flag is set; class expansion takes precedence, so
            // with both flags true only the class branch runs.
            if ((addMeasuredMvCodes || allOfMvClass) && null != Device.CommProtDevice.MVCodesMeasured)
            {
                foreach (MVCode mvCode in Device.CommProtDevice.MVCodesMeasured)
                {
                    MVCode _mvCode = mvCode;
                    if (allOfMvClass)
                    {
                        // For each measured code, all codes of its class are added. For example,
                        // one measured code of a class of five adds up to five entries, with
                        // duplicates skipped.
                        MVClass mvClass = MVEnumerator.GetClass(_mvCode);
                        IEnumerator<MVCode> mvCodeEnumerator = MVEnumerator.GetCodesOfClass(mvClass);
                        while (mvCodeEnumerator.MoveNext())
                        {
                            MVCode c = mvCodeEnumerator.Current;
                            if (!supportedMVCodes.Contains(c))
                                supportedMVCodes.Add(c);
                        }
                    }
                    else
                    {
                        if (addMeasuredMvCodes)
                        {
                            if (!supportedMVCodes.Contains(_mvCode))
                                supportedMVCodes.Add(_mvCode);
                        }
                    }
                }
            }

            List<milador.evvodor.wrapper.MVCode> mvCodeWrapperList = new List<wrapper.MVCode>();
            foreach (MVCode mvCode in supportedMVCodes)
            {
                MVCode _mvCode = mvCode;
                // noVal is left out here so it can be placed first after sorting rather than at
                // its sorted position.
                if (MVCode.noVal != _mvCode)
                    mvCodeWrapperList.Add(milador.evvodor.wrapper.MVCode.FromCommProtMvCode(_mvCode));
            }

            // Codes without a StringRepresentation sort before all others; two such codes compare
            // equal, and the rest compare by their string.
            mvCodeWrapperList.Sort(delegate(milador.evvodor.wrapper.MVCode a, milador.evvodor.wrapper.MVCode b)
            {
                if (null == a.StringRepresentation && null == b.StringRepresentation)
                    return 0;
                else if (null == a.StringRepresentation)
                    return -1;
                else if (null == b.StringRepresentation)
                    return 1;
                else
                    return a.StringRepresentation.CompareTo(b.StringRepresentation);
            });

            ObservableCollection<milador.evvodor.wrapper.MVCode> measurands = 
                new ObservableCollection<milador.evvodor.wrapper.MVCode>();

            // noVal is always the first choice, giving the view an entry for an unassigned slot.
            measurands.Add(milador.evvodor.wrapper.MVCode.FromCommProtMvCode(MVCode.noVal));

            foreach (milador.evvodor.wrapper.MVCode mvCode in mvCodeWrapperList)
                measurands.Add(mvCode);

            SupportedMeasurands = measurands;
        }

        protected override void dispose()
        {
        }

        /// <summary>
        /// Supplies the factory type that pairs with this model in the custom control loading.
        /// </summary>
        public override ACustomControlFactory GetNewFactory()
        {
            return new milador.evvodor.loaddata.customcontrolfactories.DisplaySettings();
        }

        /// <summary>
        /// Runs on the background worker started by save and sends the settings to the device port
        /// when the device, port and argument are all present. Result is set to true whether or not
        /// the call was made.
        /// </summary>
        protected override void _bgw_DoWork(object sender, DoWorkEventArgs e)
        {
            DisplaySettings displaySettings = e.Argument as DisplaySettings;

            if (null != Device && null != Device.Port && null != displaySettings)
            {
                Device.Port.SetDisplaySettings(Device, displaySettings);
            }

            e.Result = true;
        }

        /// <summary>
        /// Compares the edited list with the device list position by position and reports true at
        /// the first differing code. For example, edited [A, C] against device [A, B] differs at
        /// index 1. It returns false when either list is missing.
        /// </summary>
        private bool HaveAssignedMeasurandsChanged()
        {
            if (null == AssignedMeasurands)
                return false;
            if (null == _settings || null == _settings.AssignedMeasurands)
                return false;

            int index = 0;
            foreach (AssignedMeasurandHolder holder in AssignedMeasurands)
            {
                if (holder.MVCode.CommProtMvCode != _settings.AssignedMeasurands[index])
                {
                    return true;
                }
                index++;
            }
            
            return false;
        }
        
        /// <summary>
        /// Turns the edited holders back into protocol codes in display order; returns null when
        /// there is no edited list or the device reported none.
        /// </summary>
        private List<MVCode> GetAssignedMeasurandsFromUI()
        {
            if (null == AssignedMeasurands)
                return null;
            if (null == _settings || null == _settings.AssignedMeasurands)
                return null;

            List<MVCode> result = new List<MVCode>();
            foreach (AssignedMeasurandHolder holder in AssignedMeasurands)
            {
                result.Add(holder.MVCode.CommProtMvCode);
            }

            return result;
        }

        /*
         *  properties
         */

        public class AssignedMeasurandHolder
        {
            /// <summary>
            /// Position of the assignment, counted from 1 in the order the device reported the
            /// codes.
            /// </summary>
            int assignmentNumber;
            /// <summary>
            /// Code currently chosen for this position; the view edits it, and save reads its
            /// CommProtMvCode.
            /// </summary>
            wrapper.MVCode mvCode;

            public int AssignmentNumber
            {
                get { return assignmentNumber; }
                set { assignmentNumber = value; }
            }
            public wrapper.MVCode MVCode
            {
                get { return mvCode; }
                set { mvCode = value; }
            }
        }

        private bool _mayChangeContrastValue;
        public bool MayChangeContrastValue
        {
            get { return _mayChangeContrastValue; }
            // SetNotifyValue stores the value and raises a change notification so bound controls
            // update.
            set { SetNotifyValue(ref _mayChangeContrastValue, value); }
        }

        private bool _mayChangeBacklightBrightnessValue;
        public bool MayChangeBacklightBrightnessValue
        {
            get { return _mayChangeBacklightBrightnessValue; }
            set { SetNotifyValue(ref _mayChangeBacklightBrightnessValue, value); }
        }

        public bool MayChangeDisplayMode
        {
            get { return _mayChangeDisplayMode; }
            set { SetNotifyValue(ref _mayChangeDisplayMode, value); }
        }

        public bool MayChangeDisplayOrientation
        {
            get { return _mayChangeDisplayOrientation; }
            set { SetNotifyValue(ref _mayChangeDisplayOrientation, value); }
        }

        public bool MayChangeSwitchIntervalValue
        {
            get { return _mayChangeSwitchIntervalValue; }
            set { SetNotifyValue(ref _mayChangeSwitchIntervalValue, value); }
        }

        public bool MayChangeMeasurand
        {
            get { return _mayChangeMeasurand; }
            set { SetNotifyValue(ref _mayChangeMeasurand, value); }
        }

        public bool HasDisplayMode
        {
            get { return _hasDisplayMode; }
            set { SetNotifyValue(ref _hasDisplayMode, value); }
        }
        
        public bool HasDisplayOrientation
        {
            get { return _hasDisplayOrientation; }
            set { SetNotifyValue(ref _hasDisplayOrientation, value); }
        }
        
        public bool HasSwitchInterval
        {
            get { return _hasSwitchInterval; }
            set { SetNotifyValue(ref _hasSwitchInterval, value); }
        }
        
        public bool HasAssignedMeasurands
        {
            get { return _hasAssignedMeasurands; }
            set { SetNotifyValue(ref _hasAssignedMeasurands, value); }
        }
        
        public bool HasBacklight
        {
            get { return _hasBacklight; }
            set { SetNotifyValue(ref _hasBacklight, value); }
        }
        
        public bool HasBacklightBrightness
        {
            get { return _hasBacklightBrightness; }
            set { SetNotifyValue(ref _hasBacklightBrightness, value); }
        }
        
        public bool HasContrast
        {
            get { return _hasContrast; }
            set { SetNotifyValue(ref _hasContrast, value); }
        }
        
        public string DisplayModeLabel
        {
            get { return _displayModeLabel; }
            set { SetNotifyValue(ref _displayModeLabel, value); }
        }
        
        public string DisplayOrientationLabel
        {
            get { return _displayOrientationLabel; }
            set { SetNotifyValue(ref _displayOrientationLabel, value); }
        }
        
        public string SwitchIntervalLabel
        {
            get { return _switchIntervalLabel; }
            set { SetNotifyValue(ref _switchIntervalLabel, value); }
        }
        
        public string SwitchIntervalUnit
        {
            get { return _switchIntervalUnit; }
            set { SetNotifyValue(ref _switchIntervalUnit, value); }
        }
        
        public string AssignedMeasurandsLabel
        {
            get { return _assignedMeasurandsLabel; }
            set { SetNotifyValue(ref _assignedMeasurandsLabel, value); }
        }
        
        public string BacklightLabel
        {
            get { return _backlightLabel; }
            set { SetNotifyValue(ref _backlightLabel, value); }
        }
        
        public string BacklightBrightnessLabel
        {
            get { return _backlightBrightnessLabel; }
            set { SetNotifyValue(ref _backlightBrightnessLabel, value); }
        }
        
        public string BacklightBrightnessUnit
        {
            get { return _backlightBrightnessUnit; }
            set { SetNotifyValue(ref _backlightBrightnessUnit, value); }
        }
        
        public string ContrastLabel
        {
            get { return _contrastLabel; }
            set { SetNotifyValue(ref _contrastLabel, value); }
        }
        
        public string ContrastUnit
        {
            get { return _contrastUnit; }
            set { SetNotifyValue(ref _contrastUnit, value); }
        }
        
        public DisplaySettings Settings
        {
            get { return _settings; }
            set { SetNotifyValue(ref _settings, value); }
        }
        
        public ObservableCollection<EnumStringRepresentator> SupportedDisplayModes
        {
            get { return _supportedDisplayModes; }
            set { SetNotifyValue(ref _supportedDisplayModes, value); }
        }

        public ObservableCollection<EnumStringRepresentator> SupportedDisplayOrientations
        {
            get { return _supportedDisplayOrientations; }
            set { SetNotifyValue(ref _supportedDisplayOrientations, value); }
        }

        public EnumStringRepresentator SelectedDisplayMode
        {
            get { return _selectedDisplayMode; }
            set 
            { 
                // The alternating flag is derived after storing the selection, so bindings to both
                // properties see a consistent pair.
                SetNotifyValue(ref _selectedDisplayMode, value);

                // A mode counts as alternating when its enum name contains "alternating" in any
                // letter case; a null selection clears the flag.
                if (null != value)
                    IsAlternatingDisplayMode = value.Enm.ToString().IndexOf("alternating", StringComparison.OrdinalIgnoreCase) >= 0;
                else
                    IsAlternatingDisplayMode = false; 
            }
        }

        public EnumStringRepresentator SelectedDisplayOrientation
        {
            get { return _selectedDisplayOrientation; }
            set { SetNotifyValue(ref _selectedDisplayOrientation, value); }
        }

        /// <summary>
        /// indicates whether the selected display mode is an alternating one
        /// </summary>
        public bool IsAlternatingDisplayMode
        {
            get { return _isAlternatingDisplayMode; }
            set { SetNotifyValue(ref _isAlternatingDisplayMode, value); }
        }

        public double SwitchIntervalValue
        {
            get { return _switchIntervalValue; }
            // Bound to the edit field; getError checks this value's range and canSave compares it,
            // scaled by 1000, with the device value.
            set { SetNotifyValue(ref _switchIntervalValue, value); }
        }

        public ObservableCollection<milador.evvodor.wrapper.MVCode> SupportedMeasurands
        {
            get { return _supportedMeasurands; }
            set { SetNotifyValue(ref _supportedMeasurands, value); }
        }

        public ObservableCollection<AssignedMeasurandHolder> AssignedMeasurands
        {
            get { return _assignedMeasurands; }
            set { SetNotifyValue(ref _assignedMeasurands, value); }
        }

        public bool BacklightActive
        {
            get { return _backlightActive; }
            set { SetNotifyValue(ref _backlightActive, value); }
        }

        public int BacklightBrightnessValue
        {
            get { return _backlightBrightnessValue; }
            set { SetNotifyValue(ref _backlightBrightnessValue, value); }
        }

        public int ContrastValue
        {
            get { return _contrastValue; }
            set { SetNotifyValue(ref _contrastValue, value); }
        }

        public string ButtonSave
        {
            get { return _ButtonSave; }
            set { SetNotifyValue(ref _ButtonSave, value); }
        }

        public string WarningText
        {
            get { return _warningText; }
            set { SetNotifyValue(ref _warningText, value); }
        }

        /*
         * commands
         * 
         */

        public ICommand SaveCommand
        {
            get
            {
                // Created once on first access, so the view always binds to the same command
                // instance.
                if (null == _saveCommand)
                    _saveCommand =
                        new RelayCommand((a) => save(), (b) => canSave());
                return _saveCommand;
            }
        }

        /// <summary>
        /// Copies only those values the device originally reported into the settings object, so
        /// settings absent on the device stay null when sent. Because Settings and _settings are
        /// the same object, canSave reports no change afterwards until the user edits again.
        /// </summary>
        private void save()
        {
            // The selection check keeps a mode the view could not preselect from being overwritten
            // with null.
            if (null != _settings.DisplayMode && null != SelectedDisplayMode)
                Settings.DisplayMode = (DisplayMode)SelectedDisplayMode.Enm;
            if (null != _settings.DisplayOrientation && null != SelectedDisplayOrientation)
                Settings.DisplayOrientation = (DisplayOrientation)SelectedDisplayOrientation.Enm;
            // Scaled back by 1000 and truncated to int, so 2.5 becomes 2500 and 2.5004 also
            // becomes 2500.
            if (null != _settings.SwitchInterval)
                Settings.SwitchInterval = (int)(SwitchIntervalValue * 1000);
            if (null != _settings.AssignedMeasurands)
                Settings.AssignedMeasurands = GetAssignedMeasurandsFromUI();
            if (null != _settings.BacklightActive)
                Settings.BacklightActive = BacklightActive;
            if (null != _settings.BacklightBrightness)
                Settings.BacklightBrightness = BacklightBrightnessValue;
            if (null != _settings.Contrast)
                Settings.Contrast = ContrastValue;

            // The device write runs off the UI thread; canSave stays false while the worker runs,
            // which blocks a second save.
            startBackgroundWorker(_settings);
        }

        /// <summary>
        /// Enabled only when no worker is running and no property has a validation error. At least
        /// one setting the device reported must also differ from its stored value.
        /// </summary>
        private bool canSave()
        {
            return 
                !isBgwRunning() 
                && !HasErrors 
                && 
                (
                    (null != _settings.DisplayMode && null != SelectedDisplayMode && (DisplayMode)SelectedDisplayMode.Enm != _settings.DisplayMode)
                    ||
                    (null != _settings.DisplayOrientation && null != SelectedDisplayOrientation && (DisplayOrientation)SelectedDisplayOrientation.Enm != _settings.DisplayOrientation)
                    ||
                    (null != _settings.SwitchInterval && (int)(SwitchIntervalValue * 1000) != _settings.SwitchInterval)
                    ||
                    ((null != _settings.AssignedMeasurands && HaveAssignedMeasurandsChanged()))
                    ||
                    (null != _settings.BacklightActive && BacklightActive != _settings.BacklightActive)
                    ||
                    (null != _settings.BacklightBrightness && BacklightBrightnessValue != _settings.BacklightBrightness)
                    ||
                    (null != _settings.Contrast && ContrastValue != _settings.Contrast)
                )
            ;
        }

        /*
         * error handling
         * 
         */

        protected override object getError(String columnName)
        {
            // Returns a localized error for a property out of range and null when it is valid;
            // properties not listed are never in error.
            switch (columnName)
            {
                // The interval is checked in the scaled units shown in the view, so the bounds
                // apply to the value before it is multiplied by 1000.
                case "SwitchIntervalValue":
                    double switchIntervalMin = 0;       // 0s
                    double switchIntervalMax = 30000;
                    if (SwitchIntervalValue < switchIntervalMin)
                        return CultureAwareString.Create("error.entered.value.below.min", switchIntervalMin.ToString("0.##"));
                    if (SwitchIntervalValue > switchIntervalMax)
                        return CultureAwareString.Create("error.entered.value.above.max", switchIntervalMax.ToString("0.##"));
                    break;

                // Brightness is an integer, compared against bounds stored as double; 101 fails
                // the upper check and -1 the lower.
                case "BacklightBrightnessValue":
                    double backlightBrightnessMin = 0;     // 0%
                    double backlightBrightnessMax = 100;   // 100%
                    if (BacklightBrightnessValue < backlightBrightnessMin)
                        return CultureAwareString.Create("error.entered.value.below.min", backlightBrightnessMin.ToString("0.##"));
                    if (BacklightBrightnessValue > backlightBrightnessMax)
                        return CultureAwareString.Create("error.entered.value.above.max", backlightBrightnessMax.ToString("0.##"));
                    break;

                // Contrast follows the same rule as brightness: any integer from 0 to 100
                // inclusive passes.
                case "ContrastValue":
                    double contrastMin = 0;     // 0%
                    double contrastMax = 100;   // 100%
                    if (ContrastValue < contrastMin)
                        return CultureAwareString.Create("error.entered.value.below.min", contrastMin.ToString("0.##"));
                    if (ContrastValue > contrastMax)
                        return CultureAwareString.Create("error.entered.value.above.max", contrastMax.ToString("0.##"));
                    break;

                default:
                    break;
            }

            // Null here tells the validation base that the property has no error.
            return null;
        }
    }
}
