using QuaviTra.CRC;
using QuaviTra.DataTypeConverter;
using QuaviTra.Measurement;
using NLog;
using System;
using System.Collections.Generic;
using System.Xml.XPath;

namespace QuaviTra.CommProt
{
    /// <summary>
    /// Encapsulates the EE31 protocol as defined for the "Zalrovel ROD I/F"
    /// </summary>
    /// Comment:
    /// All BYTE-Orders : least significant bytes first
    /// 
    public partial class CommProtEE31 : ACommProtBase
    {
        #region indexer metadata (might be move to own inherited class)
        // indexer metadata
        public class CmdSpecialTreatment
        {
            /// <summary>
            /// Value and source are kept together so that later setters can tell a configured flag
            /// from one learned at runtime.
            /// </summary>
            public SettingWithSource<bool> Unsupported { get; internal set; }
            public SettingWithSource<bool> ReverseByteOrder { get; internal set; }
            public int MaxParams { get; internal set; }

            /// <summary>
            /// Defaults give a command that is treated as supported, uses the normal byte order and
            /// takes up to 3 parameters.
            /// </summary>
            public CmdSpecialTreatment()
            {
                Unsupported = new SettingWithSource<bool>(false, SettingSource.Default);
                ReverseByteOrder = new SettingWithSource<bool>(false, SettingSource.Default);
                MaxParams = 3;
            }
        }

        /// <summary>
        /// Represents an explicite device with additional configuration data.
        /// </summary> 
        public class DeviceEE31 : Device
        {

            #region properties
            /// <summary>
            /// A list to lookup additional specific information for a command like number of possible parameters, order of output parameters.
            /// </summary>
            public IDictionary<byte, CmdSpecialTreatment> CmdSpecialTreatments { get; internal set; }

            /// <summary>
            /// Flag to indicate if the MVClass information shall be used to determine the EE31Index for EE31Indexed commands.
            /// </summary>
            /// <remarks>
            /// The EE31Indexed commands are indexed by an internally device specific value
            /// It's recommanded to use this MVClass-I/F (commands 0x8C, 0x8D, 0x99,...) because the EE31Index is specific for each device
            /// and must be configured manually (also for emulated devices, at first for testing)!
            /// The usage of EE31Index (commands 0x08, 0x09) has to be confugured by setting this flag.
            /// </remarks>
            public bool UseMVCodeInsteadOfEE31Index { get; internal set; }

            public IList<CustomerAdjustmentAccessData>      CfgCustomerAdjustmentAccessDatas     { get; internal set; }
            public IList<CustomerAdjustmentAccessData0x6b>  CfgCustomerAdjustmentAccessDatasCmd0x6b  { get; internal set; }
            public IList<CustomerAdjustmentSetData> CfgCustomerAdjustmentSetDatas { get; internal set; }
            public IDictionary<byte, IList<MVCodeTranslationData>> CfgMVCodeTranslations { get; internal set; }
            public IList<CommProtEE31.AutoAdjustmentData> CfgAutoAdjustments { get; internal set; }
            #endregion properties


            #region construction
            /// <summary>
            /// All configuration lists start as null, and the Get...Data readers treat null as "not
            /// yet loaded". Once a reader has loaded a list, even an empty one, the file is not
            /// read again for this device.
            /// </summary>
            public DeviceEE31(string port, int busAddr, int protocolId, string productId, string productClassId, string productVariationId)
                : base(port, busAddr, protocolId, productId, productClassId, productVariationId)
            {
                CmdSpecialTreatments = new Dictionary<byte, CmdSpecialTreatment>();
                UseMVCodeInsteadOfEE31Index = false;

                CfgCustomerAdjustmentAccessDatas = null;
                CfgCustomerAdjustmentAccessDatasCmd0x6b = null;
                CfgCustomerAdjustmentSetDatas = null;
                CfgMVCodeTranslations = null;
                CfgAutoAdjustments = null;
            }
            #endregion construction


            /// <summary>
            /// The first call prefixes "EE" once, for example "31" becomes "EE31", and returns true
            /// so that the caller retries with that id. When the id already starts with "EE", the
            /// base class decides.
            /// </summary>
            public override bool UseAlternativeProductId()
            {
                if (!ProductId.StartsWith("EE"))
                {
                    var newProductId = "EE" + ProductId;
                    ProductId = newProductId;
                    return true;
                }
                return base.UseAlternativeProductId();
            }

