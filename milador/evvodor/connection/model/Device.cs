/*
 * Wraps one protocol-level device together with the port it was found on and gives the application
 * its view of that device: identity strings, configuration, measurement capabilities, hardware
 * details and calibration. Most data is fetched from the port on first access and cached in
 * private fields until ResetCachedData or a targeted reset clears it. The configuration is
 * resolved lazily through ensureConfig. Most collection getters and device operations need that
 * resolution to succeed and throw ArgumentException when it fails. Calibration runs in a fixed
 * order: MultipointCalibrationInit stores the port's session data, CalibrationSetPoint feeds
 * points, and TryFinalizeCalibration completes the session and drops the cached capability
 * classes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using milador.core;
using milador.evvodor.controls.connection;
using milador.evvodor.controls.model;
using milador.evvodor.core;
using milador.evvodor.loaddata.fileloaders;
using milador.evvodor.loaddata.model;
using milador.evvodor.viewTypes;
using milador.evvodor.wrapper;
using QuaviTra.CommProt;
using QuaviTra.Measurement;
using Wrapper = milador.evvodor.wrapper;
using MVClass = milador.evvodor.wrapper.MVClass;
using MVCode = milador.evvodor.wrapper.MVCode;
using MVUnit = milador.evvodor.wrapper.MVUnit;


namespace milador.evvodor.connection.model
{
    /// <summary>
    /// Each instance is tied to one protocol device and one port for its whole life, both fixed in
    /// the constructor. A null port turns most port-backed members into no-ops or null results.
    /// </summary>
    public class Device
    {
        /// <summary>
        /// Each cached collection has its own lock, so lazily filling one does not block readers of
        /// another. The configuration lock guards the one-time resolution in the Configuration
        /// getter.
        /// </summary>
        private readonly object _lock_config = new Object();
        private readonly Object __lock_extTrans = new object();
        private readonly Object __lock_jumpers = new object();
        private readonly Object __lock_mvClasses = new object();
        private readonly Object __lock_crosssection = new object();

        public delegate void CapabilitiesChangedEventHandler(object sender,
                                                                    CapabilityChangedEventArgs e);

        /// <summary>
        /// Carries the probe, the measurement class and the units before and after a change, as
        /// raised from UpdateMeasureCapabilities.
        /// </summary>
        public class CapabilityChangedEventArgs : EventArgs
        {
            private readonly int _probeId;
            private readonly MVClass _class;
            private readonly MVUnit _oldUnit;
            private readonly MVUnit _newUnit;

            public CapabilityChangedEventArgs(int probeId, MVClass changedClass,
                                              MVUnit oldUnit,
                                              MVUnit newUnit)
            {
                _probeId = probeId;
                _class = changedClass;
                _oldUnit = oldUnit;
                _newUnit = newUnit;
            }

            public MVClass TargetClass { get { return _class; } }
            public MVUnit OldUnit { get { return _oldUnit; } }
            public MVUnit NewUnit { get { return _newUnit; } }
            public int ProbeId { get { return _probeId; } }
        }

        /// <summary>
        /// Per-device memory of UI choices, keyed by function id. It lives as long as this object
        /// and is emptied by ResetCachedData.
        /// </summary>
        private readonly Dictionary<string /*function id*/, object /*stored value*/> _lastUsedUISettingsDict =
            new Dictionary<string, object>();

        public Dictionary<string /*function id*/, object /*stored value*/> LastUsedUISettingsDict
        {
            get { return _lastUsedUISettingsDict; }
        }

        public event CapabilitiesChangedEventHandler CapabilitiesChanged;
        public event EventHandler ConfigLoaded;
        public event EventHandler DeviceNameChanged;
        public event EventHandler ApplicationChanged;

        private readonly QuaviTra.CommProt.Device _commProtDevice;
        private readonly Port _port;

        public Device(QuaviTra.CommProt.Device device, Port port)
        {
            _commProtDevice = device;
            _port = port;
        }

        /// <summary>
        /// Completes any calibration left open. Exceptions are swallowed because an exception
        /// escaping a finalizer would terminate the process.
        /// </summary>
        ~Device()
        {
            try
            {
                TryFinalizeCalibration();
            }
            catch { }//discard exception!
        }

        /// <summary>
        /// Asks the port to add the device again using its current bus address, product, variation
        /// and active COM settings. Nothing happens when there is no port or no protocol.
        /// </summary>
        public void Reload()
        {
            if (_port != null && _port.Protocol != null)
            {
                _port.ManualAddDevice(_port.Protocol,
                                      _commProtDevice.BusAddr, _commProtDevice.ProductId,
                                      _commProtDevice.ProductVariationId,
                                      _commProtDevice.ComPortSettingsActive, true);
            }
        }

        /// <summary>
        /// Drops the cached capability, output, transmitter, jumper, cross-section and
        /// capability-class data, so the next access re-reads it from the port. The configuration,
        /// the cached display product id and the MV class list are left as they are.
        /// </summary>
        public void ResetCachedData()
        {
            _measureCapabilities = null;
            _physicalOutputs = null;
            _externalTransmitters = null;
            _jumpers = null;
            _crossSection = null;
            _capabilityClasses = null;
            LastUsedUISettingsDict.Clear();
        }

        /// <summary>
        /// Returns false without contacting the device when there is no port or no protocol;
        /// otherwise returns the protocol layer's result.
        /// </summary>
        public bool RevitalizeDevice()
        {
            return _port != null && _port.Protocol != null &&
                   _port.Protocol.CommProtBase.RevitalizeDevice(CommProtDevice);
        }

        /// <summary>
        /// Display form of the product id. ProductIdForDisplay computes it once and keeps it for
        /// the life of the object; ResetCachedData does not clear it.
        /// </summary>
        private CultureAwareString _productIdForDisplay;
        /// <summary>
        /// this function is needed because of the csv-settings "display.settings"
        /// </summary>
        /// <returns></returns>
        public static CultureAwareString GetProductIdForDisplay(string productId)
        {
            // The product id is passed as the argument of the localized "device.productid" entry.
            var productIdForDisplay = new CultureAwareString("device.productid", productId);

            var result = productId; //the products in wich there occre no "key-string" for display
            if (productIdForDisplay != null)
            {
                var tmp = productIdForDisplay.StringRepresentation;
                // A lookup that yields nothing usable shows up as null, empty or the key text
                // itself. In those cases the raw product id is shown instead.
                if (tmp == null || tmp.Length == 0 || tmp.Equals("device.productid"))
                    result = productId;
                else
                    result = tmp;
            }

            // The chosen text is always wrapped in a new CultureAwareString built from the plain
            // string.
            return new CultureAwareString(result);
        }

        public QuaviTra.CommProt.Device CommProtDevice
        {
            get { return _commProtDevice; }
        }

        /// <summary>
        /// Set only by ensureConfig, when the matching configuration is flagged PCS10. In that case
        /// no configuration is assigned.
        /// </summary>
        public bool PCS10
        {
            get;
            private set;
        }

        public Port Port
        {
            get { return _port; }
        }

        public string ProductId
        {
            get { return _commProtDevice == null ? null : _commProtDevice.ProductId; }
        }

        public string ProductIdForDisplay
        {
            get
            {
                if (_commProtDevice == null)
                    return null;

                // Cached on first use, so a later change of the protocol device's product id is
                // not reflected here.
                if (_productIdForDisplay == null)
                {
                    _productIdForDisplay = GetProductIdForDisplay(_commProtDevice.ProductId);
                }
                return _productIdForDisplay.StringRepresentation;
            }
        }

        /// <summary>
        /// appndiert die BusAdresse direkt ans ProduktKürzel an =(XXX (xxx)), 
        /// wenn die BusAdresse groesser 0 ist.
        /// </summary>
        public string ProductIdForDisplayWithBusAddr
        {
            get
            {
                // Bus address 0 gets no suffix. For example, bus address 3 turns a display id of
                // XXX into "XXX (3)".
                if ( (_commProtDevice == null) || (_commProtDevice.BusAddr == 0) )
                    return ProductIdForDisplay;

                return ProductIdForDisplay + " (" + (_commProtDevice.BusAddr).ToString() + ")";
            }
        }

        public string VariationId
        {
            get { return _commProtDevice == null ? null : _commProtDevice.ProductVariationId; }
        }

        public string PortName
        {
            get { return _commProtDevice == null ? null : _commProtDevice.Port; }
        }

        public string DeviceName
        {
            get
            {
                // The name reported by the protocol device wins. The port is asked only when that
                // name is null, and an empty string is returned when there is no port either.
                if (CommProtDevice != null && CommProtDevice.DeviceName != null)
                    return CommProtDevice.DeviceName;
                if (_port != null)
                    return _port.GetDeviceName(this);
                return string.Empty;
            }
            set
            {
                // Without a port the new name is dropped silently. Raising DeviceNameChanged is
                // left to UpdateDeviceName.
                if (_port != null)
                {
                    _port.SetDeviceName(this, value);
                }
            }
        }

        public string SerialNumber
        {
            get { return _commProtDevice == null ? null : _commProtDevice.SerialNumber; }
        }

        public string FirmwareVersion
        {
            get { return _commProtDevice == null ? null : _commProtDevice.FirmwareVersion; }
        }

        private string _family;

        public string Family
        {
            get
            {
                return _family;
            }
            set
            {
                _family = value;
            }
        }

        private ConfigurationModel _config;

        public ConfigurationModel Configuration
        {
            get
            {
                // The lock makes the lazy resolution run once even with concurrent readers.
                // ensureConfig assigns through the setter, so the setter runs inside this lock.
                // The result can still be null when no usable configuration exists.
                lock (_lock_config)
                {
                    if (_config == null)
                    {
                        ensureConfig();
                    }
                }
                return _config;
            }
            set
            {
                // The setter dereferences both the port and the new value, so neither may be null.
                // It attaches the configuration navigator to the port, sets Family and reads the
                // config file before raising ConfigLoaded, so handlers see a fully loaded
                // configuration.
                _config = value;
                _port.AttachConfig(this, _config.ConfigInfo.CreateDeviceConfigurationNavigator(), _config.ConfigInfo.NaviOverrides);

                Family = _commProtDevice.ProductClassId;//somtime x2001 does not work; if x2001-80-h5-2 only works

                ConfigLoader.Instance.ReadConfigfile(_config, _commProtDevice);

                EventHandler handler = ConfigLoaded;
                if (handler != null)
                    handler(this, new EventArgs());
            }
        }

        private bool ensureConfig()
        {
            if (_config == null)
            {
                // A model matches when its product id equals ProductId and its protocol id either
                // equals the device's protocol id or is 0, which matches any protocol.
                var configModels = from a in ConfigLoader.Instance.ConfigGroupModel.ConfigurationModels
                                   where a.ConfigInfo.ProductId == ProductId && (a.ConfigInfo.ProtocolId == 0 || a.ConfigInfo.ProtocolId == _commProtDevice.ProtocolId)
                                   select a;
                // With no match, the device is switched to its alternative product id and the
                // search runs again. If no alternative is available, the result is false and
                // _config stays null.
                if (configModels.Count() == 0)
                    return _commProtDevice.UseAlternativeProductId() && ensureConfig();

                // Several matches are reported to the user, but the first one is used anyway.
                if (configModels.Count() > 1)
                    MessageBox.ShowKey("autodetection.multiconfigfound", ProductId);

                // A PCS10 configuration is never assigned. Only the flag is set and false is
                // returned, so Configuration stays null and callers that require it throw.
                if (configModels.First().ConfigInfo.PCS10)
                {
                    PCS10 = true;
                    return false;
                }
                else
                    Configuration = configModels.First();
            }
            return true;
        }

        private ReadOnlyCollection<ExternalTransmitter> _externalTransmitters;

        public ReadOnlyCollection<ExternalTransmitter> ExternalTransmitters
        {
            get
            {
                lock (__lock_extTrans)
                {
                    // Loaded once under the lock. When there is no port the field stays null, so
                    // the load is attempted again on the next access.
                    if (_externalTransmitters == null)
                        loadExternalTransmitters();

                    return _externalTransmitters;
                }
            }
        }

        /// <summary>
        /// liesst nochmal neu ein, volatil bei Config/Device-Aenderungen (MMN7-100-1 up to MMN7-50-2), 
        /// LSTerm and RM not available for older config MMN7-100-1
        /// </summary>
        public ReadOnlyCollection<ExternalTransmitter> RereadExternalTransmitters()
        {
            // Clears and reloads under the same lock as the getter, so a concurrent reader never
            // sees the cleared state.
            lock (__lock_extTrans)
            {
                _externalTransmitters = null;
                loadExternalTransmitters();

                return _externalTransmitters;
            }
        }

        private void loadExternalTransmitters()
        {
            // Throws with the product id and serial number in the message when no configuration
            // can be resolved.
            if (Configuration == null)
                throw new ArgumentException(String.Format(new CultureAwareString("exception.device.config.load").StringRepresentation,
                                                          _commProtDevice.ProductId,
                                                          _commProtDevice.SerialNumber));
            if (_port != null)
            {
                // The port's sequence is copied into a new list before being wrapped read-only, so
                // later changes to the port's collection do not show through.
                _externalTransmitters = (from et in _port.GetExternalTransmitters(this) select et).ToList().AsReadOnly();
            }
        }

        private TorvivanBindingList<PhysOutput> _physicalOutputs;

        public TorvivanBindingList<PhysOutput> PhysicalOutputs
        {
            get
            {
                // Unlike the locked collections, this one is filled without a lock. It keeps the
                // port's list instance itself rather than a copy.
                if (_physicalOutputs == null)
                {
                    if (Configuration == null)
                        throw new ArgumentException(String.Format(new CultureAwareString("exception.device.config.load").StringRepresentation,
                                                                  _commProtDevice.ProductId,
                                                                  _commProtDevice.SerialNumber));
                    if (_port != null)
                    {

                        _physicalOutputs = _port.GetPhysicalOutputs(this);
                    }
                }

                return _physicalOutputs;
            }
        }

        private ReadOnlyCollection<JumperState> _jumpers;

        public ReadOnlyCollection<JumperState> Jumpers
        {
            get
            {
                lock (__lock_jumpers)
                {
                    if (_jumpers == null && _port != null)
                    {
                        // Only a List<JumperState> is accepted. Any other type, or null, leaves
                        // the cache empty, so the port is asked again on the next access.
                        var jumpers = _port.GetJumperList(this) as List<JumperState>;
                        if (jumpers != null)
                            _jumpers = jumpers.AsReadOnly();
                    }
                    return _jumpers;
                }
            }
        }


        private IList<MVClass> _mvClasses;

        public IList<MVClass> MVClasses
        {
            get
            {
                // Rebuilt on every read. The same list instance is cleared and refilled from the
                // port's auto-adjustment classes, so a list obtained earlier changes its contents
                // when the property is read again.
                if (_mvClasses == null)
                    _mvClasses = new List<MVClass>();
                _mvClasses.Clear();

                lock (__lock_mvClasses)
                {
                    if (_port != null)
                    {
                        foreach (var mvClass in _port.GetAutoAdjustment(this))
                        {
                            _mvClasses.Add(Wrapper.MVClass.FromCommProtMvClass(mvClass));
                        }
                    }

                    return _mvClasses;
                }
            }
        }

        private CrossSection _crossSection;

        public CrossSection CrossSection
        {
            get
            {
                lock (__lock_crosssection)
                {
                    // Cached once a port is present. A null result from the port is requested
                    // again on the next access.
                    if (_crossSection == null && _port != null)
                    {
                        _crossSection = _port.GetCrossSection(this);
                    }

                    return _crossSection;
                }
            }
        }

        /// <summary>
        /// Not cached: each call goes to the port, and null is returned when there is no port.
        /// </summary>
        public SensorCable GetSensorCable(int probeId)
        {
            if (_port != null)
                return _port.GetSensorCable(this, probeId);
            return null;
        }

        private ReadOnlyCollection<CapabilityClass> _capabilityClasses;

        public ReadOnlyCollection<CapabilityClass> CapabilityClasses
        {
            get
            {
                if (_capabilityClasses != null)
                    return _capabilityClasses;

                if (Configuration == null)
                    throw new ArgumentException(String.Format(new CultureAwareString("exception.device.config.load").StringRepresentation,
                                                              _commProtDevice.ProductId,
                                                              _commProtDevice.SerialNumber));
                if (_port != null)
                {
                    var result = new List<CapabilityClass>();
                    // Cond is always appended after the distinct classes from MeasureCapabilities,
                    // so it gets an entry even when no probe measures it.
                    var mvClassOrigins = new MVClass[] { Wrapper.MVClass.FromCommProtMvClass(QuaviTra.Measurement.MVClass.Cond) };
                    // Each class yields one CapabilityClass holding the port's
                    // customer-calibration flag and date. For example, capabilities of classes A,
                    // A and B, plus the appended Cond, give entries for A, B and Cond.
                    foreach (var mvClass in MeasureCapabilities.Select(mc => mc.Code.MVClass).Distinct().Concat(mvClassOrigins.AsEnumerable()))
                    {
                        DateTime? customerCalibDT;

                        var isCustomerCalibrated = _port.IsCustomerCalibrated(this,
                                                                              mvClass,
                                                                              out customerCalibDT);
                        var cc = new CapabilityClass(mvClass, customerCalibDT, isCustomerCalibrated);
                        result.Add(cc);
                    }

                    _capabilityClasses = result.AsReadOnly();
                    return _capabilityClasses;
                }

                // Without a port, null is returned and nothing is cached.
                return null;
            }
        }

        /// <summary>
        /// Reconciles the cached capabilities with the port's current physical and calculated
        /// lists. Instead of rebuilding the list, it flips IsCalculated on the existing items.
        /// </summary>
        public void UpdateMeasureCapabilities(MVClass mvClass)
        {
            if (_port != null)
            {
                var PhysicalCapabs = _port.GetMeasureCapabilites(this, MVOrigin.Physical);
                var CalculatedCapabs = _port.GetMeasureCapabilites(this, MVOrigin.Calculated);

                // Maps a measurement class to the first capability code of that class that
                // switched from calculated to measured in this call.
                var dic = new Dictionary<MVClass, MVCode>();

                //first query for prior calculated probes
                foreach (MeasureCapability capab in MeasureCapabilities)
                {
                    if (capab.IsCalculated &&
                       PhysicalCapabs.Any(cpCap => cpCap.MVCodes.Any(mvCode => mvCode == capab.Code.CommProtMvCode)))
                    {
                        capab.IsCalculated = false;
                        // When two capabilities of the same class switch to measured in one call,
                        // only the first code is remembered.
                        if (!dic.ContainsKey(capab.Code.MVClass))
                            dic.Add(capab.Code.MVClass, capab.Code);
                    }
                }

                //recheck 
                foreach (MeasureCapability capab in MeasureCapabilities)
                {
                    // Capabilities flipped by the first loop are checked again here, so a code
                    // listed by both origins ends up calculated. If the flipped capability's class
                    // also had a capability turn measured, listeners get the recorded code's unit
                    // as the old unit and this capability's unit as the new one. For example, in
                    // class X, A in unit u1 becomes measured and B in unit u2 becomes calculated;
                    // one event is raised for B's probe with old u1 and new u2.
                    if (!capab.IsCalculated &&
                       CalculatedCapabs.Any(cpCap => cpCap.MVCodes.Any(mvCode => mvCode == capab.Code.CommProtMvCode)))
                    {
                        capab.IsCalculated = true;
                        var newmvUnit = dic.Where(kvp => kvp.Key == capab.Code.MVClass).
                                          Select(kvp => kvp.Value).FirstOrDefault();
                        if (newmvUnit != null)
                        {
                            var handler = CapabilitiesChanged;
                            if (handler != null)
                            {
                                handler(this,
                                        new CapabilityChangedEventArgs(capab.ProbeId,
                                                                       capab.Code.MVClass,
                                                                       newmvUnit.MvUnit,
                                                                       capab.Code.MvUnit));
                            }
                        }
                    }
                }

            }
        }

        private ReadOnlyCollection<MeasureCapability> _measureCapabilities;

        public ReadOnlyCollection<MeasureCapability> MeasureCapabilities
        {
            get
            {
                // Cached until ResetCachedData; UpdateMeasureCapabilities changes the cached items
                // in place.
                if (_measureCapabilities != null)
                    return _measureCapabilities;

                if (Configuration == null)
                    throw new ArgumentException(String.Format(new CultureAwareString("exception.device.config.load").StringRepresentation,
                                                              _commProtDevice.ProductId,
                                                              _commProtDevice.SerialNumber));
                if (_port != null)
                {
                    var result = new List<MeasureCapability>();

                    // Physical capabilities are added first, then calculated ones. Each MV code of
                    // each probe becomes one capability carrying the port's value range for that
                    // probe and code.
                    var phyCapabs = _port.GetMeasureCapabilites(this, MVOrigin.Physical);

                    // A null list from the port for either origin is skipped rather than treated
                    // as an error.
                    if (phyCapabs != null)
                    {
                        foreach (Probe cpCap in phyCapabs)
                        {
                            foreach (QuaviTra.Measurement.MVCode mc in cpCap.MVCodes)
                            {
                                double min, max;
                                _port.GetMeasureValueRange(this, cpCap.ProbeId,
                                  Wrapper.MVCode.FromCommProtMvCode(mc), out min,
                                  out max);
                                var cap = new MeasureCapability(this, cpCap.ProbeId,
                                                             Wrapper.MVCode.FromCommProtMvCode(mc),
                                                             min, max, false);
                                result.Add(cap);
                            }
                        }
                    }

                    var calcaps = _port.GetMeasureCapabilites(this, MVOrigin.Calculated);
                    if (calcaps != null)
                    {
                        //calculated
                        foreach (Probe cpCap in calcaps)
                        {
                            foreach (QuaviTra.Measurement.MVCode mc in cpCap.MVCodes)
                            {
                                double min, max;
                                _port.GetMeasureValueRange(this, cpCap.ProbeId,
                                  Wrapper.MVCode.FromCommProtMvCode(mc), out min, out max);
                                var cap = new MeasureCapability(this,
                                                             cpCap.ProbeId,
                                                             Wrapper.MVCode.FromCommProtMvCode(mc),
                                                             min, max, true);
                                result.Add(cap);
                            }
                        }
                    }

                    _measureCapabilities = result.AsReadOnly();
                    return _measureCapabilities;
                }

                // Without a port, null is returned and nothing is cached, so the next access tries
                // again.
                return null;
            }
        }

        public void FactoryReset(ushort resetGroup, ushort resetElement)
        {
            // When the getter leaves the configuration null, the condition runs ensureConfig once
            // more. The reset is refused only if that also fails.
            if (Configuration == null && !ensureConfig())
                throw new ArgumentException("Configuration not found. Factory reset depends on that.");
            if (_port != null)
            {
                _port.FactoryReset(this, resetGroup, resetElement);
            }
        }

        public void Reboot()
        {
            if (Configuration == null && !ensureConfig())
                throw new ArgumentException("Configuration not found. Reboot depends on that.");
            if (_port != null)
                _port.Reboot(this);
        }

        public MultiPtCalData CalibrationInitializeData { get; set; }

        /// <summary>
        /// A calibration counts as in progress exactly while the session data from
        /// MultipointCalibrationInit is held.
        /// </summary>
        public bool IsCustomerCalibrationInProgress()
        {
            if (CalibrationInitializeData != null)
                return true;

            return false;
        }

        public void TryFinalizeCalibration()
        {
            // Returns quietly when no calibration is open, which keeps the call from the finalizer
            // harmless.
            if (CalibrationInitializeData == null)
                return;

            if (Configuration == null && !ensureConfig())
                throw new ArgumentException("Configuration not found. Reading measure capabilities depends on that.");
            if (_port != null)
            {
                // After the port completes the session, the capability-class cache is dropped so
                // calibration flags and dates are re-read on next access. The session data is
                // cleared so a new calibration can start. Without a port, the session data stays
                // in place.
                _port.FinalizeCalibration(CalibrationInitializeData);

                _capabilityClasses = null;
                CalibrationInitializeData = null;

                DeviceInfoViewModel.Instance.TryLoadCustomerCalibrations();
            }
        }

        public void ResetCalibration(MVClass mvClass)
        {
            if (Configuration == null && !ensureConfig())
                throw new ArgumentException("Configuration not found. Reading measure capabilities depends on that.");
            if (_port != null)
            {
                _port.ResetCalibration(this, mvClass);

                if (_capabilityClasses != null)
                {
                    // Resetting Cond clears the customer-calibrated flag on every cached class;
                    // any other class clears only entries of that class. The cache is updated in
                    // place rather than dropped, so the calibration dates are not re-read.
                    if (mvClass.CommProtMVClass == QuaviTra.Measurement.MVClass.Cond)
                    {
                        _capabilityClasses.AsParallel().ForAll(cc => cc.IsCustomerCalibrated = false);
                    }
                    else
                    {
                        _capabilityClasses.Where(cc => cc.MvClass == mvClass).AsParallel().
                            ForAll(cc => cc.IsCustomerCalibrated = false);
                    }
                }

                DeviceInfoViewModel.Instance.TryLoadCustomerCalibrations();
            }
        }

        public void MultipointCalibrationInit(MVClass mvClass,
                                              MultiPtCalData.CalibrationTypeEnum calibrationType,
                                              int numberOfPoints,
                                              bool doNotSendCondition)
        {
            if (Configuration == null && !ensureConfig())
                throw new ArgumentException("Configuration not found. Reading measure capabilities depends on that.");

            // Only one calibration session may be open per device. A second init throws until
            // TryFinalizeCalibration clears the data.
            if (CalibrationInitializeData != null)
                throw new System.Exception("Device already initialized.");

            if (_port != null)
            {
                // Without a port no session data is stored, so the device does not count as
                // calibrating.
                CalibrationInitializeData = _port.CalibrationInit(this, mvClass, calibrationType, numberOfPoints, doNotSendCondition);
            }

        }

        public void CalibrationSetPoint(int probeId, MVCode mvCode, int currentPoint, double referenceValue,
                                        CalibrationPointType ptType)
        {
            // Points are passed straight to the port and do not touch the stored session data.
            if (Configuration == null && !ensureConfig())
                throw new ArgumentException("Configuration not found. Reading measure capabilities depends on that.");
            if (_port != null)
                _port.CalibrationSetPoint(this, probeId, mvCode, currentPoint, referenceValue, ptType);
        }

        public QuaviTra.Measurement.MeasValue ReadMeasValue(MVClass mvclass, MVUnit mvunit,
                                                          int probeid, uint allowAgeMSec)
        {
            if (Configuration == null && !ensureConfig())
                throw new ArgumentException("Configuration not found. Reading measure capabilities depends on that.");
            // Class and unit are combined into a wrapper code for the port, and allowAgeMSec is
            // passed through unchanged. Returns null when there is no port.
            if (_port != null)
                return _port.ReadMeasureValue(this, Wrapper.MVCode.Get(mvclass, mvunit),
                                              probeid, allowAgeMSec);
            return null;
        }

        public void UpdateDeviceName()
        {
            // Only raises the event. The name itself is changed through the DeviceName setter.
            if (DeviceNameChanged != null)
                DeviceNameChanged(this, new EventArgs());
        }

        public void UpdateApplication()
        {
            // Only raises the event, for listeners that reload application-dependent data.
            if (ApplicationChanged != null)
                ApplicationChanged(this, new EventArgs());
        }
    }
}
