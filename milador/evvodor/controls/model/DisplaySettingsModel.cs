/*
 * Backs a display-settings page for one device: it loads the device's display settings once at
 * construction, turns XML configuration attributes into visibility flags, combobox lists and a
 * measurand list in ParseXmlConfig, and sends edits back from a background worker. ParseXmlConfig
 * must run before anything else that reads the stored navigator: BuildSupportedMeasurands and the
 * language-change handler depend on it, and both the limit-bar decision and the display-mode
 * selection made there feed into the measurand list. The shared Settings object is both the
 * baseline that canSave compares the UI against and the object that save overwrites and hands to
 * the worker. Limit-bar limits and on/off state travel separately as process parameters. The
 * nested holder class carries one assigned measurand slot, its position number and its per-mode
 * visibility.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using System.Xml.XPath;
using milador.core;
using milador.evvodor.culture;
using milador.evvodor.loaddata.customcontrolfactories;
using milador.evvodor.viewTypes;
using milador.evvodor.wrapper;
using QuaviTra;
using QuaviTra.CommProt;
using QuaviTra.DataTypeConverter;
using QuaviTra.Measurement;
using ByteConverter = QuaviTra.DataTypeConverter.ByteConverter;
using MVCode = QuaviTra.Measurement.MVCode;

namespace milador.evvodor.controls.model
{
    /// <summary>
    /// DisplaySettingsModel
    /// </summary>
    public class DisplaySettingsModel : ACustomControlModel
    {
        #region Fields

        /// <summary>
        /// XML node of this control's configuration, stored by ParseXmlConfig;
        /// BuildSupportedMeasurands reads its attributes, and the language handler treats null here
        /// as "not parsed yet" and does nothing.
        /// </summary>
        private XPathNavigator _stdnavi;
        private XPathNavigator _rootNavigator;

        // flags
        private string _selectedApplication;
        /// <summary>
        /// The MayChange flags are assigned directly at the end of ParseXmlConfig, bypassing the
        /// property setters, so no change notification is raised for that initial load.
        /// </summary>
        private bool _mayChangeDisplayMode;
        private bool _mayChangeDisplayOrientation;
        private bool _mayChangeSwitchIntervalValue;
        private bool _mayChangeMeasurand;
        private bool _mayChangeBacklightBrightnessValue;
        private bool _mayChangeContrastValue;
        /// <summary>
        /// The Has flags are true only when the device reported a value for that setting and the
        /// configuration does not hide it; save and canSave skip every section whose flag is false.
        /// </summary>
        private bool _hasDisplayMode;
        private bool _hasDisplayOrientation;
        private bool _hasSwitchInterval;
        private bool _hasAssignedMeasurands;
        private bool _hasBacklight;
        private bool _hasBacklightBrightness;
        private bool _hasContrast;
        /// <summary>
        /// Comes from the SupportsLimitBar attribute but is cleared again when the device reads for
        /// application mode or limit-bar state fail; the ShowLimitBar and IsLimitBarOn getters AND
        /// their own fields with this.
        /// </summary>
        private bool _supportsLimitBar;
        /// <summary>
        /// Raw requested visibility; the ShowLimitBar getter only reports it while
        /// _supportsLimitBar is also true.
        /// </summary>
        private bool _showLimitBar;

        // labels
        private string _displayModeLabel;
        /// <summary>
        /// The label and unit strings are filled through the localized-string registrations made in
        /// the constructor, keyed by these properties' names.
        /// </summary>
        private string _displayOrientationLabel;
        private string _switchIntervalLabel;
        private string _switchIntervalUnit;
        private string _assignedMeasurandsLabel;
        private string _backlightLabel;
        private string _backlightBrightnessLabel;
        private string _backlightBrightnessUnit;
        private string _contrastLabel;
        private string _contrastUnit;
        private string _limitBarLabel;
        private string _limitBarShowLabel;
        /// <summary>
        /// Limit-bar on/off as read from the first byte of a process parameter during
        /// ParseXmlConfig, and written back with the same parameter address in _bgw_DoWork.
        /// </summary>
        private bool _isLimitBarOn;
        private string _limitBarUnit;
        private string _limitBarLowerLimitLabel;
        /// <summary>
        /// Limits are held in the unit of the first assigned measurand; conversion to and from the
        /// device's basic unit happens only when reading in the MVCode handler and when writing in
        /// _bgw_DoWork.
        /// </summary>
        private double _limitBarLowerLimit;
        private string _limitBarUpperLimitLabel;
        private double _limitBarUpperLimit;

        // settings
        private QuaviTra.CommProt.DisplaySettings _settings;
        /// <summary>
        /// Enum values wrapped in EnumStringRepresentator so the comboboxes get display strings;
        /// Enm on each item holds the original enum value to cast back.
        /// </summary>
        private ObservableCollection<EnumStringRepresentator> _supportedDisplayModes;
        private ObservableCollection<EnumStringRepresentator> _supportedDisplayOrientations;
        private EnumStringRepresentator _selectedDisplayMode;
        private EnumStringRepresentator _selectedDisplayOrientation;
        private bool _isAlternatingDisplayMode;
        /// <summary>
        /// Held in seconds while the device stores milliseconds: ParseXmlConfig divides by 1000 and
        /// save multiplies back, so 2500 ms appears as 2.5.
        /// </summary>
        private double _switchIntervalValue;
        /// <summary>
        /// Always starts with a wrapper for the default MVCode, followed by the configured and
        /// added codes, sorted unless the configuration forces its own order.
        /// </summary>
        private ObservableCollection<milador.evvodor.wrapper.MVCode> _supportedMeasurands;
        /// <summary>
        /// Position matters: entry i is compared with and saved into
        /// Settings.AssignedMeasurands[i], and AssignmentNumber is i + 1.
        /// </summary>
        private ObservableCollection<AssignedMeasurandHolder> _assignedMeasurands;
        private bool _backlightActive;
        private int _backlightBrightnessValue;
        private int _contrastValue;

        // buttons
        private string _ButtonSave;
        private string _warningText;
        /// <summary>
        /// Created lazily by the SaveCommand getter and then reused.
        /// </summary>
        private RelayCommand _saveCommand;
        #endregion

        #region constructors

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="name">Name of the tabpage</param>
        /// <param name="baseVisibility">(enabled,disabled)</param>
        public DisplaySettingsModel(string name, bool baseVisibility) : base(name, baseVisibility)
        {
            // Each call pairs a culture key with the name of the property of this class that shows
            // its text.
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
            AddLocalizedString("displaysettings.limitbar.label", "LimitBarLabel");
            AddLocalizedString("displaysettings.limitbar.show.label", "LimitBarShowLabel");
            AddLocalizedString("displaysettings.limitbar.lower.label", "LimitBarLowerLimitLabel");
            AddLocalizedString("displaysettings.limitbar.upper.label", "LimitBarUpperLimitLabel");
            AddLocalizedString("displaysettings.warning", "WarningText");

            ReThrowErrors = false;
            // Settings are read once here; without a device _settings stays null and
            // ParseXmlConfig later returns false.
            if (Device != null)
            {
                _settings = Device.Port.GetDisplaySettings(Device);
            }

            // Lets measurand display texts be rebuilt after a language switch; see
            // CultureLoader_LanguageChanged.
            CultureLoader.Instance.LanguageChanged += CultureLoader_LanguageChanged;
        }

        /// <summary>
        /// CultureLoader_LanguageChanged
        /// </summary>
        /// <param name="cl"></param>
        private void CultureLoader_LanguageChanged(CultureLoader cl)
        {
            // Before ParseXmlConfig has stored a navigator, BuildSupportedMeasurands would
            // dereference null, so the event is ignored.
            if (_stdnavi == null)
            {
                return;
            }

            // Rebuilds both measurand lists from the stored configuration and from Settings, so
            // any unsaved edits to the assigned measurands are replaced by the values last loaded
            // or saved.
            BuildSupportedMeasurands();
            OnPropertyChanged("SupportedMVCodes");
        }

        #endregion

        #region methods

        /// <summary>
        /// ParseXmlConfig
        /// </summary>
        /// <param name="stdnavi"></param>
        /// <returns></returns>
        public override bool ParseXmlConfig(XPathNavigator stdnavi, XPathNavigator rootNavigator)
        {
            // check if device or commProtDevice is null
            if (Device == null || Device.CommProtDevice == null || Settings == null)
            {
                // No flag, list or value is set on this path, so the page keeps every section
                // hidden.
                return false;
            }

            // save stdnavi and get attributes
            _stdnavi = stdnavi;
            // Must be stored before BuildSupportedMeasurands runs further down, because that
            // method reads from _stdnavi.
            _rootNavigator = rootNavigator;

            // display mode
            HasDisplayMode = Settings.DisplayMode.HasValue && !stdnavi.GetAttributeAsBool("HideDisplayMode");
            // Shown only if the device reports a display mode and the HideDisplayMode attribute is
            // not true.
            if (HasDisplayMode)
            {
                List<DisplayMode> supportedModesCommProt;
                List<string> headersDisplayModes;

                // Reads the SupportedModes attribute as a list of DisplayMode values; the second
                // out list is not used by this method.
                stdnavi.GetAttributeAsEnumList("SupportedModes", out supportedModesCommProt, out headersDisplayModes);

                // convert to class with string type (wird von combobox verwendet)
                ObservableCollection<EnumStringRepresentator> supportedModesWrp = new ObservableCollection<EnumStringRepresentator>();
                foreach (DisplayMode mode in supportedModesCommProt)
                {
                    supportedModesWrp.Add(new EnumStringRepresentator(mode));
                }

                SupportedDisplayModes = supportedModesWrp;
                // Preselects the device's current mode, or null when that mode is not in the
                // configured list; the setter also updates the alternating and limit-bar flags,
                // while the measurand visibility is applied later, once AssignedMeasurands is
                // built.
                SelectedDisplayMode = _supportedDisplayModes.FirstOrDefault(x => (DisplayMode)x.Enm == Settings.DisplayMode);
            }

            // display orientation
            HasDisplayOrientation = Settings.DisplayOrientation.HasValue && !stdnavi.GetAttributeAsBool("HideDisplayOrientation");
            // Same pattern as the display mode, but there is no fallback below: an orientation
            // missing from the list leaves the selection null.
            if (HasDisplayOrientation)
            {
                List<DisplayOrientation> supportedOrientationsCommProt;

                stdnavi.GetAttributeAsEnumList("SupportedOrientations", out supportedOrientationsCommProt);

                // convert to class with string type (wird von combobox verwendet)
                ObservableCollection<EnumStringRepresentator> supportedOrientationsWrp = new ObservableCollection<EnumStringRepresentator>();
                foreach (DisplayOrientation orientation in supportedOrientationsCommProt)
                {
                    supportedOrientationsWrp.Add(new EnumStringRepresentator(orientation));
                }

                SupportedDisplayOrientations = supportedOrientationsWrp;
                // A null selection here makes save and canSave skip the orientation, since both
                // require a selected item.
                SelectedDisplayOrientation = _supportedDisplayOrientations.FirstOrDefault(x => (DisplayOrientation)x.Enm == Settings.DisplayOrientation);
            }

            //switch interval
            HasSwitchInterval = Settings.SwitchInterval.HasValue && !stdnavi.GetAttributeAsBool("HideSwitchInterval");
            if (HasSwitchInterval)
            {
                // Device milliseconds to seconds, e.g. 5000 becomes 5.0; the ?? 0 only matters if
                // HasSwitchInterval was forced true without a value.
                SwitchIntervalValue = (Settings.SwitchInterval ?? 0) / 1000.0;
            }

            // The limit-bar branch below can turn this back off if the device does not answer.
            SupportsLimitBar = stdnavi.GetAttributeAsBool("SupportsLimitBar");

            // check if limit bar configured, application mode set & supports LimitBar
            if (SupportsLimitBar)
            {
                byte modeConfig;
                // The application mode is a bit field read from the device; failure to read it
                // disables the whole limit-bar part.
                if (Device.Port.GetModeConfiguration(Device, EE31ModeConfig.Index.APPLICATION, out modeConfig))
                {
                    _selectedApplication = "Application";
                    // Appends the index of the lowest set bit, e.g. modeConfig 0x0C gives
                    // "Application2"; when no bit is set the name stays "Application" with no
                    // number.
                    for (byte i = 0; i < 8; i++)
                    {
                        if ((modeConfig & (1 << i)) == 1 << i)
                        {
                            _selectedApplication += i;
                            break;
                        }
                    }

                    // check the application node used to get supported modes
                    List<DisplayMode> supportedModesCommProt;
                    // Reads the application-specific list, e.g. attribute
                    // SupportedModes_Application2, and replaces any list built above, even when
                    // HasDisplayMode is false.
                    stdnavi.GetAttributeAsEnumList("SupportedModes_" + _selectedApplication, out supportedModesCommProt);

                    // convert to class with string type (wird von combobox verwendet)
                    ObservableCollection<EnumStringRepresentator> supportedModesWrp = new ObservableCollection<EnumStringRepresentator>();
                    foreach (DisplayMode mode in supportedModesCommProt)
                    {
                        supportedModesWrp.Add(new EnumStringRepresentator(mode));
                    }

                    SupportedDisplayModes = supportedModesWrp;

                    // sets the display modes combobox on the right display mode - first element as fallback
                    SelectedDisplayMode = _supportedDisplayModes.FirstOrDefault(x => (DisplayMode)x.Enm == Settings.DisplayMode) ?? _supportedDisplayModes.First();

                    // try to read the limitbar state
                    byte[] recBuf;
                    // Reads the limit-bar on/off parameter; the same address is written with a
                    // single byte in _bgw_DoWork.
                    if (Device.Port.GetProcessParameter(Device, 0x7, 0x4, 0x00, 0x400, out recBuf))
                    {
                        // An empty reply counts as off; any nonzero first byte counts as on.
                        IsLimitBarOn = recBuf.Length > 0 && recBuf[0] != 0;
                    }
                    else
                    {
                        // hide the general part for limit bar
                        SupportsLimitBar = false;
                    }
                }
                else
                {
                    // hide the general part for limit bar
                    SupportsLimitBar = false;
                }
            }

            // build use of MVCodes
            BuildSupportedMeasurands(); // fire events, parse xml attributes and fill graphical UI for supported MVCodes

            // backlight
            HasBacklight = Settings.BacklightActive.HasValue && !stdnavi.GetAttributeAsBool("HideBacklight");
            if (HasBacklight)
            {
                // The ?? false only guards the case where HasBacklight was true without a device
                // value.
                BacklightActive = Settings.BacklightActive ?? false;
            }
            
            // override standard BkSupportHasBacklight if Attribute is existing - can be used to handle assignment of former StandardMV
            string overrideStdBKAndLLAttr = stdnavi.GetAttributeAsString("OverrideHasBacklight", null, string.Empty);
            // A non-blank OverrideHasBacklight attribute replaces the flag computed above, in
            // either direction; it is applied before the brightness check, which depends on
            // HasBacklight.
            if (!string.IsNullOrWhiteSpace(overrideStdBKAndLLAttr))
            {
                // If the override turns the flag on while the device had no backlight value,
                // BacklightActive stays at its default false, and save then skips it because the
                // device value is null.
                HasBacklight = overrideStdBKAndLLAttr.ToBool(false);
            }

            // backlight brightness
            HasBacklightBrightness = HasBacklight && Settings.BacklightBrightness.HasValue && !stdnavi.GetAttributeAsBool("HideBacklightBrightness");
            if (HasBacklightBrightness)
            {
                BacklightBrightnessValue = Settings.BacklightBrightness ?? 0;
            }

            // contrast
            HasContrast = Settings.Contrast.HasValue && !stdnavi.GetAttributeAsBool("HideContrast");
            if (HasContrast)
            {
                ContrastValue = Settings.Contrast ?? 0;
            }



            // MayChange flags
            _mayChangeDisplayMode = stdnavi.GetAttributeAsBool("MayChangeDisplayMode");
            _mayChangeDisplayOrientation = stdnavi.GetAttributeAsBool("MayChangeDisplayOrientation");
            _mayChangeSwitchIntervalValue = stdnavi.GetAttributeAsBool("MayChangeSwitchIntervalValue");
            _mayChangeMeasurand = stdnavi.GetAttributeAsBool("MayChangeMeasurand");
            _mayChangeBacklightBrightnessValue = stdnavi.GetAttributeAsBool("MayChangeBacklightBrightnessValue", false);
            _mayChangeContrastValue = stdnavi.GetAttributeAsBool("MayChangeContrastValue", false);

            return true;
        }

        /// <summary>
        /// build use of MVCodes
        /// </summary>
        private void BuildSupportedMeasurands()
        {
            // measurands
            List<MVCode> supportedMVCodes;
            // The application-specific list is only used when the limit bar survived the device
            // checks and an application name was built.
            if (SupportsLimitBar && !string.IsNullOrEmpty(_selectedApplication))
            {
                _stdnavi.GetAttributeAsEnumList("SupportedMVCodes_" + _selectedApplication, out supportedMVCodes);
            }
            else
            {
                _stdnavi.GetAttributeAsEnumList("SupportedMVCodes", out supportedMVCodes);
            }

            // forceOrder keeps the configured order; otherwise the list is sorted by display text
            // further down.
            bool forceOrder = _stdnavi.GetAttributeAsBool("SupportedMVCodesForceOrder", false);
            bool addMeasuredMVCodes = _stdnavi.GetAttributeAsBool("SupportedMVCodes_AddMeasuredMVCodes", false);
            // Defaults to true, so unless the configuration says otherwise every code of each
            // measured code's class is added, and addMeasuredMVCodes then has no effect.
            bool addMeasuredMVCodes_AllOfMVClass = _stdnavi.GetAttributeAsBool("SupportedMVCodes_AddMeasuredMVCodes_AllOfMVClass", true);
            // Local copy that is cleared after the first holder, so only the first assigned
            // measurand gets the limit-bar handler.
            bool supportsLimitBar = SupportsLimitBar;

            // Needs the device to report assigned measurands and the HideAssignedMeasurands
            // attribute not to be true.
            HasAssignedMeasurands = Settings.AssignedMeasurands != null && !_stdnavi.GetAttributeAsBool("HideAssignedMeasurands");
            if (HasAssignedMeasurands)
            {
                // Numbers start at 1; UpdateListVisibility uses them to decide which slots each
                // mode shows.
                int asgnNbr = 1;
                ObservableCollection<AssignedMeasurandHolder> assignedMeasurands = new ObservableCollection<AssignedMeasurandHolder>();
                foreach (MVCode item in Settings.AssignedMeasurands)
                {
                    // newMvCode may be replaced below, so the holder can end up different from the
                    // device value and canSave then reports a change.
                    MVCode newMvCode = item;

                    // fallback, used if n-1 is added... measurand selection (leads to EMA-7090) (first used on MI420-DMX)
                    if (!supportedMVCodes.Contains(newMvCode))
                    {
                        if (SupportsLimitBar)
                        {
                            // With the limit bar, an unsupported code is swapped for the first
                            // supported code not already assigned; e.g. supported {A, B, C} and
                            // assigned {X, A} turns X into B.
                            var newMvCode2 = supportedMVCodes.Except(Settings.AssignedMeasurands).FirstOrDefault();
                            // When every supported code is already assigned, FirstOrDefault yields
                            // the default value and the first supported code is taken instead;
                            // First throws if the supported list is empty.
                            newMvCode = newMvCode2 != 0 ? newMvCode2 : supportedMVCodes.First();
                        }
                        else
                        {
                            // Without the limit bar the unknown code is kept and appended to the
                            // supported list, so the combobox can still show it.
                            supportedMVCodes.Add(newMvCode);
                        }
                    }

                    AssignedMeasurandHolder assignedMvc = new AssignedMeasurandHolder() { AssignmentNumber = asgnNbr };
                    asgnNbr++;

                    // register eventhandler for handling the ReadProcessData - especially used for HD401-DMX with LimitBar
                    if (supportsLimitBar)
                    {
                        // The handler is attached before MVCode is set on the next lines, so it
                        // runs right away for the initial value and loads the limit-bar unit and
                        // limits.
                        assignedMvc.MVCodeChanged += DisplaySettingsModel_MeasurandMVCodeChanged;
                        supportsLimitBar = false; // so the event will only be fired for the first/displayed MVCode
                    }

                    // Setting MVCode raises MVCodeChanged only when SetNotifyValue reports a
                    // change, which a fresh holder always does for its first value.
                    assignedMvc.MVCode = milador.evvodor.wrapper.MVCode.FromCommProtMvCode(newMvCode);
                    assignedMeasurands.Add(assignedMvc);
                }

                // The AssignedMeasurands setter then applies UpdateListVisibility for the
                // currently selected display mode.
                AssignedMeasurands = assignedMeasurands;
            }

            // if list of supported MVCodes is missing some elements (for example the measurands which can
            //   be measured)
            bool supportsAtLeastOne = addMeasuredMVCodes || addMeasuredMVCodes_AllOfMVClass;
            if (supportsAtLeastOne && Device.CommProtDevice.MVCodesMeasured != null && !SupportsLimitBar)
            {
                foreach (MVCode item in Device.CommProtDevice.MVCodesMeasured)
                {
                    if (addMeasuredMVCodes_AllOfMVClass)
                    {
                        // Adds every code of the measured code's class, e.g. one measured
                        // temperature code pulls in all temperature codes, skipping ones already
                        // listed.
                        IEnumerable<MVCode> allOfClass = MVEnumerator.GetCodesOfClass(MVEnumerator.GetClass(item));
                        foreach (MVCode mvCode in allOfClass)
                        {
                            if (!supportedMVCodes.Contains(mvCode))
                            {
                                supportedMVCodes.Add(mvCode);
                            }
                        }
                    }
                    else
                    {
                        // only MVCodes sent from device
                        if (addMeasuredMVCodes && !supportedMVCodes.Contains(item))
                        {
                            // Only the exact codes the device measures are added when the
                            // whole-class option is off.
                            supportedMVCodes.Add(item);
                        }
                    }
                }
            }

            // now convert the commProt MVCodes to GUI MVCodes
            List<milador.evvodor.wrapper.MVCode> supportedMeasurandsTmp = new List<milador.evvodor.wrapper.MVCode>();
            foreach (QuaviTra.Measurement.MVCode item in supportedMVCodes)
            {
                // The default code is skipped here because a single default entry is placed at the
                // head of the final list.
                if (item != default(QuaviTra.Measurement.MVCode))
                {
                    supportedMeasurandsTmp.Add(milador.evvodor.wrapper.MVCode.FromCommProtMvCode(item));
                }
            }

            if (!forceOrder)
            {
                // Alphabetical by display text with null texts first; string.CompareTo compares
                // using the current culture, so the order can differ by language.
                supportedMeasurandsTmp.Sort(delegate (milador.evvodor.wrapper.MVCode a, milador.evvodor.wrapper.MVCode b)
                {
                    if ((a.StringRepresentation == null) && (b.StringRepresentation == null))
                    {
                        return 0;
                    }

                    if (a.StringRepresentation == null)
                    {
                        return -1;
                    }

                    if (b.StringRepresentation == null)
                    {
                        return 1;
                    }

                    return a.StringRepresentation.CompareTo(b.StringRepresentation);
                });
            }

            ObservableCollection<milador.evvodor.wrapper.MVCode> supportedMeasurands = new ObservableCollection<milador.evvodor.wrapper.MVCode>();
            // The default entry always comes first, ahead of the sorted items, whether or not
            // forceOrder is set.
            supportedMeasurands.Add(milador.evvodor.wrapper.MVCode.FromCommProtMvCode(default(QuaviTra.Measurement.MVCode)));
            foreach (milador.evvodor.wrapper.MVCode item in supportedMeasurandsTmp)
            {
                supportedMeasurands.Add(item);
            }
            
            // Replaces the whole collection, and the setter raises the change notification for
            // SupportedMeasurands.
            SupportedMeasurands = supportedMeasurands;
        }

        /// <summary>
        /// DisplaySettingsModel_MeasurandMVCodeChanged
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DisplaySettingsModel_MeasurandMVCodeChanged(object sender, EventArgs e)
        {
            // Only the first assigned measurand's holder is subscribed, so this reacts to changes
            // of the monitored measurand.
            if (sender != null && sender is AssignedMeasurandHolder)
            {
                AssignedMeasurandHolder holder = sender as AssignedMeasurandHolder;
                // A default code means no measurand is selected; that falls through to the end and
                // hides the limit bar.
                if (holder.MVCode.CommProtMvCode != default(MVCode))
                {
                    // set unit
                    LimitBarUnit = holder.MVCode.MvUnit.StringRepresentation;

                    // show limitbar
                    ShowLimitBar = (DisplayMode)SelectedDisplayMode.Enm == DisplayMode.LimitBar;

                    // try to read process parameters
                    MVCode basicUnit = GetBasicUnitForProcessParameterGet(holder.MVCode.CommProtMvCode);
                    byte[] recBuf;
                    // A valid reply holds exactly two 4-byte floats in the basic unit, the lower
                    // limit at offset 0 and the upper at offset 4; any other length hides the
                    // limit bar.
                    if (Device.Port.GetProcessParameter(Device, 0x7, 0x4, (byte)basicUnit, 0x500, out recBuf) && recBuf.Length == 8)
                    {
                        // Converted from the basic unit into the selected measurand's unit, so the
                        // edit fields show values in the unit the user picked.
                        LimitBarLowerLimit = GetLimitForProcessParameterGet(ByteConverter.ToFloat(recBuf, 0, false), basicUnit, holder.MVCode.CommProtMvCode);
                        LimitBarUpperLimit = GetLimitForProcessParameterGet(ByteConverter.ToFloat(recBuf, 4, false), basicUnit, holder.MVCode.CommProtMvCode);
                    }
                    else
                    {
                        // hide
                        ShowLimitBar = false;
                    }

                    // Returning skips the default hide below, which only applies to an invalid
                    // sender or a default code.
                    return;
                }
            }

            // default - hide
            ShowLimitBar = false;
        }
        #region UnitConversions

        /// <summary>
        /// Get the basic unit which has to be used in the process parameter telegram for getting limits for the passed unit
        /// </summary>
        /// <param name="unit">Unit which will be passed to the GetLimitForProcessParameterGet method</param>
        /// <returns></returns>
        private MVCode GetBasicUnitForProcessParameterGet(QuaviTra.Measurement.MVCode unit)
        {
            // Folds several units of one quantity onto a single basic unit, e.g. MV_U_TEMP3 and
            // MV_U_TEMP_DIFF both map to MV_U_TEMP2_K; any unit not listed passes through
            // unchanged.
            switch (unit)
            {
                case QuaviTra.Measurement.MVCode.MV_U_FLOW1: // l/s
                case QuaviTra.Measurement.MVCode.MV_U_FLOW2: // l/min
                case QuaviTra.Measurement.MVCode.MV_U_FLOW4: // l/h
                case QuaviTra.Measurement.MVCode.MV_U_FLOW5: // l/d
                    return QuaviTra.Measurement.MVCode.MV_U_FLOW3;

                case QuaviTra.Measurement.MVCode.MV_U_PRESSURE: // bar
                    return QuaviTra.Measurement.MVCode.MV_U_PRESSURE_PA;

                case QuaviTra.Measurement.MVCode.MV_U_TEMP2: // °C
                case QuaviTra.Measurement.MVCode.MV_U_TEMP3: // °F
                case QuaviTra.Measurement.MVCode.MV_U_TEMP_DIFF: // °C diff
                case QuaviTra.Measurement.MVCode.MV_U_TEMP_DIFF_K: // K diff
                    return QuaviTra.Measurement.MVCode.MV_U_TEMP2_K;

                case QuaviTra.Measurement.MVCode.MV_U_WINDSPEED: // m/h
                    return QuaviTra.Measurement.MVCode.MV_U_WINDSPEED_MS;

                default:
                    return unit;
            }
        }

        /// <summary>
        /// Converts a limit read from the device out of valueUnit into convertUnit through
        /// MeasValue, widening the float to a double.
        /// </summary>
        private double GetLimitForProcessParameterGet(float value, MVCode valueUnit, MVCode convertUnit)
        {
            return new MeasValue(valueUnit, MVOrigin.MES, value, convertUnit, false).Value;
        }

        /// <summary>
        /// Reverse of the read path: converts a UI limit from the measurand's unit to its basic
        /// unit, narrows it to float and returns the basic unit so the caller can put it in the
        /// request.
        /// </summary>
        private float GetLimitForProcessParameterSet(double value, MVCode valueUnit, out MVCode convertUnit)
        {
            convertUnit = GetBasicUnitForProcessParameterGet(valueUnit);
            return (float)new MeasValue(valueUnit, MVOrigin.MES, value, convertUnit, false).Value;
        }
        #endregion

        /// <summary>
        /// dispose
        /// </summary>
        protected override void dispose()
        {
            // nothing to do
        }

        /// <summary>
        /// Creates the factory for this control
        /// </summary>
        /// <returns></returns>
        public override ACustomControlFactory GetNewFactory()
        {
            // Gives the loading code the factory that builds this page.
            return new milador.evvodor.loaddata.customcontrolfactories.DisplaySettings();
        }

        #region background worker

        /// <summary>
        /// worker thread
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected override void _bgw_DoWork(object sender, DoWorkEventArgs e)
        {
            // The argument is the Settings object handed over by save; anything else skips the
            // display-settings write but still runs the limit-bar part.
            QuaviTra.CommProt.DisplaySettings settings = e.Argument as QuaviTra.CommProt.DisplaySettings;
            if (Device != null && Device.Port != null && settings != null)
            {
                // Writes the whole display-settings object in one call.
                Device.Port.SetDisplaySettings(Device, settings);
            }

            // limit bar config
            if (SupportsLimitBar && AssignedMeasurands.Count > 0)
            {
                MVCode unitToMonitor = AssignedMeasurands[0].MVCode.CommProtMvCode;
                // Enabled only with a real measurand, LimitBar as the selected mode (ShowLimitBar)
                // and the on checkbox set; the limits below are still written when it ends up
                // disabled.
                bool activate = unitToMonitor != default(MVCode) && ShowLimitBar && IsLimitBarOn;

                // set limits for selected MVCode
                if (unitToMonitor != default(MVCode))
                {
                    MVCode basicUnit;
                    MVCode consideredUnit;
                    byte[] sendBuf;
                    // Both calls derive the same basic unit from unitToMonitor, so consideredUnit
                    // and basicUnit are equal; basicUnit is the one put into the request.
                    float upperLimit = GetLimitForProcessParameterSet(LimitBarUpperLimit, unitToMonitor, out consideredUnit);
                    float lowerLimit = GetLimitForProcessParameterSet(LimitBarLowerLimit, unitToMonitor, out basicUnit);
                    // Same 8-byte layout that the MVCode handler reads: lower limit at offset 0,
                    // upper at offset 4.
                    sendBuf = new byte[8];
                    ByteConverter.CopyToArray(lowerLimit, sendBuf, 0);
                    ByteConverter.CopyToArray(upperLimit, sendBuf, 4);
                    Device.Port.SetProcessParameter(Device, 0x7, 0x4, (byte)basicUnit, 0x500, sendBuf);
                }

                // enable / disable limit bar
                Device.Port.SetProcessParameter(Device, 0x7, 0x4, 0x00, 0x400, new[] { (byte)(activate ? 1 : 0) });
            }
            // Result is true whatever the outcome of the port calls above.
            e.Result = true;
        }

        #endregion
        #endregion

        #region properties


        #region flags

        /// <summary>
        /// True if the display mode can be changed by the user
        /// </summary>
        public bool MayChangeDisplayMode
        {
            get
            {
                // Set at the end of ParseXmlConfig from MayChangeDisplayMode; the setter is the
                // only path that notifies.
                return _mayChangeDisplayMode;
            }
            set
            {
                SetNotifyValue(ref _mayChangeDisplayMode, value, "MayChangeDisplayMode");
            }
        }

        /// <summary>
        /// True if the display orientation can be changed by the user
        /// </summary>
        public bool MayChangeDisplayOrientation
        {
            get
            {
                return _mayChangeDisplayOrientation;
            }
            set
            {
                SetNotifyValue(ref _mayChangeDisplayOrientation, value, "MayChangeDisplayOrientation");
            }
        }

        /// <summary>
        /// True if the switch interval time can be changed by the user
        /// </summary>
        public bool MayChangeSwitchIntervalValue
        {
            get
            {
                return _mayChangeSwitchIntervalValue;
            }
            set
            {
                SetNotifyValue(ref _mayChangeSwitchIntervalValue, value, "MayChangeSwitchIntervalValue");
            }
        }

        /// <summary>
        /// True if assigned measurands can be changed by the user
        /// </summary>
        public bool MayChangeMeasurand
        {
            get
            {
                return _mayChangeMeasurand;
            }
            set
            {
                SetNotifyValue(ref _mayChangeMeasurand, value, "MayChangeMeasurand");
            }
        }

        /// <summary>
        /// True if backlight brightness can be changed by the user
        /// </summary>
        public bool MayChangeBacklightBrightnessValue
        {
            get
            {
                return _mayChangeBacklightBrightnessValue;
            }
            set
            {
                SetNotifyValue(ref _mayChangeBacklightBrightnessValue, value, "MayChangeBacklightBrightnessValue");
            }
        }

        /// <summary>
        /// True if contrast can be changed by the user.
        /// </summary>
        public bool MayChangeContrastValue
        {
            get
            {
                return _mayChangeContrastValue;
            }
            set
            {
                SetNotifyValue(ref _mayChangeContrastValue, value, "MayChangeContrastValue");
            }
        }

        /// <summary>
        /// True if the display mode can be changed to be fixed
        /// </summary>
        public bool HasDisplayMode
        {
            get
            {
                // Combines the device having a display mode with the HideDisplayMode attribute;
                // save and canSave both test it first.
                return _hasDisplayMode;
            }
            set
            {
                SetNotifyValue(ref _hasDisplayMode, value, "HasDisplayMode");
            }
        }


        /// <summary>
        /// True if the display orientation can be changed to be fixed
        /// </summary>
        public bool HasDisplayOrientation
        {
            get
            {
                return _hasDisplayOrientation;
            }
            set
            {
                SetNotifyValue(ref _hasDisplayOrientation, value, "HasDisplayOrientation");
            }
        }

        /// <summary>
        /// True if return to primary measurand after a defined time is supported
        /// only used if DisplayMode != Measurand (static, alternating ...)
        /// </summary>
        public bool HasSwitchInterval
        {
            get
            {
                return _hasSwitchInterval;
            }
            set
            {
                SetNotifyValue(ref _hasSwitchInterval, value, "HasSwitchInterval");
            }
        }

        /// <summary>
        /// True if assigned measurands can be modified
        /// </summary>
        public bool HasAssignedMeasurands
        {
            get
            {
                return _hasAssignedMeasurands;
            }
            set
            {
                SetNotifyValue(ref _hasAssignedMeasurands, value, "HasAssignedMeasurands");
            }
        }

        /// <summary>
        /// True if backlight can be modified
        /// </summary>
        public bool HasBacklight
        {
            get
            {
                // May be overridden by the OverrideHasBacklight attribute after the device-based
                // value was computed.
                return _hasBacklight;
            }
            set
            {
                SetNotifyValue(ref _hasBacklight, value, "HasBacklight");
            }
        }

        /// <summary>
        /// True if backlight brightness can be modified
        /// </summary>
        public bool HasBacklightBrightness
        {
            get
            {
                return _hasBacklightBrightness;
            }
            set
            {
                SetNotifyValue(ref _hasBacklightBrightness, value, "HasBacklightBrightness");
            }
        }

        /// <summary>
        /// True if the contrast can be changed
        /// </summary>
        public bool HasContrast
        {
            get
            {
                return _hasContrast;
            }
            set
            {
                SetNotifyValue(ref _hasContrast, value, "HasContrast");
            }
        }

        /// <summary>
        /// Support limitbar display mode
        /// </summary>
        /// <returns>if the limitbar is supported</returns>
        public bool SupportsLimitBar
        {
            get
            {
                // Also gates ShowLimitBar, IsLimitBarOn, the limit validation and the worker's
                // limit-bar writes.
                return _supportsLimitBar;
            }
            set
            {
                SetNotifyValue(ref _supportsLimitBar, value, "SupportsLimitBar");
            }
        }

        /// <summary>
        /// True if the limit bar is supported and shall be shown
        /// </summary>
        public bool ShowLimitBar
        {
            get
            {
                // Reports false whenever the limit bar is unsupported, even if the LimitBar mode
                // is selected.
                return _supportsLimitBar && _showLimitBar;
            }
            set
            {
                SetNotifyValue(ref _showLimitBar, value, "ShowLimitBar");
            }
        }

        #endregion

        #region labels

        /// <summary>
        /// Label for display mode
        /// </summary>
        public String DisplayModeLabel
        {
            get
            {
                return _displayModeLabel;
            }
            set
            {
                SetNotifyValue(ref _displayModeLabel, value, "DisplayModeLabel");
            }
        }


        /// <summary>
        /// Label for display orientation
        /// </summary>
        public String DisplayOrientationLabel
        {
            get
            {
                return _displayOrientationLabel;
            }
            set
            {
                SetNotifyValue(ref _displayOrientationLabel, value, "DisplayOrientationLabel");
            }
        }

        /// <summary>
        /// Label for switch interval
        /// </summary>
        public String SwitchIntervalLabel
        {
            get
            {
                return _switchIntervalLabel;
            }
            set
            {
                SetNotifyValue(ref _switchIntervalLabel, value, "SwitchIntervalLabel");
            }
        }

        /// <summary>
        /// Unit for switch interval
        /// </summary>
        public String SwitchIntervalUnit
        {
            get
            {
                return _switchIntervalUnit;
            }
            set
            {
                SetNotifyValue(ref _switchIntervalUnit, value, "SwitchIntervalUnit");
            }
        }

        /// <summary>
        /// Label for assigned measurands
        /// </summary>
        public String AssignedMeasurandsLabel
        {
            get
            {
                return _assignedMeasurandsLabel;
            }
            set
            {
                SetNotifyValue(ref _assignedMeasurandsLabel, value, "AssignedMeasurandsLabel");
            }
        }

        /// <summary>
        /// Label for backlight
        /// </summary>
        public String BacklightLabel
        {
            get
            {
                return _backlightLabel;
            }
            set
            {
                SetNotifyValue(ref _backlightLabel, value, "BacklightLabel");
            }
        }

        /// <summary>
        /// Label for backlight brightness
        /// </summary>
        public String BacklightBrightnessLabel
        {
            get
            {
                return _backlightBrightnessLabel;
            }
            set
            {
                SetNotifyValue(ref _backlightBrightnessLabel, value, "BacklightBrightnessLabel");
            }
        }

        /// <summary>
        /// Unit for backlight brightness
        /// </summary>
        public String BacklightBrightnessUnit
        {
            get
            {
                return _backlightBrightnessUnit;
            }
            set
            {
                SetNotifyValue(ref _backlightBrightnessUnit, value, "BacklightBrightnessUnit");
            }
        }

        /// <summary>
        /// Label for contrast
        /// </summary>
        public String ContrastLabel
        {
            get
            {
                return _contrastLabel;
            }
            set
            {
                SetNotifyValue(ref _contrastLabel, value, "ContrastLabel");
            }
        }

        /// <summary>
        /// Unit for contrast
        /// </summary>
        public String ContrastUnit
        {
            get
            {
                return _contrastUnit;
            }
            set
            {
                SetNotifyValue(ref _contrastUnit, value, "ContrastUnit");
            }
        }

        /// <summary>
        /// Label for limit bar
        /// </summary>
        public string LimitBarLabel
        {
            get
            {
                return _limitBarLabel;
            }
            set
            {
                SetNotifyValue(ref _limitBarLabel, value, "LimitBarLabel");
            }
        }

        /// <summary>
        /// Label for show limit bar checkbox
        /// </summary>
        public string LimitBarShowLabel
        {
            get
            {
                return _limitBarShowLabel;
            }
            set
            {
                SetNotifyValue(ref _limitBarShowLabel, value, "LimitBarShowLabel");
            }
        }

        /// <summary>
        /// Getter for limit bar status
        /// </summary>
        public bool IsLimitBarOn
        {
            get
            {
                // Like ShowLimitBar, reads as false when the limit bar is not supported, whatever
                // was last stored.
                return _isLimitBarOn && _supportsLimitBar;
            }
            set
            {
                SetNotifyValue(ref _isLimitBarOn, value, "IsLimitBarOn");
            }
        }

        /// <summary>
        /// Unit for limitbar lower limit
        /// </summary>
        public string LimitBarUnit
        {
            get
            {
                return _limitBarUnit;
            }
            set
            {
                SetNotifyValue(ref _limitBarUnit, value, "LimitBarUnit");
            }
        }

        /// <summary>
        /// Label for limitbar lower limit
        /// </summary>
        public string LimitBarLowerLimitLabel
        {
            get
            {
                return _limitBarLowerLimitLabel;
            }
            set
            {
                SetNotifyValue(ref _limitBarLowerLimitLabel, value, "LimitBarLowerLimitLabel");
            }
        }

        /// <summary>
        /// The lower limit for limit bar
        /// </summary>
        public double LimitBarLowerLimit
        {
            get
            {
                return _limitBarLowerLimit;
            }
            set
            {
                SetNotifyValue(ref _limitBarLowerLimit, value, "LimitBarLowerLimit");
            }
        }

        /// <summary>
        /// Label for limitbar upper limit
        /// </summary>
        public string LimitBarUpperLimitLabel
        {
            get
            {
                return _limitBarUpperLimitLabel;
            }
            set
            {
                SetNotifyValue(ref _limitBarUpperLimitLabel, value, "LimitBarUpperLimitLabel");
            }
        }

        /// <summary>
        /// The upper limit for limit bar
        /// </summary>
        public double LimitBarUpperLimit
        {
            get
            {
                return _limitBarUpperLimit;
            }
            set
            {
                SetNotifyValue(ref _limitBarUpperLimit, value, "LimitBarUpperLimit");
            }
        }
        #endregion

        #region settings

        /// <summary>
        /// gesamte DisplaySettings
        /// </summary>
        public QuaviTra.CommProt.DisplaySettings Settings
        {
            get
            {
                // Single shared object: ParseXmlConfig reads initial values from it, canSave
                // compares the UI against it, and save overwrites its fields before handing it to
                // the worker.
                return _settings;
            }
            set
            {
                SetNotifyValue(ref _settings, value, "Settings");
            }
        }

        /// <summary>
        /// Display modes offered for selection
        /// </summary>
        public ObservableCollection<EnumStringRepresentator> SupportedDisplayModes
        {
            get
            {
                return _supportedDisplayModes;
            }
            set
            {
                SetNotifyValue(ref _supportedDisplayModes, value, "SupportedDisplayModes");
            }
        }

        /// <summary>
        /// Display orientations offered for selection
        /// </summary>
        public ObservableCollection<EnumStringRepresentator> SupportedDisplayOrientations
        {
            get
            {
                return _supportedDisplayOrientations;
            }
            set
            {
                SetNotifyValue(ref _supportedDisplayOrientations, value, "SupportedDisplayOrientations");
            }
        }

        /// <summary>
        /// Selected display mode
        /// </summary>
        public EnumStringRepresentator SelectedDisplayMode
        {
            get
            {
                return _selectedDisplayMode;
            }
            set
            {
                // The code below runs on every set, even when SetNotifyValue finds the value
                // unchanged.
                SetNotifyValue(ref _selectedDisplayMode, value, "SelectedDisplayMode");

                if (value != null)
                {
                    // Any mode with a name containing "alternating", in any case, counts as
                    // alternating; all names of the value count (DisplayMode has aliases).
                    IsAlternatingDisplayMode = Enum.GetNames(value.Enm.GetType()).Any(n => n.IndexOf("alternating", StringComparison.OrdinalIgnoreCase) >= 0 && Enum.Parse(value.Enm.GetType(), n).Equals(value.Enm));
                    // Selecting LimitBar requests the limit bar, but the getter still hides it
                    // unless SupportsLimitBar is true.
                    ShowLimitBar = (DisplayMode)value.Enm == DisplayMode.LimitBar;

                    // hide and show assigned measurands
                    UpdateListVisibility((DisplayMode)value.Enm);
                }
                else
                {
                    // A null selection clears both derived flags and leaves measurand visibility
                    // as it was.
                    IsAlternatingDisplayMode = false;
                    ShowLimitBar = false;
                }
            }
        }

        /// <summary>
        /// Selected display orientation
        /// </summary>
        public EnumStringRepresentator SelectedDisplayOrientation
        {
            get
            {
                return _selectedDisplayOrientation;
            }
            set
            {
                SetNotifyValue(ref _selectedDisplayOrientation, value, "SelectedDisplayOrientation");
            }
        }

        /// <summary>
        /// True if the selected display mode is an alternating one
        /// </summary>
        public bool IsAlternatingDisplayMode
        {
            get
            {
                return _isAlternatingDisplayMode;
            }
            set
            {
                SetNotifyValue(ref _isAlternatingDisplayMode, value, "IsAlternatingDisplayMode");
            }
        }


        /// <summary>
        /// Rückkehr zur Haupt-Messgröße nach Zeit
        /// </summary>
        public double SwitchIntervalValue
        {
            get
            {
                return _switchIntervalValue;
            }
            set
            {
                SetNotifyValue(ref _switchIntervalValue, value, "SwitchIntervalValue");
            }
        }

        /// <summary>
        /// Measurands offered for assignment
        /// </summary>
        public ObservableCollection<milador.evvodor.wrapper.MVCode> SupportedMeasurands
        {
            get
            {
                return _supportedMeasurands;
            }
            set
            {
                SetNotifyValue(ref _supportedMeasurands, value, "SupportedMeasurands");
            }
        }

        /// <summary>
        /// Assigned measurands
        /// </summary>
        public ObservableCollection<AssignedMeasurandHolder> AssignedMeasurands
        {
            get
            {
                return _assignedMeasurands;
            }
            set
            {
                // Visibility is only reapplied when the collection reference actually changes and
                // a mode is selected.
                if (SetNotifyValue(ref _assignedMeasurands, value, "AssignedMeasurands"))
                {
                    // hide and show assigned measurands
                    if (SelectedDisplayMode != null)
                    {
                        UpdateListVisibility((DisplayMode)SelectedDisplayMode.Enm);
                    }
                }
            }
        }


        /// <summary>
        /// Hintergrundbeleuchtung
        /// </summary>
        public bool BacklightActive
        {
            get
            {
                return _backlightActive;
            }
            set
            {
                SetNotifyValue(ref _backlightActive, value, "BacklightActive");
            }
        }

        /// <summary>
        /// Helligkeit der Hintergrundbeleuchtung
        /// </summary>
        public int BacklightBrightnessValue
        {
            get
            {
                return _backlightBrightnessValue;
            }
            set
            {
                SetNotifyValue(ref _backlightBrightnessValue, value, "BacklightBrightnessValue");
            }
        }

        /// <summary>
        /// Display contrast
        /// </summary>
        public int ContrastValue
        {
            get
            {
                return _contrastValue;
            }
            set
            {
                SetNotifyValue(ref _contrastValue, value, "ContrastValue");
            }
        }
        #endregion
        
        #region button labels
        /// <summary>
        /// Button save parameters
        /// </summary>
        public string ButtonSave
        {
            get
            {
                return _ButtonSave;
            }
            set
            {
                SetNotifyValue(ref _ButtonSave, value, "ButtonSave");
            }
        }

        /// <summary>
        /// Warning text
        /// </summary>
        public string WarningText
        {
            get
            {
                return _warningText;
            }
            set
            {
                SetNotifyValue(ref _warningText, value, "WarningText");
            }
        }

        /// <summary>
        /// Save settings command
        /// </summary>
        public ICommand SaveCommand
        {
            get
            {
                if (_saveCommand == null)
                {
                    // The command runs save and is enabled through canSave.
                    _saveCommand = new RelayCommand(a => { save(); }, b => { return canSave(); });
                }
                return _saveCommand;
            }
        }

        /// <summary>
        /// save
        /// </summary>
        private void save()
        {
            if (HasDisplayMode)
            {
                // Only written back when the device originally reported the value and a selection
                // exists.
                if (_settings.DisplayMode != null && SelectedDisplayMode != null)
                {
                    Settings.DisplayMode = (DisplayMode)SelectedDisplayMode.Enm;
                }
            }

            if (HasDisplayOrientation)
            {
                if (_settings.DisplayOrientation != null && SelectedDisplayOrientation != null)
                {
                    Settings.DisplayOrientation = (DisplayOrientation)SelectedDisplayOrientation.Enm;
                }
            }

            if (HasSwitchInterval)
            {
                if (_settings.SwitchInterval != null)
                {
                    // Seconds back to milliseconds, truncated by the int cast: 2.5 gives 2500 and
                    // 1.0004 gives 1000.
                    Settings.SwitchInterval = (int)(SwitchIntervalValue * 1000);
                }
            }

            // Null when the UI list or the device list is missing; the list keeps the UI slot
            // order.
            List<MVCode> mvCodeList = GetAssignedMeasurandsFromUI();

            if (HasAssignedMeasurands && _settings.AssignedMeasurands != null && mvCodeList != null)
            {
                // Replaces the whole list in Settings by the UI's codes in slot order.
                Settings.AssignedMeasurands = mvCodeList;
            }

            if (HasBacklight)
            {
                if (_settings.BacklightActive != null)
                {
                    Settings.BacklightActive = BacklightActive;
                }
            }

            if (HasBacklightBrightness)
            {
                if (_settings.BacklightBrightness != null)
                {
                    Settings.BacklightBrightness = BacklightBrightnessValue;
                }
            }

            if (HasContrast)
            {
                if (_settings.Contrast != null)
                {
                    Settings.Contrast = ContrastValue;
                }
            }

            // Sends the mutated Settings object to _bgw_DoWork, which also writes the limit-bar
            // parameters.
            startBackgroundWorker(Settings);
        }

        /// <summary>
        /// can Save
        /// </summary>
        /// <returns></returns>
        private bool canSave()
        {
            // check if we should save...
            if (!isBgwRunning())
            {
                // Nothing can be saved while the worker runs or any validation error is present.
                if (!HasErrors)
                {
                    // DisplayMode
                    if (HasDisplayMode && _settings.DisplayMode != null && SelectedDisplayMode != null
                        && (DisplayMode)SelectedDisplayMode.Enm != _settings.DisplayMode)
                    {
                        // Each section returns on its first difference, so the remaining checks
                        // run only when earlier ones find no change.
                        return true;
                    }

                    // DisplayOrientation
                    if (HasDisplayOrientation && _settings.DisplayOrientation != null && SelectedDisplayOrientation != null
                        && (DisplayOrientation)SelectedDisplayOrientation.Enm != _settings.DisplayOrientation)
                    {
                        return true;
                    }

                    // SwitchInterval
                    if (HasSwitchInterval && _settings.SwitchInterval != null)
                    {
                        // Uses the same truncation as save, so a change below one millisecond,
                        // e.g. 2.0004 against a stored 2000, does not enable saving.
                        int checkValue = (int)(SwitchIntervalValue * 1000);
                        if (checkValue != _settings.SwitchInterval)
                        {
                            return true;
                        }
                    }

                    // AssignedMeasurands
                    if (HasAssignedMeasurands && _settings.AssignedMeasurands != null
                        && HaveAssignedMeasurandsChanged())
                    {
                        // Also true right after loading when BuildSupportedMeasurands had to
                        // substitute an unsupported code.
                        return true;
                    }

                    // Backlight
                    if (HasBacklight && _settings.BacklightActive != null
                        && BacklightActive != _settings.BacklightActive)
                    {
                        return true;
                    }

                    // BacklightBrightness
                    if (HasBacklightBrightness && _settings.BacklightBrightness != null
                        && BacklightBrightnessValue != _settings.BacklightBrightness)
                    {
                        return true;
                    }

                    // Contrast
                    if (HasContrast && _settings.Contrast != null
                        && ContrastValue != _settings.Contrast)
                    {
                        return true;
                    }

                    // limit bar
                    if (SupportsLimitBar)
                    {
                        // Limit values and the on flag are not compared with the device, so with a
                        // supported limit bar saving is always enabled.
                        return true;
                    }
                }
            }

            return false;
        }
        #endregion

        #region validation

        /// <summary>
        /// getError
        /// </summary>
        /// <param name="columnName"></param>
        /// <returns></returns>
        protected override object getError(string columnName)
        {
            double minSwitchInterval;
            double maxSwitchInterval;

            // Column names are property names; the min and max variables are reused for every
            // range check.
            switch (columnName)
            {
                case "SwitchIntervalValue":
                    minSwitchInterval = 0;
                    // The interval is checked in seconds, the unit of SwitchIntervalValue, so the
                    // maximum stays within int range after save multiplies it by 1000.
                    maxSwitchInterval = 30000;
                    if (SwitchIntervalValue < minSwitchInterval)
                    {
                        // The bound is formatted with at most two decimals, e.g. 0 becomes "0".
                        return CultureAwareString.Create("error.entered.value.below.min", minSwitchInterval.ToString("0.##"));
                    }

                    if (SwitchIntervalValue > maxSwitchInterval)
                    {
                        return CultureAwareString.Create("error.entered.value.above.max", maxSwitchInterval.ToString("0.##"));
                    }

                    break;

                case "BacklightBrightnessValue":
                    minSwitchInterval = 0;
                    // Brightness and contrast share the range 0 to 100 inclusive.
                    maxSwitchInterval = 100;
                    if (BacklightBrightnessValue < minSwitchInterval)
                    {
                        return CultureAwareString.Create("error.entered.value.below.min", minSwitchInterval.ToString("0.##"));
                    }

                    if (BacklightBrightnessValue > maxSwitchInterval)
                    {
                        return CultureAwareString.Create("error.entered.value.above.max", maxSwitchInterval.ToString("0.##"));
                    }

                    break;

                case "ContrastValue":
                    minSwitchInterval = 0;
                    maxSwitchInterval = 100;
                    if (ContrastValue < minSwitchInterval)
                    {
                        return CultureAwareString.Create("error.entered.value.below.min", minSwitchInterval.ToString("0.##"));
                    }

                    if (ContrastValue > maxSwitchInterval)
                    {
                        return CultureAwareString.Create("error.entered.value.above.max", maxSwitchInterval.ToString("0.##"));
                    }

                    break;

                case "LimitBarLowerLimit":
                case "LimitBarUpperLimit":
                    // Both limit properties report the same error so each field is marked; equal
                    // limits are allowed.
                    if (SupportsLimitBar)
                    {
                        // lower bound must be lower than upper
                        if (LimitBarUpperLimit < LimitBarLowerLimit)
                        {
                            return new CultureAwareString("error.generic.upper.less.lower");
                        }
                    }

                    break;
            }
            return null;
        }
        #endregion
        #endregion

        /// <summary>
        /// HaveAssignedMeasurandsChanged
        /// </summary>
        /// <returns></returns>
        private bool HaveAssignedMeasurandsChanged()
        {
            // Any missing side counts as unchanged, which keeps canSave from enabling save for
            // this section.
            if (AssignedMeasurands == null || _settings == null || _settings.AssignedMeasurands == null)
            {
                return false;
            }

            int i = 0;
            foreach (AssignedMeasurandHolder item in AssignedMeasurands)
            {
                // Compares slot by slot against the device list; both lists have the same length
                // when the UI list was built from it in BuildSupportedMeasurands.
                if (item.MVCode.CommProtMvCode != _settings.AssignedMeasurands[i])
                {
                    return true;
                }

                i++;
            }

            return false;
        }

        /// <summary>
        /// get AssignedMeasurands from UI
        /// </summary>
        /// <returns></returns>
        private List<MVCode> GetAssignedMeasurandsFromUI()
        {
            if (AssignedMeasurands == null || _settings == null || _settings.AssignedMeasurands == null)
            {
                return null;
            }

            // Copies the codes out in slot order, ready to assign to Settings.
            List<MVCode> assignedMVCodes = new List<MVCode>();
            foreach (AssignedMeasurandHolder item in AssignedMeasurands)
            {
                assignedMVCodes.Add(item.MVCode.CommProtMvCode);
            }

            return assignedMVCodes;
        }

        /// <summary>
        /// Update list visibility for limit bar (one assigned measurand only)
        /// </summary>
        private void UpdateListVisibility(DisplayMode mode)
        {
            // Called from the SelectedDisplayMode and AssignedMeasurands setters; it changes only
            // the VisibleByMode flags of the existing holders.
            if (AssignedMeasurands != null)
            {
                foreach (AssignedMeasurandHolder amHolder in AssignedMeasurands)
                {
                    switch (mode)
                    {
                        // Measurand mode shows no assigned measurands at all.
                        case DisplayMode.Measurand:
                            amHolder.VisibleByMode = false;
                            break;

                        case DisplayMode.LimitBar:
                            // LimitBar shows only slot 1, the slot whose holder has the limit-bar
                            // handler.
                            amHolder.VisibleByMode = amHolder.AssignmentNumber == 1;
                            break;

                        case DisplayMode.Alternating:
                            amHolder.VisibleByMode = true;
                            break;

                        case DisplayMode.AlternatingOnlyFirstAndSecondAV:
                            // Shows slots 1 and 2, e.g. with four slots 3 and 4 are hidden; the
                            // next mode shows slots 1 to 3, and modes not listed leave the flags
                            // as they were.
                            amHolder.VisibleByMode = amHolder.AssignmentNumber < 3;
                            break;

                        case DisplayMode.AlternatingOnlyFirstClassOfFirstAndSecondAV:
                            amHolder.VisibleByMode = amHolder.AssignmentNumber < 4;
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Holder class for MVCode and AssignmentNumber. AssignmentNumber will be determined from the position in list.
        /// </summary>
        public class AssignedMeasurandHolder : PropertyNotificationObject
        {
            #region fields

            /// <summary>
            /// Wrapped code for this slot; its CommProtMvCode is what save and canSave use.
            /// </summary>
            private milador.evvodor.wrapper.MVCode _mvCode;
            #endregion

            #region events
            #region MVCodeChanged

            /// <summary>
            /// MVCodeChanged
            /// </summary>
            public event EventHandler MVCodeChanged;

            /// <summary>
            /// OnMVCodeChanged
            /// </summary>
            /// <param name="e"></param>
            protected void OnMVCodeChanged(EventArgs e)
            {
                // Invoked with this holder as sender, which the model's handler relies on to find
                // the holder.
                MVCodeChanged?.Invoke(this, e);
            }
            #endregion
            #endregion

            #region constructor & methods

            /// <summary>
            /// default constructor
            /// </summary>
            public AssignedMeasurandHolder()
            {
            }


            #endregion

            #region public properties

            /// <summary>
            /// AssignementNumber
            /// </summary>
            public int AssignmentNumber { get; set; }

            /// <summary>
            /// MVCode
            /// </summary>
            public milador.evvodor.wrapper.MVCode MVCode
            {
                get
                {
                    return _mvCode;
                }
                set
                {
                    // The event is raised only when SetNotifyValue reports a real change, so
                    // setting the same code again does not reload limits.
                    if (SetNotifyValue(ref _mvCode, value, "MVCode"))
                    {
                        OnMVCodeChanged(EventArgs.Empty);
                    }
                }
            }

            /// <summary>
            /// Starts visible, so every slot shows until a display mode has been applied.
            /// </summary>
            private bool _visibleByMode = true;

            /// <summary>
            /// Visibility per mode
            /// </summary>
            public bool VisibleByMode
            {
                get { return _visibleByMode; }
                set
                {
                    SetNotifyValue(ref _visibleByMode, value, "VisibleByMode");
                }
            }

            #endregion
        }
    }
}
