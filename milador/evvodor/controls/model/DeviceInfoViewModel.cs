/*
 * Keeps a single, process-wide list of labelled lines describing the currently selected device and
 * rebuilds it whenever the selection, the UI language or the device data changes. The private
 * constructor subscribes to those triggers, and each one clears the list and calls
 * readInfoFromSelectedDevice on the UI dispatcher. That method fills the list in a fixed order:
 * custom name, product name, bus protocol, serial, firmware, application, analog outputs,
 * measuring ranges, then customer calibrations. The Put family of methods edits the shared list
 * under one lock. The two commands open the firmware update view or the device error list view
 * through the navigation bar model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using milador.core;
using milador.framework;
using milador.evvodor.connection;
using milador.evvodor.connection.model;
using milador.evvodor.controls.connection;
using milador.evvodor.core;
using milador.evvodor.culture;
using milador.evvodor.viewTypes;
using milador.evvodor.wrapper;
using QuaviTra.CommProt;
using QuaviTra.CRC;
using QuaviTra.Measurement;
using Device = milador.evvodor.connection.model.Device;
using PhysOutput = milador.evvodor.connection.model.PhysOutput;
using AnalogOutput = milador.evvodor.connection.model.AnalogOutput;
using MVCode = QuaviTra.Measurement.MVCode;

namespace milador.evvodor.controls.model
{
    public class DeviceInfoViewModel : PropertyNotificationObject
    {
        #region constructor / singleton
        /// <summary>
        /// Guards the lazy creation in Instance, so concurrent first calls still produce one view
        /// model and one set of event subscriptions.
        /// </summary>
        private static readonly object _lock_instance = new object();
        private static DeviceInfoViewModel _instance;
        public static DeviceInfoViewModel Instance
        {
            get
            {
                lock (_lock_instance)
                {
                    if (_instance == null)
                    {
                        _instance = new DeviceInfoViewModel();
                    }
                    return _instance;
                }
            }
        }
        #endregion

        #region properties and commands
        /// <summary>
        /// Bound visibility of the panel; readInfoFromSelectedDevice sets it to false when no
        /// device is selected and to true otherwise.
        /// </summary>
        public bool IsVisible
        {
            get => _isvisible;
            set => SetNotifyValue(ref _isvisible, value);
        }
        private bool _isvisible = false;

        /// <summary>
        /// Set by readInfoFromSelectedDevice from the device's IsFirmwareUpdateAvailable result;
        /// the command's own can-execute check ignores it and always allows execution.
        /// </summary>
        public bool FirmwareUpdateCommandAvailable
        {
            get => _FirmwareUpdateCommandAvailable;
            set => SetNotifyValue(ref _FirmwareUpdateCommandAvailable, value);
        }
        private bool _FirmwareUpdateCommandAvailable = false;

        /// <summary>
        /// Created once on first access; both lambdas discard the command parameter.
        /// </summary>
        public ICommand FirmwareUpdateCommand
        {
            get
            {
                if (_FirmwareUpdateCommand == null)
                {
                    _FirmwareUpdateCommand = new RelayCommand(
                        (object a) => { doFirmwareUpdateCommand(); },
                        (object b) => { return canFirmwareUpdateCommand(); }
                        );
                }
                return _FirmwareUpdateCommand;
            }
        }
        private RelayCommand _FirmwareUpdateCommand = null;

        protected bool canFirmwareUpdateCommand()
        {
            return true;
        }

        /// <summary>
        /// Does nothing when there is no selected device or its protocol device reports no firmware
        /// IDs. Otherwise it packages the update request as an exception and passes it to the
        /// device problem view on the UI thread.
        /// </summary>
        protected void doFirmwareUpdateCommand()
        {
            Device dev = Engine.Instance.SelectedDevice;
            if (dev == null)
            {
                return;
            }
            QuaviTra.CommProt.Device commProtDevice = dev.CommProtDevice;
            if (commProtDevice == null || commProtDevice.FirmwareIDs == null || commProtDevice.FirmwareIDs.Count==0)
            {
                return;
            }
            // The first ID is the default. With several IDs, the first one that lists target
            // firmwares replaces it. For IDs [A(no targets), B(2 targets), C(1 target)], B is
            // used. If none has targets, A stays.
            FirmwareID fid  = commProtDevice.FirmwareIDs[0];
            if (commProtDevice.FirmwareIDs.Count > 1)
            {
                foreach(FirmwareID fidTest in commProtDevice.FirmwareIDs)
                {
                    if (fidTest.FirmwareUpdatePossibleTo != null && fidTest.FirmwareUpdatePossibleTo.Count>0)
                    {
                        fid = fidTest;
                        break;
                    }
                }
            }
            // Holding either Shift key while the command runs turns on the hardware code override
            // option in the update dialog.
            bool useHWCodeOverrideOption = false;
            if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
            {
                useHWCodeOverrideOption = true;
            }
            ComPortSettingsWithPort compwithport = new ComPortSettingsWithPort(dev.PortName, commProtDevice.ComPortSettingsActive, commProtDevice.ComPortInfo);  
            FirmwareUpdateProcessInfo info = new FirmwareUpdateProcessInfo()
            {
                HWCode = fid.HWCode.ToString(),
                HWCodeOverrideValue = null,
                UseHWCodeOverrideOption = useHWCodeOverrideOption,
                IsUpdateMandatory = false,
                SuitableFirmwares = fid.FirmwareUpdatePossibleTo,
                ComPortSettingsWithPort = compwithport,
                Device = commProtDevice,
                MultipleDevicesFound = dev.Port.Devices.Count() > 1//anzahl von verbundenen devices
            };
            // The update request travels as a CommProtExceptionFirmwareUpdate built from the
            // port's protocol base, so it is shown through the same device problem view used for
            // other device exceptions.
            Exception exc = new CommProtExceptionFirmwareUpdate(dev.Port.Protocol.CommProtBase as ACommProtBase, info);
            UiDispatcherHolder.Instance.UiExecute(() => EENavBarModel.Instance.ShowDeviceProblemView(exc));
        }
        /// <summary>
        /// Set from the device's HasDeviceErrors result on every rebuild; as with the firmware
        /// command, can-execute always returns true.
        /// </summary>
        public bool DeviceErrorListCommandAvailable
        {
            get => _DeviceErrorListCommandAvailable;
            set => SetNotifyValue(ref _DeviceErrorListCommandAvailable, value);
        }
        private bool _DeviceErrorListCommandAvailable = false;

        public ICommand DeviceErrorListCommand
        {
            get
            {
                if (_DeviceErrorListCommand == null)
                {
                    _DeviceErrorListCommand = new RelayCommand(
                        (object a) => { doDeviceErrorListCommand(); },
                        (object b) => { return canDeviceErrorListCommand(); }
                        );
                }
                return _DeviceErrorListCommand;
            }
        }
        private RelayCommand _DeviceErrorListCommand = null;

        protected bool canDeviceErrorListCommand()
        {
            return true;
        }

        /// <summary>
        /// Only asks the navigation bar to show the error list; it does not check for a selected
        /// device.
        /// </summary>
        protected void doDeviceErrorListCommand()
        {
            UiDispatcherHolder.Instance.UiExecute(() => EENavBarModel.Instance.ShowDeviceErrorListView());
        }

        #region keys
        /// <summary>
        /// key for device name
        /// </summary>
        private const string _key_name = "labels.device.name";
        /// <summary>
        /// key for custom device name
        /// </summary>
        private const string _key_custom_device_name = "labels.device.custom.name";
        /// <summary>
        /// key for custom device name tooltip
        /// </summary>
        private const string _key_custom_device_name_tooltip = "labels.device.custom.name.tooltip";
        /// <summary>
        /// key for busprotocol/customerinterface
        /// </summary>
        private const string _key_busprotocol_customerifc = "labels.device.busprotocol.customerifc";
        /// <summary>
        /// key for device serialnumber
        /// </summary>
        private const string _key_serial = "labels.device.serial";
        /// <summary>
        /// key for device firmware version
        /// </summary>
        private const string _key_firmware = "labels.device.firmware";
        /// <summary>
        /// key for analog outputs
        /// </summary>
        private const string _key_analogoutputs = "deviceinfo.analogoutputs";
        /// <summary>
        /// key for ranges
        /// </summary>
        private const string _key_measval_ranges = "deviceinfo.measvalranges";
        /// <summary>
        /// key for customer calibrations
        /// </summary>
        private const string _key_customer_calibrations = "deviceinfo.customercalibrations";
        /// <summary>
        /// key for application
        /// </summary>
        private const string _key_application = "deviceinfo.application";
        #endregion keys
        #endregion properties and commands

        #region private constructor and event handling / member variables
        /// <summary>
        /// Single lock shared by every method that edits _displayValues, so lines are not added or
        /// removed concurrently.
        /// </summary>
        private readonly object __lock_displayValues = new object();
        /// <summary>
        /// The bound collection of info lines; each key is meant to map to one line holding one or
        /// more values.
        /// </summary>
        private readonly TorvivanBindingList<DeviceInfoLine> _displayValues = new TorvivanBindingList<DeviceInfoLine>();
        /// <summary>
        /// The initial read happens before subscribing. It also runs at first access of Instance,
        /// so a device selected earlier is shown at once.
        /// </summary>
        private DeviceInfoViewModel()
        {
            readInfoFromSelectedDevice();
            Engine.Instance.SelectedDeviceChanged += Instance_SelectedDeviceChanged;
            CultureLoader.Instance.LanguageChanged += CultureLoader_LanguageChanged;
            // Device info update requests raised through Engine arrive at
            // prot_RequestUpdateDeviceInfo.
            Engine.Instance.AttachRequestUpdateDeviceInfo(prot_RequestUpdateDeviceInfo);
        }
        #endregion

        /// <summary>
        /// Returns an empty string for a null view model; a non-null one is expected to carry a
        /// device and a protocol device.
        /// </summary>
        public string GetDeviceName(DeviceViewModel device)
        {
            if (device != null)
            {
                return device.Device.CommProtDevice.DeviceName;
            }
            return string.Empty;
        }

        public void ClearValues()
        {
            lock (__lock_displayValues)
            {
                _displayValues.Clear();
            }
        }

        /// <summary>
        /// Ignores both arguments and always rebuilds from the currently selected device. It resets
        /// that device's cached data before clearing and reading again.
        /// </summary>
        internal void prot_RequestUpdateDeviceInfo(ACommProtBase prot, QuaviTra.CommProt.Device device)
        {
            UiDispatcherHolder.Instance.UiExecute(() =>
            {
                if (Engine.Instance.SelectedDevice != null)
                {
                    Engine.Instance.SelectedDevice.ResetCachedData();
                }
                ClearValues();
                readInfoFromSelectedDevice();
            });

        }

        /// <summary>
        /// A language switch rebuilds every line, so localized labels and values are created again
        /// in the new culture.
        /// </summary>
        private void CultureLoader_LanguageChanged(CultureLoader cl)
        {
            UiDispatcherHolder.Instance.UiExecute(() =>
            {
                ClearValues();
                readInfoFromSelectedDevice();
            });
        }
        private void Instance_SelectedDeviceChanged(object sender, SelectedDeviceChangedArgs e)
        {
            UiDispatcherHolder.Instance.UiExecute(() =>
            {
                ClearValues();
                readInfoFromSelectedDevice();
            });
        }

        /// <summary>
        /// The whole rebuild runs on the UI dispatcher because it changes bound properties and the
        /// bound list. Lines are added in the order of the steps below, and that order is the order
        /// shown.
        /// </summary>
        private void readInfoFromSelectedDevice()
        {
            UiDispatcherHolder.Instance.UiExecute(() =>
            {
                Device d = Engine.Instance.SelectedDevice;

                if (d == null)
                {
                    ClearValues();
                    IsVisible = false;
                    return;
                }
                IsVisible = true;

                // Both command availability flags are recomputed on every rebuild, so they follow
                // the device after a refresh.
                if (d.CommProtDevice.IsFirmwareUpdateAvailable())
                {
                    FirmwareUpdateCommandAvailable = true;
                }
                else
                {
                    FirmwareUpdateCommandAvailable = false;
                }

                if (d.CommProtDevice.HasDeviceErrors())
                {
                    DeviceErrorListCommandAvailable = true;
                }
                else
                {
                    DeviceErrorListCommandAvailable = false;
                }

                // The editable custom name line is added only when the port allows the
                // changedevicename control for this device.
                if (d.Port.MayShowUIControl(d.CommProtDevice, "changedevicename", null))
                {
                    Put(_key_custom_device_name, d.DeviceName,true, "", _key_custom_device_name_tooltip);
                }
                // With Shift held during the rebuild, the raw product ID becomes the tooltip of
                // the name line; otherwise the tooltip is null.
                String pidDisplay = null;
                if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
                {
                    pidDisplay = d.ProductId;
                }

                Put(_key_name, d.ProductIdForDisplay, true, pidDisplay, "");


                // The protocol line needs both the device's ShowProtocolName flag and an interface
                // value other than 0xb0. The enum is wrapped in EnumStringRepresentator for
                // display.
                if(d.CommProtDevice.ShowProtocolName && 0xb0!=(int)d.CommProtDevice.BusProtocolCustomerInterface)
                {
                    EnumStringRepresentator esr = new EnumStringRepresentator(d.CommProtDevice.BusProtocolCustomerInterface);
                    Put(_key_busprotocol_customerifc, esr, true, "", "");
                }

               // A non-blank slave serial number is appended on a second line under the main
               // serial number.
               string serial = d.SerialNumber;
               if(!string.IsNullOrWhiteSpace(d.CommProtDevice.SerialNumberSlave))
                {
                    serial = serial + "\n" + d.CommProtDevice.SerialNumberSlave;
                }
                Put(_key_serial, serial, true, "", "");


               //_key_firmware
               string firmware = d.FirmwareVersion;

               // When the device reports firmware IDs, their formatted versions, one per line,
               // replace FirmwareVersion entirely. An empty ID list therefore produces an empty
               // string before any slave version is added.
               if(d.CommProtDevice.FirmwareIDs != null)
                {
                    string ffirmware = "";
                    foreach(FirmwareID fid in d.CommProtDevice.FirmwareIDs)
                    {
                        if(!string.IsNullOrEmpty(ffirmware))
                        {
                            ffirmware += "\n";
                        }
                        ffirmware += QuaviTra.CommProt.Device.FormatFirmwareVersionForDisplay(fid.FWVersionCoded);
                    }
                    firmware = ffirmware;
                }


				// A non-blank slave firmware version is appended as one more line.
				if(!string.IsNullOrWhiteSpace(d.CommProtDevice.FirmwareVersionSlave))
                {
                    firmware = firmware + "\n" + d.CommProtDevice.FirmwareVersionSlave;
                }
                Put(_key_firmware, firmware, true, "", "");


                // Removing before the conditional add keeps at most one ApplicationChanged handler
                // on the device. It also drops the handler when the device no longer shows an
                // application line.
                d.ApplicationChanged -= SelectedDevice_ApplicationChanged;
                if (d.CommProtDevice.SupportedApplications!=null && d.CommProtDevice.SupportedApplications.Count>0 && UpdateSelectedApplication(d))
                {
                    d.ApplicationChanged += SelectedDevice_ApplicationChanged;
                }

                // Detach then attach, so repeated rebuilds for the same device leave exactly one
                // ConfigLoaded handler.
                d.ConfigLoaded -= SelectedDevice_ConfigLoaded;
                d.ConfigLoaded += SelectedDevice_ConfigLoaded;

                // Every previous analog output line is removed before the current outputs are
                // added, so rebuilds do not duplicate entries. Only outputs of type AnalogOutput
                // are listed.
                if (d.CommProtDevice.ShowDeviceAnalogOutputs)
                {
                    // clear analog outputs
                    RemoveAll(_key_analogoutputs);
                    // add analog outputs
                    if (d.PhysicalOutputs != null)
                    {
                        foreach (PhysOutput po in d.PhysicalOutputs)
                        {
                            if (po is AnalogOutput)
                            {
                                Put(_key_analogoutputs, po as AnalogOutput);
                            }
                        }
                    }
                }

                // Range handlers are detached before being attached, so a capability shown again
                // keeps a single handler.
                if (d.Port.MayShowUIControl(d.CommProtDevice, "showdevicemvcoderanges", null))
                {
                    // Any exception while listing ranges is shown in a message box instead of
                    // stopping the rebuild, and the customer calibration step below still runs.
                    try
                    {
                        // clear ranges
                        RemoveAll(_key_measval_ranges);

                        // add ranges
                        IList<MeasureCapability> cap = d.MeasureCapabilities;

                        if (cap != null)
                        {
                            // In ordered mode the keys of ShowDeviceMVCodeRanges set the display
                            // order. Each key takes the first matching capability, and codes
                            // without a capability are skipped.
                            if(d.CommProtDevice.ShowDeviceMVCodeRangesOrdered && d.CommProtDevice.ShowDeviceMVCodeRanges!=null)
                            {
                                // order as defined in _mvCodes2ShowDeviceRanges
                                foreach (MVCode code in d.CommProtDevice.ShowDeviceMVCodeRanges.Keys)
                                {
                                    // The null-conditional chain lets null capabilities or
                                    // capabilities without a code simply fail to match.
                                    MeasureCapability capi = cap.FirstOrDefault(x => x?.Code?.CommProtMvCode == code);
                                    if (capi != null && !capi.IsCalculated)
                                    {
                                        Put(_key_measval_ranges, capi);
                                        capi.PropertyChanged -= capability_PropertyChanged;
                                        capi.PropertyChanged += capability_PropertyChanged;
                                    }
                                }
                            }
                            else
                            {
                                // In unordered mode the capability list order is kept. A null
                                // ShowDeviceMVCodeRanges means no filter, and any non-null
                                // dictionary limits the list to its keys.
                                foreach (MeasureCapability mc in cap)
                                {
                                    if (mc != null && !mc.IsCalculated && mc.Code != null)
                                    {
                                        if (d.CommProtDevice.ShowDeviceMVCodeRanges==null || d.CommProtDevice.ShowDeviceMVCodeRanges.ContainsKey(mc.Code.CommProtMvCode))
                                        {
                                            Put(_key_measval_ranges, mc);
                                            mc.PropertyChanged -= capability_PropertyChanged;
                                            mc.PropertyChanged += capability_PropertyChanged;
                                        }
                                    }
                                }
                            }
                        }


                    }
                    catch (ArgumentException exc)
                    {
                        // For PCS10 devices the argument error is replaced by a localized message
                        // formatted with the product ID; other devices show the exception message.
                        if (d?.PCS10 == true)
                        {
                            MessageBox.Show(String.Format(new CultureAwareString("exception.device.config.pcs10").StringRepresentation, d.ProductId));
                        }
                        else
                        {
                            MessageBox.Show(exc.Message);
                        }
                    }
                    catch (Exception exc)
                    {
                        MessageBox.Show(exc);
                    }
                }

                // customer calibrations
                TryLoadCustomerCalibrations();

            });

        }



        /// <summary>
        /// Keeps the ranges line in step when a listed capability becomes calculated or stops being
        /// calculated. Other property changes are ignored.
        /// </summary>
        public void capability_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (sender is MeasureCapability)
            {
                MeasureCapability cap = sender as MeasureCapability;
                if (e.PropertyName == nameof(MeasureCapability.IsCalculated))
                {
                    if (cap.IsCalculated)
                    {
                        // The ranges line is left in place after the value is removed, even when
                        // it was the last value.
                        Remove(_key_measval_ranges, cap);
                    }
                    else
                    {
                        Put(_key_measval_ranges, cap);
                    }
                }
            }
        }

        /// <summary>
        /// Handlers stay attached to devices that were selected earlier, so events from a device
        /// that is no longer selected are ignored here.
        /// </summary>
        private void SelectedDevice_ConfigLoaded(object sender, EventArgs e)
        {
            if (sender == Engine.Instance.SelectedDevice)
            {
                TryLoadCustomerCalibrations();
            }
        }
        /// <summary>
        /// Same filter as for ConfigLoaded: only the selected device may replace the application
        /// line.
        /// </summary>
        private void SelectedDevice_ApplicationChanged(object sender, EventArgs e)
        {
            if (sender == Engine.Instance.SelectedDevice)
            {
                UpdateSelectedApplication(sender as Device);
            }
        }
        /// <summary>
        /// Reads the user application mode byte from the port and looks for the supported
        /// application whose key k gives 1 &lt;&lt; k equal to that byte. For example, mode 0x04
        /// matches key 2. Returns true only when a non-empty name was found and written; a failed
        /// read or no match returns false and leaves any existing line untouched.
        /// </summary>
        private bool UpdateSelectedApplication(Device device)
        {
            byte modeValue;
            if (device.Port.GetModeConfiguration(device, EE31ModeConfig.Index.UserApplication_EE6x0D, out modeValue))
            {
                // FirstOrDefault on the key/value pairs yields a default pair with a null Value
                // when nothing matches, and the empty check below catches that.
                string configOfAppl = device.CommProtDevice.SupportedApplications.FirstOrDefault(x => modeValue == (byte)(1 << x.Key)).Value;
                if (!string.IsNullOrEmpty(configOfAppl))
                {
                    // PutUnique replaces the previous application line, so it never holds two
                    // names.
                    PutUnique(_key_application, new CultureAwareString(configOfAppl));
                    return true;
                }
            }
            return false;
        }

        #region display values

        public TorvivanBindingList<DeviceInfoLine> DisplayValues
        {
            get { return _displayValues; }
        }

        /// <summary>
        /// Adds the value to the existing line for the key, or creates that line at the end of the
        /// list. Repeated calls with one key collect several values in one line. Tooltip settings
        /// and ShowAsSingleLine only take effect when the line is created.
        /// </summary>
        public void Put(string key, object value, bool showAsSingleLine = false, string tooltip = "", string cultureAwareToolTipKey="")
        {
            lock (__lock_displayValues)
            {
                DeviceInfoLine displayLine = _displayValues.FirstOrDefault(it => it.Key == key);
                if (displayLine == null)
                {
                    displayLine = new DeviceInfoLine(key, tooltip, cultureAwareToolTipKey);
                    displayLine.ShowAsSingleLine = showAsSingleLine;
                    // A new line's Index equals its position at the end of the list; with three
                    // lines present it gets 3.
                    displayLine.Index = _displayValues.Count;
                    _displayValues.Add(displayLine);
                    _displayValues.OrderBy(dil => dil.Index);
                }
                displayLine.Add(value);
            }
        }

        /// <summary>
        /// Removes any line for the key and creates a fresh one at the end with the single value. A
        /// replaced line therefore moves to the end of the list. With five lines including the old
        /// one, the new line gets Index 4.
        /// </summary>
        public void PutUnique(string key, object value, bool showAsSingleLine = false)
        {
            lock (__lock_displayValues)
            {
                DeviceInfoLine displayLine = _displayValues.FirstOrDefault(it => it.Key == key);
                if (displayLine != null)
                {
                    _displayValues.Remove(displayLine);
                }
                DeviceInfoLine displayLine2 = new DeviceInfoLine(key);
                displayLine2.ShowAsSingleLine = showAsSingleLine;
                displayLine2.Index = _displayValues.Count;
                _displayValues.Add(displayLine2);
                _displayValues.OrderBy(dil => dil.Index);
                displayLine2.Add(value);
            }
        }
        /// <summary>
        /// Inserts a new line just before the current last line, or adds the value to an existing
        /// line where it already stands.
        /// </summary>
        public void PutOneBeforeLast(string key, object value, bool showAsSingleLine = false)
        {
            lock (__lock_displayValues)
            {
                DeviceInfoLine displayLine = _displayValues.FirstOrDefault(it => it.Key == key);
                if (displayLine == null)
                {
                    displayLine = new DeviceInfoLine(key);
                    displayLine.ShowAsSingleLine = showAsSingleLine;
                    // With lines at indices 0, 1 and 2, the new line gets 2, the old last line is
                    // bumped to 3, and the new line is inserted at position 2. On an empty list
                    // the index is -1, and Math.Max below inserts at position 0.
                    displayLine.Index = _displayValues.Count - 1;
                    displayLine.Add(value);

                    if (_displayValues.Count > 0)
                    {
                        _displayValues[_displayValues.Count - 1].Index++;
                    }
                    _displayValues.Insert(Math.Max(displayLine.Index, 0), displayLine);
                }
                else
                {
                    displayLine.Add(value);
                }
            }
        }
        /// <summary>
        /// Public entry that runs putUniqueOneBeforeLast on the UI dispatcher with the given
        /// arguments.
        /// </summary>
        public void PutUniqueOneBeforeLast(string key, object value, bool showAsSingleLine = false)
        {
            UiDispatcherHolder.Instance.UiExecute(new putUniqueOneBeforeLastDelegate(putUniqueOneBeforeLast), key, value, showAsSingleLine);
        }
        /// <summary>
        /// Combines PutUnique and PutOneBeforeLast: any old line for the key is removed first, then
        /// a single-value line goes just before the current last line.
        /// </summary>
        private void putUniqueOneBeforeLast(string key, object value, bool showAsSingleLine)
        {
            lock (__lock_displayValues)
            {
                DeviceInfoLine displayLine = _displayValues.FirstOrDefault(it => it.Key == key);
                if (displayLine != null)
                {
                    _displayValues.Remove(displayLine);
                }
                DeviceInfoLine displayLine2 = new DeviceInfoLine(key);
                displayLine2.ShowAsSingleLine = showAsSingleLine;
                displayLine2.Index = _displayValues.Count - 1;
                if (_displayValues.Count > 0)
                {
                    _displayValues[_displayValues.Count - 1].Index++;
                }
                _displayValues.Insert(Math.Max(displayLine2.Index, 0), displayLine2);
                displayLine2.Add(value);
            }
        }

        /// <summary>
        /// Runs without taking the list lock.
        /// </summary>
        public bool ContainsKey(string key)
        {
            return _displayValues.Any(dil => dil.Key == key);
        }

        /// <summary>
        /// Removes only the first line with the key, if one exists.
        /// </summary>
        public void Remove(string key)
        {
            lock (__lock_displayValues)
            {
                DeviceInfoLine dil = _displayValues.FirstOrDefault(it => it.Key == key);
                if (dil != null)
                {
                    _displayValues.Remove(dil);
                }
            }
        }
        /// <summary>
        /// Keeps calling Remove until no line carries the key, so duplicate lines are cleared as
        /// well.
        /// </summary>
        public void RemoveAll(string key)
        {
            while (ContainsKey(key))
            {
                Remove(key);
            }
        }

        /// <summary>
        /// Removes one value from the key's line and leaves the line itself in the list.
        /// </summary>
        public void Remove(string key, Object value)
        {
            lock (__lock_displayValues)
            {
                DeviceInfoLine dil = _displayValues.FirstOrDefault(it => it.Key == key);
                if (dil != null)
                {
                    dil.Remove(value);
                }
            }
        }
        #endregion

        delegate void RemoveDelegate(string key);

        /// <summary>
        /// Signature used to dispatch putUniqueOneBeforeLast through UiExecute.
        /// </summary>
        delegate void putUniqueOneBeforeLastDelegate(string key, object value, bool showAsSingleLine);

        /// <summary>
        /// Rebuilds the customer calibration line from the selected device's capability classes
        /// that are flagged customer-calibrated. All of them go into one line placed before the
        /// last line. Any exception is discarded, so a failure leaves the line missing or only
        /// partly filled.
        /// </summary>
        public void TryLoadCustomerCalibrations()
        {
            try
            {
                if (Engine.Instance.SelectedDevice != null)
                {
                    // The old line is removed first, so PutOneBeforeLast then creates a new line
                    // before the current last line instead of adding to the old one.
                    DeviceInfoViewModel.Instance.Remove(_key_customer_calibrations);

                    var classes = Engine.Instance.SelectedDevice.CapabilityClasses;
                    if (classes != null)
                    {
                        foreach (CapabilityClass cl in classes.Where(cla => cla.IsCustomerCalibrated))
                        {
                            PutOneBeforeLast(_key_customer_calibrations, cl);
                        }
                    }
                }
            }
            catch
            {
            }
        }

    }
}
