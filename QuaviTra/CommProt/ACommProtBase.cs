/*
 * Shared base for device communication protocols. Each public call-through method first attaches
 * the instance to the right serial port through ensureConnection, then hands over to an abstract
 * or virtual lowercase primitive that a concrete protocol implements. Connection state lives in
 * _registeredPort and _lastUsedPort: a call for another port disconnects first, and each device
 * call records its port and settings in ComPortSettingsTried, so Dispose can later visit every
 * such port and release protocol state there. AttachConfig turns a device's XML configuration into
 * capability flags, display options, default and device measurement ranges, number formats and
 * hidden views, applying override sections after the base values. Physical outputs are built once
 * from XML and per-type hooks, then cached on the device. Measurement ranges fall back from output
 * settings to the protocol, then to XML defaults, then to fixed values.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Xml.XPath;
using QuaviTra.Measurement;

namespace QuaviTra.CommProt
{
    /// <summary>
    /// Implements ICommProtBase and IDisposable; a finalizer also calls Dispose, so the per-port
    /// teardown runs even when callers never dispose explicitly.
    /// </summary>
    public abstract class ACommProtBase : ICommProtBase, IDisposable
    {
        /// <summary>
        /// Optional hook used by LocalizeString; while it is null, texts such as firmware progress
        /// messages pass through untranslated.
        /// </summary>
        public LocalizeStringMethodType LocalizeStringMethod;
        /// <summary>
        /// Port the instance is currently attached to. Disconnect sets it to null, and
        /// ensureConnection compares each incoming port against it to decide whether to disconnect
        /// first.
        /// </summary>
        private string _registeredPort;
        /// <summary>
        /// Last port registered by Connect; kept across Disconnect, so RegisteredPort and
        /// Connect(null) can still fall back to it.
        /// </summary>
        private string _lastUsedPort;
        /// <summary>
        /// Time of the previous DiagnosticMsg, used to print the gap between consecutive trace
        /// lines.
        /// </summary>
        private DateTime tsLastDiagnosticMsg;
        /// <summary>
        /// Shared Conversions instance, set in the constructor and used to convert measurement
        /// values between codes of the same class.
        /// </summary>
        protected Conversions conv;
        /// <summary>
        /// Time of the last online firmware check for each hardware code;
        /// OnRequestOnlineFirmwareFilesCheck uses it to raise the event at most once per 12 hours
        /// per code.
        /// </summary>
        private readonly IDictionary<string, DateTime> _lastOnlineFirmwareFilesCheck = new Dictionary<string, DateTime>();
        /// <summary>
        /// Static counter shared by all protocol instances. It is seeded from 30721 plus the
        /// current UTC minute and second, so it starts somewhere between 30721 and 30839 (30721 +
        /// 59 + 59).
        /// </summary>
        internal static uint CurrentDiscoveryId = (uint)(30721 + DateTime.UtcNow.Minute + DateTime.UtcNow.Second);

        #region protocol specific API
        /// <summary>
        /// Protocol primitives that every concrete protocol must implement. The public wrappers
        /// further down call ensureConnection first, so these are entered only after the port check
        /// and any connect attempt.
        /// </summary>
        protected abstract bool mayShowUIControl(Device device, string controlId, IDictionary<string, string> attribs);
        protected abstract int getProtocolId();
        protected abstract bool isPortInUse();
        /// <summary>
        /// Reports a non-null fwNeeded when a device needs a firmware update; the Scan overloads
        /// without an out parameter turn that into a CommProtException instead of returning
        /// devices.
        /// </summary>
        protected abstract IList<Device> scan(int expectedCnt, out FirmwareUpdateProcessInfo fwNeeded, uint scanTimeoutMSec, ComPortInfoBase comPortInfo);
        protected abstract IList<Device> busScan(int minBusAddr, int maxBusAddr, out FirmwareUpdateProcessInfo fwNeeded, uint scanTimeoutMSec, ComPortInfoBase comPortInfo = null);
        /// <summary>
        /// Reached through QueryDevice only when IsConnected is true after the connection attempt;
        /// otherwise QueryDevice returns null without calling it.
        /// </summary>
        protected abstract Device queryDevice(int busAddr, string productId, string productVariationId, ComPortSettings cps, ComPortInfoBase comPortInfo = null);
        protected abstract bool revitalizeDevice(Device device);
        /// <summary>
        /// Returns nothing, so any outcome can only surface as an exception or as a change to the
        /// device object.
        /// </summary>
        protected abstract void verifyDeviceAliveAndSameId(Device device);
        protected abstract void getFactoryOrCustomerSerialNumber(Device device, bool fromFactory, out string serial);
        protected abstract void setFactoryOrCustomerSerialNumber(Device device, bool fromFactory, string serial);
        /// <summary>
        /// ChangeCommParameters passes the new bus address and settings straight through;
        /// MayChangeCommParameters only advises which values to offer and does not gate this call.
        /// </summary>
        protected abstract bool changeCommParameters(Device device, int newBusAddr, ComPortSettings newCps);
        protected abstract void readCustomerCommParameters(Device device);
        protected abstract void attachConfig(Device device);
        protected abstract string getDeviceName(Device device);
        protected abstract void setDeviceName(Device device, string name);
        protected abstract IList<DeviceErrorItem> getDeviceErrorList(Device device);
        protected abstract void acknowledgeDeviceError(Device device, DeviceErrorItem errorItem);
        protected abstract IList<Probe> getMeasCapabilities(Device device, MVOrigin mvOrigin);
        protected abstract void setMeasCapabilities(Device device, IList<MVCode> mvCodesToEnable);
        protected abstract bool isMeasValueSupported(Device device, MVType mvType, int probeId, MVCode mvCode, MVOrigin mvOrigin);
        /// <summary>
        /// The GetMeasValue overload without an allowAge parameter passes 0 here.
        /// </summary>
        protected abstract MeasValue getMeasValue(Device device, MVType mvType, int probeId, MVCode mvCode, MVOrigin mvOrigin, uint allowAge);
        /// <summary>
        /// GetMeasValueRange calls this after the output-based lookup and swallows its exceptions,
        /// while UpdateDefaultMVCodeRanges calls it for probe 0 and lets exceptions propagate.
        /// </summary>
        protected abstract bool getMeasValueRange(Device device, int probeId, MVCode mvCode, RangeType rangeType, out double min, out double max);
        protected abstract void triggerMeasurement(Device device);
        protected abstract uint getMinimumMeasInterval(Device device);
        protected abstract uint getCacheMeasValsMSec(Device device);
        protected abstract void invalidateMeasAvailability(Device device);
        protected abstract void invalidatePhysOutputCaches(Device device);
        protected abstract bool setPhysicalOutput(Device device, PhysOutput output);
        protected abstract IList<Probe> scanForIntelligentProbes(Device device, int probesToScan, bool factorySerialNumber = false);
        /// <summary>
        /// FactoryReset clears device.LastMeasVals after this returns; resetGroup and resetElement
        /// default to 0.
        /// </summary>
        protected abstract void factoryReset(Device device, ushort resetGroup = 0, ushort resetElement = 0);
        /// <summary>
        /// AttachConfig uses this for SupportsFactoryReset only when the XML Capabilities element
        /// has no FactoryReset attribute.
        /// </summary>
        protected abstract bool canFactoryReset(Device device);
        protected abstract void reboot(Device device);
        /// <summary>
        /// AttachConfig uses this for SupportsReboot only when the XML Capabilities element has no
        /// Reboot attribute.
        /// </summary>
        protected abstract bool canReboot(Device device);
        protected abstract MeasValue getAirPressure(Device device);
        protected abstract void setAirPressure(Device device, MeasValue value);
        protected abstract bool getAutoAdjustmentBehavior(Device device, out byte behavior);
        protected abstract void setAutoAdjustmentBehavior(Device device, byte behavior);
        protected abstract TimeSpanObj getAutoAdjustmentCycleTime(Device device);
        protected abstract void setAutoAdjustmentCycleTime(Device device, TimeSpanObj value);
        protected abstract TimeSpanObj getOutputFreezeTime(Device device);
        protected abstract void setOutputFreezeTime(Device device, TimeSpanObj value);
        protected abstract bool getHumiditySensorProperties(Device device, out double capacity76, out double coefficient);
        protected abstract void setHumiditySensorProperties(Device device, double capacity76, double coefficient);
        protected abstract bool getHumiditySensorOffsetGain(Device device, out double offset, out double gain);
        protected abstract void setHumiditySensorOffsetGain(Device device, double offset, double gain);
        protected abstract bool getTemperatureSensorProperties(Device device, byte index, out double r0, out double coefficient);
        protected abstract void setTemperatureSensorProperties(Device device, byte index, double r0, double coefficient);
        protected abstract bool getTemperatureSensorResistanceOffset(Device device, out double offset);
        protected abstract void setTemperatureSensorResistanceOffset(Device device, double offset);
        protected abstract bool getAutoRecoveryDuration(Device device, DurationType type, out TimeSpanObj value, out bool enabled);
        protected abstract void setAutoRecoveryDuration(Device device, DurationType type, TimeSpanObj value, bool enabled);
        protected abstract bool getAutoRecoveryHumidityTriggerValue(Device device, out MeasValue value, out bool enabled);
        protected abstract void setAutoRecoveryHumidityTriggerValue(Device device, MeasValue value, bool enabled);
        protected abstract bool getWaterContentParametersAB(Device device, out double paramA, out double paramB);
        protected abstract void setWaterContentParametersAB(Device device, double paramA, double paramB);
        protected abstract bool getWaterContentParametersC1ToC4(Device device, out double paramC1, out double paramC2, out double paramC3, out double paramC4);
        protected abstract void setWaterContentParametersC1ToC4(Device device, double paramC1, double paramC2, double paramC3, double paramC4);
        protected abstract string getOilName(Device device);
        protected abstract void setOilName(Device device, string name);
        protected abstract bool getSorptionIsotherm(Device device, out double a0, out double a1, out double a2, out double a3, out double a4, out MeasValue temp);
        protected abstract void setSorptionIsotherm(Device device, double a0, double a1, double a2, double a3, double a4, MeasValue temp);
        protected abstract bool isCustomerCalibrationSupported(Device device, MVClass mvClass, bool hideGlobalIfAnyOtherAvailable = true);
        protected abstract bool isCustomerCalibrated(Device device, MVClass mvClass, out DateTime? dateOfCalibration, bool hideGlobalIfAnyOtherAvailable = true);
        protected abstract void resetCustomerCalibration(Device device, MVClass mvClass);
        protected abstract IList<MVClass> getAutoAdjustmentSupportedMVClasses(Device device);
        protected abstract bool isAutoAdjustmentSupported(Device device, MVClass mvClass);
        protected abstract bool isAutoAdjusting(Device device, MVClass mvClass);
        protected abstract bool startAutoAdjustment(Device device, MVClass mvClass);
        protected abstract MinMax<double> getMeasurementIntervalRange(Device device, MVClass mvClass);
        protected abstract IList<KeyValuePair<MVClass, double>> getMeasurementIntervals(Device device);
        protected abstract bool setMeasurementIntervals(Device device, IList<KeyValuePair<MVClass, double>> measIntv);
        /// <summary>
        /// Backup returns data that Restore feeds back; the Restore overload without a mode asks
        /// for a full restore.
        /// </summary>
        protected abstract BackupRestoreData backup(Device device, BackupRestoreMode mode);
        protected abstract void restore(Device device, BackupRestoreData data, BackupRestoreMode mode);
        /// <summary>
        /// Multi-point calibration runs in three steps: init returns the data object, each
        /// set-point call fills one point, and finalize completes it. The public set-point and
        /// finalize wrappers reconnect through mpcd.Device.
        /// </summary>
        protected abstract MultiPtCalData multiPointCalibrationInit(Device device, MVClass mvClass, MultiPtCalData.CalibrationTypeEnum calibrationType, int numberOfPoints, bool doNotSendCondition);
        protected abstract void multiPointCalibrationSetPoint(MultiPtCalData mpcd, int pointNumber, MeasValue reference, MeasValue measured, CalibrationPointType ptType);
        protected abstract void multiPointCalibrationFinalize(MultiPtCalData mpcd);
        /// <summary>
        /// Dispose calls this once for each distinct port recorded in ComPortSettingsTried, after
        /// reconnecting to that port.
        /// </summary>
        protected abstract void disposeProtocolForCurrentComPort();
        /// <summary>
        /// Backs IsConnected, which ensureConnection and Connect consult to decide whether
        /// communication must be initialized.
        /// </summary>
        protected abstract bool isConnected();
        /// <summary>
        /// Called by Connect after registering a port, and by ensureNeededComPortSettings after
        /// terminateCommunication when the needed settings differ from the current ones.
        /// </summary>
        protected abstract bool initializeCommunication();
        /// <summary>
        /// Entered through FirmwareUpdate after connecting to the port stored in
        /// fwInfo.ComPortSettingsWithPort.
        /// </summary>
        protected abstract void firmwareUpdate(FirmwareUpdateDefinition fwToApply, FirmwareUpdateProcessInfo fwInfo);
        protected abstract void setProcessParameter(Device device, ushort paramClass, ushort paramCat, byte paramNr, uint paramId, byte[] paramData);
        protected abstract bool getProcessParameter(Device device, ushort paramClass, ushort paramCat, byte paramNr, uint paramId, out byte[] paramData);
        protected abstract bool setProductionStep(Device device, byte prodStep);
        protected abstract bool[] getJumperPositions(Device device);
        protected abstract void setJumperPositions(Device device, bool[] jumperPositions);
        #endregion protocol specific API

        #region splitted APIs
        #region additional delegates, events and methods

        /// <summary>
        /// Payload of TimeConsumingOperation. Its setters are internal, so subscribers outside the
        /// assembly can only read the device and the progress value.
        /// </summary>
        public class TimeConsumingOperationEventArgs : EventArgs
        {
            public Device Device { get; internal set; }
            public double PercentDone { get; internal set; }
        }

        /// <summary>
        /// Payload of FirmwareUpdateProgress; CurrentActionText has already been passed through
        /// LocalizeString when the event is raised.
        /// </summary>
        public class FirmwareUpdateProgressEventArgs : EventArgs
        {
            public FirmwareUpdateProcessInfo FirmwareUpdateProcessInfo { get; internal set; }
            public double PercentDone { get; internal set; }
            public string CurrentActionText { get; internal set; }
        }

        /// <summary>
        /// Payload of LogDownloadProgress; the handler's bool return value goes back to the caller
        /// of OnLogDownloadProgress.
        /// </summary>
        public class LogDownloadProgressEventArgs : EventArgs
        {
            public double PercentDone { get; internal set; }
        }

        /// <summary>
        /// Payload of the five IdentifyDeviceStep events. A handler sets Cancel to make
        /// OnIdentifyDevice return false; because the setter is internal, only code in this
        /// assembly can set it.
        /// </summary>
        public class IdentifyDeviceEventArgs : EventArgs
        {
            public ACommProtBase Protocol { get; internal set; }
            public Device Device { get; internal set; }
            public bool Cancel { get; internal set; }

            /// <summary>
            /// Each identify step starts uncancelled, so OnIdentifyDevice returns true unless a
            /// handler changes this.
            /// </summary>
            public IdentifyDeviceEventArgs()
            {
                Cancel = false;
            }
        }

        /// <summary>
        /// Pair of factory-origin measurement values forming a low/high range for one measurement
        /// class. AttachConfig keeps one pair per class while parsing DefaultMVCodeRanges; both
        /// ends stay null until an entry of that class carries a bracketed range.
        /// </summary>
        protected class MVLowHigh
        {
            public MeasValue Low { get; set; }
            public MeasValue High { get; set; }

            public MVLowHigh()
            {
                Low = null;
                High = null;
            }

            /// <summary>
            /// Starts from the object's own hash and folds in each non-null end with factor 7.
            /// </summary>
            public override int GetHashCode()
            {
                int hash = base.GetHashCode();
                if (null != Low)
                    hash = hash * 7 + Low.GetHashCode();
                if (null != High)
                    hash = hash * 7 + High.GetHashCode();
                return hash;
            }

            /// <summary>
            /// Compares the ends only when obj is an MVLowHigh, and then also requires base.Equals;
            /// for any other object the result is base.Equals alone.
            /// </summary>
            public override bool Equals(object obj)
            {
                MVLowHigh other = obj as MVLowHigh;
                if (null != other)
                    return ((null == Low && null == other.Low) || (Low.Equals(other.Low) && High.Equals(other.High))) && base.Equals(obj);
                return base.Equals(obj);
            }
        }


        /// <summary>
        /// Raised by OnLogDownloadProgress; each subscriber returns a bool that is handed back to
        /// the protocol.
        /// </summary>
        public event LogDownloadProgressHandler LogDownloadProgress;
        public delegate bool LogDownloadProgressHandler(ACommProtBase prot, LogDownloadProgressEventArgs args);

        /// <summary>
        /// Raised through OnRequestAttachConfig when a protocol asks the host to attach
        /// configuration for a device.
        /// </summary>
        public event RequestAttachConfigHandler RequestAttachConfig;
        public delegate void RequestAttachConfigHandler(ACommProtBase prot, Device device);

        /// <summary>
        /// Raised through OnRequestUpdateDeviceInfo when a protocol asks the host to refresh a
        /// device's information.
        /// </summary>
        public event RequestUpdateDeviceInfoHandler RequestUpdateDeviceInfo;
        public delegate void RequestUpdateDeviceInfoHandler(ACommProtBase prot, Device device);

        /// <summary>
        /// Raised at most once per hardware code within 12 hours; the subscriber's return value
        /// becomes the protocol's answer.
        /// </summary>
        public event RequestOnlineFirmwareFilesCheckHandler RequestOnlineFirmwareFilesCheck;
        public delegate bool RequestOnlineFirmwareFilesCheckHandler(ACommProtBase prot, string hwCode, string productId, uint fwVersionCoded, bool deviceInBootloader);

        /// <summary>
        /// Raised through OnTimeConsumingOperation with the device and a completion percentage.
        /// </summary>
        public event TimeConsumingOperationHandler TimeConsumingOperation;
        public delegate void TimeConsumingOperationHandler(ACommProtBase prot,
            TimeConsumingOperationEventArgs args);

        public event FirmwareUpdateProgressHandler FirmwareUpdateProgress;
        public delegate void FirmwareUpdateProgressHandler(ACommProtBase prot,
            FirmwareUpdateProgressEventArgs args);

        /// <summary>
        /// One event per identification step; OnIdentifyDevice chooses the event from the step
        /// number.
        /// </summary>
        public event IdentifyDeviceHandler IdentifyDeviceStep1;
        public event IdentifyDeviceHandler IdentifyDeviceStep2;
        public event IdentifyDeviceHandler IdentifyDeviceStep3;
        public event IdentifyDeviceHandler IdentifyDeviceStep4;
        public event IdentifyDeviceHandler IdentifyDeviceStep5;
        public delegate void IdentifyDeviceHandler(IdentifyDeviceEventArgs args);

        /// <summary>
        /// Signature of LocalizeStringMethod: takes a source text and returns its translation.
        /// </summary>
        public delegate string LocalizeStringMethodType(string source);

        /// <summary>
        /// Lets a protocol ask the host to attach configuration to a device it has found; does
        /// nothing when there is no subscriber.
        /// </summary>
        protected void OnRequestAttachConfig(Device device)
        {
            // Copying the event to a local before the null check means a handler removed between
            // the check and the call cannot cause a NullReferenceException.
            RequestAttachConfigHandler eh = RequestAttachConfig;
            if (eh != null)
                eh(this, device);
        }

        /// <summary>
        /// Same pattern as OnRequestAttachConfig, used for requests to refresh device info.
        /// </summary>
        protected void OnRequestUpdateDeviceInfo(Device device)
        {
            RequestUpdateDeviceInfoHandler eh = RequestUpdateDeviceInfo;
            if (eh != null)
                eh(this, device);
        }

        /// <summary>
        /// Throttles online firmware file checks per hardware code. If the code was checked less
        /// than 12 hours ago, the method returns true without raising the event. Otherwise it
        /// records the time and lets the event decide the result; with no subscriber the result is
        /// false. Example: first call for a code at hour 0 raises the event, a call at hour 7
        /// returns true, and a call at hour 12.5 raises it again.
        /// </summary>
        protected bool OnRequestOnlineFirmwareFilesCheck(string hwCode, string productId, uint fwVersionCoded, bool deviceInBootloader)
        {
            // hwCode is used as a Dictionary key, so a null code throws ArgumentNullException
            // here.
            if (_lastOnlineFirmwareFilesCheck.ContainsKey(hwCode))
            {
                if (DateTime.UtcNow.Subtract(_lastOnlineFirmwareFilesCheck[hwCode]).TotalHours < 12)
                    return true;
            }
            // The time is stored before the handler runs, so the 12-hour window starts even when
            // the handler fails or is missing, and later calls inside the window return true.
            _lastOnlineFirmwareFilesCheck[hwCode] = DateTime.UtcNow;

            RequestOnlineFirmwareFilesCheckHandler eh = RequestOnlineFirmwareFilesCheck;
            // With several subscribers, only the last handler's return value counts, as usual for
            // multicast delegates.
            return eh != null && eh(this, hwCode, productId, fwVersionCoded, deviceInBootloader);
        }

        /// <summary>
        /// Reports progress of a long operation for a device; no args object is created when nobody
        /// listens.
        /// </summary>
        protected void OnTimeConsumingOperation(Device device, double pctDone)
        {
            TimeConsumingOperationHandler eh = TimeConsumingOperation;
            if (eh != null)
            {
                eh(this, new TimeConsumingOperationEventArgs
                {
                    Device = device,
                    PercentDone = pctDone
                });
            }
        }

        /// <summary>
        /// Reports firmware update progress. The action text is localized here, so protocols pass
        /// source texts.
        /// </summary>
        protected void OnFirmwareUpdateProgress(FirmwareUpdateProcessInfo fwInfo, double pctDone, string currentActionText)
        {
            FirmwareUpdateProgressHandler eh = FirmwareUpdateProgress;
            if (eh != null)
            {
                eh(this, new FirmwareUpdateProgressEventArgs
                {
                    FirmwareUpdateProcessInfo = fwInfo,
                    PercentDone = pctDone,
                    CurrentActionText = LocalizeString(currentActionText)
                });
            }
        }

        /// <summary>
        /// Returns the subscriber's answer, so a protocol can react to it during a log download;
        /// returns true when there is no subscriber.
        /// </summary>
        protected bool OnLogDownloadProgress(double pctDone)
        {
            LogDownloadProgressHandler eh = LogDownloadProgress;
            if (eh != null)
            {
                return eh(this, new LogDownloadProgressEventArgs
                {
                    PercentDone = pctDone
                });
            }
            return true;
        }

        /// <summary>
        /// Raises the identify event for stepNr and returns false only when a handler set Cancel.
        /// Step 1 and any number outside 2 to 5 use IdentifyDeviceStep1; for example, stepNr 7
        /// raises step 1. Returns true when the chosen event has no subscriber.
        /// </summary>
        protected bool OnIdentifyDevice(int stepNr, Device device)
        {
            bool ret = true;
            // Default for case 1 and for every unmatched step number.
            IdentifyDeviceHandler eh = IdentifyDeviceStep1;
            switch (stepNr)
            {
                case 1:
                    break;
                case 2:
                    eh = IdentifyDeviceStep2;
                    break;
                case 3:
                    eh = IdentifyDeviceStep3;
                    break;
                case 4:
                    eh = IdentifyDeviceStep4;
                    break;
                case 5:
                    eh = IdentifyDeviceStep5;
                    break;
            }

            if (eh != null)
            {
                IdentifyDeviceEventArgs args = new IdentifyDeviceEventArgs
                {
                    Protocol = this,
                    Device = device
                };

                eh(args);
                // Cancel is read after all subscribers have run, so the last value written
                // decides.
                if (args.Cancel)
                    ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Returns source unchanged when it is null or when no LocalizeStringMethod is set;
        /// otherwise returns the hook's result.
        /// </summary>
        public string LocalizeString(string source)
        {
            return null == source || null == LocalizeStringMethod
                ? source
                : LocalizeStringMethod(source);
        }
        #endregion additional delegates, events and methods

        #region properties and construction
        /// <summary>
        /// Reports the registered port, or the last used port once Disconnect has cleared the
        /// registered one; null while no port was ever registered.
        /// </summary>
        public string RegisteredPort
        {
            get { return null == _registeredPort ? _lastUsedPort : _registeredPort; }
        }

        /// <summary>
        /// Asks the protocol on every read; nothing is cached.
        /// </summary>
        public bool IsConnected
        {
            get { return isConnected(); }
        }

        public bool AbortTimeConsumingOperation { get; set; }
        /// <summary>
        /// Settings the port currently runs with; ensureNeededComPortSettings compares them with
        /// NeededComPortSettings to decide whether to restart communication.
        /// </summary>
        public ComPortSettings CurrentComPortSettings { get; internal set; }
        /// <summary>
        /// Settings the next exchange needs; ensureConnection copies the device's active settings
        /// here on every device call.
        /// </summary>
        public ComPortSettings NeededComPortSettings { get; internal set; }
        /// <summary>
        /// Candidate settings list. It starts with one default entry, and
        /// rememberTriedComPortSettings inserts newly seen settings at the front.
        /// </summary>
        public IList<ComPortSettings> ComPortSettingsForScan { get; set; }
        /// <summary>
        /// Every port/settings pair used so far, without duplicates; Dispose walks its distinct
        /// ports and then replaces it with an empty list.
        /// </summary>
        internal IList<ComPortSettingsWithPort> ComPortSettingsTried { get; set; }
        public uint CmdTimeoutMSec { get; set; }
        public uint CmdTimeoutAutoRetries { get; set; }
        /// <summary>
        /// The constructor sets this to 255.
        /// </summary>
        public uint MaxPayload { get; set; }
        public bool IdentifyUsingFactorySerialNumber { get; set; }
        /// <summary>
        /// When true, AttachConfig skips the protocol-specific attachConfig step at the end.
        /// </summary>
        public bool SkipDetailedAttachConfig { get; set; }
        /// <summary>
        /// When true, getPhysicalOutputs returns an empty list without reading any outputs.
        /// </summary>
        public bool SkipReadPhysOutputConfig { get; set; }
        /// <summary>
        /// Filled by LoadAvailableFirmwares and reset to null by ClearAvailableFirmwares.
        /// </summary>
        public IList<FirmwareUpdateDefinition> AvailableFirmwares { get; internal set; }
        /// <summary>
        /// The constructor sets this to true.
        /// </summary>
        public bool OfferOnlyNewerFirmwareUpdates { get; set; }
        /// <summary>
        /// Dispose writes trace messages only when this is greater than 3.
        /// </summary>
        public int DiagnosticOutputsLevel { get; set; }

        /// <summary>
        /// Sets the defaults: one default scan setting, payload 255, all skip flags off,
        /// diagnostics silent, and only newer firmware offered.
        /// </summary>
        public ACommProtBase()
        {
            conv = Conversions.Instance;
            AbortTimeConsumingOperation = false;
            CurrentComPortSettings = new ComPortSettings();
            NeededComPortSettings = new ComPortSettings();
            ComPortSettingsTried = new List<ComPortSettingsWithPort>();
            ComPortSettingsForScan = new List<ComPortSettings>();
            ComPortSettingsForScan.Add(new ComPortSettings());
            MaxPayload = 255;
            IdentifyUsingFactorySerialNumber = false;
            SkipDetailedAttachConfig = false;
            SkipReadPhysOutputConfig = false;
            DiagnosticOutputsLevel = 0;
            // Seeds the diagnostic timer, so the first DiagnosticMsg shows the time since
            // construction.
            tsLastDiagnosticMsg = DateTime.UtcNow;
            OfferOnlyNewerFirmwareUpdates = true;
        }

        /// <summary>
        /// Runs the full Dispose teardown, including per-port protocol disposal, when the object is
        /// collected.
        /// </summary>
        ~ACommProtBase()
        {
            Dispose();
        }

        /// <summary>
        /// Returns the current discovery id and advances the shared counter by step, never leaving
        /// the counter at 0. Example: counter 30725 with step 4 returns 30725 and leaves 30729;
        /// counter uint.MaxValue with step 1 wraps to 0 and is bumped to 1.
        /// </summary>
        internal uint BuildNewDiscoveryId(uint step = 1)
        {
            uint discoveryId = CurrentDiscoveryId;
            CurrentDiscoveryId += step;
            if (0 == CurrentDiscoveryId)
                CurrentDiscoveryId++;
            return discoveryId;
        }
        #endregion properties and construction

        #region call-through function API
        /// <summary>
        /// These three pass straight to the protocol without connecting, unlike the device wrappers
        /// further down.
        /// </summary>
        public bool MayShowUIControl(Device device, string controlId, IDictionary<string, string> attribs)
        {
            return mayShowUIControl(device, controlId, attribs);
        }

        public int GetProtocolId()
        {
            return getProtocolId();
        }

        public bool IsPortInUse()
        {
            return isPortInUse();
        }

        /// <summary>
        /// Scans the port with expectedCnt 0. If the protocol reports that a firmware update is
        /// needed, it throws a CommProtException carrying the hardware code instead of returning
        /// the devices.
        /// </summary>
        public IList<Device> Scan(string port, uint scanTimeoutMSec = 0, ComPortInfoBase comPortInfo = null)
        {
            ensureConnection(port);

            FirmwareUpdateProcessInfo fwInfo;
            IList<Device> result = scan(0, out fwInfo, scanTimeoutMSec, comPortInfo);
            if (null != fwInfo)
                throw new CommProtException(this, "exception.device.firmware.needed.unavailable", fwInfo.HWCode);

            return result;
        }

        /// <summary>
        /// Same scan, but hands the firmware-needed info to the caller instead of throwing.
        /// </summary>
        public IList<Device> Scan(string port, out FirmwareUpdateProcessInfo fwNeeded, uint scanTimeoutMSec = 0, ComPortInfoBase comPortInfo = null)
        {
            ensureConnection(port);
            return scan(0, out fwNeeded, scanTimeoutMSec, comPortInfo);
        }

        /// <summary>
        /// Like the first overload, but passes an expected device count to the protocol.
        /// </summary>
        public IList<Device> Scan(string port, int expectedCnt, uint scanTimeoutMSec = 0,
            ComPortInfoBase comPortInfo = null)
        {
            ensureConnection(port);

            FirmwareUpdateProcessInfo fwInfo;
            IList<Device> result = scan(expectedCnt, out fwInfo, scanTimeoutMSec, comPortInfo);
            if (null != fwInfo)
                throw new CommProtException(this, "exception.device.firmware.needed.unavailable", fwInfo.HWCode);

            return result;
        }

        public IList<Device> Scan(string port, int expectedCnt, out FirmwareUpdateProcessInfo fwNeeded, uint scanTimeoutMSec = 0,
            ComPortInfoBase comPortInfo = null)
        {
            ensureConnection(port);
            return scan(expectedCnt, out fwNeeded, scanTimeoutMSec, comPortInfo);
        }

        /// <summary>
        /// Scans bus addresses from minBusAddr to maxBusAddr; this wrapper always returns the
        /// firmware-needed info to the caller and never throws on it.
        /// </summary>
        public IList<Device> BusScan(string port, int minBusAddr, int maxBusAddr, out FirmwareUpdateProcessInfo fwNeeded,
            uint scanTimeoutMSec = 0, ComPortInfoBase comPortInfo = null)
        {
            ensureConnection(port);
            return busScan(minBusAddr, maxBusAddr, out fwNeeded, scanTimeoutMSec, comPortInfo);
        }

        /// <summary>
        /// Returns null when the port could not be connected, so the protocol is not queried on a
        /// closed port.
        /// </summary>
        public Device QueryDevice(string port, int busAddr, string productId, string productVariationId, ComPortSettings cps, ComPortInfoBase comPortInfo = null)
        {
            ensureConnection(port);
            return IsConnected
                ? queryDevice(busAddr, productId, productVariationId, cps, comPortInfo)
                : null;
        }

        /// <summary>
        /// The device wrappers from here on follow one pattern: ensureConnection(device) switches
        /// to device.Port, records the device's active settings, connects if needed, and then runs
        /// the protocol primitive.
        /// </summary>
        public bool RevitalizeDevice(Device device)
        {
            ensureConnection(device);
            return revitalizeDevice(device);
        }

        public void VerifyDeviceAliveAndSameId(Device device)
        {
            ensureConnection(device);
            verifyDeviceAliveAndSameId(device);
        }

        /// <summary>
        /// The factory and customer serial variants share one primitive, selected by the
        /// fromFactory flag.
        /// </summary>
        public void GetFactorySerialNumber(Device device, out string serial)
        {
            ensureConnection(device);
            getFactoryOrCustomerSerialNumber(device, true, out serial);
        }

        public void GetCustomerSerialNumber(Device device, out string serial)
        {
            ensureConnection(device);
            getFactoryOrCustomerSerialNumber(device, false, out serial);
        }

        public void SetFactorySerialNumber(Device device, string serial)
        {
            ensureConnection(device);
            setFactoryOrCustomerSerialNumber(device, true, serial);
        }

        public void SetCustomerSerialNumber(Device device, string serial)
        {
            ensureConnection(device);
            setFactoryOrCustomerSerialNumber(device, false, serial);
        }

        /// <summary>
        /// Tells whether a communication field may be edited and, for most fields, which values to
        /// offer. Without device XML, every field is editable and validItems stays null; IO-Link
        /// interfaces allow no change at all. fieldId is matched after lower-casing, and unknown
        /// fields return false.
        /// </summary>
        public bool MayChangeCommParameters(Device device, string fieldId, out IList<object> validItems)
        {
            validItems = null;
            if (null == device.XmlDataDeviceCfg)
                return true;

            if (BusProtocolKind.IOLink == device.BusProtocolCustomerInterface)
                return false;

            // All attributes read below come from the CommProt/CommParameters element.
            XPathNavigator naviCommParams = device.XmlDataDeviceCfg.AdjustNaviIfNeeded("//CommProt/CommParameters");
            switch (fieldId.ToLower())
            {
                case "busaddress":
                    {
                        // Both bounds must be present; if either is missing, the address is
                        // read-only.
                        string sMin = naviCommParams.GetAttribute("BusAddressMin", string.Empty);
                        string sMax = naviCommParams.GetAttribute("BusAddressMax", string.Empty);
                        if (string.IsNullOrEmpty(sMin) || string.IsNullOrEmpty(sMax))
                            return false;

                        // The default arguments 0 and 247 are passed to the conversion.
                        int busAddrMin = sMin.ToInt32(0);
                        int busAddrMax = sMax.ToInt32(247);

                        // Raises the upper bound to at least the protocol's address ceiling and
                        // never lowers it. Example: an XML max of 100 on Modbus becomes 247, while
                        // an XML max of 300 stays 300.
                        switch (device.BusProtocolCustomerInterface)
                        {
                            case BusProtocolKind.EE31Slave:
                            case BusProtocolKind.EE31Master:
                            case BusProtocolKind.UMB:
                                if (65535 > busAddrMax) busAddrMax = 65535;
                                break;

                            case BusProtocolKind.Modbus:
                                if (247 > busAddrMax) busAddrMax = 247;
                                break;

                            case BusProtocolKind.BACnet:
                            case BusProtocolKind.Meterbus:
                                if (255 > busAddrMax) busAddrMax = 255;
                                break;
                        }

                        // validItems holds only the two bounds [min, max], not every address in
                        // between.
                        var addrs = new List<int> { busAddrMin, busAddrMax };
                        validItems = Boxer.List(addrs);
                        return true;
                    }

                // Offers the comma-separated baud rates from XML plus the device's current
                // customer baud rate. Example: "9600,19200" with a current rate of 38400 gives
                // [9600, 19200, 38400] and returns true.
                case "baudrate":
                    {
                        string bauds = naviCommParams.GetAttribute("Baudrates", string.Empty);
                        var baudrates = new List<int>();
                        string[] baudSplits = bauds.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries);
                        for (int i = 0; i < baudSplits.Length; ++i)
                        {
                            string baudS = baudSplits[i];
                            // int.Parse throws FormatException for a non-numeric entry, and
                            // nothing in this method catches it.
                            if (0 < baudS.Length)
                                baudrates.Add(int.Parse(baudS));
                        }

                        // CANopen lists only the XML rates; every other interface also gets the
                        // current rate so it stays selectable.
                        if (!baudrates.Contains(device.ComPortSettingsCustomer.Baudrate) && BusProtocolKind.CANopen != device.BusProtocolCustomerInterface)
                            baudrates.Add(device.ComPortSettingsCustomer.Baudrate);

                        validItems = Boxer.List(baudrates);
                        // Editable only when the XML attribute was present, even though validItems
                        // is filled either way.
                        return bauds.Length != 0;
                    }

                // CANopen: not editable, and validItems stays null. BACnet: fixed at 8 data bits,
                // offered but not editable.
                case "databits":
                    {
                        if (BusProtocolKind.CANopen == device.BusProtocolCustomerInterface)
                            return false;

                        if (BusProtocolKind.BACnet == device.BusProtocolCustomerInterface)
                        {
                            validItems = Boxer.List(new List<int> { 8 });
                            return false;
                        }

                        string databits = naviCommParams.GetAttribute("Databits", string.Empty);
                        var values = new List<int>();
                        string[] valSplits = databits.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries);
                        for (int i = 0; i < valSplits.Length; ++i)
                        {
                            string valS = valSplits[i];
                            if (0 < valS.Length)
                                values.Add(int.Parse(valS));
                        }
                        // The current data bits are appended when the XML does not list them.
                        if (!values.Contains(device.ComPortSettingsCustomer.Databits))
                            values.Add(device.ComPortSettingsCustomer.Databits);
                        validItems = Boxer.List(values);
                        return databits.Length != 0;
                    }

                // Same scheme as data bits; BACnet is fixed to no parity.
                case "parity":
                    {
                        if (BusProtocolKind.CANopen == device.BusProtocolCustomerInterface)
                            return false;

                        if (BusProtocolKind.BACnet == device.BusProtocolCustomerInterface)
                        {
                            validItems = Boxer.List(new List<Parity> { Parity.None });
                            return false;
                        }

                        string pars = naviCommParams.GetAttribute("Parity", string.Empty);
                        var pairties = new List<Parity>();
                        string[] parSplits = pars.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries);
                        for (int i = 0; i < parSplits.Length; ++i)
                        {
                            string parS = parSplits[i];
                            // Enum.Parse is case-sensitive here, so each entry must match a Parity
                            // name exactly or an ArgumentException is thrown.
                            if (0 < parS.Length)
                                pairties.Add((Parity)Enum.Parse(typeof(Parity), parS));
                        }
                        if (!pairties.Contains(device.ComPortSettingsCustomer.Parity))
                            pairties.Add(device.ComPortSettingsCustomer.Parity);
                        validItems = Boxer.List(pairties);
                        return pars.Length != 0;
                    }

                // Same scheme again; BACnet is fixed to one stop bit, and entries are parsed
                // against the StopBits names.
                case "stopbits":
                    {
                        if (BusProtocolKind.CANopen == device.BusProtocolCustomerInterface)
                            return false;

                        if (BusProtocolKind.BACnet == device.BusProtocolCustomerInterface)
                        {
                            validItems = Boxer.List(new List<StopBits> { StopBits.One });
                            return false;
                        }

                        string sbits = naviCommParams.GetAttribute("Stopbits", string.Empty);
                        var values = new List<StopBits>();
                        string[] valSplits = sbits.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries);
                        for (int i = 0; i < valSplits.Length; ++i)
                        {
                            string valS = valSplits[i];
                            if (0 < valS.Length)
                                values.Add((StopBits)Enum.Parse(typeof(StopBits), valS));
                        }
                        if (!values.Contains(device.ComPortSettingsCustomer.Stopbits))
                            values.Add(device.ComPortSettingsCustomer.Stopbits);
                        validItems = Boxer.List(values);
                        return sbits.Length != 0;
                    }

                // Returns the attribute as a bool, with false passed to ToBool as the default;
                // validItems stays null.
                case "separatecustomerinterface":
                    {
                        string sep = naviCommParams.GetAttribute("SeparateCustomerInterface", string.Empty);
                        if (string.IsNullOrEmpty(sep))
                            return false;

                        return sep.ToBool(false);
                    }
            }

            return false;
        }

        public bool ChangeCommParameters(Device device, int newBusAddr, ComPortSettings newCps)
        {
            ensureConnection(device);
            return changeCommParameters(device, newBusAddr, newCps);
        }

        public void ReadCustomerCommParameters(Device device)
        {
            ensureConnection(device);
            readCustomerCommParameters(device);
        }

        /// <summary>
        /// Binds XML configuration to a device and derives its settings, in this order. The XML is
        /// stored first, so the early hook and every read see it. Capability flags prefer XML
        /// attributes and otherwise ask the protocol. Measurement ranges are built, converted and
        /// overridden before being copied to the device. Number formats apply the base section,
        /// then the override sections. The protocol's attachConfig runs last unless
        /// SkipDetailedAttachConfig is set.
        /// </summary>
        public void AttachConfig(Device device, XPathNavigator naviDeviceCfg, XPathNavigator naviOverrides = null)
        {
            ensureConnection(device);
            device.XmlDataDeviceCfg = naviDeviceCfg;
            device.XmlDataOverrides = naviOverrides;

            // Hook for protocols that need settings before anything else is read; empty by
            // default.
            loadEarlyXmlDeviceConfigSettings(device);

            // Product-level values are filled only when the device does not already carry them, so
            // values set earlier are kept.
            if (string.IsNullOrEmpty(device.ProductClassId))
                device.ProductClassId = device.XmlDataDeviceCfg.GetAttributeAsString("ClassId", "//CommProt/Product", string.Empty);

            if (string.IsNullOrEmpty(device.MediaCorrectionProductIds))
                device.MediaCorrectionProductIds = device.XmlDataDeviceCfg.GetAttributeAsString("MediaCorrectionProductIds", "//CommProt/Product", string.Empty);
            if (string.IsNullOrEmpty(device.MediaCorrectionDataVersions))
                device.MediaCorrectionDataVersions = device.XmlDataDeviceCfg.GetAttributeAsString("MediaCorrectionDataVersions", "//CommProt/Product", string.Empty);
            if (string.IsNullOrEmpty(device.MediaCorrectionCalculationVersions))
                device.MediaCorrectionCalculationVersions = device.XmlDataDeviceCfg.GetAttributeAsString("MediaCorrectionCalculationVersions", "//CommProt/Product", string.Empty);
            if (string.IsNullOrEmpty(device.MediaCorrectionEFParamsVersions))
                device.MediaCorrectionEFParamsVersions = device.XmlDataDeviceCfg.GetAttributeAsString("MediaCorrectionEFParamsVersions", "//CommProt/Product", string.Empty);

            string u = device.XmlDataDeviceCfg.GetAttributeAsString("DefaultUnitConversion", "//CommProt/Product", string.Empty);
            // An empty attribute leaves the current strategy; a name not in UnitConversionStrategy
            // makes Enum.Parse throw.
            if (0 < u.Length)
                device.UnitConversion = (UnitConversionStrategy)Enum.Parse(typeof(UnitConversionStrategy), u);

            // An explicit XML value wins. Without one, hasDisplayModule decides, which returns
            // false unless a protocol overrides it.
            string hd = device.XmlDataDeviceCfg.GetAttributeAsString("HasDisplay", "//CommProt/Capabilities", string.Empty);
            if (!string.IsNullOrEmpty(hd))
                device.HasDisplayModule = hd.ToBool(false);
            else
                device.HasDisplayModule = hasDisplayModule(device);

            // Same rule for the Ethernet module, with hasEthernetModule as the fallback.
            string em = device.XmlDataDeviceCfg.GetAttributeAsString("HasEthernet", "//CommProt/Capabilities", string.Empty);
            if (!string.IsNullOrEmpty(em))
                device.HasEthernetModule = em.ToBool(false);
            else
                device.HasEthernetModule = hasEthernetModule(device);

            // Without the attribute, the abstract canFactoryReset decides.
            string fr = device.XmlDataDeviceCfg.GetAttributeAsString("FactoryReset", "//CommProt/Capabilities", string.Empty);
            if (!string.IsNullOrEmpty(fr))
                device.SupportsFactoryReset = fr.ToBool(false);
            else
                device.SupportsFactoryReset = canFactoryReset(device);

            // Same rule for reboot, with canReboot as the fallback.
            string rb = device.XmlDataDeviceCfg.GetAttributeAsString("Reboot", "//CommProt/Capabilities", string.Empty);
            if (!string.IsNullOrEmpty(rb))
                device.SupportsReboot = rb.ToBool(false);
            else
                device.SupportsReboot = canReboot(device);

            // Left unchanged when the attribute is absent; a name not in the enum makes Enum.Parse
            // throw.
            string rcal = device.XmlDataDeviceCfg.GetAttributeAsString("ResetCustomerAdjustmentsLimitation", "//CommProt/Capabilities", string.Empty);
            if (!string.IsNullOrEmpty(rcal))
                device.ResetCustomerAdjustmentsLimitation = (ResetCustomerAdjustmentsLimitation)Enum.Parse(typeof(ResetCustomerAdjustmentsLimitation), rcal);

            string sano = device.XmlDataDeviceCfg.GetAttributeAsString("ShowDeviceAnalogOutputs", "//CommProt/DeviceInfoView", string.Empty);
            // ToBool receives false as the default here and true for ShowProtocolName below, so
            // analog outputs are hidden and the protocol name is shown unless the XML says
            // otherwise.
            device.ShowDeviceAnalogOutputs = sano.ToBool(false);
            
            string spn = device.XmlDataDeviceCfg.GetAttributeAsString("ShowProtocolName", "//CommProt/DeviceInfoView", string.Empty);
            device.ShowProtocolName = spn.ToBool(true);
            
            device.LimitDefaultMVCodeRangesByPhysOutputSettings = device.XmlDataDeviceCfg.GetAttributeAsBool("LimitDefaultMVCodeRangesByPhysOutputSettings", "//CommProt/Measurement", false);

            // Parses entries of the form "id_name", where id is a byte; for example, "1_A,2_B"
            // gives {1: A, 2: B}. An empty attribute or "false" leaves SupportedApplications
            // untouched.
            string sapps = device.XmlDataDeviceCfg.GetAttributeAsString("ShowApplication", "//CommProt/DeviceInfoView", string.Empty);
            if (!string.IsNullOrEmpty(sapps) && !sapps.Equals("false", StringComparison.InvariantCultureIgnoreCase))
            {
                var supportedApps = new Dictionary<byte, string>();
                foreach (string appEntry in sapps.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] supportedAppParts = appEntry.Split(new[] { "_" }, StringSplitOptions.RemoveEmptyEntries);
                    // Entries without an underscore-separated name are skipped; a repeated id
                    // makes Dictionary.Add throw, and that exception is not caught here.
                    if (2 <= supportedAppParts.Length)
                        supportedApps.Add(DataTypeConverter.ByteConverter.ParseInvariantCulture(supportedAppParts[0], null), supportedAppParts[1]);
                }

                device.SupportedApplications = supportedApps;
            }

            // Resulting map: an absent, empty or "true" attribute gives null, and "false" gives an
            // empty map. Otherwise each listed class expands to all of its codes and each listed
            // code is added on its own, every value being false.
            IDictionary<MVCode, bool> smvr = null;
            string sdmvr = device.XmlDataDeviceCfg.GetAttributeAsString("ShowDeviceMVCodeRanges", "//CommProt/DeviceInfoView", string.Empty);
            if (!string.IsNullOrEmpty(sdmvr) && !sdmvr.Equals("true", StringComparison.InvariantCultureIgnoreCase))
            {
                if (sdmvr.Equals("false", StringComparison.InvariantCultureIgnoreCase))
                    smvr = new Dictionary<MVCode, bool>();
                else
                {
                    smvr = new Dictionary<MVCode, bool>();
                    foreach (string mvRangeEntry in sdmvr.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        // Each entry is tried first as a class name, then as a single code.
                        try
                        {
                            MVClass cls = MVClassHelper.ParseSafe(mvRangeEntry);
                            if (MVClass.Unknown != cls)
                            {
                                var codes = MVEnumerator.GetCodesOfClass(cls);
                                foreach (var code in codes)
                                    smvr.Add(code, false);
                                continue;
                            }

                            MVCode mv = MVCodeHelper.ParseSafe(mvRangeEntry, true);
                            smvr.Add(mv, false);
                        }
                        catch
                        {
                            // If the class path threw, for example on a duplicate code, the entry
                            // is retried as a single code; a second failure drops the entry
                            // silently.
                            try
                            {
                                MVCode mv = MVCodeHelper.ParseSafe(mvRangeEntry, true);
                                smvr.Add(mv, false);
                            }
                            catch
                            {
                            }
                        }
                    }
                }
            }
            device.ShowDeviceMVCodeRanges = smvr;

            device.ShowDeviceMVCodeRangesOrdered = device.XmlDataDeviceCfg.GetAttributeAsBool("ShowDeviceMVCodeRangesOrdered", "//CommProt/DeviceInfoView", false);

            string sdsfas = device.XmlDataDeviceCfg.GetAttributeAsString("ShowDeviceSlaveFwAndSerial", "//CommProt/DeviceInfoView", string.Empty);
            device.ShowDeviceSlaveFwAndSerial = sdsfas.ToBool(false);
            
            string sdssn = device.XmlDataDeviceCfg.GetAttributeAsString("ShowDeviceSlaveSerial", "//CommProt/DeviceInfoView", string.Empty);
            device.ShowDeviceSlaveSerial = sdssn.ToBool(false);

            // Per-class low/high pair, filled from the first entry of each class that carries a
            // range.
            IDictionary<MVClass, MVLowHigh> mvcRanges = new Dictionary<MVClass, MVLowHigh>();

            // Entries are a code, optionally followed by "[min..max]", separated by commas.
            // Entries with a range get that limit, and entries without one get 0..0, which the
            // next pass treats as unset. Example: "A[0..100],B", with B in A's class, gives A
            // 0..100 and B 0..0 until conversion.
            string sdmvrs = device.XmlDataDeviceCfg.GetAttributeAsString("DefaultMVCodeRanges", "//CommProt/Measurement", string.Empty);
            IDictionary<MVCode, Limit<double>> defaultMVCodeRanges = new Dictionary<MVCode, Limit<double>>();
            foreach (string mvRangeEntry in sdmvrs.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries))
            {
                try
                {
                    // Text between the brackets, if any; the code itself is parsed from the whole
                    // entry.
                    string substr = StringHelper.GetSubstringInsideOf("[", "]", mvRangeEntry);
                    MVCode mv = MVCodeHelper.ParseSafe(mvRangeEntry, true);
                    MVClass cls = MVEnumerator.GetClass(mv);
                    MVLowHigh lh;
                    if (!mvcRanges.TryGetValue(cls, out lh))
                    {
                        lh = new MVLowHigh();
                        mvcRanges[cls] = lh;
                    }

                    double min = 0, max = 0;
                    if (!string.IsNullOrWhiteSpace(substr))
                    {
                        var range = substr.Split(new[] { ".." }, StringSplitOptions.RemoveEmptyEntries);
                        // Exactly two parts are required; "5.." splits into a single part and
                        // leaves 0..0.
                        if (2 == range.Count())
                        {
                            min = DataTypeConverter.DoubleConverter.ParseInvariantCulture(range[0], null);
                            max = DataTypeConverter.DoubleConverter.ParseInvariantCulture(range[1], null);

                            // Only the first ranged entry of a class sets the class pair; later
                            // entries keep their own limits but do not replace it.
                            if (null == lh.Low)
                            {
                                lh.Low = new MeasValue(mv, MVOrigin.Factory, min, false);
                                lh.High = new MeasValue(mv, MVOrigin.Factory, max, false);
                            }
                        }
                    }
                    // Any exception, such as a duplicate code in Dictionary.Add or an unparsable
                    // number, drops only this entry.
                    defaultMVCodeRanges.Add(mv, new Limit<double>(min, max));
                }
                catch (Exception ) { }
            }
            {
                {
                    // Iterates over a copy so the original dictionary can be written inside the
                    // loop; writing to a dictionary while enumerating it would invalidate the
                    // enumerator.
                    var defaultMVCodeRangesCopy = new Dictionary<MVCode, Limit<double>>();

                    foreach (var kvp in defaultMVCodeRanges)
                        defaultMVCodeRangesCopy.Add(kvp.Key, new Limit<double>(kvp.Value.Lower, kvp.Value.Upper));

                    foreach (var kvp in defaultMVCodeRangesCopy)
                    {
                        Limit<double> lim = kvp.Value;
                        // Only 0..0 placeholders are filled. An explicit "[0..0]" cannot be told
                        // apart from a missing range and is filled as well.
                        if (null == lim || (0.0 == lim.Lower && 0.0 == lim.Upper))
                        {
                            MVLowHigh lh;
                            MVClass cls = MVEnumerator.GetClass(kvp.Key);
                            if (mvcRanges.TryGetValue(cls, out lh))
                            {
                                // When the code's own class has no range, AF6_T_H and AF6_T borrow
                                // from each other; every other class keeps 0..0.
                                if (null == lh || null == lh.Low)
                                {
                                    if (MVClass.AF6_T_H == cls || MVClass.AF6_T == cls)
                                    {
                                        if (MVClass.AF6_T_H == cls)
                                            cls = MVClass.AF6_T;
                                        else
                                            cls = MVClass.AF6_T_H;

                                        if (!mvcRanges.TryGetValue(cls, out lh))
                                            continue;

                                        // The borrowed pair's codes are switched to this key,
                                        // which also changes the MeasValue objects stored for the
                                        // other class.
                                        if (null != lh)
                                        {
                                            if (null != lh.Low)
                                                lh.Low.Code = kvp.Key;
                                            if (null != lh.High)
                                                lh.High.Code = kvp.Key;
                                        }
                                    }
                                }
                                // Converts the class range into this code's unit; if either
                                // conversion yields null, the placeholder stays 0..0. Example: a
                                // class range of 0..100 recorded for one code becomes the
                                // equivalent span in the unit of another code of that class.
                                if (null != lh && null != lh.Low)
                                {
                                    MeasValue convertedLow, convertedHigh;
                                    conv.ConvertMeasValueIfNeeded(kvp.Key, lh.Low, out convertedLow);
                                    conv.ConvertMeasValueIfNeeded(kvp.Key, lh.High, out convertedHigh);
                                    if (null != convertedLow && null != convertedHigh)
                                    {
                                        defaultMVCodeRanges[kvp.Key] = new Limit<double>(convertedLow.Value, convertedHigh.Value);
                                    }
                                }
                            }
                        }
                    }

                    {
                        // Override sections can adjust the merged defaults; the lambda captures
                        // defaultMVCodeRanges, so every section edits the same dictionary.
                        var doLoadOverrides = new Device.DoLoadOverrides((dev, naviOverride) => LoadMVCodeRanges(dev, naviOverride, defaultMVCodeRanges));

                        device.ForAllApplicableOverrideSections("./MVCodeRanges", doLoadOverrides);

                        // DeviceMVCodeRanges receives new Limit objects, so later per-device
                        // updates do not change DefaultMVCodeRanges.
                        device.DefaultMVCodeRanges = defaultMVCodeRanges;
                        device.DeviceMVCodeRanges = new Dictionary<MVCode, Limit<double>>();
                        foreach (var kvp in defaultMVCodeRanges)
                            device.DeviceMVCodeRanges.Add(kvp.Key, new Limit<double>(kvp.Value.Lower, kvp.Value.Upper));
                    }
                }
            }

            // Base number formats are applied first and override sections after them, so an
            // override wins for the same code.
            XPathNavigator naviNF = device.XmlDataDeviceCfg.AdjustNaviIfNeeded("//NumberFormats");
            LoadNumberFormats(device, naviNF);

            var doLoadNF = new Device.DoLoadOverrides((dev, naviOverride) => LoadNumberFormats(dev, naviOverride));
            device.ForAllApplicableOverrideSections("./NumberFormats", doLoadNF);

            // Hidden view entries come from the base XML only, not from override sections.
            XPathNavigator naviMG = device.XmlDataDeviceCfg.AdjustNaviIfNeeded("//HideViewMenuEntries");
            LoadHideViewMenuEntries(device, naviMG);

            // The protocol's own attachConfig runs last, once all generic settings are in place.
            if (!SkipDetailedAttachConfig)
                attachConfig(device);
        }

        /// <summary>
        /// Empty hook that AttachConfig calls right after storing the XML, before any other
        /// attribute is read.
        /// </summary>
        protected virtual void loadEarlyXmlDeviceConfigSettings(Device device)
        {
        }

        /// <summary>
        /// Public way to attach to a port without a device; no device settings are recorded.
        /// </summary>
        public void EnsureConnection(string port)
        {
            ensureConnection(port);
        }

        /// <summary>
        /// Returns the cached device name, asking the protocol only while no name is cached.
        /// </summary>
        public string GetDeviceName(Device device)
        {
            if (null == device.DeviceName)
            {
                ensureConnection(device);
                string devName = getDeviceName(device);
                // If a name was stored on the device during the protocol call, it wins; the
                // returned name is kept only when the field is still null.
                if (null == device.DeviceName)
                    device.DeviceName = devName;
            }
            return device.DeviceName;
        }

        public void SetDeviceName(Device device, string name)
        {
            ensureConnection(device);
            setDeviceName(device, name);
        }

        public IList<DeviceErrorItem> GetDeviceErrorList(Device device)
        {
            ensureConnection(device);
            return getDeviceErrorList(device);
        }

        public void AcknowledgeDeviceError(Device device, DeviceErrorItem errorItem)
        {
            ensureConnection(device);
            acknowledgeDeviceError(device, errorItem);
        }

        public IList<Probe> GetMeasCapabilities(Device device, MVOrigin mvOrigin)
        {
            ensureConnection(device);
            return getMeasCapabilities(device, mvOrigin);
        }

        public void SetMeasCapabilities(Device device, IList<MVCode> mvCodesToEnable)
        {
            ensureConnection(device);
            setMeasCapabilities(device, mvCodesToEnable);
        }

        public bool IsMeasValueSupported(Device device, MVType mvType, int probeId, MVCode mvCode, MVOrigin mvOrigin)
        {
            ensureConnection(device);
            return isMeasValueSupported(device, mvType, probeId, mvCode, mvOrigin);
        }

        /// <summary>
        /// Passes allowAge 0 to the protocol.
        /// </summary>
        public MeasValue GetMeasValue(Device device, MVType mvType, int probeId, MVCode mvCode, MVOrigin mvOrigin)
        {
            ensureConnection(device);
            return getMeasValue(device, mvType, probeId, mvCode, mvOrigin, 0);
        }

        public MeasValue GetMeasValue(Device device, MVType mvType, int probeId, MVCode mvCode, MVOrigin mvOrigin,
            uint allowAge)
        {
            ensureConnection(device);
            return getMeasValue(device, mvType, probeId, mvCode, mvOrigin, allowAge);
        }

        /// <summary>
        /// Resolves a range in four stages and returns at the first success: analog output settings
        /// (factory ranges only, when enabled), then the protocol, then the XML default ranges
        /// (factory ranges only), then fixed fallbacks for four flow and temperature codes.
        /// </summary>
        public bool GetMeasValueRange(Device device, int probeId, MVCode mvCode, RangeType rangeType, out double min, out double max)
        {
            ensureConnection(device);
            min = 0;
            max = 0;

            // Uses the first analog output whose code belongs to mvCode's class. Its configured
            // range is converted to mvCode's unit and also written to the device ranges. Example:
            // an output set to 0..50 in one unit of the class yields that span expressed in
            // mvCode's unit.
            if (device.LimitDefaultMVCodeRangesByPhysOutputSettings)
            {
                var outputs = getPhysicalOutputs(device);
                foreach (var output in outputs)
                {
                    var aout = output as AnalogOutput;
                    if (null != aout)
                    {
                        if (MVEnumerator.IsMemberOf(aout.Code, MVEnumerator.GetClass(mvCode)))
                        {
                            switch (rangeType)
                            {
                                case RangeType.Factory:
                                    MeasValue convLo, convHi;
                                    if (conv.ConvertMeasValueIfNeeded(mvCode, new MeasValue(aout.Code, MVOrigin.Customer, aout.MVRange.Min, false), out convLo) &&
                                        conv.ConvertMeasValueIfNeeded(mvCode, new MeasValue(aout.Code, MVOrigin.Customer, aout.MVRange.Max, false), out convHi))
                                    {
                                        min = convLo.Value;
                                        max = convHi.Value;
                                        // Keeps DeviceMVCodeRanges in step with the output; XML
                                        // overrides are reapplied there afterwards.
                                        UpdateDeviceMVCodeRanges(device, mvCode, min, max);
                                        return true;
                                    }

                                    // If either conversion fails, the loop moves on to the next
                                    // output.
                                    break;
                            }
                        }
                    }
                }
            }

            // Protocol errors are swallowed so the fallbacks below still apply.
            try
            {
                if (getMeasValueRange(device, probeId, mvCode, rangeType, out min, out max))
                    return true;
            }
            catch 
            {
            }

            // XML defaults answer only factory-range requests.
            if (RangeType.Factory == rangeType)
            {
                Limit<double> lim;
                if (device.DefaultMVCodeRanges != null && device.DefaultMVCodeRanges.TryGetValue(mvCode, out lim))
                {
                    min = lim.Lower;
                    max = lim.Upper;
                    return true;
                }
            }

            // Last resort, used for any range type; every other code returns false.
            switch (mvCode)
            {
                case MVCode.VolumeFlow_AnyUnit:
                    min = 1;
                    max = 400000;
                    return true;

                case MVCode.NormalVolumeFlow_AnyUnit:
                    min = 1;
                    max = 5801.509587603752;
                    return true;

                case MVCode.BaseVolumeFlow_AnyUnit:
                    min = 0.1;
                    max = 2000;
                    return true;

                case MVCode.Temp_AnyUnit:
                    min = 15;
                    max = 25;
                    return true;

                default:
                    return false;
            }
        }

        public void TriggerMeasurement(Device device)
        {
            ensureConnection(device);
            triggerMeasurement(device);
        }

        public uint GetMinimumMeasInterval(Device device)
        {
            ensureConnection(device);
            return getMinimumMeasInterval(device);
        }

        public uint GetCacheMeasValsMSec(Device device)
        {
            ensureConnection(device);
            return getCacheMeasValsMSec(device);
        }

        /// <summary>
        /// InvalidateMeasAvailability and InvalidatePhysOutputCaches only forward to the protocol;
        /// this class does not touch the cached device.PhysicalOutputs lists here.
        /// </summary>
        public void InvalidateMeasAvailability(Device device)
        {
            ensureConnection(device);
            invalidateMeasAvailability(device);
        }

        public void InvalidatePhysOutputCaches(Device device)
        {
            ensureConnection(device);
            invalidatePhysOutputCaches(device);
        }

        /// <summary>
        /// Returns the plain output list, or the combined view in which secondary analog outputs
        /// are folded into their partner.
        /// </summary>
        public IList<PhysOutput> GetPhysicalOutputs(Device device, bool combined = false)
        {
            ensureConnection(device);
            return getPhysicalOutputs(device, combined);
        }

        /// <summary>
        /// Builds the output list once per device and caches both the plain and the combined view
        /// on it. Returns null for a null device. Returns an empty, uncached list when the XML
        /// declares no outputs or SkipReadPhysOutputConfig is set, so a later call tries again.
        /// </summary>
        protected virtual IList<PhysOutput> getPhysicalOutputs(Device device, bool combined = false)
        {
            if (null == device)
                return null;

            // Once device.PhysicalOutputs is set, the outputs are not rebuilt here.
            if (null != device.PhysicalOutputs)
                return combined ? device.PhysicalOutputsCombined : device.PhysicalOutputs;

            IList<PhysOutput> outputs = new List<PhysOutput>();
            int physOutCnt = getPhysicalOutputCountFromXmlPhysOutputsSection(device);
            if (0 == physOutCnt || SkipReadPhysOutputConfig)
                return outputs;

            ensureConnection(device);
            // The pre-processing hook runs after connecting and before any per-port hook.
            getPhysicalOutputs_PreProcessing(device, physOutCnt);

            // Port ids are 1-based: the loop passes i + 1 to the XML lookup and to the hooks.
            for (int i = 0; i < physOutCnt; ++i)
            {
                int hwPortId;
                string xmlType;
                getPhysicalOutputTypeFromXml(device, i + 1, out hwPortId, out xmlType);

                // Analog, Mixed and Auto all go to the analog hook, and Relais and Pulse have
                // their own hooks; any other type adds nothing. The hooks append to outputs
                // themselves.
                if (StringHelper.EqualsSafeIgnoreCase(xmlType, "Analog") ||
                    StringHelper.EqualsSafeIgnoreCase(xmlType, "Mixed") ||
                    StringHelper.EqualsSafeIgnoreCase(xmlType, "Auto"))
                    getPhysicalOutputs_AnalogOutput(device, i + 1, hwPortId, outputs);

                if (StringHelper.EqualsSafeIgnoreCase(xmlType, "Relais"))
                    getPhysicalOutputs_RelaisOutput(device, i + 1, hwPortId, outputs);

                if (StringHelper.EqualsSafeIgnoreCase(xmlType, "Pulse"))
                    getPhysicalOutputs_PulseOutput(device, i + 1, hwPortId, outputs);
            }
            // Post-processing sees the full list before outputs are combined.
            getPhysicalOutputs_PostProcessing(device, physOutCnt, outputs);

            //combine outputs
            IList<PhysOutput> combinedOutputsAdds = new List<PhysOutput>();
            IList<PhysOutput> combinedOutputs = new List<PhysOutput>();
            // An analog output whose ShowCombinedWithHWPortId is above 0 is attached as
            // CombinedOutput to the first output with that hardware port id, provided that output
            // is analog and a different object; it is then left out of the combined list. Example:
            // port 1 (HW 1) and port 2 (HW 2, combine with 1) give a combined list of [port 1]
            // with port 2 inside it, while the plain list keeps both.
            foreach (PhysOutput phyOut in outputs)
            {
                if (phyOut is AnalogOutput)
                {
                    AnalogOutput tryCombAnOut = phyOut as AnalogOutput;
                    int combineWithHWPortId = ((AnalogOutputCapabilities)tryCombAnOut.Capabilities).ShowCombinedWithHWPortId;
                    if (0 < combineWithHWPortId)
                    {
                        var combineAnOut = outputs.FirstOrDefault(x => x.HWPortId == combineWithHWPortId) as AnalogOutput;
                        if (null != combineAnOut && combineAnOut != tryCombAnOut)
                        {
                            combineAnOut.CombinedOutput = tryCombAnOut;
                            combinedOutputsAdds.Add(tryCombAnOut);
                        }
                    }
                }
            }

            foreach (PhysOutput phyOut in outputs)
            {
                if (!combinedOutputsAdds.Contains(phyOut))
                    combinedOutputs.Add(phyOut);
            }

            // Both lists are sorted by PortId, and ToList makes them independent of outputs.
            device.PhysicalOutputsCombined = combinedOutputs.OrderBy(x => x.PortId).ToList();
            device.PhysicalOutputs = outputs.OrderBy(x => x.PortId).ToList();
            return combined ? device.PhysicalOutputsCombined : device.PhysicalOutputs;
        }

        /// <summary>
        /// Per-type hooks, empty here; a protocol overrides them to read the output at
        /// portId/hwPortId and append it to outputs.
        /// </summary>
        protected virtual void getPhysicalOutputs_AnalogOutput(Device device, int portId, int hwPortId,
            IList<PhysOutput> outputs)
        {
        }

        protected virtual void getPhysicalOutputs_RelaisOutput(Device device, int portId, int hwPortId,
            IList<PhysOutput> outputs)
        {
        }

        protected virtual void getPhysicalOutputs_PulseOutput(Device device, int portId, int hwPortId,
            IList<PhysOutput> outputs)
        {
        }

        /// <summary>
        /// Pre- and post-processing hooks, empty by default.
        /// </summary>
        protected virtual void getPhysicalOutputs_PreProcessing(Device device, int outputCnt)
        {
        }

        protected virtual void getPhysicalOutputs_PostProcessing(Device device, int outputCnt, IList<PhysOutput> outputs)
        {
        }

        /// <summary>
        /// Counts the Output children of the first PhysOutputs section under CommProt whose
        /// firmware window contains the device firmware. Bounds are inclusive, a missing bound is
        /// open, and the result is 0 when no section matches. Example: with sections [FromFW a,
        /// ToFW b] and [FromFW c], where a &lt;= b &lt; c, a device between a and b uses the first
        /// section and one at c or above uses the second.
        /// </summary>
        internal static int getPhysicalOutputCountFromXmlPhysOutputsSection(Device device)
        {
            string xpath = "//CommProt";
            IEnumerable<XPathNavigator> sections = device.XmlDataDeviceCfg.AdjustNaviIfNeeded(xpath).SelectChildren("PhysOutputs", string.Empty).Cast<XPathNavigator>();
            foreach (XPathNavigator naviSection in sections)
            {
                string fromFW = naviSection.GetAttribute("FromFW", string.Empty);
                string toFW = naviSection.GetAttribute("ToFW", string.Empty);
                uint? fromFwCoded = null;
                uint? toFwCoded = null;
                if (!string.IsNullOrEmpty(fromFW))
                    fromFwCoded = Device.BuildFirmwareVersionCoded(fromFW);
                if (!string.IsNullOrEmpty(toFW))
                    toFwCoded = Device.BuildFirmwareVersionCoded(toFW);

                if (fromFwCoded.HasValue && device.FirmwareVersionCoded < fromFwCoded)
                    continue;
                if (toFwCoded.HasValue && device.FirmwareVersionCoded > toFwCoded)
                    continue;

                // GetChildCount returns a nullable, and a missing value counts as 0.
                return naviSection.GetChildCount("Output", "").GetValueOrDefault();
            }
            return 0;
        }

        /// <summary>
        /// Finds the Output element with the given PortId in the first firmware-matching
        /// PhysOutputs section. When no section matches, the CommProt navigator itself is returned,
        /// so callers then read attributes from that element.
        /// </summary>
        internal static XPathNavigator getPhysicalOutputSectionNavi(Device device, int portId)
        {
            string xpath = "//CommProt";
            XPathNavigator naviSection = device.XmlDataDeviceCfg.AdjustNaviIfNeeded(xpath);

            foreach (XPathNavigator naviSct in naviSection.SelectChildren("PhysOutputs", string.Empty))
            {
                string fromFW = naviSct.GetAttribute("FromFW", string.Empty);
                string toFW = naviSct.GetAttribute("ToFW", string.Empty);
                uint? fromFwCoded = null;
                uint? toFwCoded = null;
                if (!string.IsNullOrEmpty(fromFW))
                    fromFwCoded = Device.BuildFirmwareVersionCoded(fromFW);
                if (!string.IsNullOrEmpty(toFW))
                    toFwCoded = Device.BuildFirmwareVersionCoded(toFW);

                if (fromFwCoded.HasValue && device.FirmwareVersionCoded < fromFwCoded)
                    continue;
                if (toFwCoded.HasValue && device.FirmwareVersionCoded > toFwCoded)
                    continue;

                // PortId is matched as an attribute value; portId 2, for example, builds
                // "Output[@PortId=2]".
                xpath = string.Format("Output[@PortId={0}]", portId);
                naviSection = naviSct.AdjustNaviIfNeeded(xpath);
                // Only the first matching section is used, the same rule as in
                // getPhysicalOutputCountFromXmlPhysOutputsSection.
                break;
            }

            return naviSection;
        }

        /// <summary>
        /// Reads the output's HWPortId and Type. HWPortId defaults to the port id itself, so port 3
        /// without an HWPortId gets hardware id 3; a non-numeric HWPortId makes int.Parse throw.
        /// </summary>
        internal void getPhysicalOutputTypeFromXml(Device device, int portId, out int hwPortId, out string xmlType)
        {
            XPathNavigator naviSection = getPhysicalOutputSectionNavi(device, portId);
            string hwPortIdStr = naviSection.GetAttribute("HWPortId", string.Empty);
            if (string.IsNullOrEmpty(hwPortIdStr))
                hwPortId = portId;
            else
                hwPortId = int.Parse(hwPortIdStr);
            xmlType = naviSection.GetAttribute("Type", string.Empty);
        }

        public bool SetPhysicalOutput(Device device, PhysOutput output)
        {
            ensureConnection(device);
            return setPhysicalOutput(device, output);
        }

        public IList<Probe> ScanForIntelligentProbes(Device device, int probesToScan, bool factorySerialNumber = false)
        {
            ensureConnection(device);
            return scanForIntelligentProbes(device, probesToScan, factorySerialNumber);
        }

        /// <summary>
        /// Discards device.LastMeasVals after the reset, so values read before it are not reused.
        /// </summary>
        public void FactoryReset(Device device, ushort resetGroup = 0, ushort resetElement = 0)
        {
            ensureConnection(device);
            factoryReset(device, resetGroup, resetElement);
            device.LastMeasVals = null;
        }

        public void Reboot(Device device)
        {
            ensureConnection(device);
            reboot(device);
        }

        public MeasValue GetAirPressure(Device device)
        {
            ensureConnection(device);
            return getAirPressure(device);
        }

        public void SetAirPressure(Device device, MeasValue value)
        {
            ensureConnection(device);
            setAirPressure(device, value);
        }

        public bool GetAutoAdjustmentBehavior(Device device, out byte behavior)
        {
            ensureConnection(device);
            return getAutoAdjustmentBehavior(device, out behavior);
        }

        public void SetAutoAdjustmentBehavior(Device device, byte behavior)
        {
            ensureConnection(device);
            setAutoAdjustmentBehavior(device, behavior);
        }

        public TimeSpanObj GetAutoAdjustmentCycleTime(Device device)
        {
            ensureConnection(device);
            return getAutoAdjustmentCycleTime(device);
        }

        public void SetAutoAdjustmentCycleTime(Device device, TimeSpanObj value)
        {
            ensureConnection(device);
            setAutoAdjustmentCycleTime(device, value);
        }

        public TimeSpanObj GetOutputFreezeTime(Device device)
        {
            ensureConnection(device);
            return getOutputFreezeTime(device);
        }

        public void SetOutputFreezeTime(Device device, TimeSpanObj value)
        {
            ensureConnection(device);
            setOutputFreezeTime(device, value);
        }

        public bool GetHumiditySensorProperties(Device device, out double capacity76, out double coefficient)
        {
            ensureConnection(device);
            return getHumiditySensorProperties(device, out capacity76, out coefficient);
        }

        public void SetHumiditySensorProperties(Device device, double capacity76, double coefficient)
        {
            ensureConnection(device);
            setHumiditySensorProperties(device, capacity76, coefficient);
        }

        public bool GetHumiditySensorOffsetGain(Device device, out double offset, out double gain)
        {
            ensureConnection(device);
            return getHumiditySensorOffsetGain(device, out offset, out gain);
        }

        public void SetHumiditySensorOffsetGain(Device device, double offset, double gain)
        {
            ensureConnection(device);
            setHumiditySensorOffsetGain(device, offset, gain);
        }

        public bool GetTemperatureSensorProperties(Device device, byte index, out double r0, out double coefficient)
        {
            ensureConnection(device);
            return getTemperatureSensorProperties(device, index, out r0, out coefficient);
        }

        public void SetTemperatureSensorProperties(Device device, byte index, double r0, double coefficient)
        {
            ensureConnection(device);
            setTemperatureSensorProperties(device, index, r0, coefficient);
        }

        public bool GetTemperatureSensorResistanceOffset(Device device, out double offset)
        {
            ensureConnection(device);
            return getTemperatureSensorResistanceOffset(device, out offset);
        }

        public void SetTemperatureSensorResistanceOffset(Device device, double offset)
        {
            ensureConnection(device);
            setTemperatureSensorResistanceOffset(device, offset);
        }

        public bool GetAutoRecoveryDuration(Device device, DurationType type, out TimeSpanObj value, out bool enabled)
        {
            ensureConnection(device);
            return getAutoRecoveryDuration(device, type, out value, out enabled);
        }

        public void SetAutoRecoveryDuration(Device device, DurationType type, TimeSpanObj value, bool enabled)
        {
            ensureConnection(device);
            setAutoRecoveryDuration(device, type, value, enabled);
        }

        public bool GetAutoRecoveryHumidityTriggerValue(Device device, out MeasValue value, out bool enabled)
        {
            ensureConnection(device);
            return getAutoRecoveryHumidityTriggerValue(device, out value, out enabled);
        }

        public void SetAutoRecoveryHumidityTriggerValue(Device device, MeasValue value, bool enabled)
        {
            ensureConnection(device);
            setAutoRecoveryHumidityTriggerValue(device, value, enabled);
        }

        public bool GetWaterContentParametersAB(Device device, out double paramA, out double paramB)
        {
            ensureConnection(device);
            return getWaterContentParametersAB(device, out paramA, out paramB);
        }

        public void SetWaterContentParametersAB(Device device, double paramA, double paramB)
        {
            ensureConnection(device);
            setWaterContentParametersAB(device, paramA, paramB);
        }

        public bool GetWaterContentParametersC1ToC4(Device device, out double paramC1, out double paramC2, out double paramC3,
            out double paramC4)
        {
            ensureConnection(device);
            return getWaterContentParametersC1ToC4(device, out paramC1, out paramC2, out paramC3, out paramC4);
        }

        public void SetWaterContentParametersC1ToC4(Device device, double paramC1, double paramC2, double paramC3,
            double paramC4)
        {
            ensureConnection(device);
            setWaterContentParametersC1ToC4(device, paramC1, paramC2, paramC3, paramC4);
        }

        public string GetOilName(Device device)
        {
            ensureConnection(device);
            return getOilName(device);
        }

        public void SetOilName(Device device, string name)
        {
            ensureConnection(device);
            setOilName(device, name);
        }

        public bool GetSorptionIsotherm(Device device, out double a0, out double a1, out double a2, out double a3, out double a4,
            out MeasValue temp)
        {
            ensureConnection(device);
            return getSorptionIsotherm(device, out a0, out a1, out a2, out a3, out a4, out temp);
        }

        public void SetSorptionIsotherm(Device device, double a0, double a1, double a2, double a3, double a4, MeasValue temp)
        {
            ensureConnection(device);
            setSorptionIsotherm(device, a0, a1, a2, a3, a4, temp);
        }

        public bool IsCustomerCalibrationSupported(Device device, MVClass mvClass, bool hideGlobalIfAnyOtherAvailable = true)
        {
            ensureConnection(device);
            return isCustomerCalibrationSupported(device, mvClass, hideGlobalIfAnyOtherAvailable);
        }

        public bool IsCustomerCalibrated(Device device, MVClass mvClass, out DateTime? dateOfCalibration,
            bool hideGlobalIfAnyOtherAvailable = true)
        {
            ensureConnection(device);
            return isCustomerCalibrated(device, mvClass, out dateOfCalibration, hideGlobalIfAnyOtherAvailable);
        }

        /// <summary>
        /// Like FactoryReset, this discards device.LastMeasVals once the calibration has been
        /// reset.
        /// </summary>
        public void ResetCustomerCalibration(Device device, MVClass mvClass)
        {
            ensureConnection(device);
            resetCustomerCalibration(device, mvClass);
            device.LastMeasVals = null;
        }

        public IList<MVClass> GetAutoAdjustmentSupportedMVClasses(Device device)
        {
            ensureConnection(device);
            return getAutoAdjustmentSupportedMVClasses(device);
        }

        public bool IsAutoAdjustmentSupported(Device device, MVClass mvClass)
        {
            ensureConnection(device);
            return isAutoAdjustmentSupported(device, mvClass);
        }

        public bool IsAutoAdjusting(Device device, MVClass mvClass)
        {
            ensureConnection(device);
            return isAutoAdjusting(device, mvClass);
        }

        public bool StartAutoAdjustment(Device device, MVClass mvClass)
        {
            ensureConnection(device);
            return startAutoAdjustment(device, mvClass);
        }

        public MinMax<double> GetMeasurementIntervalRange(Device device, MVClass mvClass)
        {
            ensureConnection(device);
            return getMeasurementIntervalRange(device, mvClass);
        }

        public IList<KeyValuePair<MVClass, double>> GetMeasurementIntervals(Device device)
        {
            ensureConnection(device);
            return getMeasurementIntervals(device);
        }

        public bool SetMeasurementIntervals(Device device, IList<KeyValuePair<MVClass, double>> measIntv)
        {
            ensureConnection(device);
            return setMeasurementIntervals(device, measIntv);
        }

        /// <summary>
        /// Optional features follow. Each public wrapper connects first, and the virtual default
        /// throws NotSupportedException unless a protocol overrides it.
        /// </summary>
        public void SetResponseTimeJumper(Device device, Jumper jumper)
        {
            ensureConnection(device);
            setResponseTimeJumper(device, jumper);
        }

        protected virtual void setResponseTimeJumper(Device device, Jumper jumper)
        {
            throw new NotSupportedException();
        }

        public IList<Jumper> GetResponseTimeJumper(Device device)
        {
            ensureConnection(device);
            return getResponseTimeJumper(device);
        }

        protected virtual IList<Jumper> getResponseTimeJumper(Device device)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Defaults to false, the same fallback AttachConfig uses when the XML has no HasDisplay
        /// attribute.
        /// </summary>
        public bool HasDisplayModule(Device device)
        {
            ensureConnection(device);
            return hasDisplayModule(device);
        }

        protected virtual bool hasDisplayModule(Device device)
        {
            return false;
        }

        public void SetDisplaySettings(Device device, DisplaySettings settings)
        {
            ensureConnection(device);
            setDisplaySetting(device, settings);
        }

        protected virtual void setDisplaySetting(Device device, DisplaySettings settings)
        {
            throw new NotSupportedException();
        }

        public DisplaySettings GetDisplaySettings(Device device)
        {
            ensureConnection(device);
            return getDisplaySettings(device);
        }

        protected virtual DisplaySettings getDisplaySettings(Device device)
        {
            throw new NotSupportedException();
        }

        public void SetEnvSettings(Device device, int probeId, MeasValue mvNormTemp, MeasValue mvNormPres, MeasValue mvProcPres, MeasValue mvPipeDia)
        {
            ensureConnection(device);
            setEnvSettings(device, probeId, mvNormTemp, mvNormPres, mvProcPres, mvPipeDia);
        }

        protected virtual void setEnvSettings(Device device, int probeId, MeasValue mvNormTemp, MeasValue mvNormPres,
            MeasValue mvProcPres, MeasValue mvPipeDia)
        {
            throw new NotSupportedException();
        }

        public bool GetEnvSettings(Device device, int probeId, out MeasValue mvNormTemp, out MeasValue mvNormPres, out MeasValue mvProcPres, out MeasValue mvPipeDia, bool skipProcPres, bool skipPipeDia)
        {
            ensureConnection(device);
            return getEnvSettings(device, probeId, out mvNormTemp, out mvNormPres, out mvProcPres, out mvPipeDia, skipProcPres,
                skipPipeDia);
        }

        protected virtual bool getEnvSettings(Device device, int probeId, out MeasValue mvNormTemp, out MeasValue mvNormPres,
            out MeasValue mvProcPres, out MeasValue mvPipeDia, bool skipProcPres, bool skipPipeDia)
        {
            throw new NotSupportedException();
        }

        public bool GetPossiblePipeDiameters(Device device, int probeId, out IList<PipeDiameterOption> possiblePipeDias, out MeasValue mvFactoryPipeDia)
        {
            ensureConnection(device);
            return getPossiblePipeDiameters(device, probeId, out possiblePipeDias, out mvFactoryPipeDia);
        }

        protected virtual bool getPossiblePipeDiameters(Device device, int probeId, out IList<PipeDiameterOption> possiblePipeDias, out MeasValue mvFactoryPipeDia)
        {
            throw new NotSupportedException();
        }

        public void SetMinMaxValues(Device device, int probeId, IList<MeasValueMinMax> minMax)
        {
            ensureConnection(device);
            setMinMaxValues(device, probeId, minMax);
        }

        protected virtual void setMinMaxValues(Device device, int probeId, IList<MeasValueMinMax> minMax)
        {
            throw new NotSupportedException();
        }

        public bool GetMinMaxValues(Device device, int probeId, out IList<MeasValueMinMax> minMax)
        {
            ensureConnection(device);
            return getMinMaxValues(device, probeId, out minMax);
        }

        protected virtual bool getMinMaxValues(Device device, int probeId, out IList<MeasValueMinMax> minMax)
        {
            throw new NotSupportedException();
        }

        public void SetConsumptionCounter(Device device, int probeId)
        {
            ensureConnection(device);
            setConsumptionCounter(device, probeId);
        }

        protected virtual void setConsumptionCounter(Device device, int probeId)
        {
            throw new NotSupportedException();
        }

        public bool GetConsumptionCounter(Device device, int probeId, out MeasValue consCnt)
        {
            ensureConnection(device);
            return getConsumptionCounter(device, probeId, out consCnt);
        }

        protected virtual bool getConsumptionCounter(Device device, int probeId, out MeasValue consCnt)
        {
            throw new NotSupportedException();
        }

        public void SetAveragingValues(Device device, int probeId, byte avgValues)
        {
            ensureConnection(device);
            setAveragingValues(device, probeId, avgValues);
        }

        protected virtual void setAveragingValues(Device device, int probeId, byte avgValues)
        {
            throw new NotSupportedException();
        }

        public bool GetAveragingValues(Device device, int probeId, out byte avgValues)
        {
            ensureConnection(device);
            return getAveragingValues(device, probeId, out avgValues);
        }

        protected virtual bool getAveragingValues(Device device, int probeId, out byte avgValues)
        {
            throw new NotSupportedException();
        }

        public void FactoryResetWithOptions(Device device, int probeId, FactoryResetOption options)
        {
            ensureConnection(device);
            factoryResetWithOptions(device, probeId, options);
        }

        protected virtual void factoryResetWithOptions(Device device, int probeId, FactoryResetOption options)
        {
            throw new NotSupportedException();
        }

        public void SetCrossSection(Device device, double crossSection)
        {
            ensureConnection(device);
            setCrossSection(device, crossSection);
        }

        protected virtual void setCrossSection(Device device, double crossSection)
        {
            throw new NotSupportedException();
        }

        public double GetCrossSection(Device device)
        {
            ensureConnection(device);
            return getCrossSection(device);
        }

        protected virtual double getCrossSection(Device device)
        {
            throw new NotSupportedException();
        }

        public double GetSensorCableLength(Device device, int probeId)
        {
            ensureConnection(device);
            return getSensorCableLength(device, probeId);
        }

        protected virtual double getSensorCableLength(Device device, int probeId)
        {
            throw new NotSupportedException();
        }

        public void SetSensorCableLength(Device device, int probeId, double cableLength)
        {
            ensureConnection(device);
            setSensorCablelength(device, probeId, cableLength);
        }

        protected virtual void setSensorCablelength(Device device, int probeId, double cableLength)
        {
            throw new NotSupportedException();
        }

        public MinFlux GetMinFlux(Device device, int probeId, MVCode mVCode)
        {
            ensureConnection(device);
            return getMinFlux(device, probeId, mVCode);
        }

        protected virtual MinFlux getMinFlux(Device device, int probeId, MVCode mVCode)
        {
            throw new NotSupportedException();
        }

        public void SetMinFlux(Device device, int probeId, MinFlux minFlow, MVCode mVCode)
        {
            ensureConnection(device);
            setMinFlux(device, probeId, minFlow, mVCode);
        }

        protected virtual void setMinFlux(Device device, int probeId, MinFlux minFlow, MVCode mVCode)
        {
            throw new NotSupportedException();
        }

        public bool GetMediaCorrection(Device device, int probeId, out MediaCorrection[] mcs, out MediaCorrectionType mcActiveType, out bool maySwitch, out EFParameterSet efParams)
        {
            ensureConnection(device);
            return getMediaCorrection(device, probeId, out mcs, out mcActiveType, out maySwitch, out efParams);
        }

        protected virtual bool getMediaCorrection(Device device, int probeId, out MediaCorrection[] mcs, out MediaCorrectionType mcActiveType, out bool maySwitch, out EFParameterSet efParams)
        {
            throw new NotSupportedException();
        }

        public void SetMediaCorrection(Device device, int probeId, MediaCorrection[] mcs, MediaCorrectionType mcActiveType, EFParameterSet efParams = null)
        {
            ensureConnection(device);
            setMediaCorrection(device, probeId, mcs, mcActiveType, efParams);
        }

        protected virtual void setMediaCorrection(Device device, int probeId, MediaCorrection[] mcs, MediaCorrectionType mcActiveType, EFParameterSet efParams = null)
        {
            throw new NotSupportedException();
        }

        public IList<ExternalTransmitter> GetExternalTransmitterList(Device device)
        {
            ensureConnection(device);
            return getExternalTransmitterList(device);
        }

        /// <summary>
        /// Defaults to an empty list rather than throwing, and setExternalTransmitter below
        /// defaults to doing nothing.
        /// </summary>
        protected virtual IList<ExternalTransmitter> getExternalTransmitterList(Device device)
        {
            return new List<ExternalTransmitter>();
        }

        public void SetExternalTransmitter(Device device, ExternalTransmitter transmitter)
        {
            ensureConnection(device);
            setExternalTransmitter(device, transmitter);
        }

        protected virtual void setExternalTransmitter(Device device, ExternalTransmitter transmitter)
        {
        }

        public BackupRestoreData Backup(Device device, BackupRestoreMode mode)
        {
            ensureConnection(device);
            return backup(device, mode);
        }
        
        /// <summary>
        /// Uses BackupRestoreMode.Full.
        /// </summary>
        public void Restore(Device device, BackupRestoreData data)
        {
            Restore(device, data, BackupRestoreMode.Full);
        }

        public void Restore(Device device, BackupRestoreData data, BackupRestoreMode mode)
        {
            ensureConnection(device);
            restore(device, data, mode);
        }

        /// <summary>
        /// Starts a calibration; the later set-point and finalize calls take the device from the
        /// returned data.
        /// </summary>
        public MultiPtCalData MultiPointCalibrationInit(Device device, MVClass mvClass,
            MultiPtCalData.CalibrationTypeEnum calibrationType, int numberOfPoints, bool doNotSendCondition)
        {
            ensureConnection(device);
            return multiPointCalibrationInit(device, mvClass, calibrationType, numberOfPoints, doNotSendCondition);
        }

        /// <summary>
        /// Connects through the device stored in the calibration data, then discards its
        /// LastMeasVals so readings taken before this point are not reused.
        /// </summary>
        public void MultiPointCalibrationSetPoint(MultiPtCalData mpcd, int pointNumber, MeasValue reference, MeasValue measured,
            CalibrationPointType ptType)
        {
            ensureConnection(mpcd.Device);
            multiPointCalibrationSetPoint(mpcd, pointNumber, reference, measured, ptType);
            mpcd.Device.LastMeasVals = null;
        }

        public void MultiPointCalibrationFinalize(MultiPtCalData mpcd)
        {
            ensureConnection(mpcd.Device);
            multiPointCalibrationFinalize(mpcd);
            mpcd.Device.LastMeasVals = null;
        }
        #endregion call-through function API

        #region connection handling
        /// <summary>
        /// Attaches to a port without device context; NeededComPortSettings and the tried list stay
        /// unchanged.
        /// </summary>
        private void ensureConnection(string port)
        {
            ensureConnection(port, null);
        }

        /// <summary>
        /// A null device is ignored, so the wrapper goes on without connecting.
        /// </summary>
        private void ensureConnection(Device device)
        {
            if (null == device)
                return;

            ensureConnection(device.Port, device);
        }

        /// <summary>
        /// Core connection rule, run before every device operation. A port that differs from the
        /// registered one (including when none is registered) causes a disconnect first. With a
        /// device, its active settings become NeededComPortSettings and are recorded. If the
        /// protocol then reports no connection, the method disconnects again and connects, taking
        /// the port from the device when the given one is blank. Example: registered COM3 and a
        /// call for COM4 lead to Disconnect, then to Connect("COM4") when not connected.
        /// </summary>
        private void ensureConnection(string port, Device device)
        {
            if (!string.Equals(port, _registeredPort))
                Disconnect();

            if (null != device)
            {
                NeededComPortSettings = device.ComPortSettingsActive;
                rememberTriedComPortSettings(port, device.ComPortSettingsActive);
            }

            if (!IsConnected)
            {
                Disconnect();
                if (string.IsNullOrWhiteSpace(port) && null != device)
                    port = device.Port;
                Connect(port);
            }
        }

        /// <summary>
        /// Records the needed settings for the registered port and restarts communication only if
        /// they differ from CurrentComPortSettings: it terminates first, then initializes with the
        /// new settings.
        /// </summary>
        protected virtual void ensureNeededComPortSettings(ComPortSettings cps)
        {
            NeededComPortSettings = cps;
            rememberTriedComPortSettings(RegisteredPort, cps);
            if (!NeededComPortSettings.Equals(CurrentComPortSettings))
            {
                terminateCommunication();
                initializeCommunication();
            }
        }

        /// <summary>
        /// Remembers each port/settings pair once and puts new settings at index 0 of
        /// ComPortSettingsForScan; a null port records nothing. Duplicates are found with Contains,
        /// so the equality of ComPortSettingsWithPort and ComPortSettings decides.
        /// </summary>
        protected void rememberTriedComPortSettings(string port, ComPortSettings cps)
        {
            if (null == port)
                return;

            ComPortSettingsWithPort cpsp = new ComPortSettingsWithPort(port, cps, null);
            if (!ComPortSettingsTried.Contains(cpsp))
                ComPortSettingsTried.Add(cpsp);

            if (!ComPortSettingsForScan.Contains(cps))
                ComPortSettingsForScan.Insert(0, cps);
        }

        /// <summary>
        /// A null port falls back to the last used one, and with neither known the method throws.
        /// After SerialConnector attaches this protocol, the port is registered and communication
        /// initialized only when the protocol does not already report a connection.
        /// </summary>
        public void Connect(string portNr)
        {
            if (null == portNr)
                portNr = _lastUsedPort;
            if (null == portNr)
                throw new Exception("Could not connect to an unknown port.");

            SerialConnector.Instance.Attach(this, portNr);
            if (!IsConnected)
            {
                _registeredPort = portNr;
                _lastUsedPort = portNr;
                initializeCommunication();
            }
        }

        /// <summary>
        /// Stops communication and forgets the registered port. The last used port stays, so
        /// Connect(null) can reconnect to it.
        /// </summary>
        public void Disconnect()
        {
            terminateCommunication();
            _registeredPort = null;
        }

        /// <summary>
        /// Visits every distinct port recorded in ComPortSettingsTried, connects to it and lets the
        /// protocol release its state there, ignoring any failure for a port. It then empties the
        /// list and disconnects, so a second call only disconnects.
        /// </summary>
        public void Dispose()
        {
            if (3 < DiagnosticOutputsLevel)
                DiagnosticMsg("ACommProtBase::Dispose", "Start");

            if (0 < ComPortSettingsTried.Count)
            {
                // The ports are copied with ToList before the loop, and ensureConnection without a
                // device records nothing, so the walk does not change the list it reads.
                foreach (string port in ComPortSettingsTried.Select(cpsp => cpsp.Port).Distinct().ToList())
                {
                    try
                    {
                        ensureConnection(port);
                        disposeProtocolForCurrentComPort();
                    }
                    catch
                    {
                    }
                }
                ComPortSettingsTried = new List<ComPortSettingsWithPort>();
            }

            Disconnect();

            if (3 < DiagnosticOutputsLevel)
                DiagnosticMsg("ACommProtBase::Dispose", "Finished");
        }

        /// <summary>
        /// Empty by default; Disconnect and ensureNeededComPortSettings call it before forgetting
        /// the port or reinitializing.
        /// </summary>
        protected virtual void terminateCommunication()
        {
        }
        #endregion connection handling

        #region firmware handling
        /// <summary>
        /// After this, the next LoadAvailableFirmwares call starts a new list.
        /// </summary>
        public void ClearAvailableFirmwares()
        {
            AvailableFirmwares = null;
        }

        /// <summary>
        /// Loads each path in turn into the same list.
        /// </summary>
        public void LoadAvailableFirmwares(string[] pathsOrFilenames)
        {
            foreach (string pathOrFilename in pathsOrFilenames)
                LoadAvailableFirmwares(pathOrFilename);
        }

        /// <summary>
        /// Adds firmware definitions from a single file, or from every file matching *.ef? in a
        /// directory and its subdirectories. Definitions already present by Equals are skipped. Any
        /// exception ends loading silently, and definitions added before it are kept, because the
        /// list is stored after the catch.
        /// </summary>
        public void LoadAvailableFirmwares(string pathOrFilename)
        {
            IList<FirmwareUpdateDefinition> firmwares = null == AvailableFirmwares
                ? new List<FirmwareUpdateDefinition>()
                : AvailableFirmwares;

            try
            {
                if (File.Exists(pathOrFilename))
                {
                    FirmwareUpdateDefinition fw = FirmwareUpdateDefinition.CreateFromFile(pathOrFilename, "");
                    if (null != fw && !firmwares.Contains(fw))
                    {
                        firmwares.Add(fw);
                        AvailableFirmwares = firmwares;
                    }
                    // A single file returns here. AvailableFirmwares is assigned only when a
                    // definition was added, so a null list stays null if nothing new was loaded.
                    return;
                }

                if (Directory.Exists(pathOrFilename))
                {
                    string[] files = Directory.GetFiles(pathOrFilename, "*.ef?", SearchOption.AllDirectories);
                    if (null == files)
                        return;

                    foreach (string file in files)
                    {
                        FirmwareUpdateDefinition fw = FirmwareUpdateDefinition.CreateFromFile(file, "");
                        if (null != fw && !firmwares.Contains(fw))
                            firmwares.Add(fw);
                    }
                }
            }
            catch
            {
            }

            // Also reached for a path that is neither a file nor a directory, which turns a null
            // AvailableFirmwares into an empty list.
            AvailableFirmwares = firmwares;
        }

        /// <summary>
        /// Builds a non-mandatory update process info from the device's port, active settings and
        /// port info, plus the hardware code and allowed targets from fwId, without a hardware code
        /// override.
        /// </summary>
        public void FirmwareUpdate(FirmwareUpdateDefinition fwToApply, FirmwareID fwId, Device device, bool multipleDevicesFound)
        {
            ComPortSettingsWithPort cpsp = new ComPortSettingsWithPort(device.Port, device.ComPortSettingsActive, device.ComPortInfo);
            FirmwareUpdateProcessInfo fwInfo = new FirmwareUpdateProcessInfo
            {
                ComPortSettingsWithPort = cpsp,
                HWCode = fwId.HWCode.ToString(),
                HWCodeOverrideValue = null,
                UseHWCodeOverrideOption = false,
                IsUpdateMandatory = false,
                SuitableFirmwares = fwId.FirmwareUpdatePossibleTo,
                Device = device,
                MultipleDevicesFound = multipleDevicesFound
            };
            FirmwareUpdate(fwToApply, fwInfo);
        }

        /// <summary>
        /// Connects to the port stored in the process info, not through a device, before the
        /// protocol performs the update.
        /// </summary>
        public void FirmwareUpdate(FirmwareUpdateDefinition fwToApply, FirmwareUpdateProcessInfo fwInfo)
        {
            ensureConnection(fwInfo.ComPortSettingsWithPort.Port);
            firmwareUpdate(fwToApply, fwInfo);
        }
        #endregion firmware handling

        #region data logging and further device functions
        /// <summary>
        /// Data logging defaults: reads return false with null output and writes do nothing, until
        /// a protocol overrides them.
        /// </summary>
        public bool GetLogSettings(Device device, out LogSettings logSettings)
        {
            ensureConnection(device);
            return getLogSettings(device, out logSettings);
        }

        protected virtual bool getLogSettings(Device device, out LogSettings logSettings)
        {
            logSettings = null;
            return false;
        }

        public void SetLogSettings(Device device, LogSettings logSettings)
        {
            ensureConnection(device);
            setLogSettings(device, logSettings);
        }

        protected virtual void setLogSettings(Device device, LogSettings logSettings)
        {
        }

        public bool GetLogStatistic(Device device, out LogStatistic logStatistic)
        {
            ensureConnection(device);
            return getLogStatistic(device, out logStatistic);
        }

        protected virtual bool getLogStatistic(Device device, out LogStatistic logStatistic)
        {
            logStatistic = null;
            return false;
        }

        public bool GetLogData(Device device, DateTime fromUtc, DateTime toUtc, int stepWidth, IList<MVCode> mvCodes,
            out IList<LogEntry> logEntries, bool raiseBaudrate = false)
        {
            ensureConnection(device);
            return getLogData(device, fromUtc, toUtc, stepWidth, mvCodes, out logEntries, raiseBaudrate);
        }

        protected virtual bool getLogData(Device device, DateTime fromUtc, DateTime toUtc, int stepWidth,
            IList<MVCode> mvCodes, out IList<LogEntry> logEntries, bool raiseBaudrate = false)
        {
            logEntries = null;
            return false;
        }

        public void ClearLogData(Device device)
        {
            ensureConnection(device);
            clearLogData(device);
        }

        protected virtual void clearLogData(Device device)
        {
        }

        /// <summary>
        /// Defaults to false, the same fallback AttachConfig uses when the XML has no HasEthernet
        /// attribute.
        /// </summary>
        public bool HasEthernetModule(Device device)
        {
            ensureConnection(device);
            return hasEthernetModule(device);
        }

        protected virtual bool hasEthernetModule(Device device)
        {
            return false;
        }

        public bool GetEthernetSettings(Device device, EthernetConfigurationKind kind, out EthernetConfiguration ec)
        {
            ensureConnection(device);
            return getEthernetSettings(device, kind, out ec);
        }

        /// <summary>
        /// Ethernet and mode configuration throw NotSupportedException by default.
        /// </summary>
        protected virtual bool getEthernetSettings(Device device, EthernetConfigurationKind kind, out EthernetConfiguration ec)
        {
            throw new NotSupportedException();
        }

        public void SetEthernetSettings(Device device, EthernetConfiguration ec)
        {
            ensureConnection(device);
            setEthernetSettings(device, ec);
        }

        protected virtual void setEthernetSettings(Device device, EthernetConfiguration ec)
        {
            throw new NotSupportedException();
        }

        public bool GetModeConfiguration(Device device, EE31ModeConfig.Index modeIdx, out byte modeValue)
        {
            ensureConnection(device);
            return getModeConfiguration(device, modeIdx, out modeValue);
        }

        protected virtual bool getModeConfiguration(Device device, EE31ModeConfig.Index modeIdx, out byte modeValue)
        {
            throw new NotSupportedException();
        }

        public bool SetModeConfiguration(Device device, EE31ModeConfig.Index modeIdx, byte modeValue)
        {
            ensureConnection(device);
            return setModeConfiguration(device, modeIdx, modeValue);
        }

        protected virtual bool setModeConfiguration(Device device, EE31ModeConfig.Index modeIdx, byte modeValue)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Process parameters, production step and jumper positions go to abstract primitives that
        /// every protocol implements.
        /// </summary>
        public void SetProcessParameter(Device device, ushort paramClass, ushort paramCat, byte paramNr, uint paramId, byte[] paramData)
        {
            ensureConnection(device);
            setProcessParameter(device, paramClass, paramCat, paramNr, paramId, paramData);
        }

        public bool GetProcessParameter(Device device, ushort paramClass, ushort paramCat, byte paramNr, uint paramId, out byte[] paramData)
        {
            ensureConnection(device);
            return getProcessParameter(device, paramClass, paramCat, paramNr, paramId, out paramData);
        }

        public bool SetProductionStep(Device device, byte prodStep)
        {
            ensureConnection(device);
            return setProductionStep(device, prodStep);
        }

        public bool[] GetJumperPositions(Device device)
        {
            ensureConnection(device);
            return getJumperPositions(device);
        }

        public void SetJumperPositions(Device device, bool[] jumperPositions)
        {
            ensureConnection(device);
            setJumperPositions(device, jumperPositions);
        }
        #endregion data logging and further device functions

        #region XML configuration helper
        /// <summary>
        /// Applies NumberFormat children: each one with an MVCode sets optional and fixed decimal
        /// counts on that code's properties, which are created on first use. A missing count leaves
        /// the earlier value, and a non-integer count makes int.Parse throw. Called for the base
        /// XML and then for each override, so the last source wins.
        /// </summary>
        protected void LoadNumberFormats(Device device, XPathNavigator navi)
        {
            foreach (XPathNavigator naviMV in navi.SelectChildren("NumberFormat", string.Empty))
            {
                string mvs = naviMV.GetAttribute("MVCode", string.Empty);
                string opt = naviMV.GetAttribute("OptionalDecimals", string.Empty);
                string fix = naviMV.GetAttribute("FixedDecimals", string.Empty);
                if (!string.IsNullOrEmpty(mvs))
                {
                    MVCode mv = MVCodeHelper.ParseSafe(mvs, true);
                    MVCodeProps mvp = device.LookupOrCreateMVCodeProps(mv);

                    if (!string.IsNullOrEmpty(opt))
                        mvp.FormatOptionalDecimals = int.Parse(opt);

                    if (!string.IsNullOrEmpty(fix))
                        mvp.FormatFixedDecimals = int.Parse(fix);
                }
            }
        }

        /// <summary>
        /// Merges MVCodeRange children into the given map. For a known code, only the bounds
        /// present are changed, in place on the existing Limit. A new code is added only when both
        /// Min and Max are given. Example: an existing 0..100 with Max="50" becomes 0..50, while a
        /// new code with only Min is ignored.
        /// </summary>
        protected void LoadMVCodeRanges(Device device, XPathNavigator navi, IDictionary<MVCode, Limit<double>> defaultMVCodeRanges)
        {
            foreach (XPathNavigator naviMV in navi.SelectChildren("MVCodeRange", string.Empty))
            {
                string mvs = naviMV.GetAttribute("MVCode", string.Empty);
                string mins = naviMV.GetAttribute("Min", string.Empty);
                string maxs = naviMV.GetAttribute("Max", string.Empty);
                if (!string.IsNullOrEmpty(mvs))
                {
                    // NaN marks a bound the XML did not provide.
                    double min = double.NaN;
                    double max = double.NaN;
                    MVCode mv = MVCodeHelper.ParseSafe(mvs, true);
                    if (!string.IsNullOrEmpty(mins))
                        min = DataTypeConverter.DoubleConverter.ParseInvariantCulture(mins, null);
                    if (!string.IsNullOrEmpty(maxs))
                        max = DataTypeConverter.DoubleConverter.ParseInvariantCulture(maxs, null);

                    if (defaultMVCodeRanges.ContainsKey(mv))
                    {
                        Limit<double> l = defaultMVCodeRanges[mv];
                        if (!double.IsNaN(min))
                            l.Lower = min;
                        if (!double.IsNaN(max))
                            l.Upper = max;
                    }
                    else
                    {
                        if (!double.IsNaN(min) && !double.IsNaN(max))
                            defaultMVCodeRanges.Add(mv, new Limit<double>(min, max));
                    }
                }
            }
        }

        /// <summary>
        /// Builds hide conditions per ViewId; entries without a ViewId are ignored. A firmware
        /// range is added only when at least one bound is given, and it is open on the missing
        /// side. LogData counts only when it equals Unsupported, ignoring case. The other
        /// attributes are copied as text when present.
        /// </summary>
        protected void LoadHideViewMenuEntries(Device device, XPathNavigator navi)
        {
            foreach (XPathNavigator naviVM in navi.SelectChildren("HideViewMenuEntry", string.Empty))
            {
                string vid = naviVM.GetAttribute("ViewId", string.Empty);
                string FWf = naviVM.GetAttribute("FromFW", string.Empty);
                string FWt = naviVM.GetAttribute("ToFW", string.Empty);
                string ac = naviVM.GetAttribute("AppCmdLineParams", string.Empty);
                string bpk = naviVM.GetAttribute("BusProtocolKind", string.Empty);
                string dm = naviVM.GetAttribute("DisplayModule", string.Empty);
                string em = naviVM.GetAttribute("EthernetModule", string.Empty);
                string ld = naviVM.GetAttribute("LogData", string.Empty);
                string mc = naviVM.GetAttribute("MeasuredMVClass", string.Empty);
                if (!string.IsNullOrEmpty(vid))
                {
                    // Repeated ViewIds share one condition object, so their settings accumulate
                    // and later text values overwrite earlier ones.
                    HideViewConds hvc = device.LookupOrCreateHideViewConditions(vid);

                    uint? fwFrom = null;
                    uint? fwTo = null;
                    if (!string.IsNullOrEmpty(FWf))
                        fwFrom = Device.BuildFirmwareVersionCoded(FWf);
                    if (!string.IsNullOrEmpty(FWt))
                        fwTo = Device.BuildFirmwareVersionCoded(FWt);
                    if (fwFrom.HasValue || fwTo.HasValue)
                        hvc.AddFWVersionRange(fwFrom, fwTo);

                    if (!string.IsNullOrEmpty(ac))
                        hvc.AppCmdLineParams = ac;
                    if (!string.IsNullOrEmpty(dm))
                        hvc.DisplayModule = dm;
                    if (!string.IsNullOrEmpty(em))
                        hvc.EthernetModule = em;
                    if (!string.IsNullOrEmpty(ld))
                    {
                        if (StringHelper.EqualsSafeIgnoreCase(ld, "Unsupported"))
                            hvc.IfLogDataUnsupported = true;
                    }
                    if (!string.IsNullOrEmpty(mc))
                        hvc.MeasuredMVClass = mc;
                    if (!string.IsNullOrEmpty(bpk))
                        hvc.BusProtocolKind = bpk;
                }
            }
        }
        #endregion XML configuration helper

        /// <summary>
        /// Refreshes every default and device range in place from the protocol's factory range for
        /// probe 0, then reapplies the XML overrides so configured bounds beat device values. Codes
        /// the protocol cannot answer keep their limits, and protocol exceptions are not caught
        /// here.
        /// </summary>
        protected void UpdateDefaultMVCodeRanges(Device device)
        {
            if (null != device.DefaultMVCodeRanges)
            {
                foreach (var kvp in device.DefaultMVCodeRanges)
                {
                    MVCode mv = kvp.Key;
                    Limit<double> limit = kvp.Value;
                    double min = 0, max = 0;
                    // Only the Limit objects change, not the dictionary itself, so writing while
                    // enumerating is allowed.
                    if (getMeasValueRange(device, 0, mv, RangeType.Factory, out min, out max))
                    {
                        limit.Lower = min;
                        limit.Upper = max;
                    }
                }

                var doLoadOverrides = new Device.DoLoadOverrides((dev, naviOverride) => LoadMVCodeRanges(dev, naviOverride, device.DefaultMVCodeRanges));
                device.ForAllApplicableOverrideSections("./MVCodeRanges", doLoadOverrides);
            }
            if (null != device.DeviceMVCodeRanges)
            {
                foreach (var kvp in device.DeviceMVCodeRanges)
                {
                    MVCode mv = kvp.Key;
                    Limit<double> limit = kvp.Value;
                    double min = 0, max = 0;
                    if (getMeasValueRange(device, 0, mv, RangeType.Factory, out min, out max))
                    {
                        limit.Lower = min;
                        limit.Upper = max;
                    }
                }

                {
                    var doLoadOverrides = new Device.DoLoadOverrides((dev, naviOverride) => LoadMVCodeRanges(dev, naviOverride, device.DeviceMVCodeRanges));
                    device.ForAllApplicableOverrideSections("./MVCodeRanges", doLoadOverrides);
                }
            }
        }

        /// <summary>
        /// Sets one code's device range, creating the entry when it is missing, then reapplies the
        /// XML overrides, which may replace min or max again. Does nothing when the device has no
        /// range map. Example: an output range of 0..50 with an override Max="40" ends as 0..40.
        /// </summary>
        protected void UpdateDeviceMVCodeRanges(Device device, MVCode mvCode, double min, double max)
        {
            if (null != device.DeviceMVCodeRanges)
            {
                KeyValuePair<MVCode, Limit<double>> kvp;
                try
                {
                    // First throws InvalidOperationException when the code is absent, and the
                    // catch turns that into adding a new entry.
                    kvp = device.DeviceMVCodeRanges.First(i => i.Key == mvCode);
                    Limit<double> limit = kvp.Value;
                    limit.Lower = min;
                    limit.Upper = max;
                }
                catch
                {
                    Limit<double> limit = new Limit<double>(min, max);
                    kvp = new KeyValuePair<MVCode, Limit<double>>(mvCode, limit);
                    device.DeviceMVCodeRanges.Add(kvp);
                }

                {
                    var doLoadOverrides = new Device.DoLoadOverrides((dev, naviOverride) => LoadMVCodeRanges(dev, naviOverride, device.DeviceMVCodeRanges));
                    device.ForAllApplicableOverrideSections("./MVCodeRanges", doLoadOverrides);
                }
            }
        }

        /// <summary>
        /// Rounds to a whole number with halves away from zero: 2.5 gives 3 and -2.5 gives -3,
        /// where Math.Round's default would give 2 and -2.
        /// </summary>
        public double Round(double value)
        {
            return Math.Round(value, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Writes a trace line with the UTC time and the milliseconds since the previous message,
        /// zero-padded to five digits; a gap of 123.4 ms prints [00123]. Gaps of 100000 ms or more
        /// print more digits.
        /// </summary>
        protected void DiagnosticMsg(string caller, string msg)
        {
            DateTime now = DateTime.UtcNow;
            Trace.TraceInformation(now.ToString("HH:mm:ss.fff") + " [" +
                string.Format("{0:00000}", now.Subtract(tsLastDiagnosticMsg).TotalMilliseconds) + "] - " + caller + ": " + msg);
            // Resets the gap timer, so each line measures from the previous message.
            tsLastDiagnosticMsg = DateTime.UtcNow;
        }
        #endregion splitted APIs
    }
}