            /// <summary>
            /// checks if the specified command is supported, 
            /// i.e. if the specified command is NOT IN the list of unsupported commands
            /// </summary>
            /// <remarks>
            /// A request for the list of supported command may be implemented by calling .GetSupportedCommands() first
            /// </remarks>
            public bool IsCmdSupported(byte cmd)
            {
                return !IsCmdUnsupported(cmd);
            }

            /// <summary>
            /// checks if the specified command is unsupported
            /// </summary>
            /// <remarks>
            /// Unsupported means here that the device strictly replied on the last call of this command with CmdError or ParamError
            /// Future readings of this command attribute or calls will be omitted or may cause a System.NotSupportedException 
            /// </remarks>
            public bool IsCmdUnsupported(byte cmd)
            {
                SettingSource settingSource;
                return IsCmdUnsupported(cmd, out settingSource);
            }

            /// <summary>
            /// This lookup creates a default entry for an unknown command as a side effect, so
            /// merely querying a command adds it to CmdSpecialTreatments.
            /// </summary>
            public bool IsCmdUnsupported(byte cmd, out SettingSource settingSource)
            {
                // The source is reported only when the flag is set. A command that is not marked
                // unsupported always reports Default.
                settingSource = SettingSource.Default;
                CmdSpecialTreatment specialTreatment = LookupOrCreateCmdSpecialTreatment(cmd);

                if (specialTreatment.Unsupported.Value)
                {
                    settingSource = specialTreatment.Unsupported.Source;
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Configures the specified command to be unsupported
            /// </summary>
            /// <remarks>
            /// Preconfigured unsupported communication commands are removed for the list of commands for discovering device capabilities
            /// </remarks>
            internal void SetCmdUnsupported(byte cmd, SettingSource settingSource = SettingSource.DeviceResponse)
            {
                CmdSpecialTreatment specialTreatment = LookupOrCreateCmdSpecialTreatment(cmd);
                // Only a flag whose source is Default or DeviceResponse can be overwritten. A flag
                // set from any other source, such as configuration, stays set and keeps its source
                // even if the device later replies differently.
                if (SettingSource.Default == specialTreatment.Unsupported.Source
                    || SettingSource.DeviceResponse == specialTreatment.Unsupported.Source)
                {
                    specialTreatment.Unsupported.Value = true;
                    specialTreatment.Unsupported.Source = settingSource;
                }
            }

            /// <summary>
            /// The flag is cleared only by the same source that set it. That way a runtime response
            /// cannot undo a configured entry. The return value is true only when the flag was
            /// actually set before this call.
            /// </summary>
            internal bool UnsetCmdUnsupported(byte cmd, SettingSource settingSource = SettingSource.DeviceResponse)
            {
                CmdSpecialTreatment specialTreatment = LookupOrCreateCmdSpecialTreatment(cmd);
                if (settingSource == specialTreatment.Unsupported.Source)
                {
                    // The source is left unchanged on purpose, so a later Set from another source
                    // still passes the Default/DeviceResponse check only if the original source
                    // was one of those.
                    bool oldValue = specialTreatment.Unsupported.Value;
                    specialTreatment.Unsupported.Value = false;
                    return oldValue;
                }
                return false;
            }

            public bool IsReverseByteOrder(byte cmd)
            {
                SettingSource settingSource;
                return IsReverseByteOrder(cmd, out settingSource);
            }
            /// <summary>
            /// Same rules as IsCmdUnsupported: an entry is created on lookup, and the source is
            /// reported only when the flag is set.
            /// </summary>
            public bool IsReverseByteOrder(byte cmd, out SettingSource settingSource)
            {
                settingSource = SettingSource.Default;
                CmdSpecialTreatment specialTreatment = LookupOrCreateCmdSpecialTreatment(cmd);

                if (specialTreatment.ReverseByteOrder.Value)
                {
                    settingSource = specialTreatment.ReverseByteOrder.Source;
                    return true;
                }
                return false;
            }
            /// <summary>
            /// Same precedence as SetCmdUnsupported: values set from Default or DeviceResponse may
            /// be replaced, and others are kept.
            /// </summary>
            internal void SetReverseByteOrder(byte cmd, SettingSource settingSource)
            {
                CmdSpecialTreatment specialTreatment = LookupOrCreateCmdSpecialTreatment(cmd);
                if (SettingSource.Default == specialTreatment.ReverseByteOrder.Source
                    || SettingSource.DeviceResponse == specialTreatment.ReverseByteOrder.Source)
                {
                    specialTreatment.ReverseByteOrder.Value = true;
                    specialTreatment.ReverseByteOrder.Source = settingSource;
                }
            }
            /// <summary>
            /// Same rule as UnsetCmdUnsupported: only the setting source can clear the flag. Unlike
            /// that method, nothing is returned.
            /// </summary>
            internal void UnsetReverseByteOrder(byte cmd, SettingSource settingSource)
            {
                CmdSpecialTreatment specialTreatment = LookupOrCreateCmdSpecialTreatment(cmd);
                if (settingSource == specialTreatment.ReverseByteOrder.Source)
                {
                    specialTreatment.ReverseByteOrder.Value = false;
                }
            }


            #region special treatment
            /// <summary>
            /// This is the only place where entries are created, so every command that is queried
            /// ends up with an entry holding the default treatment.
            /// </summary>
            internal CmdSpecialTreatment LookupOrCreateCmdSpecialTreatment(byte cmd)
            {
                CmdSpecialTreatment specialTreatment = null;

                if (CmdSpecialTreatments.ContainsKey(cmd))
                {
                    specialTreatment = CmdSpecialTreatments[cmd];
                }
                else
                {
                    specialTreatment = new CmdSpecialTreatment();
                    CmdSpecialTreatments[cmd] = specialTreatment;
                }

                return specialTreatment;
            }

            #endregion special treatment
        }

        /// <summary>
        /// Encapsulates the meta data on writing multipoint calibration data
        /// </summary>
        protected class MultiPtCalDataEE31 : MultiPtCalData
        {
            #region properties
            public int EE31Index { get; set; }
            #endregion properties

            #region construction
            public MultiPtCalDataEE31(Device device, MVClass mvClass, CalibrationTypeEnum calibrationType, int numberOfPoints)
            : base(device, mvClass, calibrationType, numberOfPoints)
            {
                EE31Index = 0;
            }
            #endregion construction
        }


        public enum EE31Result : byte
        {
            Invalid = 0x00,
            ACK = 0x06,
            NAK = 0x15,
            Nothing = Invalid,
        }

        public class EE31CmdResponseData
        {
            /// <summary>
            /// Holds the parsed summary result of EE31 reply (ACK, NAK) 
            /// </summary>
            public EE31Result Result { get; set; }
            /// <summary>
            /// Holds the parsed unescaped EE31 response payload data for received frame
            /// </summary>
            public byte[] Response { get; set; }
            /// <summary>
            /// Holds the parsed channel address of received frame
            /// </summary>
            public int RxBusAddr { get; set; }
            /// <summary>
            /// Holds the raw received frame for the response part
            /// </summary>
            public byte[] FoundFrame { get; set; }
        }


        public class CustomerAdjustmentAccessData
        {
            #region properties
            public MVClass MVClass { get; internal set; }
            public byte CmdOffsetGain { get; internal set; }
            public byte CmdDate { get; internal set; }
            #endregion properties

            #region construction
            public CustomerAdjustmentAccessData()
            {
                MVClass = MVClass.Invalid;

                CmdOffsetGain = 0;
                CmdDate = 0;
            }
            #endregion construction
        }

        public class CustomerAdjustmentAccessData0x6b
        {
            #region properties
            public MVClass MVClass { get; internal set; }
            public ushort AddrOffset { get; internal set; }
            public ushort AddrGain { get; internal set; }
            public ushort AddrDate { get; internal set; }
            #endregion properties

            #region construction
            public CustomerAdjustmentAccessData0x6b()
            {
                MVClass = MVClass.Invalid;

                AddrOffset = 0;
                AddrGain = 0;
                AddrDate = 0;
            }
            #endregion construction
        }

        public class CustomerAdjustmentSetData
        {
            #region properties
            public MVClass MVClass { get; internal set; }
            public byte Cmd { get; internal set; }
            public MVCode MVCode { get; internal set; }
            public MVCode MVCodeUS { get; internal set; }
            #endregion properties

            #region construction
            public CustomerAdjustmentSetData()
            {
                MVClass = MVClass.Invalid;
                Cmd = 0;
                MVCode = MVCode.Invalid;
                MVCodeUS = MVCode.Invalid;
            }
            #endregion construction
        }

        public class EE31MeasurementIntervalData : MeasurementIntervalData
        {
            #region properties
            public int EE31Index { get; internal set; }
            public int DataType { get; internal set; }
            public double FromEE31Factor { get; internal set; }
            #endregion properties

            #region construction
            public EE31MeasurementIntervalData()
            {
                // -1 marks an interval whose index was never read from the configuration.
                EE31Index = -1;
                DataType = 5;
                // A factor of 1.0 leaves device values unscaled when the configuration gives no
                // FromEE31Factor.
                FromEE31Factor = 1.0;
            }
            #endregion construction
        }

        public class AutoAdjustmentData
        {
            #region properties
            public MVClass MVClass { get; set; }
            #endregion properties

            #region construction
            public AutoAdjustmentData()
            {
                MVClass = MVClass.Invalid;
            }
            #endregion construction
        }
        #endregion indexer metadata (might be move to own inherited class)

        #region private constants
        // List of possible Output modes
        enum Cmd2c2d_OutputMode
        {
            Current = 0x00,
            Voltage = 0x01,
            Relais_Hysteresis = 0x10,
            Relais_Window = 0x11,
            Relais_ErrorIndication = 0x12,
            Pulse = 0x20,
            Inactive = 0xff,
            AnalogOutput_4_20mA = Current,
            AnalogOutput_0_20mA = Voltage,
        }
        #endregion private constants


        #region public methods

        /// <summary>
        /// The list from the configuration file is cached on the device. An empty result is cached
        /// as well, so a file without entries is not searched again.
        /// </summary>
        protected virtual void GetMeasurementIntervalsData(Device device, out IList<MeasurementIntervalData> measIntervalData)
        {
            measIntervalData = null;
            DeviceEE31 devEE31 = device as DeviceEE31;
            if (devEE31 == null)
            {
                return;
            }


            // check if already known
            if (null != devEE31.CfgMeasIntervals)
            {
                measIntervalData = devEE31.CfgMeasIntervals;
                return;
            }


            measIntervalData = new List<MeasurementIntervalData>();

            // we have to use the descriped MVClasses by EE31 index within the XML config file otherwise the list of
            //  implemented measurment intervals may be wrong (e.g. EE25)

            // at first check protocol specific data structure in config of device connector
            const string pathDataStructure = "//CommProt/EE31Protocol/MeasurementIntervals";
            var navi = device.XmlDataDeviceCfg.AdjustNaviIfNeeded(pathDataStructure);
            foreach (XPathNavigator entry in navi.SelectChildren("MeasurementInterval", ""))
            {
                // var attributes ...
                var ee31Index = entry.GetAttribute("EE31Index", "");
                var mvClassStr = entry.GetAttribute("MVClass", "");
                var minVal = entry.GetAttribute("MinValue", "");
                var maxVal = entry.GetAttribute("MaxValue", "");
                var dataTypeR = entry.GetAttribute("DataType", "");
                var fromeFactorR = entry.GetAttribute("FromEE31Factor", "");

                // has to have valid mvclass and ee31Index otherwise nothing to do here ...
                if (string.IsNullOrEmpty(ee31Index)
                    || string.IsNullOrEmpty(mvClassStr))
                {
                    continue; // next entry
                }

                // if min and max not set by config ... use default (may be assigned later)
                if (string.IsNullOrEmpty(minVal))
                { minVal = "0.0"; }
                if (string.IsNullOrEmpty(maxVal))
                { maxVal = "0.0"; }
                if (string.IsNullOrEmpty(fromeFactorR))
                {
                    fromeFactorR = "1.0";
                }

                // now create item, fill data an append to list ...
                var curMeasInterval = new EE31MeasurementIntervalData();
                // Parsing is culture invariant, so "1.5" is read the same on every system locale.
                // DataType keeps the constructor default when the attribute is not set.
                curMeasInterval.EE31Index = Int32Converter.ParseInvariantCulture(ee31Index, null);
                curMeasInterval.MVClass = MVClassHelper.ParseSafe(mvClassStr);
                curMeasInterval.MinValue = DoubleConverter.ParseInvariantCulture(minVal, null);
                curMeasInterval.MaxValue = DoubleConverter.ParseInvariantCulture(maxVal, null);
                if (!string.IsNullOrEmpty(dataTypeR))
                { curMeasInterval.DataType = Int32Converter.ParseInvariantCulture(dataTypeR, null); }
                curMeasInterval.FromEE31Factor = DoubleConverter.ParseInvariantCulture(fromeFactorR, null);

                measIntervalData.Add(curMeasInterval);
            }

            // serve values ...
            devEE31.CfgMeasIntervals = measIntervalData;
        }

        /// <summary>
        /// This works like GetMeasurementIntervalsData: the result is cached on the device,
        /// including an empty list, and entries without MVClass are skipped.
        /// </summary>
        protected void GetAutoAdjustmentsData(Device device, out IList<AutoAdjustmentData> autoAdjustmentData)
        {
            autoAdjustmentData = null;
            DeviceEE31 devEE31 = device as DeviceEE31;
            if (devEE31 == null)
            {
                return;
            }


            // check if already known
            if (null != devEE31.CfgAutoAdjustments)
            {
                autoAdjustmentData = devEE31.CfgAutoAdjustments;
                return;
            }


            autoAdjustmentData = new List<AutoAdjustmentData>();

            // at first check protocol specific data structure in config of device connector
            const string pathDataStructure = "//CommProt/EE31Protocol/AutoAdjustments";
            var navi = device.XmlDataDeviceCfg.AdjustNaviIfNeeded(pathDataStructure);
            foreach (XPathNavigator entry in navi.SelectChildren("AutoAdjustment", ""))
            {
                // var attributes ...
                var mvClassStr = entry.GetAttribute("MVClass", "");

                // has to have valid mvclass
                if (string.IsNullOrEmpty(mvClassStr))
                {
                    continue; // next entry
                }

                // now create item, fill data an append to list ...
                var curMeasInterval = new AutoAdjustmentData();
                curMeasInterval.MVClass = MVClassHelper.ParseSafe(mvClassStr);

                autoAdjustmentData.Add(curMeasInterval);
            }

            // serve values ...
            devEE31.CfgAutoAdjustments = autoAdjustmentData;
        }

        #endregion public methods

        #region protected and internal methods
        
        /// <summary>
        /// Invalidates the measurement availablity by reset the relevant measurement data lists and ask the device about the current measurement values
        /// </summary>
        /// <param name="device">Device which shall be asked for its settings.</param>
        protected override void invalidateMeasAvailability(Device device)
        {
            // reset measurement availability (may be requested within the next ...)
            device.MVCodesMeasured = null;
            device.MVCodesCalculated = null;
            device.MVCodesTotal = null;
            GetMeasCapabilities(device, MVOrigin.Current);
            OnRequestUpdateDeviceInfo(device);
        }


        /// <summary>
        /// A failed or rejected send returns false, and the exception is only logged. An
        /// acknowledged reply with an empty payload throws instead, because it points to a protocol
        /// mismatch rather than a missing device.
        /// </summary>
        protected virtual bool getProductionStep(Device device, out byte? step)
        {
            step = null;

            // make sure that the device is connected
            EnsureConnection(device.Port);

            byte[] payloadRx;
            byte cmd = 0x85;

            // try to send command and wait for reply
            try
            {
                if (EE31Result.ACK != this.SendCmd(device, cmd, null, device.BusAddr, out payloadRx))
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                if (DiagnosticOutputsLevel > 0)
                    DiagnosticMsg("ReadProductionStep", "Exception: " + ex.Message);
                return false;
            }

            // check content ...
            if (payloadRx.Length < 1)
            {
                throw new CommProtException(this, "exception.invalid.data.received", cmd, payloadRx);
            }
            // Only the first payload byte is used, and any further bytes are ignored.
            step = payloadRx[0];

            return true;
        }

        
        /// <summary>
        /// Unlike reading, exceptions from SendCmd are not caught here and reach the caller.
        /// </summary>
        protected override bool setProductionStep(Device device, byte step)
        {
            // make sure that the device is connected
            EnsureConnection(device.Port);

            byte cmd = 0x84;

            // try to send command and wait for reply
            byte[] response;
            if (EE31Result.ACK != this.SendCmd(device, cmd, new byte[] { (byte)step }, device.BusAddr, out response))
            {
                return false;
            }

            return true;
        }

        protected virtual bool GetCO2CalibDate(Device device, out DateTime? calibDate)
        {
            calibDate = null;

            // make sure that the device is connected
            EnsureConnection(device.Port);

            byte[] payloadRx;

            // 0xA5 - GetCO2CalibrationDate (DDMMYY)
            byte cmd = 0xA5;

            // try to send command and wait for reply
            try
            {
                if (EE31Result.ACK != this.SendCmd(device, cmd, null, device.BusAddr, out payloadRx))
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                if (DiagnosticOutputsLevel > 0)
                    DiagnosticMsg("ReadCO2CalibDate", "Exception: " + ex.Message);
                return false;
            }

            // check content ...
            if (payloadRx.Length < 3)
            {
                throw new CommProtException(this, "exception.invalid.data.received", cmd, payloadRx);
            }
            // This runs outside the try block, so a day or month that is out of range throws
            // ArgumentOutOfRangeException from the DateTime constructor to the caller.
            calibDate = new DateTime(2000 + payloadRx[2], payloadRx[1], payloadRx[0]);

            return true;
        }

        
        /// <summary>
        /// The result is null for a device that is not a DeviceEE31, and empty when the command is
        /// known to be unsupported, fails or returns no data. A filled array always has 8 entries
        /// per received byte.
        /// </summary>
        protected override bool[] getJumperPositions(Device device)
        {
            byte cmd = 0xC9;

            DeviceEE31 devEE31 = device as DeviceEE31;
            if (devEE31 == null)
            {
                return null;
            }
            // check if device object instance provides a case not ment to read, because the capability 
            //  has been probed before and did not exist
            if (devEE31.IsCmdUnsupported(cmd))
            {
                return Array.Empty<bool>();
            }

            try
            {
                var result = SendCmd(device, cmd, null, device.BusAddr, out var rxPayload);
                if (result == EE31Result.ACK && (1 <= rxPayload.Length))
                {
                    var dipValue = new bool[rxPayload.Length * 8];

                    // Within each byte the bits are stored in reverse: bit 0 goes to the highest
                    // index of that byte's group. For byte 0 = 0x01, index 7 is true and indices 0
                    // to 6 are false.
                    var dipIndex = 7;
                    foreach (var rxByte in rxPayload)
                    {
                        for (var curByteIndex = 0; curByteIndex < 8; curByteIndex++) // little endian (fill from right to left)
                        {
                            dipValue[dipIndex--] = ((rxByte >> curByteIndex) & 1) == 1;
                        }
                        // After eight decrements dipIndex is 8 below the group's top. Adding 16
                        // moves it to the top of the next group, so 7 becomes 15, then 23, and so
                        // on.
                        dipIndex += 16;
                    }

                    return dipValue;
                }
            }
            catch (Exception ex)
            {
                if (DiagnosticOutputsLevel > 0)
                    DiagnosticMsg("getJumperPositions", "Exception: " + ex.Message);
            }

            return Array.Empty<bool>();
        }

        
        /// <summary>
        /// Nothing is sent for a device that is not a DeviceEE31 or for a command marked
        /// unsupported. Exceptions from the send are logged and then rethrown.
        /// </summary>
        protected override void setJumperPositions(Device device, bool[] jumperPositions)
        {
            byte cmd = 0xC8;

            DeviceEE31 devEE31 = device as DeviceEE31;
            // check if device object instance provides a case not ment to read, because the capability 
            //  has been probed before and did not exist
            if (devEE31 == null || devEE31.IsCmdUnsupported(cmd))
            {
                return;
            }


            byte[] txByte;
            byte[] rxPayload;
            EE31Result result = EE31Result.Invalid;
            try
            {
                txByte = new byte[jumperPositions.Length / 8];
                for (var i = 0; i < jumperPositions.Length; i++)
                {
                    if (jumperPositions[i])
                    {
                        // This mirrors getJumperPositions: position i goes to byte i/8, with
                        // position 0 as the most significant bit. For example, position 0 set
                        // gives 0x80 and position 7 set gives 0x01.
                        txByte[i / 8] |= (byte)(1 << (7 - (i % 8)));
                    }
                }
                result = this.SendCmd(device,cmd, txByte, device.BusAddr, out rxPayload);
            }
            catch (Exception ex)
            {
                if (DiagnosticOutputsLevel > 0)
                    DiagnosticMsg("setJumperPositions", "Exception: " + ex.Message);
                throw;
            }
            // The reply is evaluated after the send, so a device that rejects the command can be
            // marked unsupported and later calls return early.
            CheckForUnsupportedCmdResponse(device, cmd, result, rxPayload, false);
        }

        #endregion protected and internal methods


        #region private methods
        #endregion private methods

    }
}
