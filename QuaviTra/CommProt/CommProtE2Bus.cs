/*
 * Implements an E2 bus protocol on top of CommProtEE31, working through an adapter that is first
 * asked for its version and then given a bus speed and, optionally, a supply voltage. Scanning and
 * querying prepare that adapter. IdentifyDevice then reads type, subtype, firmware and capability
 * bytes and the serial number into a DeviceE2Bus, and raises OnIdentifyDevice before each later
 * stage so a handler can reject the device. Measured values, analog output ranges, customer
 * calibration, device name, measurement interval and the SI/US flag are built from a few
 * primitives: single-byte reads by control code, and chunked reads and writes of the customer,
 * output-area and EuE memories. DeviceE2Bus holds per-device caches that these methods fill lazily
 * on first use. The primitives temporarily change the shared CmdTimeoutMSec and
 * CmdTimeoutAutoRetries properties and then set them back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.XPath;
using System.Threading;
using QuaviTra.Measurement;
using QuaviTra.DataTypeConverter;

namespace QuaviTra.CommProt
{
    /// <summary>
    /// Each adapter command in this class goes through the inherited SendCmd as one command byte
    /// plus parameter bytes. Timeouts and retries are adjusted through the inherited CmdTimeoutMSec
    /// and CmdTimeoutAutoRetries properties.
    /// </summary>
    public class CommProtE2Bus : CommProtEE31
    {
        #region P R O P E R T I E S

        /// <summary>
        /// Filled from bytes 1 and 2 of the adapter's reply to command 0x5A in
        /// E2ReadAdapterVersion, so both stay 0 until an adapter has answered.
        /// </summary>
        public byte E2AdapterVersionMajor { get; private set; }

        public byte E2AdapterVersionMinor { get; private set; }

        /// <summary>
        /// Zero means no override: PrepareE2BusAdapter then sends 2000, and attachConfig may apply
        /// the device's SpeedMax. Any nonzero value is sent instead and also keeps SpeedMax from
        /// being applied. E2SetAdapterSpeed refuses values outside 350..12750 without sending
        /// anything.
        /// </summary>
        public int E2AdapterBusSpeedOverride { get; set; }

        /// <summary>
        /// Zero means the adapter voltage is left untouched. A nonzero value is sent through
        /// E2SetAdapterVoltage each time the adapter is prepared, and that method ignores values
        /// outside 0..9.
        /// </summary>
        public double E2AdapterVoltageOverride { get; set; }

        #endregion P R O P E R T I E S

        #region C L A S S  D E V I C E  E 2  B U S

        /// <summary>
        /// Per-device state for one probe behind the adapter. It holds the identity read in
        /// IdentifyDevice and the capability bytes from ReadFirmwareVersion. It also holds caches
        /// that later calls fill on first use and then reuse: the password byte, the output-area
        /// image and blocks, XML mappings, index lists and value ranges.
        /// </summary>
        public class DeviceE2Bus : Device
        {
            #region P R O P E R T I E S

            /// <summary>
            /// Zero means unknown. getWMSAPwd loads the WMSA XML attribute into this property when
            /// it is zero. A nonzero value here is also one of the two conditions that switch
            /// E2WriteBytesCustomer to the compare write.
            /// </summary>
            public byte WmsaPwd { get; internal set; }

            /// <summary>
            /// Taken from the SpeedMax XML attribute in attachConfig, where 0 means the
            /// configuration gives no speed and the adapter keeps its prepared speed.
            /// </summary>
            public int E2SpeedMax { get; internal set; }

            /// <summary>
            /// True selects write command 0x57 with two extra parameter bytes; false selects 0x56,
            /// and the written bytes are then read back and compared. Code that writes EuE address
            /// 0x3D on probe type 7 clears this flag for that single write and puts the old value
            /// back afterwards.
            /// </summary>
            public bool E2UseBlockWriteWithAdapterCompare { get; internal set; }

            /// <summary>
            /// Set true only when customer memory bytes 0x00/0x01 held a usable firmware version.
            /// E2IsCustomerMemorySupported returns false while it is false, which steers serial
            /// number, name and calibration access away from customer memory.
            /// </summary>
            public bool FwReadOfCustMem { get; internal set; }

            /// <summary>
            /// Combined from two single-byte reads in ReadDeviceType: control 0x11 gives the low
            /// byte and 0x41 the high byte. Values above 255 are therefore possible, e.g. 0xA0 with
            /// 0x01 gives 416.
            /// </summary>
            public int ProbeType { get; internal set; }

            /// <summary>
            /// One byte from control 0x21. Its low nibble is decoded as an output order code in
            /// getPhysicalOutputs_PreProcessing. For probe type 99, ProbeSubType / 16 selects the
            /// firmware and serial number layout.
            /// </summary>
            public int ProbeSubType { get; internal set; }

            /// <summary>
            /// Filled by ReadFirmwareVersion and compared directly in several checks. For example,
            /// E2IsCustomerMemorySupported refuses probe type 8 when major is at most 1 and minor
            /// at most 2.
            /// </summary>
            public int FwVerMajor { get; internal set; }

            public int FwVerMinor { get; internal set; }

            /// <summary>
            /// Availability byte from control 0x31, read in getMeasCapabilities. Its low four bits
            /// line up with the validity masks 0x01, 0x02, 0x04 and 0x08 of the four default value
            /// slots. It stays 0 until capabilities are queried, and E2ReadAllMeasValues then
            /// returns an empty list.
            /// </summary>
            public byte MeasValsAvail { get; internal set; }

            /// <summary>
            /// These capability bytes are read in ReadFirmwareVersion from customer memory starting
            /// at address 0x03, in declaration order. Bits 0x01..0x08 of CAOffsGainCfgAvail and
            /// CATSMVCfgAvail stand for RH, temperature, ratio and absolute pressure in the
            /// calibration methods.
            /// </summary>
            public byte CAOffsGainCfgAvail { get; internal set; }

            public byte CASavePtCfgAvail { get; internal set; }

            /// <summary>
            /// Bit 0x01 here enables calibration support for MVClass.None in
            /// isCustomerCalibrationSupported, which in turn enables the shared date at customer
            /// address 0x80.
            /// </summary>
            public byte CATSGenCfgAvail { get; internal set; }

            public byte CATSMVCfgAvail { get; internal set; }

            /// <summary>
            /// Bits tested in this class: 0x01 customer serial number, 0x02 device name, 0x10
            /// adjustable shared measurement interval. Filled only when the 7-byte capability read
            /// succeeds, otherwise left 0.
            /// </summary>
            public byte GenCfgAvail { get; internal set; }

            public byte ModeCfgAvail { get; internal set; }

            /// <summary>
            /// Bit 0x01 gates the trigger register at customer address 0xD9 that the
            /// auto-adjustment methods read and write.
            /// </summary>
            public byte SpCondCfgAvail { get; internal set; }

            /// <summary>
            /// Null until IsE2MVIndexSupported parses the MeasurementIndices XML node. An empty
            /// list afterwards means every index is allowed unless it appears in
            /// CfgMeasIndicesUnsupported.
            /// </summary>
            public IList<byte> CfgMeasIndicesSupported { get; internal set; }

            public IList<byte> CfgMeasIndicesUnsupported { get; internal set; }

            /// <summary>
            /// -1 means not yet probed and 0 means the device has no output area. Any other value
            /// is the size byte read from output-area address 0 by E2IsOutputAreaMemorySupported.
            /// </summary>
            public int OutputAreaTotalSize { get; internal set; }

            /// <summary>
            /// Last known copy of the output area, starting at device address 1.
            /// setPhysicalOutput_WriteToOutputAreaMemory compares a modified copy against it and
            /// replaces it after writing. Null until readOutputAreaBlocks succeeds.
            /// </summary>
            public byte[] OutputAreaRawData { get; internal set; }

            public IList<E2OutputAreaBlockBase> OutputAreaBlocks { get; internal set; }

            /// <summary>
            /// Device-level analog output type and range used by the EuE output path.
            /// getPhysicalOutputs_PreProcessing fills them from the subtype order code; the
            /// output-area path uses per-block values instead.
            /// </summary>
            public PhysOutputType PhysType { get; internal set; }

            public float PhysRangeMin { get; internal set; }

            public float PhysRangeMax { get; internal set; }

            /// <summary>
            /// Cache for RangeType.Max lookups, built on first use from MVLimits XML entries. Once
            /// assigned, even as an empty dictionary, ranges are not read again for this device.
            /// </summary>
            public IDictionary<MVCode, MinMax<double>> CfgMeasValueRanges { get; internal set; }

            /// <summary>
            /// Maps the slot number 1..4 of the combined measured-value reply to its decoding.
            /// attachConfig sets four defaults, which XML MVMapping entries may replace.
            /// </summary>
            public IDictionary<int, E2MeasValDefinition> CfgE2MeasValDefinition { get; internal set; }

            /// <summary>
            /// Adapter command bytes that must not be sent for this device. E2ReadAllMeasValues
            /// checks it for 0x58 and then reads the values one at a time.
            /// </summary>
            public IList<byte> DisabledE2AdapterCommands { get; internal set; }

            #endregion P R O P E R T I E S

            public DeviceE2Bus(string port, int busAddr, int protocolId,
                               string productId, string productClassId, string productVariationId) :
                base(port, busAddr, protocolId, productId, productClassId, productVariationId)
            {
                WmsaPwd = 0;
                E2SpeedMax = 0;
                E2UseBlockWriteWithAdapterCompare = true;
                FwReadOfCustMem = false;
                ProbeType = 0;
                ProbeSubType = 0;
                FwVerMajor = 0;
                FwVerMinor = 0;
                MeasValsAvail = 0;
                CAOffsGainCfgAvail = 0;
                CASavePtCfgAvail = 0;
                CATSGenCfgAvail = 0;
                CATSMVCfgAvail = 0;
                GenCfgAvail = 0;
                ModeCfgAvail = 0;
                SpCondCfgAvail = 0;
                // -1 makes the first E2IsOutputAreaMemorySupported call query the device; later
                // calls answer from the stored size.
                OutputAreaTotalSize = -1;
                OutputAreaRawData = null;
                OutputAreaBlocks = null;
                PhysType = PhysOutputType.Current;
                PhysRangeMin = 0f;
                PhysRangeMax = 0f;
                CfgMeasValueRanges = null;
                CfgE2MeasValDefinition = null;
                // An empty list rather than null lets E2ReadAllMeasValues call Contains without a
                // null check.
                DisabledE2AdapterCommands = new List<byte>();
            }

            #region O V E R R I D E S

            /// <summary>
            /// Builds "EE" plus ProbeType padded to three digits, while IdentifyDevice pads to two.
            /// For ProbeType 7 the id starts as "EE07": the first call switches it to "EE007" and
            /// returns true, and a second call finds the ids equal and defers to the base. For
            /// ProbeType 160 both forms are "EE160", so the base decides at once.
            /// </summary>
            public override bool UseAlternativeProductId()
            {
                string altProductId = string.Format("EE{0:000}", ProbeType);
                if (!altProductId.Equals(ProductId))
                {
                    ProductId = altProductId;
                    return true;
                }
                return base.UseAlternativeProductId();
            }

            #endregion O V E R R I D E S
        }

        #endregion C L A S S  D E V I C E  E 2  B U S

        #region C L A S S  E 2 - M E A S V A L  D E F I N I T I O N

        /// <summary>
        /// One slot of the combined 0x58 measured-value reply. MVIndex selects signed or unsigned
        /// decoding, MVFactor divides the raw word, and E2ValidityMask is tested with IS_FLAGGED
        /// against availability and status bits, so a mask of 0 always matches.
        /// </summary>
        public class E2MeasValDefinition
        {
            public int MVIndex { get; internal set; }
            public MVCode MVCode { get; internal set; }
            public double MVFactor { get; internal set; }
            public byte E2ValidityMask { get; internal set; }

            public E2MeasValDefinition(int mvIndex, MVCode mvCode, double mvFactor, byte e2ValidityMask)
            {
                MVIndex = mvIndex;
                MVCode = mvCode;
                MVFactor = mvFactor;
                E2ValidityMask = e2ValidityMask;
            }
        }

        #endregion C L A S S  E 2 - M E A S V A L  D E F I N I T I O N

        #region C L A S S  M U L T I - P O I N T  C A L  D A T A  E 2  B U S

        /// <summary>
        /// Adds the E2 memory addresses and the comma shift, chosen in
        /// multiPointCalibrationSetPoint, to the generic multi-point calibration data.
        /// </summary>
        protected class MultiPtCalDataE2Bus : MultiPtCalData
        {
            #region f i e l d s

            /// <summary>
            /// commaShiftFactor is set to 100 for RH, temperature and ratio and to 1 for absolute
            /// pressure. addressData and addressTimestamp stay 0 when the capability bits do not
            /// allow customer calibration of the class.
            /// </summary>
            public double commaShiftFactor;
            public byte addressData;
            public byte addressTimestamp;

            #endregion f i e l d s

            public MultiPtCalDataE2Bus(Device device, MVClass mvClass,
                    CalibrationTypeEnum calibrationType, int numberOfPoints)
                : base(device, mvClass, calibrationType, numberOfPoints)
            {
                #region i n i t

                commaShiftFactor = 1;
                addressData = 0;
                addressTimestamp = 0;

                #endregion i n i t
            }
        }

        #endregion C L A S S  M U L T I - P O I N T  C A L  D A T A  E 2  B U S

        #region C L A S S  E 2  O U T P U T  A R E A  B L O C K  B A S E

        /// <summary>
        /// Common part of a decoded output-area block. readOutputAreaBlocks creates only the analog
        /// subtype, for blocks whose type id is 1.
        /// </summary>
        public abstract class E2OutputAreaBlockBase
        {
            #region P R O P E R T I E S

            /// <summary>
            /// Num of bytes of this block. <= 0 signals an unsupported block.
            /// </summary>
            public int BlockLength { get; set; }

            /// <summary>
            /// True if BlockOffset points to a writeable block, false if block is read-only
            /// </summary>
            public bool BlockWriteable { get; set; }

            /// <summary>
            /// True if BlockOffset points to a factory block, false if block is user block
            /// </summary>
            public bool BlockFactory { get; set; }

            /// <summary>
            /// Offset of this block in Output Area memory.
            /// Use this offset when reading/writing the block using E2ReadBytesOutputArea
            /// or E2WriteBytesOutputArea, i.e. REAL meaning of this offset starts at address 1
            /// reading bytes by reading command (ReadCmdOutputArea, 0x61)
            /// </summary>
            public int BlockOffset { get; set; }

            /// <summary>
            /// Hardware assigned port number of this block.
            /// </summary>
            public int HWPortId { get; set; }

            #endregion P R O P E R T I E S

            /// <summary>
            /// BlockOffset is not set here; it keeps 0 until decodeOutputAreaBlock_Analog stores
            /// the block's index in the raw image.
            /// </summary>
            public E2OutputAreaBlockBase()
            {
                #region i n i t

                BlockLength = 0;
                HWPortId = 0;
                BlockWriteable = false;
                BlockFactory = false;

                #endregion i n i t
            }
        }

        #endregion C L A S S  E 2  O U T P U T  A R E A  B L O C K  B A S E

        #region C L A S S  E 2  O U T P U T  A R E A  B L O C K  A N A L O G

        /// <summary>
        /// Byte layout relative to BlockOffset, as decoded and encoded in this class: +0 length, +1
        /// configuration, +2 hardware port, +3 output type, +4 MV index, +5 failsafe, +7/+9
        /// measuring range, +11/+13 physical range. Each value is two bytes.
        /// </summary>
        public class E2OutputAreaBlockAnalog : E2OutputAreaBlockBase
        {
            #region P R O P E R T I E S

            /// <summary>
            /// Output Type Code this analog output block uses as reported by the adapter
            /// </summary>
            public int OutputTypeCode { get; set; }

            /// <summary>
            /// PhysType of this function block (mA or V)
            /// (This property can be changed by the user thus reconfiguring the adapter
            /// to OutputTypeCodes 100 (mA) or 110 (V))
            /// </summary>
            public PhysOutputType PhysType { get; set; }

            /// <summary>
            /// Phys output range factor (depends on OutputTypeCode); This value is needed
            /// by the adapter in order to compute the correct output signal
            /// </summary>
            public double PhysOutputRangeFactor { get; set; }

            /// <summary>
            /// MVCode of this function block; This property can be changed by the user.
            /// MVCode is used to determine usable MVIndex and MVFactor that needs to be
            /// encoded into block, too.
            /// </summary>
            public MVCode MVCode { get; set; }

            /// <summary>
            /// Computed MV factor depending on MVCode; This value is needed
            /// by the adapter in order to compute the correct output signal
            /// </summary>
            public double MVFactor { get; set; }

            /// <summary>
            /// FailSafeValue of this function block
            /// </summary>
            public double FailsafeValue { get; set; }

            /// <summary>
            /// Measure value range of this function block
            /// </summary>
            public MinMax<double> MeasRange { get; set; }

            /// <summary>
            /// Phys output range of this function block
            /// </summary>
            public MinMax<double> PhysRange { get; set; }

            #endregion P R O P E R T I E S

            /// <summary>
            /// MeasRange and PhysRange stay null until decodeOutputAreaBlock_Analog sets them; a
            /// block dropped during decoding never gets them.
            /// </summary>
            public E2OutputAreaBlockAnalog()
            {
                #region i n i t

                OutputTypeCode = 0;
                PhysType = PhysOutputType.Current;
                PhysOutputRangeFactor = 1;
                MVCode = MVCode.None;
                MVFactor = 1;
                FailsafeValue = 0f;

                #endregion i n i t
            }
        }

        #endregion C L A S S  E 2  O U T P U T  A R E A  B L O C K  A N A L O G

        #region C O N S T R U C T O R

        public CommProtE2Bus() : base()
        {
            IncludeNetworkAddress = false;
            // Version fields stay 0 until E2ReadAdapterVersion gets a valid reply; the zero
            // overrides make PrepareE2BusAdapter use speed 2000 and leave the voltage alone.
            E2AdapterVersionMajor = 0;
            E2AdapterVersionMinor = 0;
            E2AdapterBusSpeedOverride = 0;
            E2AdapterVoltageOverride = 0.0;
        }

        #endregion C O N S T R U C T O R

        #region A B S T R A C T S,   O V E R R I D E S

        /// <summary>
        /// A DisposeProtocolForCurrentComPort() method is always called
        /// when details in ComPortSettings have changed in method
        /// ACommProtBase::EnsureConnection() if port is already open
        /// but has to be reopened due to changes in ComPortSettings.
        /// 
        /// This allows protocols to dispose protocol specific ressouces like
        /// e.g. dynamically allocated buffers that are respecting details of
        /// port settings like baudrate, parity, stopbits, ...
        /// 
        /// DisposeProtocolForCurrentComPort() Is ALWAYS called before the new
        /// port has been opened with CurrentComPortSettings. Thus
        /// CurrentComPortSettings is still the same like port was opened before.
        /// 
        /// </summary>
        protected override void disposeProtocolForCurrentComPort()
        {
            //-- no special with EE31();
        }

        /// <summary>
        /// Each concrete implementation must know it's very own Id.
        /// A value between 100 and 999 is recommended.
        /// </summary>
        /// <returns></returns>
        protected override int getProtocolId()
        {
            // Stored into every DeviceE2Bus that IdentifyDevice creates, through GetProtocolId.
            return 100;
        }

        /// <summary>
        /// Performs hardware E2Bus adapter identify
        /// and returns true if that adapter is present and has been prepared successfully.
        /// </summary>
        /// <returns></returns>
        private bool PrepareE2BusAdapter()
        {
            // The version query serves as the presence test. Speed and voltage are sent only after
            // it answers, and their results are ignored, so true means only that the adapter
            // replied to 0x5A. Callers run ensureNeededComPortSettings before calling this.
            if (!E2ReadAdapterVersion(RegisteredPort))
            {
                return false;
            }

            if (0 == E2AdapterBusSpeedOverride)
            {
                // 2000 lies within 350..12750 and is sent as the byte 2000 / 50 = 40.
                E2SetAdapterSpeed(RegisteredPort, 2000);
            }
            else
            {
                E2SetAdapterSpeed(RegisteredPort, E2AdapterBusSpeedOverride);
            }

            // Only a nonzero override is sent; E2SetAdapterVoltage refuses values outside 0..9
            // without sending.
            if (0.0 != E2AdapterVoltageOverride)
            {
                E2SetAdapterVoltage(RegisteredPort, E2AdapterVoltageOverride);
            }
            return true;
        }

        /// <summary>
        /// This concrete implementation of abstract ACommProtBase::scan()
        /// performs a device scan for the device connected to the E2Bus adapter.
        /// 
        /// If ACommProtBase::AbortTimeConsumingOperation is set during scan,
        /// scan progress is quit as soon as possible.
        /// 
        /// Scan will be performed independently for all ComPort settings that are
        /// defined in ACommProtBase::ComPortSettingsForScan. During this time the event
        /// OnTimeConsumingOperation is called allowing the application to display scan
        /// progress in percentage.
        /// 
        /// At the end of method, all devices found are sorted by BusAddr.
        /// </summary>
        /// <param name="expectedCnt"></param>
        /// <param name="fwNeeded">
        /// </param>
        /// <param name="comPortInfo"></param>
        /// <returns></returns>
        protected override IList<Device> scan(int expectedCnt, out FirmwareUpdateProcessInfo fwNeeded,
                                              uint scanTimeoutMSec, ComPortInfoBase comPortInfo)
        {
            // No firmware information is collected for this protocol, so fwNeeded is always null.
            fwNeeded = null;
            IList<Device> resultList = new List<Device>();
            // Cleared at the start so an abort left over from an earlier operation does not stop
            // this scan. The flag is checked once per port setting, before each setting is tried.
            AbortTimeConsumingOperation = false;

            // A zero timeout is replaced by 500 ms.
            if (0 == scanTimeoutMSec)
            {
                scanTimeoutMSec = 500;
            }

            //-- Trigger scan on all computer serial interfaces that have been defined
            //-- by ACommProtBase::ComPortSettingsForScan property. 
            //-- Thus scan must be performed for all those port settings in a common loop.
            int perCentDone = 0;
            foreach (ComPortSettings cps in ComPortSettingsForScan)
            {
                // Progress is reported before each setting is tried. With four settings the values
                // are 0, 25, 50 and 75, and 100 is not reported by this loop.
                OnTimeConsumingOperation(null, (double)perCentDone / ComPortSettingsForScan.Count * 100);
                if (AbortTimeConsumingOperation)
                {
                    break;
                }

                perCentDone++;
                // Opens or reconfigures the port for this setting before the adapter is probed
                // with the version command.
                ensureNeededComPortSettings(cps);

                //--
                if (DiagnosticOutputsLevel >= 9)
                {
                    DiagnosticMsg("scan", "CommProtE2Bus - query E2Adapter version using E2ReadAdapterVersion (0x5A)");
                }

                if (PrepareE2BusAdapter())
                {
                    // Bus address 0 is used because devices on this protocol are not found by bus
                    // address. resultList is passed so a probe already found under another port
                    // setting is skipped.
                    Device dfound = IdentifyDevice(RegisteredPort, comPortInfo, 0, resultList);
                    if (dfound != null)
                    {
                        resultList.Add(dfound);
                    }

                    // expectedCnt 0 means no limit; otherwise the remaining port settings are
                    // skipped once enough devices have been found.
                    if (expectedCnt != 0 && resultList.Count >= expectedCnt)
                    {
                        break;
                    }
                }
            }
            // Every device found here has bus address 0 and OrderBy is stable, so the list keeps
            // discovery order.
            return resultList.OrderBy(d => d.BusAddr).ToList();
        }

        /// <summary>
        /// For the E2Bus protocol only one device can ever be found since the bus addr
        /// is not used; the scan is simply delegated to scan().
        /// </summary>
        /// <param name="minBusAddr"></param>
        /// <param name="maxBusAddr"></param>
        /// <param name="fwNeeded"></param>
        /// <param name="comPortInfo"></param>
        /// <returns></returns>
        protected override IList<Device> busScan(int minBusAddr, int maxBusAddr,
                                                   out FirmwareUpdateProcessInfo fwNeeded,
                                                   uint scanTimeoutMSec,
                                                   ComPortInfoBase comPortInfo = null)
        {
            // minBusAddr and maxBusAddr do not affect the result; the full scan runs with no
            // expected count.
            return scan(0, out fwNeeded, scanTimeoutMSec, comPortInfo);
        }

        /// <summary>
        /// This concrete E2Bus protocol implementation prepares the E2Bus adapter,
        /// identifies the connected device and returns it if it has the given product id.
        /// </summary>
        /// <param name="port"></param>
        /// <param name="cps"></param>
        /// <param name="busAddr"></param>
        /// <returns></returns>
        protected override Device queryDevice(int busAddr, string productId, string productVariationId, ComPortSettings cps, ComPortInfoBase comPortInfo = null)
        {
            // productVariationId is not compared. dfound.ProductId has IdentifyDevice's form, "EE"
            // plus at least two digits, so productId must use that form, e.g. "EE07".
            ensureNeededComPortSettings(cps);
            if (!PrepareE2BusAdapter())
            {
                return null;
            }
            Device dfound = IdentifyDevice(RegisteredPort, comPortInfo, busAddr, null);
            if (dfound != null && dfound.ProductId == productId)
            {
                return dfound;
            }
            return null;
        }

        /// <summary>
        /// Always reports that no revitalization took place.
        /// </summary>
        protected override bool revitalizeDevice(Device device)
        {
            return false;
        }

        /// <summary>
        /// Method checks if device is still available and if serial is still the same.
        /// </summary>
        /// <param name="device"></param>
        protected override void verifyDeviceAliveAndSameId(Device device)
        {
            // Reads the serial from the same source as identification, selected by
            // IdentifyUsingFactorySerialNumber, and compares it with the stored one. Any
            // exception, or an empty result where one existed before, raises a dead-device
            // exception; a different value raises a replaced-device exception carrying both
            // serials.
            DeviceE2Bus devE2 = device as DeviceE2Bus;
            if (null == devE2)
            {
                return;
            }

            //-- Check serial number; if serial cannot be retrieved throw dead exception
            //-- as communication is not possible.
            string serBefore = devE2.SerialNumber;
            string serAfter = null;

            try
            {
                serAfter = ReadSerialNumber(devE2, IdentifyUsingFactorySerialNumber);
            }
            catch
            {
                CommProtExceptionDeviceDead ex = new CommProtExceptionDeviceDead(this, "exception.device.dead");
                ex.Device = devE2;
                throw ex;
            }

            // An empty serial after a non-empty one counts as a lost device rather than a replaced
            // one.
            if (!string.IsNullOrEmpty(serBefore) &&
                string.IsNullOrEmpty(serAfter))
            {
                CommProtExceptionDeviceDead ex = new CommProtExceptionDeviceDead(this, "exception.device.dead");
                ex.Device = devE2;
                throw ex;
            }
            // Plain string equality, so a stored "" and a read null differ and raise the replaced
            // exception.
            if (!serBefore.Equals(serAfter))
            {
                CommProtExceptionDeviceReplaced ex = new CommProtExceptionDeviceReplaced(this, "exception.device.replaced");
                ex.Device = devE2;
                ex.SerialBefore = serBefore;
                ex.SerialAfter = serAfter;
                throw ex;
            }
        }

        /// <summary>
        /// Concrete protocol implementation that reads the factory or customer serial number
        /// of a E2Bus device (up to three attempts).
        /// </summary>
        /// <param name="device"></param>
        protected override void getFactoryOrCustomerSerialNumber(Device device, bool fromFactory, out string serial)
        {
            // Up to three reads. A null or empty result is retried, but the third attempt counts
            // as success whatever it returns, so serial may still end up empty or null. An
            // IOException ends at once with null; any other exception only uses up an attempt. For
            // example, empty, exception, "A123" gives "A123".
            serial = null;
            DeviceE2Bus devE2 = device as DeviceE2Bus;
            if (null == devE2)
            {
                return;
            }

            bool success = false;
            int cmdRetries = 3;
            string loc_ser = null;

            while (!success && cmdRetries > 0)
            {
                try
                {
                    loc_ser = ReadSerialNumber(devE2, fromFactory);
                    if (cmdRetries <= 1 || !string.IsNullOrEmpty(loc_ser))
                    {
                        success = true;
                    }
                }
                catch (System.IO.IOException)
                {
                    //-- Do not retry if cable is not connected
                    return;
                }
                catch (System.Exception)
                {
                }
                finally
                {
                    cmdRetries--;
                }
            }
            // success is false here only when all three attempts threw exceptions other than
            // IOException.
            if (!success)
            {
                return;
            }
            serial = loc_ser;
        }

        /// <summary>
        /// Up to three write attempts. An IOException stops retrying, and failures are not
        /// reported, so the caller cannot tell whether the serial was written. WriteSerialNumber
        /// cuts or zero-pads the bytes to the slot length.
        /// </summary>
        protected override void setFactoryOrCustomerSerialNumber(Device device, bool fromFactory, string serial)
        {
            DeviceE2Bus devE2 = device as DeviceE2Bus;
            if (null == devE2)
            {
                return;
            }

            bool success = false;
            int cmdRetries = 3;

            while (!success && cmdRetries > 0)
            {
                try
                {
                    WriteSerialNumber(devE2, fromFactory, StringHelper.StringToByteArray(serial));
                    success = true;
                }
                catch (System.IO.IOException)
                {
                    //-- Do not retry if cable is not connected
                    break;
                }
                catch (System.Exception)
                {
                }
                finally
                {
                    cmdRetries--;
                }
            }
        }

        /// <summary>
        /// Reads type and subtype and builds a DeviceE2Bus. It then reads firmware and capability
        /// bytes, then the serial, checks for a duplicate, reads comm parameters optionally, and
        /// attaches the config, raising OnIdentifyDevice before the later stages so a handler can
        /// reject the device by returning false. Any rejection, failed step or exception yields
        /// null.
        /// </summary>
        private DeviceE2Bus IdentifyDevice(string port, ComPortInfoBase comPortInfo,
                                            int curBusAddr, IList<Device> devicesFound)
        {
            try
            {
                int devType, devSubType;
                if (ReadDeviceType(out devType) &&
                    ReadDeviceSubType(out devSubType))
                {
                    // Two-digit padding: type 7 becomes "EE07" and 160 becomes "EE160". The
                    // subtype is kept as plain decimal text, and the product class id is empty.
                    string productId = string.Format("EE{0:00}", devType);
                    string productVariationId = string.Format("{0}", devSubType);

                    DeviceE2Bus devE2 = new DeviceE2Bus(port, curBusAddr, GetProtocolId(),
                                                        productId, "", productVariationId);
                    // Active and customer port settings both start as the settings in use during
                    // this identification.
                    devE2.ComPortInfo = comPortInfo;
                    devE2.ComPortSettingsActive = CurrentComPortSettings;
                    devE2.ComPortSettingsCustomer = CurrentComPortSettings;
                    devE2.ProbeType = devType;
                    devE2.ProbeSubType = devSubType;

                    // First veto point, reached when only type and subtype are known.
                    if (!OnIdentifyDevice(IdentifyActionEnum.DetectDevice, devE2))
                    {
                        return null;
                    }

                    bool success = false;
                    int cmdRetries = 3;
                    // Firmware and capability bytes are read before the serial because
                    // ReadSerialNumber relies on E2IsCustomerMemorySupported and GenCfgAvail,
                    // which ReadFirmwareVersion fills. Up to three attempts; an IOException
                    // returns null at once.
                    while (!success && cmdRetries > 0)
                    {
                        try
                        {
                            if (ReadFirmwareVersion(devE2))
                            {
                                success = true;
                            }
                        }
                        catch (System.IO.IOException)
                        {
                            //-- Do not retry if cable is not connected
                            return null;
                        }
                        catch (System.Exception)
                        {
                        }
                        finally
                        {
                            cmdRetries--;
                        }
                    }
                    if (!success)
                    {
                        return null;
                    }

                    if (!OnIdentifyDevice(IdentifyActionEnum.DetectFwVer, devE2))
                    {
                        return null;
                    }

                    success = false;
                    cmdRetries = 3;
                    string loc_ser = null;
                    // Same retry rule as getFactoryOrCustomerSerialNumber: the third attempt is
                    // accepted even when its result is empty.
                    while (!success && cmdRetries > 0)
                    {
                        try
                        {
                            loc_ser = ReadSerialNumber(devE2, IdentifyUsingFactorySerialNumber);
                            if (cmdRetries <= 1 || !string.IsNullOrEmpty(loc_ser))
                            {
                                success = true;
                            }
                        }
                        catch (System.IO.IOException)
                        {
                            //-- Do not retry if cable is not connected
                            return null;
                        }
                        catch (System.Exception)
                        {
                        }
                        finally
                        {
                            cmdRetries--;
                        }
                    }
                    // Reached only when every attempt threw an exception other than IOException.
                    if (!success)
                    {
                        //-- This is alarming: we need the serial number to decide
                        //-- whether revitalization is needed or not!
                        devE2.SerialNumber = "";
                        return null;
                    }

                    devE2.SerialNumber = loc_ser;
                    // The same ProductId and serial under another port setting means the same
                    // probe was seen twice. With empty serials, two probes of one type would also
                    // match here.
                    if (null != devicesFound &&
                        devicesFound.FirstOrDefault(d => d.ProductId == devE2.ProductId && d.SerialNumber == devE2.SerialNumber) != null)
                    {
                        //-- If this device has already been found while scanning other ComPortSettings,
                        //-- ignore 2nd entry.
                        return null;
                    }

                    if (!OnIdentifyDevice(IdentifyActionEnum.DetectDeviceDetails, devE2))
                    {
                        return null;
                    }

                    if (!OnIdentifyDevice(IdentifyActionEnum.DetectMvCodesAndRanges, devE2))
                    {
                        return null;
                    }

                    //-- Commparameters are read optionally
                    try
                    {
                        // Failures are ignored, so a device whose comm parameters cannot be read
                        // is still identified.
                        ReadCustomerCommParameters(devE2);
                    }
                    catch
                    {
                        /* not a problem; ignore exceptions */
                    }

                    //--
                    if (!OnIdentifyDevice(IdentifyActionEnum.ReadCommParameters, devE2))
                    {
                        return null;
                    }

                    //-- Do load device config
                    try
                    {
                        // Any exception while attaching the config drops the device: control
                        // leaves the empty catch and reaches the final return null.
                        OnRequestAttachConfig(devE2);
                        return devE2;
                    }
                    catch { /* Don't accept any problem generated while reading config file */ }
                }

            }
            catch (System.IO.IOException)
            {
                //-- Do not retry if cable is not connected
                return null;
            }
            catch (System.Exception)
            {
            }
            // Reached when the type or subtype read fails, after a swallowed exception, or after a
            // failed config attach.
            return null;
        }

        /// <summary>
        /// No firmware update, comm parameter change or customer comm parameter read is performed
        /// for this protocol; these overrides do nothing or return false.
        /// </summary>
        protected override void firmwareUpdate(FirmwareUpdateDefinition fwToApply,
                                               FirmwareUpdateProcessInfo fwInfo)
        {
        }

        protected override bool changeCommParameters(Device device, int newBusAddr, ComPortSettings newCps)
        {
            return false;
        }

        protected override void readCustomerCommParameters(Device device)
        {
        }

        protected override void loadEarlyXmlDeviceConfigSettings(Device device)
        {
            base.loadEarlyXmlDeviceConfigSettings(device);
        }

        /// <summary>
        /// Updates the given device from the specified device config. 
        /// This method does not update assigned measurement instances. Thus it
        /// just updates the device itself. This concrete implementation
        /// performes all remaining unassigned updates specific to E2Bus devices.
        /// </summary>
        /// <param name="device"></param>
        protected override void attachConfig(Device device)
        {
            // The XML navigator of the device config is read before the type check; SpeedMax and
            // the MV mappings come from it.
            XPathNavigator naviDbDeviceRoot = device.XmlDataDeviceCfg;

            DeviceE2Bus devE2 = device as DeviceE2Bus;
            if (null == devE2)
            {
                return;
            }

            //-- Activate new cable speed if deviceconfig has SpeedMax attribute
            devE2.E2SpeedMax = XmlExtension.GetAttributeAsInt32(naviDbDeviceRoot,
                                                            "SpeedMax", "//CommProt/E2Bus", 0);
            if (0 != devE2.E2SpeedMax && 0 == E2AdapterBusSpeedOverride)
            {
                E2SetAdapterSpeed(device.Port, devE2.E2SpeedMax);
            }

            //-- Add supported MeasVals
            IDictionary<int, E2MeasValDefinition> measVals = new Dictionary<int, E2MeasValDefinition>();
            measVals.Add(1, new E2MeasValDefinition(10, MVCode.RH,           100.0, 0x01)); //-- RHAmbient
            measVals.Add(2, new E2MeasValDefinition( 4, MVCode.TemperatureK, 100.0, 0x02)); //-- TempAmbient
            measVals.Add(3, new E2MeasValDefinition(20, MVCode.Ratio,       1000.0, 0x04));
            measVals.Add(4, new E2MeasValDefinition(30, MVCode.AbsPress,       1.0, 0x08));

            // Assigned before the XML loop, and the loop writes into the same dictionary, so
            // overrides land in the stored map.
            devE2.CfgE2MeasValDefinition = measVals;

            const string xpathMeasValMappingsOverride = "//CommProt/E2BusProtocol/MVMappings";
            // Each MVMapping needs E2ValueNumber and MVCode. A missing mask becomes 0, which is
            // always valid, and a missing factor becomes 1.0. Slot numbers outside 1..4 are
            // ignored; a valid one replaces the default for that slot.
            foreach (XPathNavigator mapping in XmlExtension.AdjustNaviIfNeeded(naviDbDeviceRoot, xpathMeasValMappingsOverride).SelectChildren("MVMapping", string.Empty))
            {
                string atrE2ValueNo = mapping.GetAttribute("E2ValueNumber", string.Empty);
                string atrE2ValMask = mapping.GetAttribute("E2ValidityMask", string.Empty);
                string atrMVIndex = mapping.GetAttribute("MVIndex", string.Empty);
                string atrMVCode = mapping.GetAttribute("MVCode", string.Empty);
                string atrMVFactor = mapping.GetAttribute("MVFactor", string.Empty);
                if (!string.IsNullOrEmpty(atrE2ValueNo) &&
                    !string.IsNullOrEmpty(atrMVCode))
                {
                    if (string.IsNullOrEmpty(atrE2ValMask))
                    {
                        atrE2ValMask = "0";
                    }
                    if (string.IsNullOrEmpty(atrMVFactor))
                    {
                        atrMVFactor = "1.0";
                    }

                    int e2ValueNo = Int32Converter.ParseInvariantCulture(atrE2ValueNo);
                    byte e2ValMask = ByteConverter.ParseInvariantCulture(atrE2ValMask);
                    int mvIndex = -1;
                    if (!string.IsNullOrEmpty(atrMVIndex))
                    {
                        mvIndex = Int32Converter.Parse(atrMVIndex);
                    }
                    MVCode mvCode = MVCodeHelper.ParseSafe(atrMVCode, true);
                    float mvFactor = FloatConverter.ParseInvariantCulture(atrMVFactor);
                    if (e2ValueNo >= 1 && e2ValueNo <= 4)
                    {
                        // An MVIndex that is absent (-1) or outside 1..254 is derived from the MV
                        // code. MVCodeToE2MVIndex returns 0 when nothing fits, and
                        // E2BusMeasvalBytesToDouble then gives NaN for that slot.
                        if (mvIndex <= 0 || mvIndex >= 255)
                        {
                            //-- Compute E2 mv index from MVCode
                            double dummyF;
                            mvIndex = MVCodeToE2MVIndex(device, mvCode, out dummyF);
                        }
                        measVals[e2ValueNo] = new E2MeasValDefinition(mvIndex, mvCode, mvFactor, e2ValMask);
                    }
                }
            }
            // Base handling runs last, after the E2-specific values are in place.
            base.attachConfig(device);
        }

        /// <summary>
        /// Needs customer memory access and GenCfgAvail bit 0x02. It reads 16 bytes at customer
        /// address 0xB0 and keeps the text part. A read that fails or throws leaves the stored
        /// DeviceName, which is returned unchanged; null means names are not supported.
        /// </summary>
        protected override string getDeviceName(Device device)
        {
            EnsureConnection(device.Port);

            DeviceE2Bus devE2 = device as DeviceE2Bus;
            if (null == devE2)
            {
                return null;
            }

            byte[] buffer = null;
            if (E2IsCustomerMemorySupported(devE2))
            {
                //-- Starting from V2.0 adapters support read of customer memory
                if (0 == (devE2.GenCfgAvail & 0x02))
                {
                    return null;
                }
                try
                {
                    if (E2ReadBytesCustomer(devE2, 0xB0, 16, out buffer))
                    {
                        device.DeviceName = StringHelper.ExtractStringContent(buffer);
                    }
                }
                catch { }
                return device.DeviceName;
            }
            return null;
        }

        /// <summary>
        /// Writes a 16-byte, zero-padded name to customer address 0xB0 when names are supported.
        /// DeviceName is updated and OnRequestUpdateDeviceInfo raised only after a successful
        /// write; on failure the method returns without telling the caller.
        /// </summary>
        protected override void setDeviceName(Device device, string name)
        {
            if (null == name)
            {
                name = string.Empty;
            }

            EnsureConnection(device.Port);

            DeviceE2Bus devE2 = device as DeviceE2Bus;
            if (null == devE2)
            {
                return;
            }

            byte[] buffer = null;
            if (E2IsCustomerMemorySupported(devE2))
            {
                //-- Starting from V2.0 adapters support read of customer memory
                if (0 == (devE2.GenCfgAvail & 0x02))
                {
                    return;
                }
                buffer = new byte[16];
                Array.Copy(StringHelper.StringToByteArray(name), buffer, Math.Min(16, name.Length));
                // Bytes from name.Length to 15 are zeroed; for names of 16 or more characters the
                // loop does nothing and the copy length stops at 16.
                for (int idx = name.Length; idx < 16; idx++)
                {
                    buffer[idx] = 0x00;
                }

                // One retry after sleeping the minimum measurement interval, capped at 1000 ms. If
                // the first write throws, maxRetries becomes 1, the code sleeps, and a successful
                // second write stores the name. If both throw, maxRetries reaches 0, the loop
                // breaks and nothing is stored.
                int maxRetries = 2;     //-- Retry after sleeping least measurement interval
                do
                {
                    try
                    {
                        E2WriteBytesCustomer(devE2, (byte)0xB0, buffer);
                    }
                    catch
                    {
                        --maxRetries;
                        if (maxRetries <= 0)
                        {
                            break;
                        }
                        Thread.Sleep(Math.Min((int)getMinimumMeasInterval(devE2), 1000));
                        continue;
                    }
                    break;
                } while (true);

                if (maxRetries > 0)
                {
                    device.DeviceName = name;
                    OnRequestUpdateDeviceInfo(device);
                }
            }
        }

        /// <summary>
        /// This concrete implementation of protocol E2 Bus returns the measured, calculated
        /// or all supported measurement codes depending on mvOrigin. On first call the
        /// available measurands are queried from the device.
        /// </summary>
        /// <param name="device"></param>
        /// <param name="mvOrigin"></param>
        /// <returns></returns>
        protected override IList<Probe> getMeasCapabilities(Device device, MVOrigin mvOrigin)
        {
            // If the device already lists measured codes, they are wrapped in one Probe with id 1,
            // chosen by origin. Otherwise it reads the availability byte with control 0x31, maps
            // the slots to codes, derives the calculated codes, stores all three lists on the
            // device, and calls itself once to take the cached branch.
            DeviceE2Bus devE2 = device as DeviceE2Bus;
            if (null == devE2)
            {
                return null;
            }

            if (null != device.MVCodesMeasured && device.MVCodesMeasured.Count() > 0)
            {
                Probe pX = null;
                switch (mvOrigin)
                {
                    case MVOrigin.Measured:
                        pX = new Probe(1, device.MVCodesMeasured);
                        break;

                    case MVOrigin.Calculated:
                        pX = new Probe(1, device.MVCodesCalculated);
                        break;

                    default:
                        pX = new Probe(1, device.MVCodesTotal);
                        break;
                }

                return new List<Probe> { 
                    pX
                };
            }
            // Reset first so a failed query leaves no stale availability; E2ReadAllMeasValues then
            // sees 0 and returns no values.
            devE2.MeasValsAvail = 0;

            //-- Query actual value availability
            byte[] response;
            if (!E2ReadByteMainCmd(device, 0x31, out response))
            {
                return null;
            }
            if (response != null && response.Length > 0)
            {
                devE2.MeasValsAvail = response[0];
            }

            //-- Scan device's measurands
            IList<MVCode> mvCodesMeasured = new List<MVCode>();

            if (devE2.CfgE2MeasValDefinition != null)
            {
                foreach (KeyValuePair<int, E2MeasValDefinition> mapping in devE2.CfgE2MeasValDefinition)
                {
                    // A slot counts when all bits of its mask are set in the availability byte,
                    // and a mask of 0 always counts. Its code passes through
                    // ApplyUnitConversionStrategy with a dummy value, so the list holds the code
                    // as converted for this device.
                    if (IS_FLAGGED(devE2.MeasValsAvail, mapping.Value.E2ValidityMask))
                    {
                        MeasValue mv = conv.ApplyUnitConversionStrategy(device,
                                            new MeasValue(mapping.Value.MVCode, MVOrigin.Any, 0.0, false));
                        mvCodesMeasured.Add(mv.Code);
                    }
                }
            }

            // Plausible dummy values for the measured codes let FindPossibleCalculatedValues
            // decide which derived codes can be computed. Union then drops codes that appear in
            // both lists.
            IList<MeasValue> lmvSupported = GetPlausibleDummyMeasVals(device, mvCodesMeasured);
            IList<MVCode> calculatedMvCodesSupported = FindPossibleCalculatedValues(device, lmvSupported, mvCodesMeasured);
            IList<MVCode> allMvCodesSupported = new List<MVCode>();
            allMvCodesSupported = mvCodesMeasured
                .Union(calculatedMvCodesSupported)
                .ToList();

            device.MVCodesMeasured = mvCodesMeasured;
            device.MVCodesCalculated = calculatedMvCodesSupported;
            device.MVCodesTotal = allMvCodesSupported;

            // With no measured codes, an empty probe is returned and the stored lists stay empty,
            // so the next call queries the device again.
            if (mvCodesMeasured.Count() == 0)
            {
                Probe probe = new Probe(1, new List<MVCode>());
                return new List<Probe> {
                    probe
                };
            }

            // The recursive call cannot loop, because device.MVCodesMeasured is non-empty at this
            // point.
            UpdateDefaultMVCodeRanges(device);
            return getMeasCapabilities(device, mvOrigin);
        }

        protected override void setMeasCapabilities(Device device, IList<MVCode> mvCodesToEnable) { }

        /// <summary>
        /// Serves values from device.LastMeasVals. All values are reread through
        /// E2ReadAllMeasValues only when that cache is missing, empty, or its first entry is older
        /// than allowAge; the first entry's age stands for the whole set.
        /// </summary>
        protected override MeasValue getMeasValue(Device device, MVType mvType, int probeId, MVCode mvCode, MVOrigin mvOrigin, uint allowAge)
        {
            DeviceE2Bus devE2 = device as DeviceE2Bus;
            if (null == devE2)
            {
                return null;
            }

            if (!IsMeasValueSupported(device, mvType, probeId, mvCode, mvOrigin))
            {
                return null;
            }

            // allowAge 0 means the device's own cache time from getCacheMeasValsMSec.
            if (0 == allowAge)
            {
                allowAge = getCacheMeasValsMSec(device);
            }

            if (null == device.LastMeasVals ||
                device.LastMeasVals.Count() == 0 ||
                device.LastMeasVals.First().Age() > allowAge)
            {
                device.LastMeasVals = E2ReadAllMeasValues(devE2);
            }

            MeasValue mv;
            // TryGetMeasValue picks the requested code out of the cached set; the result is null
            // when it is not there.
            if (conv.TryGetMeasValue(mvCode, device.LastMeasVals.ToArray<MeasValue>(), out mv))
            {
                return mv;
            }
            return null;
        }

        protected override bool getMeasValueRange(Device device, int probeId, MVCode mvCode, RangeType rangeType, out double min, out double max)
        {
            min = 0;
            max = 0;

            // Only RangeType.Max is answered. The first Max call builds devE2Ch.CfgMeasValueRanges
            // by reading raw limits from device memory, then calls itself so the answer comes from
            // the cache. Codes without an entry return false.
            switch (rangeType)
            {
                case RangeType.Max:
                    DeviceE2Bus devE2Ch = device as DeviceE2Bus;
                    if (null == devE2Ch)
                    {
                        return false;
                    }

                    //-- Lookup precomputed measmode ranges
                    if (null != devE2Ch.CfgMeasValueRanges)
                    {
                        if (!devE2Ch.CfgMeasValueRanges.ContainsKey(mvCode))
                        {
                            return false;
                        }
                        MinMax<double> measRange = devE2Ch.CfgMeasValueRanges[mvCode];
                        if (null != measRange)
                        {
                            min = measRange.Min;
                            max = measRange.Max;
                            return true;
                        }
                        return false;
                    }

                    Dictionary<MVCode, MinMax<double>> xRanges =
                        new Dictionary<MVCode, MinMax<double>>();
                    const string xpathMVLimitsBase = "//CommProt/E2BusProtocol/MVLimits";
                    // Each MVLimit needs MinValueAddr and MaxValueAddr. DataType defaults to "1",
                    // SourceMVFactor to 1.0 and MemoryType to "Factory". A MemoryType starting
                    // with C or c reads customer memory; any other value reads the EuE area.
                    foreach (XPathNavigator xRange in XmlExtension.AdjustNaviIfNeeded(device.XmlDataDeviceCfg, xpathMVLimitsBase).SelectChildren("MVLimit", string.Empty))
                    {
                        string atrMemoryType = xRange.GetAttribute("MemoryType", string.Empty);
                        string atrMinValueAddr = xRange.GetAttribute("MinValueAddr", string.Empty);
                        string atrMaxValueAddr = xRange.GetAttribute("MaxValueAddr", string.Empty);
                        string atrDataType = xRange.GetAttribute("DataType", string.Empty);
                        string atrSrcMV = xRange.GetAttribute("SourceMVCode", string.Empty);
                        string atrSrcMVFactor = xRange.GetAttribute("SourceMVFactor", string.Empty);

                        if (!string.IsNullOrEmpty(atrMinValueAddr) &&
                            !string.IsNullOrEmpty(atrMaxValueAddr))
                        {
                            if (string.IsNullOrEmpty(atrDataType))
                            {
                                atrDataType = "1";
                            }
                            if (string.IsNullOrEmpty(atrSrcMVFactor))
                            {
                                atrSrcMVFactor = "1.0";
                            }
                            if (string.IsNullOrEmpty(atrMemoryType))
                            {
                                atrMemoryType = "Factory";
                            }

                            bool custMemType = atrMemoryType.StartsWith("C", StringComparison.OrdinalIgnoreCase);
                            int dataType = Int32Converter.ParseInvariantCulture(atrDataType);
                            MVCode srcMVCode = MVCodeHelper.ParseSafe(atrSrcMV, true);
                            float srcMVFactor = FloatConverter.ParseInvariantCulture(atrSrcMVFactor);

                            double minVal = double.NaN;
                            double maxVal = double.NaN;
                            // idx 1 reads the minimum and idx 2 the maximum. Each value's size
                            // comes from CodedDataTypeSize and its decoding from
                            // ByteArray2CodedDataType; a failed read or decode leaves NaN.
                            for (int idx = 1; idx <= 2; idx++)
                            {
                                byte[] valueBytes;
                                int valueBytesLen = CodedDataTypeSize(dataType);
                                byte u8Addr = 0;
                                switch (idx)
                                {
                                    case 1:
                                        u8Addr = ByteConverter.Parse(atrMinValueAddr);
                                        break;

                                    case 2:
                                        u8Addr = ByteConverter.Parse(atrMaxValueAddr);
                                        break;
                                }

                                bool rd = false;
                                if (custMemType)
                                {
                                    rd = E2ReadBytesCustomer(device, u8Addr, valueBytesLen, out valueBytes);
                                }
                                else
                                {
                                    rd = E2ReadBytesEuE(device, u8Addr, valueBytesLen, out valueBytes);
                                }

                                double dbvalue;
                                if (rd && ByteArray2CodedDataType(dataType, valueBytes, 0, out dbvalue))
                                {
                                    switch (idx)
                                    {
                                        case 1:
                                            minVal = dbvalue;
                                            break;

                                        case 2:
                                            maxVal = dbvalue;
                                            break;
                                    }
                                }
                            }
                            // Both ends must decode, and are then divided by the factor: raw -4000
                            // and 6000 with factor 100 become -40 and 60. A second MVLimit with
                            // the same SourceMVCode makes Dictionary.Add throw.
                            if (!double.IsNaN(minVal) &&
                                !double.IsNaN(maxVal))
                            {
                                minVal /= srcMVFactor;
                                maxVal /= srcMVFactor;
                                xRanges.Add(srcMVCode, new MinMax<double>(minVal, maxVal));
                            }
                        }
                    }
                    // Stored even when empty, so the XML and the device memory are read only once
                    // per device.
                    devE2Ch.CfgMeasValueRanges = xRanges;
                    return getMeasValueRange(device, probeId, mvCode, rangeType, out min, out max);

                case RangeType.Range:
                default:
                    return false;
            }
        }

        /// <summary>
        /// Overriden method triggers measurement on E2 Bus protocol based devices.
        /// The command reads the status register which triggers a measurement immediately.
        /// </summary>
        /// <param name="device"></param>
        protected override void triggerMeasurement(Device device)
        {
            // A direct cast, so a device of another type throws InvalidCastException. The status
            // byte that is read is discarded.
            E2ReadStatusByte((DeviceE2Bus)device);
        }

        protected override void getPhysicalOutputs_PreProcessing(Device device, int outputCnt)
        {
            DeviceE2Bus devE2 = device as DeviceE2Bus;
            if (null == devE2)
            {
                return;
            }

            // Unless GetPhysOutputRangeFromSubTypeOrderCode is false in the XML (the default is
            // true), the low nibble of ProbeSubType is decoded into the device-level type and
            // range used later by the EuE output path. For example, subtype 0x35 gives order code
            // 5.
            if (XmlExtension.GetAttributeAsBool(device.XmlDataDeviceCfg,
                                        "GetPhysOutputRangeFromSubTypeOrderCode", "//CommProt/E2Bus", true))
            {
                PhysOutputType physType = PhysOutputType.Current;
                float rangeMin = 0.0f, rangeMax = 0.0f;
                byte e2OrderCode = 0;
                e2OrderCode = (byte)(devE2.ProbeSubType & 0x0F);
                DecodePhysOutputOrderCode(e2OrderCode, out physType, out rangeMin, out rangeMax);
                devE2.PhysType = physType;
                devE2.PhysRangeMin = rangeMin;
                devE2.PhysRangeMax = rangeMax;
            }
        }

        protected override void getPhysicalOutputs_PostProcessing(Device device, int outputCnt, IList<PhysOutput> outputs) { }

        /// <summary>
        /// Collects, from the PhysOutput XML section for portId, where a device without an output
        /// area keeps an analog output's range in EuE memory and how to scale it. Address 0, or no
        /// resolvable source code, ends early with the defaults. SourceMVIndex in 1..254 supplies a
        /// code from the index table, a SourceMVCode attribute replaces that code, and a missing
        /// index is derived from the code.
        /// </summary>
        private void getPhysicalOutputs_EuEMemSettings(Device device, int portId, out byte e2BusEEMemAddr, out int sourceMVIndex,
                                                       out MVCode sourceMVCode, out float sourceMVFactor)
        {
            e2BusEEMemAddr = 0;
            sourceMVIndex = -1;
            sourceMVCode = MVCode.None;
            sourceMVFactor = 1.0f;

            DeviceE2Bus devE2 = device as DeviceE2Bus;
            if (null == devE2)
            {
                return;
            }

            XPathNavigator naviPhysOutput = getPhysicalOutputSectionNavi(device, portId);

            e2BusEEMemAddr = 0x00;
            string atrE2BusEEMemAddr = naviPhysOutput.GetAttribute("E2BusEEMemAddr", string.Empty);
            if (!string.IsNullOrEmpty(atrE2BusEEMemAddr))
            {
                e2BusEEMemAddr = ByteConverter.Parse(atrE2BusEEMemAddr);
            }
            if (0x00 == e2BusEEMemAddr)
            {
                return;
            }

            string atrMVIndex = naviPhysOutput.GetAttribute("SourceMVIndex", string.Empty);
            if (!string.IsNullOrEmpty(atrMVIndex))
            {
                sourceMVIndex = Int32Converter.Parse(atrMVIndex);
            }

            if (sourceMVIndex > 0 && sourceMVIndex < 255)
            {
                double dMVFactor;
                sourceMVCode = E2MVIndexToMVCode(device, sourceMVIndex, out dMVFactor);
                sourceMVFactor = (float)dMVFactor;
            }

            string atrMVCode = naviPhysOutput.GetAttribute("SourceMVCode", string.Empty);
            if (!string.IsNullOrEmpty(atrMVCode))
            {
                sourceMVCode = MVCodeHelper.ParseSafe(atrMVCode, true);
            }

            if (MVCode.None == sourceMVCode)
            {
                return;
            }

            if (-1 == sourceMVIndex)
            {
                double dMVFactor;
                sourceMVIndex = MVCodeToE2MVIndex(device, sourceMVCode, out dMVFactor);
            }

            // The returned factor comes only from SourceMVFactor, defaulting to 1.0; it replaces
            // any factor the table lookup above produced.
            sourceMVFactor = 1.0f;
            string atrSourceMVFactor = naviPhysOutput.GetAttribute("SourceMVFactor", string.Empty);
            if (!string.IsNullOrEmpty(atrSourceMVFactor))
            {
                sourceMVFactor = FloatConverter.ParseInvariantCulture(atrSourceMVFactor);
            }
        }

        protected override void getPhysicalOutputs_AnalogOutput(Device device, int portId,
                                                            int hwPortId, IList<PhysOutput> outputs)
        {
            // Devices with an output area use the decoded blocks. Others read four bytes at the
            // configured EuE address: the minimum word at offset 0 and the maximum at offset 2,
            // decoded with the source index and divided by the source factor, e.g. raw 10000 with
            // factor 100 gives 100.
            DeviceE2Bus devE2 = device as DeviceE2Bus;
            if (null == devE2)
            {
                return;
            }

            if (E2IsOutputAreaMemorySupported(device))
            {
                getPhysicalOutputs_ReadFromOutputAreaMemory_AnalogOutput(devE2, portId, hwPortId, outputs);
            }
            else
            {
                byte e2BusEEMemAddr;
                int sourceMVIndex;
                MVCode sourceMVCode;
                float sourceMVFactor;

                getPhysicalOutputs_EuEMemSettings(device, portId, out e2BusEEMemAddr, out sourceMVIndex, out sourceMVCode, out sourceMVFactor);

                float minLim = 0;
                float maxLim = 0;

                byte[] measBuffer;
                if (E2ReadBytesEuE(device, e2BusEEMemAddr, 4, out measBuffer))
                {
                    minLim = (float)E2BusMeasvalBytesToDouble(device, sourceMVIndex, measBuffer, 0, (double)sourceMVFactor, false);
                    maxLim = (float)E2BusMeasvalBytesToDouble(device, sourceMVIndex, measBuffer, 2, (double)sourceMVFactor, false);

                    // Both ends are unit-converted and prettified with the source factor. The
                    // physical side takes the device-level type and range filled by
                    // getPhysicalOutputs_PreProcessing.
                    MeasValue mvMin = conv.ApplyUnitConversionStrategy(device, new MeasValue(sourceMVCode,
                                                                                             MVOrigin.Measured, minLim, false));
                    MeasValue mvMax = conv.ApplyUnitConversionStrategy(device, new MeasValue(sourceMVCode,
                                                                                             MVOrigin.Measured, maxLim, false));
                    mvMin.Value = Prettifier.PrettifyMin(mvMin.Value, (double)sourceMVFactor);
                    mvMax.Value = Prettifier.PrettifyMax(mvMax.Value, (double)sourceMVFactor);
                    AnalogOutput pout = new AnalogOutput(device, devE2.PhysType, (int)portId, mvMin.Code, 1,
                                                         new MinMax<double>(devE2.PhysRangeMin, devE2.PhysRangeMax),
                                                         new MinMax<double>(mvMin.Value, mvMax.Value));

                    // An output whose code is None, for example one with no source code
                    // configured, is not added.
                    if (null != pout && MVCode.None != pout.Code)
                    {
                        outputs.Add(pout);
                    }
                }
            }

        }

        private void getPhysicalOutputs_ReadFromOutputAreaMemory_AnalogOutput(DeviceE2Bus devE2,
                                                                              int portId, int hwPortId,
                                                                              IList<PhysOutput> outputs)
        {
            // Reads and decodes the output area on first use, then picks the first analog block
            // for hwPortId that is not a factory block. Values go out with the block's stored MV
            // code, without the unit conversion the EuE path applies.
            if (null == devE2.OutputAreaRawData)
            {
                readOutputAreaBlocks(devE2);
            }

            // Still null when the area read failed; the next call tries again because
            // OutputAreaRawData also stays null.
            if (null == devE2.OutputAreaBlocks)
            {
                return;
            }

            //-- Only analog output blocks of the given hardware port that are not from factory area are used
            E2OutputAreaBlockBase oaBlock = devE2.OutputAreaBlocks.FirstOrDefault(a =>
                a is E2OutputAreaBlockAnalog
                && a.HWPortId == hwPortId
                && !a.BlockFactory);

            if (null == oaBlock)
            {
                return;
            }

            if (oaBlock is E2OutputAreaBlockAnalog)
            {
                E2OutputAreaBlockAnalog oaa = (oaBlock as E2OutputAreaBlockAnalog);
                MeasValue mvMin = new MeasValue(oaa.MVCode, MVOrigin.Measured, oaa.MeasRange.Min, false);
                MeasValue mvMax = new MeasValue(oaa.MVCode, MVOrigin.Measured, oaa.MeasRange.Max, false);

                mvMin.Value = Prettifier.PrettifyMin(mvMin.Value, oaa.MVFactor);
                mvMax.Value = Prettifier.PrettifyMax(mvMax.Value, oaa.MVFactor);

                AnalogOutput pout = new AnalogOutput(devE2, oaa.PhysType, (int)portId, mvMin.Code, 1,
                                                        oaa.PhysRange,
                                                        new MinMax<double>(mvMin.Value, mvMax.Value));
                //
                if (null != pout && MVCode.None != pout.Code)
                {
                    outputs.Add(pout);
                }
            }
        }

        private void readOutputAreaBlocks(DeviceE2Bus devE2)
        {
            byte[] oaData;
            // Precondition: OutputAreaTotalSize holds the size found by
            // E2IsOutputAreaMemorySupported. Reading starts at device address 1 because address 0
            // holds the size, so raw index i is device address i + 1.
            if (!E2ReadBytesOutputArea(devE2, 1, devE2.OutputAreaTotalSize, out oaData))
            {
                return;
            }
            devE2.OutputAreaRawData = oaData;

            devE2.OutputAreaBlocks = new List<E2OutputAreaBlockBase>();

            int oaIdxMax = devE2.OutputAreaTotalSize - 1;
            int oaIdx = 0;
            while
                (oaIdx <= oaIdxMax)
            {
                // Blocks are walked by their own length byte; a length of 0 or 255 marks the end
                // of the used area.
                int blkLen = oaData[oaIdx + 0];
                if (0 == blkLen || 255 == blkLen)
                {
                    break;
                }

                int cfg = oaData[oaIdx + 1];
                // Configuration byte: bit 7 set means writeable, bit 6 clear means factory block,
                // bits 0..5 are the type id. So 0x81 is a writeable factory analog block and 0xC1
                // a writeable user one.
                bool isWriteable = 0 != (cfg & (1 << 7));
                bool isFactory = 0 == (cfg & (1 << 6));
                byte uiBlkTypeId = (byte)(cfg & 0x3F);

                switch (uiBlkTypeId)
                {
                    //-- 1: Analog Output
                    case 1:
                        decodeOutputAreaBlock_Analog(devE2, oaData, oaIdx, oaIdxMax, isWriteable, isFactory, blkLen);
                        break;
                }

                // Blocks of other types are stepped over by their length. For example, lengths 15
                // and 20 put blocks at indices 0 and 15, and the next length byte is read at index
                // 35.
                oaIdx += blkLen;
            }
        }

        private void decodeOutputAreaBlock_Analog(DeviceE2Bus devE2, byte[] outputArea,
                                                    int oaIdx, int oaIdxMax,
                                                    bool blockWriteable, bool blockFactory,
                                                    int blockLength)
        {
            // Needs at least 15 bytes with index +14 still inside the area. Any other problem,
            // including an unknown MV index or an exception, drops the block without notice.
            if (blockLength < 15 || oaIdx + 14 > oaIdxMax)
            {
                return;     //-- Analog output block must have a block length of at least 15 to include min/max values
            }
            try
            {
                E2OutputAreaBlockAnalog ablock = new E2OutputAreaBlockAnalog();

                //-- Num of bytes of that block
                ablock.BlockLength = blockLength;

                //-- Start of this block in oa; It's index
                ablock.BlockOffset = oaIdx;

                //-- True if this block is writeable
                ablock.BlockWriteable = blockWriteable;

                //-- True if this block is stored at factory area
                ablock.BlockFactory = blockFactory;

                //-- Hardware port Id
                ablock.HWPortId = outputArea[oaIdx + 2];

                //-- Analog Output defines measvalue phys range and phystype (V/mA)
                int physOutputDataType = -1;

                //-- Decode output type; Save it for later need when determining phys range
                ablock.OutputTypeCode = outputArea[oaIdx + 3];
                // Types 100 and 110 set the physical type and a range divisor of 1000. Both
                // data-type values, 0xAC (172) and 0x99 (153), are in the signed list of
                // E2BusMeasvalBytesToDouble, so the limits decode as signed words divided by 1000,
                // e.g. 20000 becomes 20.0. Other type codes keep -1, which decodes unsigned with
                // divisor 1.
                switch (ablock.OutputTypeCode)
                {
                    //-- Current output
                    case 100:
                        ablock.PhysType = PhysOutputType.Current;
                        ablock.PhysOutputRangeFactor = 1000.0;
                        physOutputDataType = 0xAC;
                        break;

                    //-- OutputType 110-Voltage output
                    case 110:
                        ablock.PhysType = PhysOutputType.Voltage;
                        ablock.PhysOutputRangeFactor = 1000.0;
                        physOutputDataType = 0x99;
                        break;
                }

                //-- Analog Output defines MV by MVIndex
                double mvFactor;
                int mvIndex = outputArea[oaIdx + 4];
                // The MV index byte selects code and divisor through E2MVIndexToMVCode; index 0 or
                // an unknown index gives None, and the block is discarded.
                ablock.MVCode = E2MVIndexToMVCode(devE2, mvIndex, out mvFactor);
                if (MVCode.None == ablock.MVCode)
                {
                    return;     //-- Invalid block
                }
                ablock.MVFactor = mvFactor;
                // Failsafe, minimum and maximum use the block's MV index and factor, so their
                // signedness follows the index list in E2BusMeasvalBytesToDouble.
                ablock.FailsafeValue = E2BusMeasvalBytesToDouble(devE2, mvIndex, outputArea, oaIdx + 5, mvFactor, false);

                //-- Measvalue range of this E2 block is encoded using the MVIndex coding
                double mvMin = E2BusMeasvalBytesToDouble(devE2, mvIndex, outputArea, oaIdx + 7, mvFactor, false);
                double mvMax = E2BusMeasvalBytesToDouble(devE2, mvIndex, outputArea, oaIdx + 9, mvFactor, false);
                ablock.MeasRange = new MinMax<double>(mvMin, mvMax);

                //-- PhysOutputRange is encoded depending on output type
                double physMin = E2BusMeasvalBytesToDouble(devE2, physOutputDataType, outputArea, oaIdx + 11, ablock.PhysOutputRangeFactor, false);
                double physMax = E2BusMeasvalBytesToDouble(devE2, physOutputDataType, outputArea, oaIdx + 13, ablock.PhysOutputRangeFactor, false);
                ablock.PhysRange = new MinMax<double>(physMin, physMax);

                devE2.OutputAreaBlocks.Add(ablock);
            }
            catch { }
        }

        public double E2BusMeasvalBytesToDouble(Device device, int e2MvIndex, byte[] buffer, int startIndex, double factor, bool reverseByteOrder = false)
        {
            // Decodes one two-byte value at startIndex. Indices in the list below are signed
            // 16-bit and all others unsigned, and the result is divided by factor. Index 1 with
            // raw -1234 and factor 100 gives -12.34; index 10 with raw 65535 gives 655.35. Index
            // 0, index 255 or a null buffer give NaN.
            if (0 == e2MvIndex || 255 == e2MvIndex || null == buffer)
            {
                return double.NaN;
            }

            switch (e2MvIndex)
            {
                //-- S16-signed types
                case 1:
                case 2:
                case 3:
                case 11:
                case 52:
                case 53:
                case 54:
                case 55:
                case 65:
                case 66:
                case 153:
                case 154:
                case 155:
                case 162:
                case 163:
                case 164:
                case 171:
                case 172:
                case 173:
                case 174:
                case 175:
                case 176:
                case 183:
                case 184:
                case 185:
                case 186:
                case 187:
                case 188:
                case 189:
                case 190:
                case 191:
                    return ByteConverter.ToInt16(buffer, startIndex, reverseByteOrder) / factor;

                //-- U16-unsigned types
                default:
                    return ByteConverter.ToUInt16(buffer, startIndex, reverseByteOrder) / factor;
            }
        }

        public void E2BusMeasvalDoubleToBytes(Device device, double value, int e2MvIndex, byte[] buffer, int startIndex, double factor, bool reverseByteOrder = false)
        {
            // Inverse of E2BusMeasvalBytesToDouble: multiplies by factor and casts, which
            // truncates the fraction, so 12.349 times 100 = 1234.9 is stored as 1234. NaN, index 0
            // or 255, or a null buffer leave the buffer unchanged.
            if (double.IsNaN(value) || 0 == e2MvIndex || 255 == e2MvIndex || null == buffer)
            {
                return;
            }

            switch (e2MvIndex)
            {
                //-- S16-signed types
                case 1:
                case 2:
                case 3:
                case 11:
                case 52:
                case 53:
                case 54:
                case 55:
                case 65:
                case 66:
                case 153:
                case 154:
                case 155:
                case 162:
                case 163:
                case 164:
                case 171:
                case 172:
                case 173:
                case 174:
                case 175:
                case 176:
                case 183:
                case 184:
                case 185:
                case 186:
                case 187:
                case 188:
                case 189:
                case 190:
                case 191:
                    ByteConverter.CopyToArray((Int16)(value * factor), buffer, startIndex);
                    break;

                //-- U16-unsigned types
                default:
                    ByteConverter.CopyToArray((UInt16)(value * factor), buffer, startIndex);
                    break;
            }
        }

        private void setPhysicalOutput_WriteToOutputAreaMemory(DeviceE2Bus devE2, PhysOutput physOut)
        {
            //-- First modify a copy of local copy of output area data
            byte[] newOutputArea = new byte[devE2.OutputAreaTotalSize];
            for (int idx = 0; idx < devE2.OutputAreaTotalSize; idx++)
            {
                newOutputArea[idx] = devE2.OutputAreaRawData[idx];
            }

            if (physOut is AnalogOutput)
            {
                AnalogOutput aout = (AnalogOutput)physOut;
                // Writing needs a writeable analog block on the output's hardware port, whereas
                // reading chose the first non-factory block.
                E2OutputAreaBlockBase oaBlock = devE2.OutputAreaBlocks.FirstOrDefault(a =>
                    a is E2OutputAreaBlockAnalog
                    && a.HWPortId == aout.HWPortId
                    && a.BlockWriteable);
                // With no matching block, nothing is written and the stored image stays as it was.
                if (null == oaBlock)
                {
                    return;
                }

                if (!(oaBlock is E2OutputAreaBlockAnalog))
                {
                    return;
                }

                encodeOutputAreaBlock_Analog(devE2, ref newOutputArea, oaBlock as E2OutputAreaBlockAnalog, aout);
            }

            //-- Now search for changed bytes and eventually start continous send block of changed bytes
            //-- This reduces number of bytes send to adapter in each sequence to minimum.
            int cidx = 0, cstart = 0;
            IList<byte> cbytes = null;
            // A run starts at the first changed byte and ends at the next unchanged one, which
            // triggers its write.
            for (; cidx < newOutputArea.Length; cidx++)
            {
                if (newOutputArea[cidx] != devE2.OutputAreaRawData[cidx])
                {
                    if (null == cbytes)
                    {
                        cbytes = new List<byte>();
                        cstart = cidx;
                    }
                    cbytes.Add(newOutputArea[cidx]);
                }
                else if (null != cbytes)
                {
                    //-- Send changed block
                    E2WriteBytesOutputArea(devE2, (byte)(1 + cstart), cbytes.ToArray());
                    cbytes = null;
                }
            }
            //-- The last sequence is not terminated.
            //-- Terminate last sequence now!
            if (null != cbytes)
            {
                E2WriteBytesOutputArea(devE2, (byte)(1 + cstart), cbytes.ToArray());
                cbytes = null;
            }

            // Replaced only after all writes. An exception from a write leaves the old image,
            // although earlier runs may already be on the device.
            devE2.OutputAreaRawData = newOutputArea;
        }

        private void encodeOutputAreaBlock_Analog(DeviceE2Bus devE2, ref byte[] newOutputArea,
                                                    E2OutputAreaBlockAnalog ablock, AnalogOutput aout)
        {
            // Rewrites the block fields in the new image from aout: the output type byte only when
            // the physical type changed, then MV index, measuring range and physical range. The
            // failsafe value at +5 is left as stored.
            int oaIdx = ablock.BlockOffset;
            int physOutputDataType = -1;
            // When the type is unchanged, physOutputDataType stays -1, so the physical limits are
            // written through the unsigned branch with the block's existing range factor.
            if (ablock.PhysType != aout.Type)
            {
                ablock.PhysType = aout.Type;
                switch (aout.Type)
                {
                    //-- Current output
                    case PhysOutputType.Current:
                        ablock.OutputTypeCode = 100;        //-- OutputTypes: 100-Current output
                        ablock.PhysOutputRangeFactor = 1000.0;
                        physOutputDataType = 0xAC;
                        break;

                    //-- Voltage output
                    case PhysOutputType.Voltage:
                        ablock.OutputTypeCode = 110;        //-- OutputType 110-Voltage output
                        ablock.PhysOutputRangeFactor = 1000.0;
                        physOutputDataType = 0x99;
                        break;
                }
                // 100 or 110
                newOutputArea[oaIdx + 3] = (byte)ablock.OutputTypeCode;
            }

            //-- Analog Output defines MV by MVIndex
            double mvFactor;
            // An unsupported code gives index 0. That 0 is written at +4, and the range writes
            // then do nothing because index 0 is rejected.
            int mvIndex = MVCodeToE2MVIndex(devE2, aout.Code, out mvFactor);
            ablock.MVCode = aout.Code;
            ablock.MVFactor = mvFactor;
            newOutputArea[oaIdx + 4] = (byte)mvIndex;

            //-- Measvalue range of this E2 block is encoded using the MVIndex coding
            ablock.MeasRange = aout.MVRange;
            E2BusMeasvalDoubleToBytes(devE2, ablock.MeasRange.Min, mvIndex, newOutputArea, oaIdx + 7, mvFactor, false);
            E2BusMeasvalDoubleToBytes(devE2, ablock.MeasRange.Max, mvIndex, newOutputArea, oaIdx + 9, mvFactor, false);

            ablock.PhysRange = aout.PhysRange;
            E2BusMeasvalDoubleToBytes(devE2, ablock.PhysRange.Min, physOutputDataType, newOutputArea, oaIdx + 11, ablock.PhysOutputRangeFactor, false);
            E2BusMeasvalDoubleToBytes(devE2, ablock.PhysRange.Max, physOutputDataType, newOutputArea, oaIdx + 13, ablock.PhysOutputRangeFactor, false);
        }

        protected override void setPhysicalOutput_Internal(Device device, PhysOutput output, PhysOutput oldPhysOutput)
        {
            // Only analog outputs are handled. Devices with an output area always go through the
            // diffing writer. Others write the EuE range only when there is no previous output or
            // its measuring limits changed, and only for the temperature and RH classes.
            DeviceE2Bus devE2 = device as DeviceE2Bus;
            if (null == devE2 || null == output)
            {
                return;
            }

            if (output is AnalogOutput)
            {
                AnalogOutput aout = (AnalogOutput)output;
                AnalogOutput oldAout = (oldPhysOutput is AnalogOutput) ? (AnalogOutput)oldPhysOutput : null;

                if (E2IsOutputAreaMemorySupported(device))
                {
                    setPhysicalOutput_WriteToOutputAreaMemory(devE2, aout);
                }
                else
                {
                    if (null == oldAout || aout.MVRange.Min != oldAout.MVRange.Min || aout.MVRange.Max != oldAout.MVRange.Max)
                    {
                        byte e2BusEEMemAddr;
                        int sourceMVIndex;
                        MVCode sourceMVCode;
                        float sourceMVFactor;
                        getPhysicalOutputs_EuEMemSettings(device, aout.PortId, out e2BusEEMemAddr,
                                                          out sourceMVIndex, out sourceMVCode, out sourceMVFactor);

                        switch (MVEnumerator.GetClass(aout.Code))
                        {
                            case MVClass.Temperature:
                                {
                                    // Each limit is built as a MeasValue with sourceMVCode as the
                                    // extra code argument, scaled by the source factor, rounded,
                                    // and stored low byte first: -40.0 with factor 100 gives
                                    // -4000, bytes 0x60 and 0xF0.
                                    MeasValue mvMin = new MeasValue(aout.Code, MVOrigin.Any, aout.MVRange.Min, sourceMVCode, false);
                                    MeasValue mvMax = new MeasValue(aout.Code, MVOrigin.Any, aout.MVRange.Max, sourceMVCode, false);
                                    int minE2Val = (int)Round(mvMin.Value * sourceMVFactor);
                                    int maxE2Val = (int)Round(mvMax.Value * sourceMVFactor);
                                    byte[] e2Buffer = new byte[4];
                                    e2Buffer[0] = (byte)((minE2Val) & 0xFF);
                                    e2Buffer[1] = (byte)((minE2Val >> 8) & 0xFF);
                                    e2Buffer[2] = (byte)((maxE2Val) & 0xFF);
                                    e2Buffer[3] = (byte)((maxE2Val >> 8) & 0xFF);
                                    E2WriteBytesEuE(device, e2BusEEMemAddr, e2Buffer);
                                    break;
                                }

                            case MVClass.RH:
                                {
                                    MeasValue mvMin = new MeasValue(aout.Code, MVOrigin.Any, aout.MVRange.Min, sourceMVCode, false);
                                    MeasValue mvMax = new MeasValue(aout.Code, MVOrigin.Any, aout.MVRange.Max, sourceMVCode, false);
                                    int minE2Val = (int)Round(mvMin.Value * sourceMVFactor);
                                    int maxE2Val = (int)Round(mvMax.Value * sourceMVFactor);
                                    byte[] e2Buffer = new byte[4];
                                    e2Buffer[0] = (byte)((minE2Val) & 0xFF);
                                    e2Buffer[1] = (byte)((minE2Val >> 8) & 0xFF);
                                    e2Buffer[2] = (byte)((maxE2Val) & 0xFF);
                                    e2Buffer[3] = (byte)((maxE2Val >> 8) & 0xFF);
                                    E2WriteBytesEuE(device, e2BusEEMemAddr, e2Buffer);
                                    break;
                                }
                        }
                    }
                }
            }
        }

        protected override IList<Probe> scanForIntelligentProbes(Device device,
                                                                    int probesToScan /* e.g. 10, 20 or 30*/,
                                                                    bool factorySerialNumber = false)
        {
            // Intelligent probe scanning is not offered for this protocol; null is returned.
            return null;
        }

        /// <summary>
        /// Resets through resetCustomerCalibration for MVClass.None, which resets RH, temperature,
        /// ratio and absolute pressure in turn; canFactoryReset still reports false.
        /// </summary>
        protected override void factoryReset(Device device, ushort resetGroup = 0x0000, ushort resetElement = 0x0000)
        {
            //-- Factory reset resets all customer calibrations
            resetCustomerCalibration(device, QuaviTra.Measurement.MVClass.None);
        }

        protected override bool canFactoryReset(Device device)
        {
            return false;
        }

        protected override void reboot(Device device)
        {
            throw new CommProtException(this, "Reboot not supported by device.");
        }

        protected override bool canReboot(Device device)
        {
            return false;
        }

        /// <summary>
        /// In this group the getters throw CommProtException and the matching setters return
        /// without doing anything.
        /// </summary>
        protected override MeasValue getAirPressure(Device device)
        {
            throw new CommProtException(this, "GetAirPressure not supported by device.");
        }

        protected override void setAirPressure(Device device, MeasValue value)
        {
        }

        protected override bool getAutoAdjustmentBehavior(Device device, out byte behavior)
        {
            throw new CommProtException(this, "GetAutoAdjustmentBehavior not supported by device.");
        }

        protected override void setAutoAdjustmentBehavior(Device device, byte behavior)
        {
        }

        protected override TimeSpanObj getAutoAdjustmentCycleTime(Device device)
        {
            throw new CommProtException(this, "GetAutoAdjustmentCycleTime not supported by device.");
        }

        protected override void setAutoAdjustmentCycleTime(Device device, TimeSpanObj value)
        {
        }

        protected override TimeSpanObj getOutputFreezeTime(Device device)
        {
            throw new CommProtException(this, "GetOutputFreezeTime not supported by device.");
        }

        protected override void setOutputFreezeTime(Device device, TimeSpanObj value)
        {
        }

        protected override bool getHumiditySensorProperties(Device device, out double capacity76, out double coefficient)
        {
            throw new CommProtException(this, "GetHumiditySensorProperties not supported by device.");
        }

        protected override void setHumiditySensorProperties(Device device, double capacity76, double coefficient)
        {
        }

        protected override bool getHumiditySensorOffsetGain(Device device, out double offset, out double gain)
        {
            throw new CommProtException(this, "GetHumiditySensorOffsetGain not supported by device.");
        }

        protected override void setHumiditySensorOffsetGain(Device device, double offset, double gain)
        {
        }

        protected override bool getTemperatureSensorProperties(Device device, byte index, out double r0, out double coefficient)
        {
            throw new CommProtException(this, "GetTemperatureSensorProperties not supported by device.");
        }

        protected override void setTemperatureSensorProperties(Device device, byte index, double r0, double coefficient)
        {
        }

        protected override bool getTemperatureSensorResistanceOffset(Device device, out double offset)
        {
            throw new CommProtException(this, "GetTemperatureSensorResistanceOffset not supported by device.");
        }

        protected override void setTemperatureSensorResistanceOffset(Device device, double offset)
        {
        }

        protected override bool getAutoRecoveryDuration(Device device, DurationType type, out TimeSpanObj value, out bool enabled)
        {
            throw new CommProtException(this, "GetAutoRecoveryDuration not supported by device.");
        }

        protected override void setAutoRecoveryDuration(Device device, DurationType type, TimeSpanObj value, bool enabled)
        {
        }

        protected override bool getAutoRecoveryHumidityTriggerValue(Device device, out MeasValue value, out bool enabled)
        {
            throw new CommProtException(this, "GetAutoRecoveryHumidityTriggerValue not supported by device.");
        }

        protected override void setAutoRecoveryHumidityTriggerValue(Device device, MeasValue value, bool enabled)
        {
        }

        protected override bool getWaterContentParametersAB(Device device, out double paramA, out double paramB)
        {
            throw new CommProtException(this, "GetWaterContentParametersAB not supported by device.");
        }

        protected override void setWaterContentParametersAB(Device device, double paramA, double paramB)
        {
        }

        protected override bool getWaterContentParametersC1ToC4(Device device, out double paramC1, out double paramC2,
                                                                            out double paramC3, out double paramC4)
        {
            throw new CommProtException(this, "GetWaterContentParametersC1ToC4 not supported by device.");
        }

        protected override void setWaterContentParametersC1ToC4(Device device, double paramC1, double paramC2,
                                                                            double paramC3, double paramC4)
        {
        }

        protected override string getOilName(Device device)
        {
            throw new CommProtException(this, "GetOilName not supported by device.");
        }

        protected override void setOilName(Device device, string name)
        {
        }

        protected override bool getSorptionIsotherm(Device device, out double a0, out double a1, out double a2,
                                                                   out double a3, out double a4, out MeasValue temp)
        {
            throw new CommProtException(this, "GetSorptionIsotherm not supported by device.");
        }

        protected override void setSorptionIsotherm(Device device, double a0, double a1, double a2,
                                                                   double a3, double a4, MeasValue temp)
        {
        }

        protected override bool isCustomerCalibrationSupported(Device device, QuaviTra.Measurement.MVClass mvClass,
                                                                                bool hideGlobalIfAnyOtherAvailable = true)
        {
            // Decides from the capability bytes. MVClass.None is hidden (false) when
            // hideGlobalIfAnyOtherAvailable is set and any of the low four CATSMVCfgAvail bits is
            // set; otherwise bit 0x01 of CATSGenCfgAvail decides. Each other class tests one
            // CATSMVCfgAvail bit. For example, CATSMVCfgAvail 0x03 makes RH and temperature true
            // and hides None.
            bool ret = false;

            DeviceE2Bus devE2 = device as DeviceE2Bus;
            if (null == devE2)
            {
                return ret;
            }

            switch (mvClass)
            {
                case QuaviTra.Measurement.MVClass.None:
                    if (hideGlobalIfAnyOtherAvailable && 0 != (devE2.CATSMVCfgAvail & 0x0F))
                    {
                        return false;       //-- Customer cal is supported for elementary measurands
                    }

                    ret = IS_FLAGGED(devE2.CATSGenCfgAvail, 0x01);

                    break;

                case QuaviTra.Measurement.MVClass.RH:
                    if (IS_FLAGGED(devE2.CATSMVCfgAvail, 0x01))
                    {
                        return true;
                    }
                    else if (7 == devE2.ProbeType)
                    {
                        // Probe type 7 also accepts RH when availability bit 0x01 is set and
                        // temperature when bit 0x02 is set, the same bits as the slot validity
                        // masks.
                        byte mvElementsSupported = (byte)(devE2.MeasValsAvail & 0x0F);
                        if (0x01 == (mvElementsSupported & 0x01))
                        {
                            return true;
                        }
                    }
                    ret = false;
                    break;

                case QuaviTra.Measurement.MVClass.Temperature:
                    if (IS_FLAGGED(devE2.CATSMVCfgAvail, 0x02))
                    {
                        return true;
                    }
                    else if (7 == devE2.ProbeType)
                    {
                        byte mvElementsSupported = (byte)(devE2.MeasValsAvail & 0x0F);
                        if (0x02 == (mvElementsSupported & 0x02))
                        {
                            return true;
                        }
                    }
                    ret = false;
                    break;

                case QuaviTra.Measurement.MVClass.Ratio:
                    ret = IS_FLAGGED(devE2.CATSMVCfgAvail, 0x04);
                    break;

                case QuaviTra.Measurement.MVClass.AbsPress:
                    ret = IS_FLAGGED(devE2.CATSMVCfgAvail, 0x08);
                    break;

                default:
                    ret = false;
                    break;
            }

            return ret;
        }

        /// <summary>
        /// Overrides method that determines whether device was calibrated by customer
        /// by reading and decoding customer calibration data.
        /// </summary>
        /// <param name="device"></param>
        /// <param name="mvClass"></param>
        /// <returns></returns>
        protected override bool isCustomerCalibrated(Device device, QuaviTra.Measurement.MVClass mvClass, out DateTime? dateOfCalibration,
                                                                    bool hideGlobalIfAnyOtherAvailable = true)
        {
            // Probe type 7 compares eight signed words from EuE address 0x14 with fixed reference
            // values and reports calibration on any difference, without a date. Other probes read
            // a three-byte date (year minus 2000, month, day): at 0x80 for the global class, and
            // at 0x83, 0x86, 0x89 or 0x8C for RH, temperature, ratio or absolute pressure.
            dateOfCalibration = null;

            //-- Ensure customer calibration is supported by this device
            if (!isCustomerCalibrationSupported(device, mvClass, hideGlobalIfAnyOtherAvailable))
            {
                return false;
            }

            DeviceE2Bus devE2 = device as DeviceE2Bus;
            if (null == devE2)
            {
                return false;
            }

            byte[] addrValue;
            if (7 == devE2.ProbeType)
            {
                //-- Get cal infos from WMSA EEPROM page area
                switch (mvClass)
                {
                    case QuaviTra.Measurement.MVClass.RH:
                        if (E2ReadBytesEuE(device, 0x14, 16, out addrValue))
                        {
                            if (1000 != ByteConverter.ToInt16(addrValue, 2) ||
                                1000 != ByteConverter.ToInt16(addrValue, 6) ||
                                7600 != ByteConverter.ToInt16(addrValue, 10) ||
                                7600 != ByteConverter.ToInt16(addrValue, 14))
                            {
                                //-- RH calibration made by customer
                                return true;
                            }
                        }
                        return false;

                    case QuaviTra.Measurement.MVClass.Temperature:
                        if (E2ReadBytesEuE(device, 0x14, 16, out addrValue))
                        {
                            if (-2000 != ByteConverter.ToInt16(addrValue, 0) ||
                                -2000 != ByteConverter.ToInt16(addrValue, 4) ||
                                6000 != ByteConverter.ToInt16(addrValue, 8) ||
                                6000 != ByteConverter.ToInt16(addrValue, 12))
                            {
                                //-- Temperature calibration made by customer
                                return true;
                            }
                        }
                        return false;

                    default:
                        return false;
                }
            }

            byte addrMosfetAdjTime = 0x00;
            switch (mvClass)
            {
                case QuaviTra.Measurement.MVClass.None:
                    addrMosfetAdjTime = 0x80;
                    break;

                case QuaviTra.Measurement.MVClass.RH:
                    addrMosfetAdjTime = 0x83;
                    break;

                case QuaviTra.Measurement.MVClass.Temperature:
                    addrMosfetAdjTime = 0x86;
                    break;

                case QuaviTra.Measurement.MVClass.Ratio:
                    addrMosfetAdjTime = 0x89;
                    break;

                case QuaviTra.Measurement.MVClass.AbsPress:
                    addrMosfetAdjTime = 0x8C;
                    break;
            }

            // Year bytes 0x00, 0x01, 0xFF and 0x55 mean no calibration, as do months outside 1..12
            // and days outside 1..31. resetCustomerCalibration stores a fixed timestamp whose year
            // byte is 0, so a reset class reads as not calibrated here.
            if (0x00 != addrMosfetAdjTime)
            {
                //-- Get cal infos from customer EEPROM area; a valid timestamp signals a customer calibration
                if (E2ReadBytesCustomer(device, addrMosfetAdjTime, 3, out addrValue) &&
                    !(0x00 == addrValue[0] || 0x01 == addrValue[0] || 0xFF == addrValue[0] || 0x55 == addrValue[0]) &&
                    addrValue[1] >= 1 && addrValue[1] <= 12 &&
                    addrValue[2] >= 1 && addrValue[2] <= 31)
                {
                    dateOfCalibration = new DateTime(addrValue[0] + 2000, addrValue[1], addrValue[2]);
                    return true;
                }
                return false;
            }

            return false;
        }

        protected override void resetCustomerCalibration(Device device, MVClass mvClass)
        {
            // MVClass.None calls itself for the four elementary classes. Probe type 7 writes a
            // 4-byte command to EuE address 0x3D and returns. Other probes need the class bit in
            // CAOffsGainCfgAvail and then write offset 0 and gain 1, with the class range as the
            // reference points.
            MVCode mvCode = MVCode.None;
            switch (mvClass)
            {
                case MVClass.None:
                    //-- reset all elementary calibrations
                    resetCustomerCalibration(device, QuaviTra.Measurement.MVClass.RH);
                    resetCustomerCalibration(device, QuaviTra.Measurement.MVClass.Temperature);
                    resetCustomerCalibration(device, QuaviTra.Measurement.MVClass.Ratio);
                    resetCustomerCalibration(device, QuaviTra.Measurement.MVClass.AbsPress);
                    return;

                case MVClass.RH:
                    mvCode = MVCode.RH;
                    break;

                case MVClass.Temperature:
                    mvCode = MVCode.TemperatureK;
                    break;

                case MVClass.Ratio:
                    mvCode = MVCode.Ratio;
                    break;

                case MVClass.AbsPress:
                    mvCode = MVCode.AbsPress;
                    break;
            }

            if (MVCode.None == mvCode)
            {
                return;
            }

            DeviceE2Bus devE2 = device as DeviceE2Bus;
            if (null == devE2)
            {
                return;
            }

            if (7 == devE2.ProbeType)
            {
                byte[] buffer = new byte[4];
                // The compare setting is saved so this single command write can run with the plain
                // write command; it is set back right after.
                bool orgUseBlockWriteWithAdapterCompare = ((DeviceE2Bus)device).E2UseBlockWriteWithAdapterCompare;
                switch (mvClass)
                {
                    case MVClass.RH:
                        buffer[0] = 0x00;
                        buffer[1] = 0x00;
                        // Byte 3 repeats byte 2, the same duplication
                        // multiPointCalibrationSetPoint__EE07 applies to its last byte.
                        buffer[2] = 0x08;
                        buffer[3] = (byte)(buffer[2]);
                        ((DeviceE2Bus)device).E2UseBlockWriteWithAdapterCompare = false;
                        E2WriteBytesEuE(device, 0x3D, buffer);
                        ((DeviceE2Bus)device).E2UseBlockWriteWithAdapterCompare = orgUseBlockWriteWithAdapterCompare;
                        break;

                    case MVClass.Temperature:
                        buffer[0] = 0x00;
                        buffer[1] = 0x00;
                        buffer[2] = 0x80;
                        buffer[3] = (byte)(buffer[2]);
                        ((DeviceE2Bus)device).E2UseBlockWriteWithAdapterCompare = false;
                        E2WriteBytesEuE(device, 0x3D, buffer);
                        ((DeviceE2Bus)device).E2UseBlockWriteWithAdapterCompare = orgUseBlockWriteWithAdapterCompare;
                        break;
                }
                return;
            }

            switch (mvClass)
            {
                case MVClass.RH:
                    if (!IS_FLAGGED(devE2.CAOffsGainCfgAvail, 0x01))
                    {
                        return;     //-- Customer cal is not supported for this MVCategory
                    }
                    break;

                case MVClass.Temperature:
                    if (!IS_FLAGGED(devE2.CAOffsGainCfgAvail, 0x02))
                    {
                        return;     //-- Customer cal is not supported for this MVCategory
                    }
                    break;

                case MVClass.Ratio:
                    if (!IS_FLAGGED(devE2.CAOffsGainCfgAvail, 0x04))
                    {
                        return;     //-- Customer cal is not supported for this MVCategory
                    }
                    break;

                case MVClass.AbsPress:
                    if (!IS_FLAGGED(devE2.CAOffsGainCfgAvail, 0x08))
                    {
                        return;     //-- Customer cal is not supported for this MVCategory
                    }
                    break;

                default:
                    return;
            }

            //-- Get lowpoint/highpoint reference of this probes MVCode
            //-- and re-write the CalDataChunk that resets offset/gain
            MeasValue loPt = null;
            MeasValue hiPt = null;
            double mvRangeMin = 0.0;
            double mvRangeMax = 0.0;
            // The reference points come from the Max range built from MVLimits XML. If that fails,
            // they come from the first physical output of the same class; if neither exists,
            // nothing is written.
            if (GetMeasValueRange(device, 0, mvCode, RangeType.Max,
                                  out mvRangeMin, out mvRangeMax))
            {
                loPt = new MeasValue(mvCode, MVOrigin.Any, mvRangeMin, false);
                hiPt = new MeasValue(mvCode, MVOrigin.Any, mvRangeMax, false);
            }
            if (null == loPt || null == hiPt)
            {
                //-- Alternatively search in phys outputs
                AnalogOutput pout = (AnalogOutput)GetPhysicalOutputs(device, false).FirstOrDefault(o => MVEnumerator.GetClass(o.Code).Equals(mvClass));
                if (null != pout)
                {
                    loPt = new MeasValue(pout.Code, MVOrigin.Any, pout.MVRange.Min, mvCode, false);
                    hiPt = new MeasValue(pout.Code, MVOrigin.Any, pout.MVRange.Max, mvCode, false);
                }
            }

            //-- Write modified cal data chunk back to device
            if (null != loPt && null != hiPt)
            {
                CalData00 cdx = new CalData00();
                cdx.offset = 0.0;
                cdx.gain = 1.0;
                cdx.ptLo = loPt.Value;
                cdx.ptHi = hiPt.Value;
                cdx.mvCode = mvCode;
                cdx.timestamp = new DateTime(2000, 01, 01);     //-- Do not expose the factory default cal time stamp

                writeCustomerCalData(device, mvCode, cdx);
            }
        }

        protected override void writeCustomerCalData(Device device, MVCode mvCode, CalData calData)
        {
            //-- Check if customer calibration is supported by device
            DeviceE2Bus devE2 = device as DeviceE2Bus;
            if (null == devE2)
            {
                return;
            }

            // Probe type 7 and MVCode.None are refused. Eight bytes go to the class data address
            // (0x40, 0x48, 0x50 or 0x58) when CAOffsGainCfgAvail allows: signed offset times comma
            // shift, unsigned gain times 32768, then the low and high points encoded by the class
            // MV index with the comma shift as factor.
            if (7 == devE2.ProbeType)
            {
                return;     //-- This device type does not support CalData00
            }

            CalData00 cdx = null;
            if (calData is CalData00)
            {
                cdx = calData as CalData00;
            }

            if (MVCode.None == mvCode)
            {
                return;
            }

            byte addrMosfetAdjVal = 0x00;
            byte addrMosfetAdjTime = 0x00;
            // 100 for RH, temperature and ratio; absolute pressure uses 1, so its values are
            // stored unscaled.
            double commaShiftFactor = 100.0;

            MVClass mvClass = MVEnumerator.GetClass(mvCode);
            switch (mvClass)
            {
                case MVClass.RH:
                    if (IS_FLAGGED(devE2.CAOffsGainCfgAvail, 0x01))
                    {
                        addrMosfetAdjVal = 0x40;
                        commaShiftFactor = 100;
                    }
                    if (isCustomerCalibrationSupported(devE2, mvClass, true))
                    {
                        addrMosfetAdjTime = 0x83;
                    }
                    break;

                case MVClass.Temperature:
                    if (IS_FLAGGED(devE2.CAOffsGainCfgAvail, 0x02))
                    {
                        addrMosfetAdjVal = 0x48;
                        commaShiftFactor = 100;
                    }
                    if (isCustomerCalibrationSupported(devE2, mvClass, true))
                    {
                        addrMosfetAdjTime = 0x86;
                    }
                    break;

                case MVClass.Ratio:
                    if (IS_FLAGGED(devE2.CAOffsGainCfgAvail, 0x04))
                    {
                        addrMosfetAdjVal = 0x50;
                        commaShiftFactor = 100;
                    }
                    if (isCustomerCalibrationSupported(devE2, mvClass, true))
                    {
                        addrMosfetAdjTime = 0x89;
                    }
                    break;

                case MVClass.AbsPress:
                    if (IS_FLAGGED(devE2.CAOffsGainCfgAvail, 0x08))
                    {
                        addrMosfetAdjVal = 0x58;
                        commaShiftFactor = 1;
                    }
                    if (isCustomerCalibrationSupported(devE2, mvClass, true))
                    {
                        addrMosfetAdjTime = 0x8C;
                    }
                    break;
            }

            if (0x00 != addrMosfetAdjVal)
            {
                double offs = cdx.offset;
                double slop = cdx.gain;
                double ptLo = cdx.ptLo;
                double ptHi = cdx.ptHi;

                //-- Adapter version HW1.0 uses °C instead of K for temperature measurement;
                //-- Thus coefficients for temperature meas needs some kind of conversion...
                if (MVClass.Temperature == MVEnumerator.GetClass(mvCode) &&
                    8 == devE2.ProbeType &&
                    devE2.FwVerMajor < 2)
                {
                    // A gain of 1.01 with offset 0 becomes an offset of 1.01 × 273.15 − 273.15 =
                    // 2.7315; readCustomerCalData00 applies the inverse.
                    offs = (slop * 273.15 + offs) - 273.15;
                }

                IList<byte> dataBytes = new List<byte>();

                // With shift 100, offset -0.5 and gain 1.01 are stored as -50 and round(33095.68)
                // = 33096.
                ByteConverter.AppendToList((Int16)(Round(offs * commaShiftFactor)), dataBytes);
                ByteConverter.AppendToList((UInt16)(Round(slop * 32768)), dataBytes);

                double dummyF;
                byte[] addValues = new byte[2];
                int e2Index = MVCodeToE2MVIndex(device, mvCode, out dummyF);

                E2BusMeasvalDoubleToBytes(devE2, ptLo, e2Index, addValues, 0, commaShiftFactor, false);
                dataBytes.Add(addValues[0]);
                dataBytes.Add(addValues[1]);

                E2BusMeasvalDoubleToBytes(devE2, ptHi, e2Index, addValues, 0, commaShiftFactor, false);
                dataBytes.Add(addValues[0]);
                dataBytes.Add(addValues[1]);

                E2WriteBytesCustomer(device, addrMosfetAdjVal, dataBytes.ToArray());
            }

            // The class date is written when the class supports customer calibration; the shared
            // date at 0x80 follows when the global class is supported, so both may be written.
            if (0x00 != addrMosfetAdjTime && null != cdx.timestamp)
            {
                if (isCustomerCalibrationSupported(device, MVEnumerator.GetClass(mvCode), true))
                {
                    DateTime rtc = cdx.timestamp.Value;
                    byte[] dateTimeNow = new byte[3];
                    // The year is stored as year minus 2000 in one byte, the same encoding the
                    // read methods add 2000 back to.
                    dateTimeNow[0] = (byte)(rtc.Year - 2000);
                    dateTimeNow[1] = (byte)(rtc.Month);
                    dateTimeNow[2] = (byte)(rtc.Day);
                    E2WriteBytesCustomer(device, addrMosfetAdjTime, dateTimeNow);
                }
            }

            if (null != cdx.timestamp && isCustomerCalibrationSupported(device, MVClass.None, false))
            {
                DateTime rtc = cdx.timestamp.Value;
                byte[] dateTimeNow = new byte[3];
                dateTimeNow[0] = (byte)(rtc.Year - 2000);
                dateTimeNow[1] = (byte)(rtc.Month);
                dateTimeNow[2] = (byte)(rtc.Day);
                E2WriteBytesCustomer(device, (byte)0x80, dateTimeNow);
            }

            //-- Reset cacheMeasVals due to changed behavior of measvals made by changed calibration
            device.LastMeasVals = null;
        }

        protected override CalData00 readCustomerCalData00(Device device, MVCode mvCode)
        {
            // Mirror of writeCustomerCalData: reads eight bytes and divides the gain by 32768.
            // Offset and points are divided by the comma shift when it is above 1, which excludes
            // absolute pressure. Returns null for probe type 7, for classes without a data
            // address, or when the read fails.
            DeviceE2Bus devE2 = device as DeviceE2Bus;
            if (null == devE2)
            {
                return null;
            }

            CalData00 calData = null;

            if (7 == devE2.ProbeType)
            {
                return null;    //-- This device type does not support CalData00
            }

            byte addrMosfetAdjVal = 0x00;
            byte addrMosfetAdjTime = 0x00;
            double commaShiftFactor = 100.0;

            MVClass mvClass = MVEnumerator.GetClass(mvCode);
            switch (mvClass)
            {
                case MVClass.RH:
                    if (IS_FLAGGED(devE2.CAOffsGainCfgAvail, 0x01))
                    {
                        addrMosfetAdjVal = 0x40;
                        commaShiftFactor = 100;
                    }
                    if (isCustomerCalibrationSupported(devE2, mvClass, true))
                    {
                        addrMosfetAdjTime = 0x83;
                    }
                    break;

                case MVClass.Temperature:
                    if (IS_FLAGGED(devE2.CAOffsGainCfgAvail, 0x02))
                    {
                        addrMosfetAdjVal = 0x48;
                        commaShiftFactor = 100;
                    }
                    if (isCustomerCalibrationSupported(devE2, mvClass, true))
                    {
                        addrMosfetAdjTime = 0x86;
                    }
                    break;

                case MVClass.Ratio:
                    if (IS_FLAGGED(devE2.CAOffsGainCfgAvail, 0x04))
                    {
                        addrMosfetAdjVal = 0x50;
                        commaShiftFactor = 100;
                    }
                    if (isCustomerCalibrationSupported(devE2, mvClass, true))
                    {
                        addrMosfetAdjTime = 0x89;
                    }
                    break;

                case MVClass.AbsPress:
                    if (IS_FLAGGED(devE2.CAOffsGainCfgAvail, 0x08))
                    {
                        addrMosfetAdjVal = 0x58;
                        commaShiftFactor = 1;
                    }
                    if (isCustomerCalibrationSupported(devE2, mvClass, true))
                    {
                        addrMosfetAdjTime = 0x8C;
                    }
                    break;
            }

            byte[] addrValue;

            if (0x00 != addrMosfetAdjVal && E2ReadBytesCustomer(device, addrMosfetAdjVal, 8, out addrValue))
            {
                calData = new CalData00();
                calData.offset = (ByteConverter.ToInt16(addrValue, 0));
                calData.gain = (ByteConverter.ToUInt16(addrValue, 2));

                double dummyF;
                int e2Index = MVCodeToE2MVIndex(device, mvCode, out dummyF);

                // Points are decoded with factor 1 so the comma shift division below treats offset
                // and points alike; for RH a raw 1000 becomes 10.0.
                calData.ptLo = E2BusMeasvalBytesToDouble(device, e2Index, addrValue, 4, 1);
                calData.ptHi = E2BusMeasvalBytesToDouble(device, e2Index, addrValue, 6, 1);
                calData.mvCode = mvCode;

                calData.gain = (calData.gain / 32768);

                if (commaShiftFactor > 1)
                {
                    calData.offset = (calData.offset / commaShiftFactor);
                    calData.ptLo = (calData.ptLo / commaShiftFactor);
                    calData.ptHi = (calData.ptHi / commaShiftFactor);
                }

                //-- Adapter version HW1.0 uses °C instead of K for temperature measurement;
                //-- Thus coefficients for temperature meas needs some kind of conversion...
                if (MVClass.Temperature == MVEnumerator.GetClass(mvCode) &&
                    8 == devE2.ProbeType &&
                    devE2.FwVerMajor < 2)
                {
                    // Inverse of the write conversion: 2.7315 + 273.15 − 1.01 × 273.15 = 0.
                    calData.offset = (calData.offset + 273.15 - (calData.gain * 273.15));
                }
            }

            //-- Read additional timestamp of customer adjust action
            if (null != calData && 0x00 != addrMosfetAdjTime && E2ReadBytesCustomer(device, addrMosfetAdjTime, 3, out addrValue) &&
                !(0xFF == addrValue[0] || 0x55 == addrValue[0]) &&
                addrValue[1] >= 1 && addrValue[1] <= 12 &&
                addrValue[2] >= 1 && addrValue[2] <= 31)
            {
                // Unlike isCustomerCalibrated, year bytes 0x00 and 0x01 are accepted here; only
                // 0xFF and 0x55 mark an empty date. The shared date at 0x80 is read only when no
                // class date was valid.
                calData.timestamp = new DateTime(addrValue[0] + 2000, addrValue[1], addrValue[2]);
            }

            if (null != calData && null == calData.timestamp && isCustomerCalibrationSupported(device, MVClass.None, false) &&
                E2ReadBytesCustomer(device, (byte)0x80, 3, out addrValue) &&
                !(0xFF == addrValue[0] || 0x55 == addrValue[0]) &&
                addrValue[1] >= 1 && addrValue[1] <= 12 &&
                addrValue[2] >= 1 && addrValue[2] <= 31)
            {
                calData.timestamp = new DateTime(addrValue[0] + 2000, addrValue[1], addrValue[2]);
            }

            return calData;
        }

        protected override IList<MVClass> getAutoAdjustmentSupportedMVClasses(Device device)
        {
            // Only absolute pressure can auto-adjust, and only when customer memory is accessible
            // and SpCondCfgAvail bit 0x01 is set; otherwise the list is empty.
            List<MVClass> supportedAdjustmentClasses = new List<MVClass>();

            EnsureConnection(device.Port);
            DeviceE2Bus devE2 = device as DeviceE2Bus;
            if (null == devE2)
            {
                return null;
            }

            if (E2IsCustomerMemorySupported(devE2))
            {
                if (0 == (devE2.SpCondCfgAvail & 0x01))
                {
                    return supportedAdjustmentClasses;     //-- Special funcition PLR is not supported by device
                }

                supportedAdjustmentClasses.Add(MVClass.AbsPress);
            }
            return supportedAdjustmentClasses;
        }

        protected override bool isAutoAdjusting(Device device, MVClass mvClass)
        {
            // Reports true when bit 0x01 of customer byte 0xD9 is set. mvClass is not consulted,
            // and read errors count as not adjusting.
            EnsureConnection(device.Port);
            DeviceE2Bus devE2 = device as DeviceE2Bus;
            if (null == devE2)
            {
                return false;
            }

            byte[] data = null;
            if (E2IsCustomerMemorySupported(devE2))
            {
                if (0 == (devE2.SpCondCfgAvail & 0x01))
                {
                    return false;     //-- Special funcition PLR is not supported by device
                }

                try
                {
                    //-- 0xD9 SpCondCtrlVal (R/W, user)
                    if (E2ReadBytesCustomer(devE2, (byte)0xD9, 1, out data) &&
                        IS_FLAGGED(data[0], 0x01))      //-- Trigger active
                    {
                        return true;
                    }
                }
                // ReSharper disable once EmptyGeneralCatchClause
                catch { /* Ignore any occuring error */ }
            }
            return false;
        }

        protected override bool startAutoAdjustment(Device device, MVClass mvClass)
        {
            // Writes 0x01 to customer byte 0xD9; true only means the write did not throw.
            EnsureConnection(device.Port);
            DeviceE2Bus devE2 = device as DeviceE2Bus;
            if (null == devE2)
            {
                return false;
            }

            if (E2IsCustomerMemorySupported(devE2))
            {
                if (0 == (devE2.SpCondCfgAvail & 0x01))
                {
                    return false;     //-- Special funcition PLR is not supported by device
                }

                try
                {
                    //-- 0xD9 SpCondCtrlVal (R/W, user)
                    byte[] cmdValue = new byte[1];
                    cmdValue[0] = 0x01;      //-- Trigger one time
                    E2WriteBytesCustomer(devE2, (byte)0xD9, cmdValue);

                    return true;
                }
                // ReSharper disable once EmptyGeneralCatchClause
                catch { /* Ignore any occuring error */ }
            }
            // ReSharper disable once RedundantJumpStatement
            return false;
        }

        protected override IList<KeyValuePair<MVClass, double>> getMeasurementIntervals(Device device)
        {
            // One shared interval, stored at customer address 0xC6 in tenths of a second, is
            // reported for every MVClass in the XML interval list except Unknown; raw 150 gives
            // 15.0 s for each class. The list is empty when the XML lists none, customer memory or
            // bit 0x10 is missing, or the read fails.
            IList<KeyValuePair<MVClass, double>> retVal = new List<KeyValuePair<MVClass, double>>();
            IList<MeasurementIntervalData> intervalData;
            GetMeasurementIntervalsData(device, out intervalData);
            if (null == intervalData || 0 == intervalData.Count)
            {
                return retVal;      //-- Device does not support any measurement intervals
            }

            EnsureConnection(device.Port);
            DeviceE2Bus devE2 = device as DeviceE2Bus;
            if (null == devE2)
            {
                return null;
            }

            double? sharedValue = null;
            byte[] data = null;

            if (E2IsCustomerMemorySupported(devE2))
            {
                if (0 == (devE2.GenCfgAvail & 0x10))
                {
                    return retVal;     //-- This device supports only fixed measintervals
                }

                try
                {
                    //-- 0xC6 SharedSettingValue, UInt16 (R/W); Unit = seconds / 10.0
                    if (E2ReadBytesCustomer(devE2, 0xC6, 2, out data))
                    {
                        // BitConverter uses the machine's byte order, whereas
                        // setMeasurementIntervals writes the low byte first; the two agree on
                        // little-endian hosts.
                        sharedValue = BitConverter.ToUInt16(data, 0);
                        sharedValue = sharedValue / 10.0;
                    }
                }
                // ReSharper disable once EmptyGeneralCatchClause
                catch { /* Ignore any occuring error */}
            }

            // ReSharper disable once ConditionIsAlwaysTrueOrFalse
            if (null == sharedValue)
            {
                return retVal;      //-- Shared value is unsupported
            }

            foreach (MeasurementIntervalData d in intervalData)
            {
                if (MVClass.Unknown != d.MVClass)
                {
                    retVal.Add(new KeyValuePair<MVClass, double>(d.MVClass, (double)sharedValue));
                }
            }
            return retVal;
        }

        protected override bool setMeasurementIntervals(Device device, IList<KeyValuePair<MVClass, double>> measIntv)
        {
            // Each requested class with an XML entry rewrites the same shared register, so with
            // several entries the last one wins. Values are rounded to tenths: 2.5 s becomes 25,
            // bytes 0x19 and 0x00. The XML MinValue and MaxValue are not checked. A failed write
            // sets the result to false, but the loop goes on.
            IList<MeasurementIntervalData> intervalData;
            GetMeasurementIntervalsData(device, out intervalData);
            if (null == intervalData || 0 == intervalData.Count)
            {
                return false;
            }

            EnsureConnection(device.Port);
            DeviceE2Bus devE2 = device as DeviceE2Bus;
            if (null == devE2)
            {
                return false;
            }

            if (!E2IsCustomerMemorySupported(devE2))
            {
                return false;
            }

            if (0 == (devE2.GenCfgAvail & 0x10))
            {
                return false;     //-- This device supports only fixed measintervals
            }

            bool success = true;
            foreach (KeyValuePair<MVClass, double> kvp in measIntv)
            {
                MeasurementIntervalData d = intervalData.FirstOrDefault(e => e.MVClass.Equals(kvp.Key));
                if (null != d)
                {
                    double value = kvp.Value;
                    try
                    {
                        //-- 0xC6 SharedSettingValue, UInt16 (R/W); Unit = seconds / 10.0
                        UInt16 u16value = (UInt16)Round(value * 10.0);

                        byte[] word = new byte[2];
                        word[0] = (byte)((u16value >> 0) & 0xFF);
                        word[1] = (byte)((u16value >> 8) & 0xFF);
                        E2WriteBytesCustomer(devE2, (byte)0xC6, word);
                    }
                    // ReSharper disable once EmptyGeneralCatchClause
                    catch
                    {/* Ignore any occuring error */
                        success = false;
                    }
                }
            }
            return success;
        }

        protected override MultiPtCalData multiPointCalibrationInit(Device device, MVClass mvClass,
            MultiPtCalData.CalibrationTypeEnum calibrationType, int numberOfPoints, bool doNotSendCondition)
        {
            // Creates the E2 variant so multiPointCalibrationSetPoint can store addresses and
            // comma shift in it; the shared initializer does the rest.
            MultiPtCalData mpcd = new MultiPtCalDataE2Bus(device, mvClass, calibrationType, numberOfPoints);
            multiPointCalibrationInit_internal(mpcd, device, mvClass, calibrationType, numberOfPoints,
                doNotSendCondition);
            return mpcd;
        }

        protected override void multiPointCalibrationSetPoint(MultiPtCalData mpcd, int pointNumber,
            MeasValue reference, MeasValue measured, CalibrationPointType ptType)
        {
            // Maps the class to its internal code, comma shift and addresses. Unknown classes
            // throw ArgumentException. Classes without a data address throw NotSupportedException
            // unless the probe is type 7, which writes temperature and RH points as a command and
            // returns before LastCompletedPoint is updated.
            DeviceE2Bus devE2 = (DeviceE2Bus)mpcd.Device;
            MultiPtCalDataE2Bus mpcdE2Bus = (MultiPtCalDataE2Bus)mpcd;

            switch (mpcd.MVClass)
            {
                case MVClass.RH:
                    mpcd.codeInternal = MVCode.RH;
                    mpcdE2Bus.commaShiftFactor = 100.0;
                    if (IS_FLAGGED(devE2.CAOffsGainCfgAvail, 0x01))
                    {
                        mpcdE2Bus.addressData = 0x40;
                    }
                    if (isCustomerCalibrationSupported(devE2, mpcd.MVClass, true))
                    {
                        mpcdE2Bus.addressTimestamp = 0x83;
                    }
                    break;
                case MVClass.Temperature:
                    mpcd.codeInternal = MVCode.TemperatureK;
                    mpcdE2Bus.commaShiftFactor = 100.0;
                    if (IS_FLAGGED(devE2.CAOffsGainCfgAvail, 0x02))
                    {
                        mpcdE2Bus.addressData = 0x48;
                    }
                    if (isCustomerCalibrationSupported(devE2, mpcd.MVClass, true))
                    {
                        mpcdE2Bus.addressTimestamp = 0x86;
                    }
                    break;
                case MVClass.Ratio:
                    mpcd.codeInternal = MVCode.Ratio;
                    mpcdE2Bus.commaShiftFactor = 100.0;
                    if (IS_FLAGGED(devE2.CAOffsGainCfgAvail, 0x04))
                    {
                        mpcdE2Bus.addressData = 0x50;
                    }
                    if (isCustomerCalibrationSupported(devE2, mpcd.MVClass, true))
                    {
                        mpcdE2Bus.addressTimestamp = 0x89;
                    }
                    break;
                case MVClass.AbsPress:
                    mpcd.codeInternal = MVCode.AbsPress;
                    mpcdE2Bus.commaShiftFactor = 1.0;
                    if (IS_FLAGGED(devE2.CAOffsGainCfgAvail, 0x08))
                    {
                        mpcdE2Bus.addressData = 0x58;
                    }
                    if (isCustomerCalibrationSupported(devE2, mpcd.MVClass, true))
                    {
                        mpcdE2Bus.addressTimestamp = 0x8C;
                    }
                    break;
                default:
                    throw new ArgumentException("Unknown measurand for calibration!");
            }

            // Type 7 can do without a data address because it uses the calibration command
            // register at EuE 0x3D.
            if (mpcdE2Bus.addressData == 0 && 7 != devE2.ProbeType)
            {
                throw new NotSupportedException("Unsupported measurand for calibration!");
            }

            // A null measured value is replaced by a fresh reading of the internal code.
            if (null == measured)
            {
                measured = GetMeasValue(devE2, MVType.Measurand, 1, mpcd.codeInternal, MVOrigin.Any);
            }

            //-- Perform settings for device type 7 if any...
            if (7 == devE2.ProbeType)
            {
                switch (mpcd.MVClass)
                {
                    case MVClass.Temperature:
                        multiPointCalibrationSetPoint__EE07(devE2, MVCode.Temperature,
                                                            reference, measured);
                        return;

                    case MVClass.RH:
                        multiPointCalibrationSetPoint__EE07(devE2, MVCode.RH,
                                                            reference, measured);
                        return;
                }
            }

            //-- Otherwise do settings using customer calibration atomatically  ...
            if (MultiPtCalData.CalibrationTypeEnum.Trim == mpcd.CalibrationType ||
                MultiPtCalData.CalibrationTypeEnum.New == mpcd.CalibrationType)
            {
                //-- Read last cal data
                MultiPtCalData.CalType00 tpd = (MultiPtCalData.CalType00)mpcdE2Bus.CalTypeData;
                // On point 1 the CalData00 for this class in mpcd.BackupData is used when present;
                // otherwise, and on later points, it is read from the device, and the step fails
                // if neither gives one.
                tpd.lastCalData = null;

                //-- Check if CalData00 is still stored in backup data
                //-- Otherwise read current CalData00 content from device.
                if (1 == pointNumber && null != mpcd.BackupData && null != mpcd.BackupData.CalDatas)
                {
                    KeyValuePair<MVClass, CalData> lst = mpcd.BackupData.CalDatas.FirstOrDefault(x => x.Key == mpcd.MVClass);
                    if (lst.Value is CalData00)
                    {
                        tpd.lastCalData = lst.Value as CalData00;
                    }
                }

                if (null == tpd.lastCalData)
                {
                    tpd.lastCalData = readCustomerCalData00(devE2, mpcd.codeInternal);
                }

                if (null == tpd.lastCalData)
                {
                    throw new CommProtException(this, "exception.readcustomercaldata.failed");
                }
            }

            if (MultiPtCalData.CalibrationTypeEnum.Trim == mpcd.CalibrationType ||
                MultiPtCalData.CalibrationTypeEnum.New == mpcd.CalibrationType)
            {
                double offs, slop, ptLo, ptHi;
                // The shared helper computes offset, gain and the reference points from the
                // previous calibration data held in tpd.lastCalData and the given point.
                multiPointCalibrationSetPoint__CalType00_01(mpcd,
                     pointNumber, reference, measured, ptType,
                     out offs, out slop, out ptLo, out ptHi);

                CalData00 newCalData = new CalData00();
                newCalData.offset = offs;
                newCalData.gain = slop;
                newCalData.ptLo = ptLo;
                newCalData.ptHi = ptHi;
                newCalData.mvCode = mpcd.codeInternal;
                newCalData.timestamp = DateTime.Now;

                #region W R I T E  C A L  V A L S  T O  A D A P T E R

                // Scaling mirrors writeCustomerCalData so the test below uses the integers that
                // will be stored: an RH offset of 400 becomes 40000 and fails, and a gain of 2.5
                // becomes 81920 and fails. These scaled numbers are only tested; newCalData keeps
                // the unscaled values.
                slop *= 32768.0;

                //
                //-- Fix values for commaShiftFactor
                //
                if (mpcdE2Bus.commaShiftFactor > 1)
                {
                    offs *= mpcdE2Bus.commaShiftFactor;
                    ptLo *= mpcdE2Bus.commaShiftFactor;
                    ptHi *= mpcdE2Bus.commaShiftFactor;
                }

                //-- Round all values to nearest integer; -- Off and slop could pass these values to signed/unsignedint16
                offs = Round(offs);
                slop = Round(slop);

                // Accepted bounds after scaling and rounding: offset -32767..32768 and gain
                // 0..65535.
                if (offs < -32767 || offs > 32768 || slop < 0 || slop > 65535)
                {
                    throw new CommProtException(this, "exception.customer.adjustment.values.out.of.range");
                }

                // writeCustomerCalData picks its own addresses from the same capability bits, and
                // also writes the date taken from DateTime.Now.
                writeCustomerCalData(devE2, mpcd.codeInternal, newCalData);

                #endregion W R I T E  C A L  V A L S  T O  A D A P T E R
            }

            mpcd.LastCompletedPoint = pointNumber;
            // The backup taken after each completed point becomes the active data of the
            // calibration run.
            mpcd.ActiveData = backup(devE2, BackupRestoreMode.LastCalibrated);
        }

        private void multiPointCalibrationSetPoint__EE07(DeviceE2Bus devE2, MVCode codeInternal,
                                                         MeasValue reference, MeasValue measured)
        {
            // Builds a 4-byte command for EuE 0x3D: the reference times 100 as a signed word, a
            // selector for the low or high half of the range, and the same selector again. With
            // range -40..60 the midpoint is 10, so 23.5 becomes 2350 with temperature selector
            // 0x20, and 5.0 gets 0x10.
            reference.EnsureMVCode(codeInternal);
            measured.EnsureMVCode(codeInternal);

            double rangeNormMin, rangeNormMax;
            GetMeasValueRange(devE2, 0, codeInternal, RangeType.Max,
                                out rangeNormMin, out rangeNormMax);
            double rangeHalfVal = rangeNormMin + ((rangeNormMax - rangeNormMin) / 2.0);

            IList<byte> cmdBytes = new List<byte>();
            ByteConverter.AppendToList((Int16)Round(reference.Value * 100), cmdBytes);
            switch (codeInternal)
            {
                case MVCode.Temperature:
                    if (reference.Value <= rangeHalfVal)
                    {
                        cmdBytes.Add((byte)0x10);
                    }
                    else
                    {
                        cmdBytes.Add((byte)0x20);
                    }
                    break;

                case MVCode.RH:
                    if (reference.Value <= rangeHalfVal)
                    {
                        cmdBytes.Add((byte)0x01);
                    }
                    else
                    {
                        cmdBytes.Add((byte)0x02);
                    }
                    break;
            }

            // Repeats the last byte. For a code other than Temperature or RH no selector is added,
            // and the word's second byte is repeated instead.
            cmdBytes.Add(cmdBytes.Last());

            // Written with the plain write command; E2WriteBytesEuE also skips its read-back for
            // probe type 7 at address 61, which is this 0x3D register.
            bool orgUseBlockWriteWithAdapterCompare = devE2.E2UseBlockWriteWithAdapterCompare;
            devE2.E2UseBlockWriteWithAdapterCompare = false;
            E2WriteBytesEuE(devE2, 0x3D, cmdBytes.ToArray());
            devE2.E2UseBlockWriteWithAdapterCompare = orgUseBlockWriteWithAdapterCompare;
        }

        #endregion A B S T R A C T S

        #region R E S P O N S E   T I M E   C A L I B R A T I O N

        protected override IList<Jumper> getResponseTimeJumper(Device device)
        {
            // No jumpers are reported for this protocol.
            return new List<Jumper>();
        }

        #endregion R E S P O N S E   T I M E   C A L I B R A T I O N

        #region P R O T O C O L   S P E C I F I C   M E T H O D S   A N D   F U N C T I O N S

        /// <summary>
        /// Sets the list of adapter commands that must not be used for the given device.
        /// A null list clears all disabled commands.
        /// </summary>
        /// <returns></returns>
        public void SetE2AdapterDisabledCommands(Device device, IList<byte> disabledCommands)
        {
            // A direct cast, so other device types throw. Null clears the list. In this class only
            // command 0x58 is looked up in it.
            DeviceE2Bus devE2 = (DeviceE2Bus)device;
            if (null == disabledCommands)
            {
                disabledCommands = new List<byte>();
            }
            devE2.DisabledE2AdapterCommands = disabledCommands;
        }

        #region low level measvals read/write access

        private IList<MeasValue> E2ReadAllMeasValues(DeviceE2Bus devE2)
        {
            // Reads all available values with a 2000 ms timeout and no automatic retries, both set
            // back in finally. The combined 0x58 read is preferred; if it is disabled or fails,
            // each value is read through two single-byte commands. Values the status byte marks
            // invalid are dropped, and the rest share one UTC timestamp.
            MVCode[] allMeasVals = { MVCode.RH, MVCode.TemperatureK, MVCode.Ratio, MVCode.AbsPress };
            MeasValue mvTmp;
            int readAttemptCount = 3;
            IList<MeasValue> mvsResult = null;

            uint orgCmdTimeoutMSec = CmdTimeoutMSec;
            uint orgCmdTimeoutAutoRetries = CmdTimeoutAutoRetries;
            try
            {
                //-- Hardening:
                //-- Do not wait longer on actual values - rather use older ones than
                //-- generate a timeout.
                CmdTimeoutMSec = 2000;
                CmdTimeoutAutoRetries = 0;

                do
                {
                    byte availBits = (byte)(devE2.MeasValsAvail & 0x0F);
                    if (0x00 == availBits)
                    {
                        //-- No measurement available
                        return new List<MeasValue>();
                    }

                    //-- Read all measvals at once unless the adapter command (0x58) is disabled
                    if (!devE2.DisabledE2AdapterCommands.Contains((byte)0x58) &&
                        E2ReadMeasValues(devE2, availBits, out mvsResult))
                    {
                        break;
                    }

                    //-- Otherwise use legacy reading of independent MVs
                    mvsResult = new List<MeasValue>();
                    foreach (MVCode curMvCode in allMeasVals)
                    {
                        // availBits shifts right once per code, so bits 0..3 match RH,
                        // TemperatureK, Ratio and AbsPress in array order.
                        if (0x01 == (availBits & 0x01))
                        {
                            mvTmp = E2ReadMeasValue_Legacy(devE2, curMvCode);
                            if (null != mvTmp)
                            {
                                mvsResult.Add(mvTmp);
                            }
                        }
                        availBits >>= 1;
                    }

                    if (mvsResult.Count > 0)
                    {
                        //-- Remove measvals the status byte reports as invalid
                        byte statusReg = (byte)(~E2ReadStatusByte(devE2) & (devE2.MeasValsAvail & 0x0F));
                        DateTime mvcTs = DateTime.UtcNow;
                        foreach (MVCode mvc in allMeasVals)
                        {
                            MeasValue mvx = mvsResult.FirstOrDefault(v => v.Code == mvc);
                            if (null != mvx)
                            {
                                if (0x01 == (statusReg & 0x01))
                                {
                                    mvx.TimestampUtc = mvcTs;
                                }
                                else
                                {
                                    mvsResult.Remove(mvx);
                                }
                            }
                            statusReg >>= 1;
                        }
                        break;
                    }

                    // Up to three attempts in total, with a sleep of min(minimum interval, 1000)
                    // ms between them. After the last one, the empty list from the legacy read is
                    // returned.
                    readAttemptCount--;
                    if (readAttemptCount <= 0)
                    {
                        break;
                    }
                    Thread.Sleep((int)Math.Min(getMinimumMeasInterval(devE2), 1000));
                } while (true);

                return mvsResult;
            }
            finally
            {
                CmdTimeoutMSec = orgCmdTimeoutMSec;
                CmdTimeoutAutoRetries = orgCmdTimeoutAutoRetries;
            }
        }

        private MeasValue E2ReadMeasValue_Legacy(DeviceE2Bus devE2, MVCode mvCode)
        {
            // Each code has a pair of control bytes read through E2ReadByteMainCmd; the second
            // read gives the high byte. Low 0x2B and high 0x11 give 0x112B = 4395, which is 43.95
            // for RH. If either read fails, a value of 0 is returned rather than null.
            switch (mvCode)
            {
                case MVCode.RH:
                    if (!IS_FLAGGED(devE2.MeasValsAvail, 0x01))
                    {
                        return null;
                    }
                    break;

                case MVCode.TemperatureK:
                    if (!IS_FLAGGED(devE2.MeasValsAvail, 0x02))
                    {
                        return null;
                    }
                    break;

                case MVCode.Ratio:
                    if (!IS_FLAGGED(devE2.MeasValsAvail, 0x04))
                    {
                        return null;
                    }
                    break;

                case MVCode.AbsPress:
                    if (!IS_FLAGGED(devE2.MeasValsAvail, 0x08))
                    {
                        return null;
                    }
                    break;
            }

            byte dvReading1 = 0x00;
            byte dvReading2 = 0x00;
            switch (mvCode)
            {
                case MVCode.RH:
                    dvReading1 = 0x81;
                    dvReading2 = 0x91;
                    break;
                case MVCode.TemperatureK:
                    dvReading1 = 0xA1;
                    dvReading2 = 0xB1;
                    break;
                case MVCode.Ratio:
                    dvReading1 = 0xC1;
                    dvReading2 = 0xD1;
                    break;
                case MVCode.AbsPress:
                    dvReading1 = 0xE1;
                    dvReading2 = 0xF1;
                    break;
            }

            byte[] valueBytes1, valueBytes2;
            ushort e2val = 0;
            if (E2ReadByteMainCmd(devE2, dvReading1, out valueBytes1) &&
                E2ReadByteMainCmd(devE2, dvReading2, out valueBytes2))
            {
                e2val = valueBytes2[0];
                e2val *= 256;
                e2val += valueBytes1[0];
            }

            return new MeasValue(mvCode, MVOrigin.Measured, E2MeasValWord2Float(devE2, mvCode, e2val), false);
        }

        private double E2MeasValWord2Float(DeviceE2Bus devE2, MVCode mvCode, ushort wE2Value)
        {
            double retVal = double.NaN;
            // Fixed divisors of the single-value readout: RH and TemperatureK divide by 100, Ratio
            // by 1000, and AbsPress is taken as is; other codes give NaN.
            switch (mvCode)
            {
                case MVCode.RH:
                    retVal = wE2Value / 100.0;
                    break;
                case MVCode.TemperatureK:
                    retVal = wE2Value / 100.0;
                    break;
                case MVCode.Ratio:
                    retVal = wE2Value / 1000.0;
                    break;
                case MVCode.AbsPress:
                    retVal = (double)wE2Value;
                    break;
            }
            return retVal;
        }

        private byte E2ReadStatusByte(DeviceE2Bus devE2)
        {
            byte[] valueBytes;
            // Control 0x71. A failed read returns 0xFF, which E2ReadAllMeasValues, working with
            // the complement, treats as every value invalid.
            if (!E2ReadByteMainCmd(devE2, 0x71, out valueBytes))
            {
                return 0xFF;
            }
            return valueBytes[0];
        }

        protected bool IS_FLAGGED(byte value, byte mask)
        {
            // True only when every bit of mask is set in value: 0x05 with mask 0x04 is true and
            // with mask 0x06 false. A mask of 0 is always true.
            return mask == ((int)value & (int)mask);
        }

        #endregion low level measvals read/write access

        #region basic functions

        public bool E2ReadAdapterVersion(string port)
        {
            // Waits 200 ms, then sends 0x5A with no device, a 300 ms timeout and no automatic
            // retries. A valid reply is an ACK with exactly three bytes starting with 0x00, whose
            // bytes 1 and 2 become the version. An IOException returns false at once.
            EnsureConnection(port);

            byte[] response = null;

            EE31Result res = EE31Result.Nothing;
            Thread.Sleep(200);

            uint orgCmdTimeoutMSec = CmdTimeoutMSec;
            uint orgCmdTimeoutAutoRetries = CmdTimeoutAutoRetries;
            CmdTimeoutMSec = 300;
            CmdTimeoutAutoRetries = 0;

            try
            {
                res = SendCmd(null, (byte)0x5A, null, out response);
            }
            catch (System.IO.IOException)
            {
                //-- Don't retry if cable is unplugged...
                return false;
            }
            catch (System.Exception)
            {
            }
            CmdTimeoutMSec = orgCmdTimeoutMSec;
            CmdTimeoutAutoRetries = orgCmdTimeoutAutoRetries;

            if (EE31Result.ACK == res &&
                3 == response.Length &&
                0x00 == response[0])
            {
                E2AdapterVersionMajor = response[1];
                E2AdapterVersionMinor = response[2];
                return true;
            }

            return false;
        }

        public bool E2SetAdapterSpeed(string port, int frequency)
        {
            EnsureConnection(port);
            // Accepts 350..12750 and sends frequency / 50 as one truncated byte: 2000 gives 40,
            // 2030 gives 40, 12750 gives 255, and 350 gives 7. Out-of-range values return false
            // without sending.
            if (frequency < 350 || frequency > 12750)
            {
                return false;
            }

            IList<byte> cmdData = new List<byte>();
            cmdData.Add((byte)(frequency / 50));

            byte[] response = null;
            EE31Result res = EE31Result.Nothing;
            try
            {
                res = SendCmd(null, (byte)0x54, cmdData.ToArray(), out response);
                if (EE31Result.ACK == res)
                {
                    return true;
                }
            }
            catch (System.IO.IOException)
            {
                return false;
            }
            catch (System.Exception)
            {
            }
            return false;
        }

        public bool E2SetAdapterVoltage(string port, double voltage)
        {
            EnsureConnection(port);
            // Accepts 0..9. Below 6 the byte is voltage / 0.0234 truncated, so 5.0 gives 213. From
            // 6 upward the quotient would exceed 255 (6 / 0.0234 ≈ 256.4), so 0xFF is sent
            // instead.
            if (voltage < 0 || voltage > 9)
            {
                return false;
            }

            IList<byte> cmdData = new List<byte>();
            if (voltage >= 6.0)
            {
                cmdData.Add(0xFF);
            }
            else
            {
                cmdData.Add((byte)(voltage / 0.0234));
            }

            byte[] response = null;
            EE31Result res = EE31Result.Nothing;
            try
            {
                res = SendCmd(null, (byte)0x52, cmdData.ToArray(), out response);
                if (EE31Result.ACK == res)
                {
                    return true;
                }
            }
            catch (System.IO.IOException)
            {
                //-- Do not retry if cable is not connected
                return false;
            }
            catch (System.Exception)
            {
            }
            return false;
        }

        public bool E2ReadMeasValues(Device device, byte availBits, out IList<MeasValue> mvList)
        {
            mvList = null;
            DeviceE2Bus devE2 = device as DeviceE2Bus;
            if (null == devE2)
            {
                return false;
            }

            byte[] response = null;
            EE31Result res = EE31Result.Nothing;

            // Requests the slots whose mask is 0 or fully set in availBits and puts the slot bits
            // in the high nibble. The last parameter is the minimum measurement interval divided
            // by 10, as a byte. An IOException is rethrown.
            byte requestMask = 0x00;
            IDictionary<int, E2MeasValDefinition> requiredMeasMappings = new Dictionary<int, E2MeasValDefinition>();
            foreach (KeyValuePair<int, E2MeasValDefinition> kv in devE2.CfgE2MeasValDefinition)
            {
                if (0x00 == kv.Value.E2ValidityMask || IS_FLAGGED(availBits, kv.Value.E2ValidityMask))
                {
                    switch (kv.Key)
                    {
                        case 1:
                            requestMask |= 0x01;
                            break;

                        case 2:
                            requestMask |= 0x02;
                            break;

                        case 3:
                            requestMask |= 0x04;
                            break;

                        case 4:
                            requestMask |= 0x08;
                            break;
                    }
                    // Renumbering makes position n the nth value in the reply: with slots 1 and 3
                    // requested, slot 3 becomes position 2 and is read from bytes 3..4.
                    requiredMeasMappings.Add(requiredMeasMappings.Count() + 1, kv.Value);
                }
            }
            // Slots 1 and 2 set bits 0x03, which become 0x30 after the shift.
            requestMask = (byte)(requestMask << 4);

            uint orgCmdTimeoutMSec = CmdTimeoutMSec;
            uint orgCmdTimeoutAutoRetries = CmdTimeoutAutoRetries;
            CmdTimeoutMSec = 2000;
            CmdTimeoutAutoRetries = 0;
            try
            {
                res = SendCmd(device, (byte)0x58, new byte[] { 
                                            0x00,       
                                            requestMask, 
                                            (byte)((this.getMinimumMeasInterval(device)) / 10) }, out response);
            }
            catch (System.IO.IOException)
            {
                //-- Do not retry but quit on communication error
                throw;
            }
            catch (System.Exception)
            {
            }
            CmdTimeoutMSec = orgCmdTimeoutMSec;
            CmdTimeoutAutoRetries = orgCmdTimeoutAutoRetries;

            // The reply is 0x00, n words and one status byte, so its length is even. A length of 6
            // holds two values at bytes 1..2 and 3..4 and the status at byte 5.
            if (EE31Result.ACK == res &&
                2 <= response.Length &&
                0 == (response.Length % 2) &&
                0x00 == response[0])
            {
                int maxSupportedValues = (response.Length - 2) / 2;
                // Status bits are active low: a slot is valid when its mask bits are set in
                // ~status & availBits.
                byte statusBits = (byte)((~response[response.Length - 1]) & availBits);

                mvList = new List<MeasValue>();
                foreach (KeyValuePair<int, E2MeasValDefinition> meas in requiredMeasMappings)
                {
                    int e2ValueByteOffset = (meas.Key - 1);
                    // Returns false, leaving mvList partly filled, when the reply holds fewer
                    // values than requested.
                    if (e2ValueByteOffset >= maxSupportedValues)
                    {
                        return false;
                    }

                    if (0x00 == meas.Value.E2ValidityMask || IS_FLAGGED(statusBits, meas.Value.E2ValidityMask))
                    {
                        double valNorm = E2BusMeasvalBytesToDouble(devE2, meas.Value.MVIndex, response, 1 + e2ValueByteOffset * 2, meas.Value.MVFactor, false);
                        MeasValue mv = new MeasValue(meas.Value.MVCode, MVOrigin.Measured, valNorm, false);
                        if (null != mv)
                        {
                            mvList.Add(mv);
                        }
                    }
                }
                return true;
            }
            return false;
        }

        public bool E2ReadMeasValues(Device device, byte bitsReqMeasVals, out ushort[] measVals, out byte status)
        {
            // Same 0x58 request with a caller-given mask shifted into the high nibble. It returns
            // raw unsigned words and the status byte without validity filtering; status stays 0xFF
            // on failure.
            byte[] response = null;
            EE31Result res = EE31Result.Nothing;
            measVals = null;
            status = 0xFF;

            bitsReqMeasVals <<= 4;
            uint orgCmdTimeoutMSec = CmdTimeoutMSec;
            uint orgCmdTimeoutAutoRetries = CmdTimeoutAutoRetries;
            CmdTimeoutMSec = 2000;
            CmdTimeoutAutoRetries = 0;
            try
            {
                res = SendCmd(device, (byte)0x58, new byte[] { 
                                            0x00,       
                                            bitsReqMeasVals, 
                                            (byte)((this.getMinimumMeasInterval(device)) / 10) }, out response);
            }
            catch (System.IO.IOException)
            {
                //-- Do not retry but quit on communication error
                throw;
            }
            catch (System.Exception)
            {
            }
            CmdTimeoutMSec = orgCmdTimeoutMSec;
            CmdTimeoutAutoRetries = orgCmdTimeoutAutoRetries;

            if (EE31Result.ACK == res &&
                2 <= response.Length &&
                0 == (response.Length % 2) &&
                0x00 == response[0])
            {
                int measurandsMax = (response.Length - 2) / 2;
                measVals = new ushort[measurandsMax];
                for (int idx = 0; idx < measurandsMax; idx++)
                {
                    measVals[idx] = ByteConverter.ToUInt16(response, 1 + idx * 2);
                }
                status = response[response.Length - 1];
                return true;
            }

            return false;
        }

        public bool E2ReadByteMainCmd(Device device, byte ctrl, out byte[] data)
        {
            // Sends 0x51 with one control byte. A valid reply is exactly two bytes starting with
            // 0x00, and only the second byte is returned. A TimeoutException returns false; other
            // exceptions, such as IOException, reach the caller.
            data = null;

            byte[] response = null;
            try
            {
                if (EE31Result.ACK != SendCmd(device, (byte)0x51, new byte[] { ctrl }, out response))
                {
                    return false;
                }
            }
            catch (TimeoutException)
            {
                //-- Do not retry but quit on timeout
                return false;
            }

            if (2 != response.Length || 0x00 != response[0])
            {
                return false;
            }

            data = new byte[response.Length - 1];
            Array.Copy(response, 1, data, 0, response.Length - 1);
            return true;
        }

        public bool E2ReadBytesCustomer(Device device, byte addr, int cnt, out byte[] data)
        {
            // Reads cnt bytes with command 0x55, first parameter 0x51, in chunks of at most 64,
            // with two attempts per chunk. A reply must hold one leading byte plus exactly the
            // chunk. cnt 100 at 0xA0 reads 64 bytes at 0xA0, then 36 at 0xE0. A failed chunk
            // returns false; cnt 0 returns an empty array and true.
            data = null;
            byte[] response = null;

            //-- Optionally poll status register here, which recovers/deblocks EEProm read in some cases
            if (XmlExtension.GetAttributeAsBool(device.XmlDataDeviceCfg,
                                                    "ReadBytesCustomerRequestStatusByte", "//CommProt/E2Bus", false))
            {
                E2ReadStatusByte((DeviceE2Bus)device);
            }

            int addrIdx = addr;
            int cntIdx = cnt;
            data = new byte[cnt];
            while (cntIdx > 0)
            {
                byte cnt_rest = (byte)((cntIdx > 64) ? 64 : cntIdx);

                uint orgCmdTimeoutMSec = CmdTimeoutMSec;
                uint orgCmdTimeoutAutoRetries = CmdTimeoutAutoRetries;
                // The timeout grows with chunk size by a factor of 1 + n/16: a 1000 ms base
                // becomes 5000 ms for 64 bytes and 2000 ms for 16.
                CmdTimeoutMSec = (uint)((double)CmdTimeoutMSec * (1.0 + ((double)cnt_rest / 16.0)));
                CmdTimeoutAutoRetries = 0;

                bool cmd_succ = false;
                for (int cmd_ent = 2; !cmd_succ && cmd_ent > 0; cmd_ent--)
                {
                    try
                    {
                        if (EE31Result.ACK == SendCmd(device, (byte)0x55, new byte[] {
                                                                        (byte)0x51,
                                                                        (byte)addrIdx, 
                                                                        cnt_rest
                                                                     }, out response)
                            && cnt_rest == response.Length - 1
                        )
                        {
                            cmd_succ = true;
                        }
                    }
                    // ReSharper disable once EmptyGeneralCatchClause
                    catch
                    {   /* ignore exceptions for this nested scope */
                    }
                }
                CmdTimeoutMSec = orgCmdTimeoutMSec;
                CmdTimeoutAutoRetries = orgCmdTimeoutAutoRetries;

                if (!cmd_succ)
                {
                    return false;
                }

                // The leading reply byte is skipped; the destination offset is the distance from
                // the start address.
                Array.Copy(response, 1, data, (byte)(addrIdx - addr), response.Length - 1);

                cntIdx -= cnt_rest;
                addrIdx += cnt_rest;
            }
            return true;
        }

        public void E2WriteBytesCustomer(Device device, byte addr, byte[] data)
        {
            E2WriteBytesCustomer(device, addr, data, data.Length);
        }

        public void E2WriteBytesCustomer(Device device, byte addr, byte[] data, int cnt)
        {
            // Writes in chunks of up to 64 bytes. It uses 0x56 with parameters 0x10, address and
            // the pre-write wait, or, when compare is on and WmsaPwd is nonzero, 0x57 with 0x02
            // and the password appended. A failed chunk throws CommProtException.
            if (data.Length < cnt)
            {
                throw new CommProtException(this, "E2WriteBytesCustomer: data.Length < cnt!");
            }

            // WaitTimePreWriteMSec, default 80, is cast to a byte, so configured values above 255
            // wrap.
            byte waitTimePreWriteMS = (byte)XmlExtension.GetAttributeAsInt32(device.XmlDataDeviceCfg,
                                                    "WaitTimePreWriteMSec", "//CommProt/E2Bus", 80);

            DeviceE2Bus devE2 = device as DeviceE2Bus;
            if (null == devE2)
            {
                return;
            }
            byte writeCmd = 0x56;
            int addrIdx = addr;
            int cntIdx = cnt;
            while (cntIdx > 0)
            {
                byte cnt_rest = (byte)((cntIdx > 64) ? 64 : cntIdx);
                IList<byte> cmdData = new List<byte>();
                cmdData.Add((byte)0x10);
                cmdData.Add((byte)addrIdx);
                cmdData.Add(waitTimePreWriteMS);

                //--
                //-- ADAPTER-COMPARE-SUPPORT
                //--
                if (devE2.E2UseBlockWriteWithAdapterCompare && 0x00 != ((DeviceE2Bus)device).WmsaPwd)
                {
                    writeCmd = 0x57;
                    cmdData.Add((byte)0x02);
                    cmdData.Add(((DeviceE2Bus)device).WmsaPwd);
                }

                for (int datIdx = 0; datIdx < cnt_rest; datIdx++)
                {
                    cmdData.Add(data[addrIdx - addr + datIdx]);
                }

                uint orgCmdTimeoutMSec = CmdTimeoutMSec;
                uint orgCmdTimeoutAutoRetries = CmdTimeoutAutoRetries;
                // Timeout = base × (1 + n/16) × 3 × max(wait, 80)/80, so 1000 ms, 64 bytes and
                // wait 80 give 15000 ms.
                CmdTimeoutMSec = (uint)((double)CmdTimeoutMSec * (1.0 + ((double)cnt_rest / 16.0)) * 3.0 * (Math.Max(waitTimePreWriteMS, (byte)80) / 80.0));
                CmdTimeoutAutoRetries = 0;

                bool cmd_success = true;
                try
                {
                    byte[] response;
                    if (EE31Result.ACK != SendCmd(devE2, (byte)writeCmd, cmdData.ToArray(), out response))
                    {
                        // A non-ACK reply starting with 0xFF gets exactly one resend; any other
                        // non-ACK reply fails the chunk.
                        if (null != response && response.Length > 0 && 0xFF == response[0])
                        {
                            if (EE31Result.ACK != SendCmd(devE2, (byte)writeCmd, cmdData.ToArray(), out response))
                            {
                                cmd_success = false;
                            }
                        }
                        else
                        {
                            cmd_success = false;
                        }
                    }
                }
                catch (TimeoutException)
                {
                    cmd_success = false;
                }
                finally
                {
                    CmdTimeoutMSec = orgCmdTimeoutMSec;
                    CmdTimeoutAutoRetries = orgCmdTimeoutAutoRetries;
                }

                if (!cmd_success)
                {
                    throw new CommProtException(this, "E2WriteBytesCustomer: SendCmd failed!");
                }

                cntIdx -= cnt_rest;
                addrIdx += cnt_rest;
            }

            //--
            //-- ADAPTER-COMPARE-SUPPORT
            //-- 
            //-- Without adapter compare the written data is read back and verified
            if (!devE2.E2UseBlockWriteWithAdapterCompare)
            {
                // Without the compare flag, all cnt bytes are read back and compared. With the
                // flag set but WmsaPwd 0, the plain command was used and no read-back follows.
                byte[] rmatch;
                bool valverify = E2ReadBytesCustomer(device, addr, cnt, out rmatch);
                if (!valverify || !data.SequenceEqual(rmatch))
                {
                    throw new CommProtException(this, "E2WriteBytesCustomer: Verify failed!");
                }
            }
        }

        public bool E2ReadBytesOutputArea(Device device, byte addr, int cnt, out byte[] data)
        {
            // Same chunked read as E2ReadBytesCustomer with first parameter 0x61. Address 0 holds
            // the area size and block data starts at address 1.
            data = null;
            byte[] response = null;

            //-- Optionally poll status register here, which recovers/deblocks EEProm read in some cases
            if (XmlExtension.GetAttributeAsBool(device.XmlDataDeviceCfg,
                                                    "ReadBytesOutputAreaRequestStatusByte", "//CommProt/E2Bus", false))
            {
                E2ReadStatusByte((DeviceE2Bus)device);
            }

            int addrIdx = addr;
            int cntIdx = cnt;
            data = new byte[cnt];
            while (cntIdx > 0)
            {
                byte cnt_rest = (byte)((cntIdx > 64) ? 64 : cntIdx);

                uint orgCmdTimeoutMSec = CmdTimeoutMSec;
                uint orgCmdTimeoutAutoRetries = CmdTimeoutAutoRetries;
                CmdTimeoutMSec = (uint)((double)CmdTimeoutMSec * (1.0 + ((double)cnt_rest / 16.0)));
                CmdTimeoutAutoRetries = 0;

                bool cmd_succ = false;
                for (int cmd_ent = 2; !cmd_succ && cmd_ent > 0; cmd_ent--)
                {
                    try
                    {
                        if (EE31Result.ACK == SendCmd(device, (byte)0x55, new byte[] {
                                                                        (byte)0x61,
                                                                        (byte)addrIdx, 
                                                                        cnt_rest
                                                                     }, out response)
                            && cnt_rest == response.Length - 1
                        )
                        {
                            cmd_succ = true;
                        }
                    }
                    // ReSharper disable once EmptyGeneralCatchClause
                    catch
                    {   /* ignore exceptions for this nested scope */
                    }
                }
                CmdTimeoutMSec = orgCmdTimeoutMSec;
                CmdTimeoutAutoRetries = orgCmdTimeoutAutoRetries;

                if (!cmd_succ)
                {
                    return false;
                }

                Array.Copy(response, 1, data, (byte)(addrIdx - addr), response.Length - 1);

                cntIdx -= cnt_rest;
                addrIdx += cnt_rest;
            }
            return true;
        }

        public void E2WriteBytesOutputArea(Device device, byte addr, byte[] data)
        {
            E2WriteBytesOutputArea(device, addr, data, data.Length);
        }

        public void E2WriteBytesOutputArea(Device device, byte addr, byte[] data, int cnt)
        {
            // Same as E2WriteBytesCustomer with first parameter 0x20, except that the compare
            // command depends on the flag alone and the stored WmsaPwd, possibly 0, is appended.
            if (data.Length < cnt)
            {
                throw new CommProtException(this, "E2WriteBytesOutputArea: data.Length < cnt!");
            }

            byte waitTimePreWriteMS = (byte)XmlExtension.GetAttributeAsInt32(device.XmlDataDeviceCfg,
                                                    "WaitTimePreWriteMSec", "//CommProt/E2Bus", 80);

            DeviceE2Bus devE2 = device as DeviceE2Bus;
            if (null == devE2)
            {
                return;
            }
            byte writeCmd = 0x56;
            int addrIdx = addr;
            int cntIdx = cnt;
            while (cntIdx > 0)
            {
                byte cnt_rest = (byte)((cntIdx > 64) ? 64 : cntIdx);
                IList<byte> cmdData = new List<byte>();
                cmdData.Add((byte)0x20);
                cmdData.Add((byte)addrIdx);
                cmdData.Add(waitTimePreWriteMS);

                //--
                //-- ADAPTER-COMPARE-SUPPORT
                //--
                if (devE2.E2UseBlockWriteWithAdapterCompare)
                {
                    writeCmd = 0x57;
                    cmdData.Add((byte)0x02);
                    cmdData.Add(((DeviceE2Bus)device).WmsaPwd);
                }

                for (int datIdx = 0; datIdx < cnt_rest; datIdx++)
                {
                    cmdData.Add(data[addrIdx - addr + datIdx]);
                }

                uint orgCmdTimeoutMSec = CmdTimeoutMSec;
                uint orgCmdTimeoutAutoRetries = CmdTimeoutAutoRetries;
                CmdTimeoutMSec = (uint)((double)CmdTimeoutMSec * (1.0 + ((double)cnt_rest / 16.0)) * 3.0 * (Math.Max(waitTimePreWriteMS, (byte)80) / 80.0));
                CmdTimeoutAutoRetries = 0;

                bool cmd_success = true;
                try
                {
                    byte[] response;
                    if (EE31Result.ACK != SendCmd(device, (byte)writeCmd, cmdData.ToArray(), out response))
                    {
                        if (null != response && response.Length > 0 && 0xFF == response[0])
                        {
                            if (EE31Result.ACK != SendCmd(device, (byte)writeCmd, cmdData.ToArray(), out response))
                            {
                                cmd_success = false;
                            }
                        }
                        else
                        {
                            cmd_success = false;
                        }
                    }
                }
                catch (TimeoutException)
                {
                    cmd_success = false;
                }
                finally
                {
                    CmdTimeoutMSec = orgCmdTimeoutMSec;
                    CmdTimeoutAutoRetries = orgCmdTimeoutAutoRetries;
                }

                if (!cmd_success)
                {
                    throw new CommProtException(this, "E2WriteBytesOutputArea: SendCmd failed!");
                }

                cntIdx -= cnt_rest;
                addrIdx += cnt_rest;
            }

            //--
            //-- ADAPTER-COMPARE-SUPPORT
            //-- 
            //-- Without adapter compare the written data is read back and verified
            if (!devE2.E2UseBlockWriteWithAdapterCompare)
            {
                byte[] rmatch;
                bool valverify = E2ReadBytesOutputArea(device, addr, cnt, out rmatch);
                if (!valverify || !data.SequenceEqual(rmatch))
                {
                    throw new CommProtException(this, "E2WriteBytesOutputArea: Verify failed!");
                }
            }
        }

        public bool E2ReadBytesEuE(Device device, byte addr, int cnt, out byte[] data)
        {
            // Refuses without a password; getWMSAPwd returns 0 only for a non-E2 device, or for a
            // probe type without a default when no nonzero WMSA is configured.
            byte wmsaPwd = getWMSAPwd(device);
            if (0x00 == wmsaPwd)
            {
                data = null;
                return false;
            }

            return E2ReadBytesEuE(device, wmsaPwd, addr, cnt, out data);
        }

        private bool E2ReadBytesEuE(Device device, byte pwd, byte addr, int cnt, out byte[] data)
        {
            // Sends 0x50 with 0x80, 0 and the password before reading, and tries once more after a
            // timeout. It then uses the same chunked read as the customer reader, with first
            // parameter 0x01.
            data = null;
            byte[] response = null;

            if (DiagnosticOutputsLevel > 0)
                DiagnosticMsg("E2ReadBytesEuE", "Start");


            //-- Set WMSA address pointer to access EuE area
            try
            {
                if (EE31Result.ACK != SendCmd(device, (byte)0x50, new byte[] { 
                                                                        (byte)0x80, 
                                                                        0, 
                                                                        pwd }))
                {
                    if (DiagnosticOutputsLevel > 0)
                        DiagnosticMsg("E2ReadBytesEuE", "ERROR setting WMSA password!");
                    return false;
                }
            }
            catch (TimeoutException)
            {
                if (DiagnosticOutputsLevel > 0)
                    DiagnosticMsg("E2ReadBytesEuE", "Timeout setting WMSA password!");

                //-- Perform a second attempt to access EuE area - first error may result
                //-- from empty inspection buffer
                try
                {
                    if (EE31Result.ACK != SendCmd(device, (byte)0x50, new byte[] { 
                                                                        (byte)0x80, 
                                                                        0, 
                                                                        pwd }))
                    {
                        return false;
                    }
                }
                catch (TimeoutException)
                {
                    return false;
                }
            }

            //-- Optionally poll status register here, which recovers/deblocks EEProm read in some cases
            if (XmlExtension.GetAttributeAsBool(device.XmlDataDeviceCfg,
                                                    "ReadBytesEuERequestStatusByte", "//CommProt/E2Bus", false))
            {

                if (DiagnosticOutputsLevel > 0)
                    DiagnosticMsg("E2ReadBytesEuE", "Reading status byte...");

                E2ReadStatusByte((DeviceE2Bus)device);
            }

            int addrIdx = addr;
            int cntIdx = cnt;
            data = new byte[cnt];
            while (cntIdx > 0)
            {
                byte cnt_rest = (byte)((cntIdx > 64) ? 64 : cntIdx);

                uint orgCmdTimeoutMSec = CmdTimeoutMSec;
                uint orgCmdTimeoutAutoRetries = CmdTimeoutAutoRetries;
                CmdTimeoutMSec = (uint)((double)CmdTimeoutMSec * (1.0 + ((double)cnt_rest / 16.0)));
                CmdTimeoutAutoRetries = 0;

                bool cmd_succ = false;
                for (int cmd_ent = 2; !cmd_succ && cmd_ent > 0; cmd_ent--)
                {
                    if (DiagnosticOutputsLevel > 0)
                        DiagnosticMsg("E2ReadBytesEuE", "Fetching block; address " + addrIdx + ", size " + cnt_rest + ", timeout " + CmdTimeoutMSec);

                    try
                    {
                        if (EE31Result.ACK == SendCmd(device, (byte)0x55, new byte[] {
                                                                        (byte)0x01, 
                                                                        (byte)addrIdx, 
                                                                        cnt_rest
                                                                     }, out response)
                            && cnt_rest == response.Length - 1
                        )
                        {
                            cmd_succ = true;
                        }
                    }
                    // ReSharper disable once EmptyGeneralCatchClause
                    catch
                    { /* ignore exceptions for this nested scope */
                    }
                }
                CmdTimeoutMSec = orgCmdTimeoutMSec;
                CmdTimeoutAutoRetries = orgCmdTimeoutAutoRetries;

                if (!cmd_succ)
                {
                    if (DiagnosticOutputsLevel > 0)
                        DiagnosticMsg("E2ReadBytesEuE", "Aborted!");
                    return false;
                }

                Array.Copy(response, 1, data, (byte)(addrIdx - addr), response.Length - 1);

                cntIdx -= cnt_rest;
                addrIdx += cnt_rest;
            }

            if (DiagnosticOutputsLevel > 0)
                DiagnosticMsg("E2ReadBytesEuE", "Finished successfully.");

            return true;
        }

        public void E2WriteBytesEuE(Device device, byte addr, byte[] data)
        {
            E2WriteBytesEuE(device, addr, data, data.Length);
        }

        public void E2WriteBytesEuE(Device device, byte addr, byte[] data, int cnt)
        {
            // Sends the password command once (a timeout throws), sleeps the pre-write wait, then
            // writes chunks as E2WriteBytesCustomer does, with first parameter 0x00. In compare
            // mode the stored WmsaPwd is appended, and it stays 0 when the password came from a
            // probe-type default.
            if (data.Length < cnt)
            {
                throw new CommProtException(this, "E2WriteBytesEuE: data.Length < cnt!");
            }

            byte wmsaPwd = getWMSAPwd(device);
            if (0x00 == wmsaPwd)
            {
                throw new CommProtException(this, "E2WriteBytesEuE: No WMSA pwd defined!");
            }

            //-- Set WMSA address pointer to access EuE area
            try
            {
                if (EE31Result.ACK != SendCmd(device, (byte)0x50, new byte[] { 
                                                                        (byte)0x80, 
                                                                        0, 
                                                                        wmsaPwd }))
                {
                    throw new CommProtException(this, "E2WriteBytesEuE: Send WMSA failed!");
                }
            }
            catch (TimeoutException)
            {
                //-- Do no retry but quit on timeout
                throw new CommProtException(this, "E2WriteBytesEuE: Send WMSA failed!");
            }

            //-- Wait some milliseconds...
            byte waitTimePreWriteMS = (byte)XmlExtension.GetAttributeAsInt32(device.XmlDataDeviceCfg,
                                                    "WaitTimePreWriteMSec", "//CommProt/E2Bus", 80);
            Thread.Sleep(waitTimePreWriteMS);

            DeviceE2Bus devE2 = device as DeviceE2Bus;
            if (null == devE2)
            {
                return;
            }

            byte writeCmd = 0x56;
            int addrIdx = addr;
            int cntIdx = cnt;
            while (cntIdx > 0)
            {
                byte bytesToSend = (byte)((cntIdx > 64) ? 64 : cntIdx);
                IList<byte> cmdData = new List<byte>();
                cmdData.Add((byte)0x00);
                cmdData.Add((byte)addrIdx);
                cmdData.Add(waitTimePreWriteMS);

                //--
                //-- ADAPTER-COMPARE-SUPPORT
                //--
                if (devE2.E2UseBlockWriteWithAdapterCompare)
                {
                    writeCmd = 0x57;
                    cmdData.Add((byte)0x02);
                    cmdData.Add(((DeviceE2Bus)device).WmsaPwd);
                }

                for (int datIdx = 0; datIdx < bytesToSend; datIdx++)
                {
                    cmdData.Add(data[addrIdx - addr + datIdx]);
                }

                uint orgCmdTimeoutMSec = CmdTimeoutMSec;
                uint orgCmdTimeoutAutoRetries = CmdTimeoutAutoRetries;
                CmdTimeoutMSec = (uint)((double)CmdTimeoutMSec * (1.0 + ((double)bytesToSend / 16.0)) * 3.0 * (Math.Max(waitTimePreWriteMS, (byte)80) / 80.0));
                CmdTimeoutAutoRetries = 0;

                bool cmd_success = true;
                try
                {
                    byte[] response;
                    if (EE31Result.ACK != SendCmd(device, (byte)writeCmd, cmdData.ToArray(), out response))
                    {
                        if (null != response && response.Length > 0 && 0xFF == response[0])
                        {
                            if (EE31Result.ACK != SendCmd(device, (byte)writeCmd, cmdData.ToArray(), out response))
                            {
                                cmd_success = false;
                            }
                        }
                        else
                        {
                            cmd_success = false;
                        }
                    }
                }
                catch (TimeoutException)
                {
                    cmd_success = false;
                }
                finally
                {
                    CmdTimeoutMSec = orgCmdTimeoutMSec;
                    CmdTimeoutAutoRetries = orgCmdTimeoutAutoRetries;
                }

                if (!cmd_success)
                {
                    throw new CommProtException(this, "E2WriteBytesEuE: SendCmd failed!");
                }

                cntIdx -= bytesToSend;
                addrIdx += bytesToSend;
            }

            //--
            //-- ADAPTER-COMPARE-SUPPORT
            //-- 
            //-- Without adapter compare the written data is read back and verified
            if (!devE2.E2UseBlockWriteWithAdapterCompare)
            {
                //-- Calibration command register of device type 7 cannot be read back
                if (7 == devE2.ProbeType && 61 == addr)
                    return;

                byte[] rmatch;
                bool valverify = E2ReadBytesEuE(device, addr, cnt, out rmatch);
                if (!valverify || !data.SequenceEqual(rmatch))
                {
                    throw new CommProtException(this, "E2WriteBytesEuE: Verify failed!");
                }
            }
        }

        #endregion basic functions

        #region fixed addresses, product identifier and variation

        public bool E2IsCustomerMemorySupported(Device device)
        {
            // False unless ReadFirmwareVersion found a version in customer memory. Probe type 8
            // additionally needs a version above 1.2: 1.02 fails, while 1.03 and 2.00 pass.
            DeviceE2Bus devE2 = device as DeviceE2Bus;
            if (null == devE2)
            {
                return false;
            }

            if (!devE2.FwReadOfCustMem)
            {
                return false;           //-- Device does not allow access to customer memory for this fw version
            }

            if (8 == devE2.ProbeType &&
                1 >= devE2.FwVerMajor && 2 >= devE2.FwVerMinor)
            {
                return false;           //-- FW <= 1.2 does not support user access
            }

            return true;
        }

        public bool E2IsOutputAreaMemorySupported(Device device)
        {
            // Answers from the stored size once it is known. Otherwise it checks the firmware
            // minimum for some types and customer memory access, then reads two bytes at
            // output-area address 0. A device without customer memory access returns false without
            // storing anything, so it is checked again on the next call.
            DeviceE2Bus devE2 = device as DeviceE2Bus;
            if (null == devE2)
            {
                return false;
            }

            //-- Only first read access is IO intensive;
            if (devE2.OutputAreaTotalSize >= 0x00)
            {
                if (0x00 == devE2.OutputAreaTotalSize)
                {
                    return false;       //-- No output area memory support in this device
                }
                return true;            //-- Output area memory support already known by method call
            }

            //-- These device types support output area memory only from firmware V3.1
            switch (devE2.ProbeType)
            {
                // Types 1, 16 and 160 below coded firmware 3001000 are marked as having no output
                // area.
                case 1:
                case 16:
                case 160:
                    //-- 3.001.000 means V3.1.0
                    if (devE2.FirmwareVersionCoded < 3001000)
                    {
                        devE2.OutputAreaTotalSize = 0;
                        return false;
                    }
                    break;
            }

            if (!E2IsCustomerMemorySupported(device))
            {
                return false;       //-- This device does not support access to customer memory
            }

            byte[] oaInfo;
            // Both bytes must avoid 0x00, 0xFF and 0x55; the first becomes the area size, and the
            // second is only checked.
            if (!E2ReadBytesOutputArea(device, 0x00, 2, out oaInfo) || 2 != oaInfo.Length ||
                0x00 == oaInfo[0] || 0xFF == oaInfo[0] || 0x55 == oaInfo[0] ||
                0x00 == oaInfo[1] || 0xFF == oaInfo[1] || 0x55 == oaInfo[1])
            {
                devE2.OutputAreaTotalSize = 0;
                return false;       //-- Output area does not exist in device
            }

            devE2.OutputAreaTotalSize = oaInfo[0];
            return true;
        }

        protected bool ReadDeviceType(out int devType)
        {
            // Both reads are sent with a null device, since no DeviceE2Bus exists yet during
            // identification.
            devType = 0;
            int productId = 0;

            byte[] devTypeByte;
            if (!E2ReadByteMainCmd(null, 0x11, out devTypeByte))
            {
                return false;
            }
            productId += devTypeByte[0];

            if (!E2ReadByteMainCmd(null, 0x41, out devTypeByte))
            {
                return false;
            }
            // A high byte of 0x55 or 0xFF counts as absent: 0x07 with 0xFF gives type 7.
            if (0x55 != devTypeByte[0] && 0xFF != devTypeByte[0])
            {
                productId += (devTypeByte[0]) * 256;
            }

            devType = productId;
            return true;
        }

        protected bool ReadDeviceSubType(out int devSubType)
        {
            devSubType = 0;

            byte[] devSubTypeByte;
            if (!E2ReadByteMainCmd(null, 0x21, out devSubTypeByte))
            {
                return false;
            }
            devSubType = devSubTypeByte[0];
            return true;
        }

        public bool GetSerialNumberAdressEuEMemory(Device device, bool fromFactory, out byte serNrAddress, out byte serNrLength)
        {
            // XML addresses win when both address and length are nonzero. Otherwise only factory
            // serials have fixed addresses by probe type, with length 16 except type 57, which
            // uses 12. Customer serials without XML return false.
            serNrAddress = 0x00;
            serNrLength = 16;

            DeviceE2Bus devE2 = device as DeviceE2Bus;
            if (null == devE2)
            {
                return false;
            }
            if (null != device.XmlDataDeviceCfg)
            {
                byte serAddr = 0;
                byte serMaxLen = 0;
                if (fromFactory)
                {
                    serAddr = (byte)XmlExtension.GetAttributeAsInt32(device.XmlDataDeviceCfg,
                                            "FactorySerialAddress", "//CommProt/E2Bus", 0);
                    serMaxLen = (byte)XmlExtension.GetAttributeAsInt32(device.XmlDataDeviceCfg,
                                            "FactorySerialMaxLength", "//CommProt/E2Bus", 0);
                }
                else
                {
                    serAddr = (byte)XmlExtension.GetAttributeAsInt32(device.XmlDataDeviceCfg,
                                            "CustomerSerialAddress", "//CommProt/E2Bus", 0);
                    serMaxLen = (byte)XmlExtension.GetAttributeAsInt32(device.XmlDataDeviceCfg,
                                            "CustomerSerialMaxLength", "//CommProt/E2Bus", 0);
                }

                if (0x00 != serAddr && 0x00 != serMaxLen)
                {
                    serNrAddress = serAddr;
                    serNrLength = serMaxLen;
                    return true;
                }
            }

            //-- Fixed addr
            switch (devE2.ProbeType)
            {
                case 3:
                    if (fromFactory)
                    {
                        serNrAddress = 0x70;
                        return true;
                    }
                    return false;

                case 6:
                    if (fromFactory)
                    {
                        serNrAddress = 0xC0;
                        return true;
                    }
                    return false;

                case 7:
                    if (fromFactory)
                    {
                        serNrAddress = 0x84;
                        return true;
                    }
                    return false;

                case 8:
                    if (fromFactory)
                    {
                        serNrAddress = 0x70;
                        return true;
                    }
                    return false;

                case 23:
                    if (fromFactory)
                    {
                        serNrAddress = 0x06;
                        return true;
                    }
                    return false;

                case 46:
                    if (fromFactory)
                    {
                        serNrAddress = 0xC0;
                        return true;
                    }
                    return false;

                case 57:
                    serNrLength = 12;
                    if (fromFactory)
                    {
                        serNrAddress = 0xC0;
                        return true;
                    }
                    return false;

                case 99:
                    // Type 99 uses 0xC0 when ProbeSubType / 16 is 8 and 0x06 otherwise, so subtype
                    // 0x85 gives 0xC0.
                    byte devSubType = (byte)(devE2.ProbeSubType / 16);
                    if (8 == devSubType)
                    {
                        if (fromFactory)
                        {
                            serNrAddress = 0xC0;
                            return true;
                        }
                        return false;
                    }

                    if (fromFactory)
                    {
                        serNrAddress = 0x06;
                        return true;
                    }
                    return false;

                case 1:
                case 16:
                case 60:
                case 150:
                case 160:
                case 431:
                case 441:
                case 451:
                case 471:
                    if (fromFactory)
                    {
                        serNrAddress = 0xF0;
                        return true;
                    }
                    return false;

                default:
                    return false;
            }
        }

        #endregion fixed addresses, product identifier and variation

        #region measurement substrate

        private string ReadSerialNumber(DeviceE2Bus devE2, bool fromFactory = false)
        {
            // Customer serials come from customer address 0xA0 (16 bytes) when customer memory is
            // accessible and GenCfgAvail bit 0x01 is set. Otherwise the serial is read from EuE
            // memory, using the factory address when no customer address is configured. The text
            // part is returned, or null on failure.
            EnsureConnection(devE2.Port);

            bool success = false;
            byte[] serial = null;

            if (!fromFactory && E2IsCustomerMemorySupported(devE2))
            {
                if (0 == (devE2.GenCfgAvail & 0x01))
                {
                    return null;        //-- Customer serial number is not supported by device
                }
                success = E2ReadBytesCustomer(devE2, 0xA0, 16, out serial);
            }
            else
            {
                //-- Compatibility workaround:
                //-- If no customer serial address is defined, the factory serial address is used instead
                byte serNrAddress = 0x00;
                byte serNrLength = 0;
                bool e2MemoryCoordsAvailible = GetSerialNumberAdressEuEMemory(devE2, fromFactory, out serNrAddress, out serNrLength);
                if (!e2MemoryCoordsAvailible && !fromFactory)
                {
                    // Without a configured customer address, the factory address is used for the
                    // customer serial as well.
                    e2MemoryCoordsAvailible = GetSerialNumberAdressEuEMemory(devE2, true, out serNrAddress, out serNrLength);
                }
                if (e2MemoryCoordsAvailible)
                {
                    if (3 == devE2.ProbeType)
                    {
                        success = E2ReadBytesEuE(devE2, serNrAddress, serNrLength, out serial);
                        // For probe type 3, a failed read or a first byte of 0xFF leads to a
                        // made-up serial "EE03-" followed by the 32-bit value at EuE 0x40.
                        if (!success || 0xFF == serial[0])
                        {
                            ulong eqnIndex = 0;
                            byte[] read_adr;

                            success = E2ReadBytesEuE(devE2, 0x40, 4, out read_adr);
                            if (success)
                            {
                                eqnIndex = ByteConverter.ToUInt32(read_adr, 0);

                                string idxSer = string.Format("EE03-{0}", eqnIndex);
                                serial = Encoding.ASCII.GetBytes(idxSer);
                            }
                        }
                    }
                    else
                    {
                        success = E2ReadBytesEuE(devE2, serNrAddress, serNrLength, out serial);
                    }
                }
            }

            if (!success || null == serial)
            {
                return null;
            }
            return StringHelper.ExtractStringContent(serial);
        }

        private void WriteSerialNumber(DeviceE2Bus devE2, bool fromFactory, byte[] newSerial)
        {
            // Always writes EuE memory at the address from GetSerialNumberAdressEuEMemory and
            // throws when there is none. The buffer has the slot length: "ABC" into a 12-byte slot
            // becomes three bytes and nine zeros, and longer serials are cut.
            EnsureConnection(devE2.Port);
            byte serNrAddress = 0x00;
            byte serNrLength = 0;

            bool e2MemoryCoordsAvailible = GetSerialNumberAdressEuEMemory(devE2, fromFactory, out serNrAddress, out serNrLength);
            if (!e2MemoryCoordsAvailible)
            {
                throw new CommProtException(this, "No serial number address defined!");
            }

            byte[] serial = new byte[serNrLength];        //-- Init

            Array.Copy(newSerial, serial, Math.Min(serNrLength, newSerial.Length));

            E2WriteBytesEuE(devE2, serNrAddress, serial);
        }

        private bool ReadFirmwareVersion(DeviceE2Bus devE2)
        {
            // Clears version and capability fields, then tries customer bytes 0x00/0x01; if none
            // is found there, it falls back to EuE reads by probe type. It returns false when
            // nothing applies, which makes IdentifyDevice retry and then drop the device.
            byte[] buffer;
            EnsureConnection(devE2.Port);

            devE2.FwVerMajor = 0;
            devE2.FwVerMinor = 0;
            devE2.FwReadOfCustMem = false;

            devE2.CAOffsGainCfgAvail = 0;
            devE2.CASavePtCfgAvail = 0;
            devE2.CATSGenCfgAvail = 0;
            devE2.CATSMVCfgAvail = 0;
            devE2.GenCfgAvail = 0;
            devE2.ModeCfgAvail = 0;
            devE2.SpCondCfgAvail = 0;

            //-- Query fw version from customer memory bytes 0x00 / 0x01
            if (E2ReadBytesCustomer(devE2, 0x00, 2, out buffer))
            {
                // The pairs 00 00, 55 55 and FF FF mean no version is stored in customer memory.
                if (!(0x00 == buffer[0] && 0x00 == buffer[1]) &&
                    !(0x55 == buffer[0] && 0x55 == buffer[1]) &&
                    !(0xFF == buffer[0] && 0xFF == buffer[1]))
                {
                    devE2.FwVerMajor = buffer[0];
                    devE2.FwVerMinor = buffer[1];
                    // Both parts are padded to width two, so 3 and 1 give " 3.01".
                    devE2.FirmwareVersion = string.Format("{0,2}.{1,2:00}", devE2.FwVerMajor, devE2.FwVerMinor);
                    devE2.FirmwareVersionCoded = Device.BuildFirmwareVersionCoded((UInt32)devE2.FwVerMajor, (UInt32)devE2.FwVerMinor, 0);
                    devE2.FwReadOfCustMem = true;

                    // Without customer memory access, for example probe type 8 up to 1.2, only
                    // four capability bytes are tried, and a first byte of 0xFF or 0x55 ends with
                    // success. With access, seven bytes are required and a failed read returns
                    // false.
                    if (!E2IsCustomerMemorySupported(devE2))
                    {
                        //-- Only some additional parameters are available
                        if (!E2ReadBytesCustomer(devE2, 0x03, 4, out buffer) ||
                            0xFF == buffer[0] ||
                            0x55 == buffer[0])
                        {
                            return true;
                        }
                    }
                    else if (!E2ReadBytesCustomer(devE2, 0x03, 7, out buffer))
                    {
                        return false;
                    }
                    devE2.CAOffsGainCfgAvail = buffer[0];
                    devE2.CASavePtCfgAvail = buffer[1];
                    devE2.CATSGenCfgAvail = buffer[2];
                    devE2.CATSMVCfgAvail = buffer[3];
                    // After the 4-byte read, GenCfgAvail, ModeCfgAvail and SpCondCfgAvail stay 0.
                    if (buffer.Length >= 7)
                    {
                        devE2.GenCfgAvail = buffer[4];
                        devE2.ModeCfgAvail = buffer[5];
                        devE2.SpCondCfgAvail = buffer[6];
                    }
                    return true;
                }
            }

            //-- Otherwise query fw version from EEPROM depending on device type
            if (3 == devE2.ProbeType)
            {
                if (!E2ReadBytesEuE(devE2, 0x44, 1, out buffer))
                {
                    return false;
                }

                devE2.FwVerMajor = buffer[0];
                devE2.FwVerMinor = 0;
                devE2.FirmwareVersion = string.Format("{0,2}.{1,2:00}", devE2.FwVerMajor, devE2.FwVerMinor);
                devE2.FirmwareVersionCoded = Device.BuildFirmwareVersionCoded((UInt32)devE2.FwVerMajor, (UInt32)devE2.FwVerMinor, 0);
                return true;
            }

            if (7 == devE2.ProbeType)
            {
                if (!E2ReadBytesEuE(devE2, 0x80, 4, out buffer))
                {
                    return false;
                }

                // Each of the four bytes minus 0x30 is one hex-style digit, two per part: the
                // bytes '0','1','2','0' give major 1 and minor 0x20 = 32.
                devE2.FwVerMajor = (buffer[0] - 0x30) * 16 + (buffer[1] - 0x30);
                devE2.FwVerMinor = (buffer[2] - 0x30) * 16 + (buffer[3] - 0x30);
                devE2.FirmwareVersion = string.Format("{0,2}.{1,2:00}", devE2.FwVerMajor, devE2.FwVerMinor);
                devE2.FirmwareVersionCoded = Device.BuildFirmwareVersionCoded((UInt32)devE2.FwVerMajor, (UInt32)devE2.FwVerMinor, 0);
                return true;
            }

            if (23 == devE2.ProbeType)
            {
                if (!E2ReadBytesEuE(devE2, 0x02, 4, out buffer))
                {
                    return false;
                }

                devE2.FwVerMajor = (buffer[0] - 0x30) * 16 + (buffer[1] - 0x30);
                devE2.FwVerMinor = (buffer[2] - 0x30) * 16 + (buffer[3] - 0x30);
                devE2.FirmwareVersion = string.Format("{0,2}.{1,2:00}", devE2.FwVerMajor, devE2.FwVerMinor);
                devE2.FirmwareVersionCoded = Device.BuildFirmwareVersionCoded((UInt32)devE2.FwVerMajor, (UInt32)devE2.FwVerMinor, 0);
                return true;
            }

            if (99 == devE2.ProbeType)
            {
                // Type 99 reads a version only for subtype group 1; group 8 succeeds with no
                // version, and other groups return false.
                byte devSubType = (byte)(devE2.ProbeSubType / 16);

                if (1 == devSubType)
                {
                    if (!E2ReadBytesEuE(devE2, 0x02, 4, out buffer))
                    {
                        return false;
                    }

                    devE2.FwVerMajor = (buffer[0] - 0x30) * 16 + (buffer[1] - 0x30);
                    devE2.FwVerMinor = (buffer[2] - 0x30) * 16 + (buffer[3] - 0x30);
                    devE2.FirmwareVersion = string.Format("{0,2}.{1,2:00}", devE2.FwVerMajor, devE2.FwVerMinor);
                    devE2.FirmwareVersionCoded = Device.BuildFirmwareVersionCoded((UInt32)devE2.FwVerMajor, (UInt32)devE2.FwVerMinor, 0);
                    return true;

                }
                else if (8 == devSubType)
                {
                    //-- no firmware version available
                    return true;
                }
            }

            return false;
        }

        protected override bool ReadSettingSIUS(Device device)
        {
            // E01FlagAddr and E01FlagMask come from the XML; if either is 0 the setting is not
            // configured, and the method returns true with SIUS Undefined. Otherwise one EuE byte
            // is read, with one more attempt after a timeout.
            device.SIUS = SIUSUnit.Undefined;

            EnsureConnection(device.Port);

            byte e01FlagAddr = (byte)XmlExtension.GetAttributeAsInt32(device.XmlDataDeviceCfg,
                                                        "E01FlagAddr", "//CommProt/E2Bus", 0);
            byte e01FlagMask = (byte)XmlExtension.GetAttributeAsInt32(device.XmlDataDeviceCfg,
                                                        "E01FlagMask", "//CommProt/E2Bus", 0);
            if (0x00 == e01FlagAddr || 0x00 == e01FlagMask)
            {
                return true;
            }

            byte[] eeUnit = null;
            try
            {
                if (!E2ReadBytesEuE(device, e01FlagAddr, 1, out eeUnit))
                {
                    return false;
                }
            }

            catch (TimeoutException)
            {
                //-- Second attempt... previous timeout may result from empty serial buffer
                if (!E2ReadBytesEuE(device, e01FlagAddr, 1, out eeUnit))
                {
                    return false;
                }
            }

            // US customary units only when every mask bit is set; otherwise SI.
            if (IS_FLAGGED(eeUnit[0], e01FlagMask))
            {
                device.SIUS = SIUSUnit.USCustomaryUnits;
            }
            else
            {
                device.SIUS = SIUSUnit.SI;
            }

            return true;
        }

        protected override bool WriteSettingSIUS(Device device, SIUSUnit siusUnit)
        {
            // Read-modify-write of one byte keeps the other bits: 0x5E with mask 0x04 becomes 0x5A
            // for SI and stays 0x5E for US.
            EnsureConnection(device.Port);

            byte e01FlagAddr = (byte)XmlExtension.GetAttributeAsInt32(device.XmlDataDeviceCfg,
                                                        "E01FlagAddr", "//CommProt/E2Bus", 0);
            byte e01FlagMask = (byte)XmlExtension.GetAttributeAsInt32(device.XmlDataDeviceCfg,
                                                        "E01FlagMask", "//CommProt/E2Bus", 0);
            if (0x00 == e01FlagAddr || 0x00 == e01FlagMask)
            {
                return true;
            }

            //-- Existing eeprom value is preserved - read it to keep other bits unchanged

            byte[] tmpE2Buffer = null;
            if (!E2ReadBytesEuE(device, e01FlagAddr, 1, out tmpE2Buffer))
            {
                return false;
            }

            tmpE2Buffer[0] &= (byte)~e01FlagMask;
            if (SIUSUnit.USCustomaryUnits == siusUnit)
            {
                tmpE2Buffer[0] |= e01FlagMask;
            }
            E2WriteBytesEuE(device, e01FlagAddr, tmpE2Buffer, 1);

            device.SIUS = siusUnit;
            return true;
        }

        protected byte getWMSAPwd(Device device)
        {
            // Order: the stored property, then the WMSA XML attribute, which is stored into the
            // property, then a probe-type default, which is returned but not stored. Unknown types
            // give 0.
            DeviceE2Bus devE2 = device as DeviceE2Bus;
            if (null == devE2)
            {
                return 0x00;
            }

            if (0x00 == devE2.WmsaPwd &&
                null != device.XmlDataDeviceCfg)
            {
                devE2.WmsaPwd = (byte)XmlExtension.GetAttributeAsInt32(device.XmlDataDeviceCfg,
                                                    "WMSA", "//CommProt/E2Bus", 0);
            }

            //-- A value from the configuration file takes precedence over the device type default
            if (0x00 == devE2.WmsaPwd)
            {
                // Defaults are returned without being stored, so E2WriteBytesEuE and
                // E2WriteBytesOutputArea still append a WmsaPwd of 0 in compare mode.
                switch (devE2.ProbeType)
                {
                    case 3:
                        return 0x40;

                    case 6:
                        return 0xC0;

                    case 7:
                        return 0x40;

                    case 8:
                        return 0x70;

                    case 23:
                        return 0x7F;

                    case 46:
                        return 0xC0;

                    case 57:
                        return 0xC0;

                    case 99:
                        return 0x70;

                    case 1:
                    case 16:
                    case 60:
                    case 150:
                    case 160:
                    case 431:
                    case 441:
                    case 451:
                    case 471:
                        return 0xF0;
                }
            }
            return devE2.WmsaPwd;
        }

        public MVCode E2MVIndexToMVCode(Device device, int e2MVIdx, out double factor)
        {
            // Maps an E2 MV index to a code and a divisor, and raw words are divided by that
            // factor: index 3 (factor 10) turns 235 into 23.5, and index 63 (factor 0.01) turns
            // 150 into 15000. Unknown indices give None with factor 1.
            switch (e2MVIdx)
            {
                case 1:
                    factor = 100;
                    return MVCode.Temperature;

                case 2:
                    factor = 100;
                    return MVCode.TemperatureF;

                case 3:
                    factor = 10;
                    return MVCode.Temperature;

                case 4:
                    factor = 100;
                    return MVCode.TemperatureK;

                case 5:
                    factor = 10;
                    return MVCode.TemperatureF;

                case 10:
                case 11:
                    factor = 100;
                    return MVCode.RH;

                case 20:
                    factor = 1000;
                    return MVCode.Ratio;

                case 21:
                    factor = 10;
                    return MVCode.RatioGrains;

                case 22:
                    factor = 100;
                    return MVCode.RatioPpmV;

                case 23:
                    factor = 10;
                    return MVCode.RatioPpmW;

                case 30:
                    factor = 1;
                    return MVCode.AbsPress;

                case 31:
                    factor = 1;
                    return MVCode.AbsPressPsi;

                case 32:
                    factor = 0.1;
                    return MVCode.AbsPress;

                case 33:
                    factor = 0.1;
                    return MVCode.AbsPressPsi;

                case 40:
                    factor = 100;
                    return MVCode.WaterActivity;

                case 50:
                    factor = 1;
                    return MVCode.AirVelocity;

                case 51:
                    factor = 1;
                    return MVCode.AirVelocityFpm;

                case 52:
                    factor = 100;
                    return MVCode.DewPoint;

                case 53:
                    factor = 100;
                    return MVCode.DewPointF;

                case 54:
                    factor = 100;
                    return MVCode.FrostPoint;

                case 55:
                    factor = 100;
                    return MVCode.FrostPointF;

                case 56:
                    factor = 10;
                    return MVCode.WetBulb;

                case 57:
                    factor = 10;
                    return MVCode.WetBulbF;

                case 58:
                    factor = 10;
                    return MVCode.AbsHumidity;

                case 59:
                    factor = 10;
                    return MVCode.AbsHumidityGr;

                case 60:
                    factor = 1;
                    return MVCode.AbsHumidity;

                case 61:
                    factor = 1;
                    return MVCode.AbsHumidityGr;

                case 62:
                    factor = 10;
                    return MVCode.VaporPressure;

                case 63:
                    factor = 0.01;
                    return MVCode.VaporPressurePsi;

                case 64:
                    factor = 10;
                    return MVCode.SpecificHumidity;

                case 65:
                    factor = 100;
                    return MVCode.DewPointDiff;

                case 66:
                    factor = 100;
                    return MVCode.DewPointDiffF;

                case 67:
                    factor = 10000;
                    return MVCode.MoleFraction;

                case 68:
                    factor = 100;
                    return MVCode.MassFraction;

                case 69:
                    factor = 100;
                    return MVCode.Enthalpy;

                case 70:
                    factor = 1;
                    return MVCode.Enthalpy;

                case 72:
                    factor = 100;
                    return MVCode.EnthalpyBtu;

                case 73:
                    factor = 100;
                    return MVCode.SaturationPressure;

                case 74:
                    factor = 100;
                    return MVCode.SaturationPressurePsi;

                case 75:
                    factor = 0.1;
                    return MVCode.WaterContentPpm;

                case 76:
                    factor = 1;
                    return MVCode.WaterContentPpm;

                case 79:
                    factor = 100;
                    return MVCode.AirDensity;

                case 80:
                    factor = 1;
                    return MVCode.VolumeFlow;

                case 81:
                    factor = 10;
                    return MVCode.VolumeFlowCfm;

                case 82:
                    factor = 100;
                    return MVCode.MassFlow;

                case 83:
                    factor = 1;
                    return MVCode.MassFlowLbs;

                case 84:
                    factor = 100;
                    return MVCode.StdVolumeFlow;

                case 85:
                    factor = 1;
                    return MVCode.StdVolumeFlowCfm;

                case 86:
                    factor = 10;
                    return MVCode.FlowVelocity;

                case 87:
                    factor = 10;
                    return MVCode.FlowVelocityFpm;

                case 88:
                    factor = 100;
                    return MVCode.Oxygen;

                case 89:
                    factor = 100;
                    return MVCode.OxygenPressure;

                case 90:
                    factor = 10;
                    return MVCode.Humidex;

                case 100:
                    factor = 1;
                    return MVCode.CO2;

                case 101:
                    factor = 1;
                    return MVCode.CO2Raw;

                case 104:
                    factor = 10;
                    return MVCode.CO2Avg;

                case 130:
                    factor = 100;
                    return MVCode.Voltage;

                case 131:
                    factor = 10;
                    return MVCode.Voltage;

                case 132:
                    factor = 1;
                    return MVCode.Voltage;

                case 133:
                    factor = 0.1;
                    return MVCode.Voltage;

                case 134:
                    factor = 0.01;
                    return MVCode.Voltage;

                case 153:
                    factor = 1000;
                    return MVCode.Current;

                case 154:
                    factor = 1;
                    return MVCode.Current;

                case 155:
                    factor = 0.001;
                    return MVCode.Current;

                case 159:
                    factor = 10000;
                    return MVCode.Resistance;

                case 160:
                    factor = 1;
                    return MVCode.Resistance;

                case 161:
                    factor = 0.1;
                    return MVCode.Resistance;

                case 171:
                    factor = 1e+06;
                    return MVCode.Frequency;

                case 172:
                    factor = 1000;
                    return MVCode.Frequency;

                case 173:
                    factor = 1;
                    return MVCode.Frequency;

                default:
                    factor = 1;
                    return MVCode.None;
            }
        }

        public int MVCodeToE2MVIndex(Device device, MVCode mvCode, out double factor)
        {
            int e2mvidx;

            // Candidate indices for a code are tried in order. Each must pass IsE2MVIndexSupported
            // and map back to the same code through the table, which also sets factor. For
            // Temperature with XML Unsupported="1", index 3 with factor 10 is chosen.
            switch (mvCode)
            {
                case MVCode.Temperature:
                    e2mvidx = 1;
                    if (IsE2MVIndexSupported(device, e2mvidx) &&
                        mvCode == E2MVIndexToMVCode(device, e2mvidx, out factor))
                    {
                        return e2mvidx;
                    }

                    e2mvidx = 3;
                    if (IsE2MVIndexSupported(device, e2mvidx) &&
                        mvCode == E2MVIndexToMVCode(device, e2mvidx, out factor))
                    {
                        return e2mvidx;
                    }
                    break;

                case MVCode.TemperatureF:
                    e2mvidx = 2;
                    if (IsE2MVIndexSupported(device, e2mvidx) &&
                        mvCode == E2MVIndexToMVCode(device, e2mvidx, out factor))
                    {
                        return e2mvidx;
                    }

                    e2mvidx = 5;
                    if (IsE2MVIndexSupported(device, e2mvidx) &&
                        mvCode == E2MVIndexToMVCode(device, e2mvidx, out factor))
                    {
                        return e2mvidx;
                    }
                    break;

                case MVCode.TemperatureK:
                    e2mvidx = 4;
                    if (IsE2MVIndexSupported(device, e2mvidx) &&
                        mvCode == E2MVIndexToMVCode(device, e2mvidx, out factor))
                    {
                        return e2mvidx;
                    }
                    break;

                case MVCode.RH:
                    e2mvidx = 10;
                    if (IsE2MVIndexSupported(device, e2mvidx) &&
                        mvCode == E2MVIndexToMVCode(device, e2mvidx, out factor))
                    {
                        return e2mvidx;
                    }

                    e2mvidx = 11;
                    if (IsE2MVIndexSupported(device, e2mvidx) &&
                        mvCode == E2MVIndexToMVCode(device, e2mvidx, out factor))
                    {
                        return e2mvidx;
                    }
                    break;

                case MVCode.Ratio:
                    e2mvidx = 20;
                    if (IsE2MVIndexSupported(device, e2mvidx) &&
                        mvCode == E2MVIndexToMVCode(device, e2mvidx, out factor))
                    {
                        return e2mvidx;
                    }
                    break;

                case MVCode.RatioGrains:
                    e2mvidx = 21;
                    if (IsE2MVIndexSupported(device, e2mvidx) &&
                        mvCode == E2MVIndexToMVCode(device, e2mvidx, out factor))
                    {
                        return e2mvidx;
                    }
                    break;

                // RatioPpmV and WaterActivity return their index without the support check.
                case MVCode.RatioPpmV:
                    factor = 100.0;
                    return 22;

                case MVCode.RatioPpmW:
                    e2mvidx = 23;
                    if (IsE2MVIndexSupported(device, e2mvidx) &&
                        mvCode == E2MVIndexToMVCode(device, e2mvidx, out factor))
                    {
                        return e2mvidx;
                    }
                    break;

                case MVCode.AbsPress:
                    e2mvidx = 30;
                    if (IsE2MVIndexSupported(device, e2mvidx) &&
                        mvCode == E2MVIndexToMVCode(device, e2mvidx, out factor))
                    {
                        return e2mvidx;
                    }

                    e2mvidx = 32;
                    if (IsE2MVIndexSupported(device, e2mvidx) &&
                        mvCode == E2MVIndexToMVCode(device, e2mvidx, out factor))
                    {
                        return e2mvidx;
                    }
                    break;

                case MVCode.AbsPressPsi:
                    e2mvidx = 31;
                    if (IsE2MVIndexSupported(device, e2mvidx) &&
                        mvCode == E2MVIndexToMVCode(device, e2mvidx, out factor))
                    {
                        return e2mvidx;
                    }

                    e2mvidx = 33;
                    if (IsE2MVIndexSupported(device, e2mvidx) &&
                        mvCode == E2MVIndexToMVCode(device, e2mvidx, out factor))
                    {
                        return e2mvidx;
                    }
                    break;

                case MVCode.WaterActivity:
                    factor = 100.0;
                    return 40;

                case MVCode.AirVelocity:
                    e2mvidx = 50;
                    if (IsE2MVIndexSupported(device, e2mvidx) &&
                        mvCode == E2MVIndexToMVCode(device, e2mvidx, out factor))
                    {
                        return e2mvidx;
                    }
                    break;

                case MVCode.AirVelocityFpm:
                    e2mvidx = 51;
                    if (IsE2MVIndexSupported(device, e2mvidx) &&
                        mvCode == E2MVIndexToMVCode(device, e2mvidx, out factor))
                    {
                        return e2mvidx;
                    }
                    break;

                case MVCode.DewPoint:
                    e2mvidx = 52;
                    if (IsE2MVIndexSupported(device, e2mvidx) &&
                        mvCode == E2MVIndexToMVCode(device, e2mvidx, out factor))
                    {
                        return e2mvidx;
                    }
                    break;

                case MVCode.DewPointF:
                    e2mvidx = 53;
                    if (IsE2MVIndexSupported(device, e2mvidx) &&
                        mvCode == E2MVIndexToMVCode(device, e2mvidx, out factor))
                    {
                        return e2mvidx;
                    }
                    break;

                case MVCode.FrostPoint:
                    e2mvidx = 54;
                    if (IsE2MVIndexSupported(device, e2mvidx) &&
                        mvCode == E2MVIndexToMVCode(device, e2mvidx, out factor))
                    {
                        return e2mvidx;
                    }
                    break;

                case MVCode.FrostPointF:
                    e2mvidx = 55;
                    if (IsE2MVIndexSupported(device, e2mvidx) &&
                        mvCode == E2MVIndexToMVCode(device, e2mvidx, out factor))
                    {
                        return e2mvidx;
                    }
                    break;

                case MVCode.WetBulb:
                    e2mvidx = 56;
                    if (IsE2MVIndexSupported(device, e2mvidx) &&
                        mvCode == E2MVIndexToMVCode(device, e2mvidx, out factor))
                    {
                        return e2mvidx;
                    }
                    break;

                case MVCode.WetBulbF:
                    e2mvidx = 57;
                    if (IsE2MVIndexSupported(device, e2mvidx) &&
                        mvCode == E2MVIndexToMVCode(device, e2mvidx, out factor))
                    {
                        return e2mvidx;
                    }
                    break;

                case MVCode.AbsHumidity:
                    e2mvidx = 58;
                    if (IsE2MVIndexSupported(device, e2mvidx) &&
                        mvCode == E2MVIndexToMVCode(device, e2mvidx, out factor))
                    {
                        return e2mvidx;
                    }

                    e2mvidx = 60;
                    if (IsE2MVIndexSupported(device, e2mvidx) &&
                        mvCode == E2MVIndexToMVCode(device, e2mvidx, out factor))
                    {
                        return e2mvidx;
                    }
                    break;

                case MVCode.AbsHumidityGr:
                    e2mvidx = 59;
                    if (IsE2MVIndexSupported(device, e2mvidx) &&
                        mvCode == E2MVIndexToMVCode(device, e2mvidx, out factor))
                    {
                        return e2mvidx;
                    }

                    e2mvidx = 61;
                    if (IsE2MVIndexSupported(device, e2mvidx) &&
                        mvCode == E2MVIndexToMVCode(device, e2mvidx, out factor))
                    {
                        return e2mvidx;
                    }
                    break;

                case MVCode.VaporPressure:
                    e2mvidx = 62;
                    if (IsE2MVIndexSupported(device, e2mvidx) &&
                        mvCode == E2MVIndexToMVCode(device, e2mvidx, out factor))
                    {
                        return e2mvidx;
                    }
                    break;

                case MVCode.VaporPressurePsi:
                    e2mvidx = 63;
                    if (IsE2MVIndexSupported(device, e2mvidx) &&
                        mvCode == E2MVIndexToMVCode(device, e2mvidx, out factor))
                    {
                        return e2mvidx;
                    }
                    break;

                case MVCode.SpecificHumidity:
                    e2mvidx = 64;
                    if (IsE2MVIndexSupported(device, e2mvidx) &&
                        mvCode == E2MVIndexToMVCode(device, e2mvidx, out factor))
                    {
                        return e2mvidx;
                    }
                    break;

                case MVCode.DewPointDiff:
                    e2mvidx = 65;
                    if (IsE2MVIndexSupported(device, e2mvidx) &&
                        mvCode == E2MVIndexToMVCode(device, e2mvidx, out factor))
                    {
                        return e2mvidx;
                    }
                    break;

                case MVCode.DewPointDiffF:
                    e2mvidx = 66;
                    if (IsE2MVIndexSupported(device, e2mvidx) &&
                        mvCode == E2MVIndexToMVCode(device, e2mvidx, out factor))
                    {
                        return e2mvidx;
                    }
                    break;

                case MVCode.MoleFraction:
                    e2mvidx = 67;
                    if (IsE2MVIndexSupported(device, e2mvidx) &&
                        mvCode == E2MVIndexToMVCode(device, e2mvidx, out factor))
                    {
                        return e2mvidx;
                    }
                    break;

                case MVCode.MassFraction:
                    e2mvidx = 68;
                    if (IsE2MVIndexSupported(device, e2mvidx) &&
                        mvCode == E2MVIndexToMVCode(device, e2mvidx, out factor))
                    {
                        return e2mvidx;
                    }
                    break;

                case MVCode.Enthalpy:
                    e2mvidx = 69;
                    if (IsE2MVIndexSupported(device, e2mvidx) &&
                        mvCode == E2MVIndexToMVCode(device, e2mvidx, out factor))
                    {
                        return e2mvidx;
                    }

                    e2mvidx = 70;
                    if (IsE2MVIndexSupported(device, e2mvidx) &&
                        mvCode == E2MVIndexToMVCode(device, e2mvidx, out factor))
                    {
                        return e2mvidx;
                    }
                    break;

                case MVCode.EnthalpyBtu:
                    e2mvidx = 72;
                    if (IsE2MVIndexSupported(device, e2mvidx) &&
                        mvCode == E2MVIndexToMVCode(device, e2mvidx, out factor))
                    {
                        return e2mvidx;
                    }
                    break;

                case MVCode.SaturationPressure:
                    e2mvidx = 73;
                    if (IsE2MVIndexSupported(device, e2mvidx) &&
                        mvCode == E2MVIndexToMVCode(device, e2mvidx, out factor))
                    {
                        return e2mvidx;
                    }
                    break;

                case MVCode.SaturationPressurePsi:
                    e2mvidx = 74;
                    if (IsE2MVIndexSupported(device, e2mvidx) &&
                        mvCode == E2MVIndexToMVCode(device, e2mvidx, out factor))
                    {
                        return e2mvidx;
                    }
                    break;

                case MVCode.WaterContentPpm:
                    e2mvidx = 75;
                    if (IsE2MVIndexSupported(device, e2mvidx) &&
                        mvCode == E2MVIndexToMVCode(device, e2mvidx, out factor))
                    {
                        return e2mvidx;
                    }

                    e2mvidx = 76;
                    if (IsE2MVIndexSupported(device, e2mvidx) &&
                        mvCode == E2MVIndexToMVCode(device, e2mvidx, out factor))
                    {
                        return e2mvidx;
                    }
                    break;

                case MVCode.AirDensity:
                    e2mvidx = 79;
                    if (IsE2MVIndexSupported(device, e2mvidx) &&
                        mvCode == E2MVIndexToMVCode(device, e2mvidx, out factor))
                    {
                        return e2mvidx;
                    }
                    break;

                case MVCode.VolumeFlow:
                    e2mvidx = 80;
                    if (IsE2MVIndexSupported(device, e2mvidx) &&
                        mvCode == E2MVIndexToMVCode(device, e2mvidx, out factor))
                    {
                        return e2mvidx;
                    }
                    break;

                case MVCode.VolumeFlowCfm:
                    e2mvidx = 81;
                    if (IsE2MVIndexSupported(device, e2mvidx) &&
                        mvCode == E2MVIndexToMVCode(device, e2mvidx, out factor))
                    {
                        return e2mvidx;
                    }
                    break;

                case MVCode.MassFlow:
                    e2mvidx = 82;
                    if (IsE2MVIndexSupported(device, e2mvidx) &&
                        mvCode == E2MVIndexToMVCode(device, e2mvidx, out factor))
                    {
                        return e2mvidx;
                    }
                    break;

                case MVCode.MassFlowLbs:
                    e2mvidx = 83;
                    if (IsE2MVIndexSupported(device, e2mvidx) &&
                        mvCode == E2MVIndexToMVCode(device, e2mvidx, out factor))
                    {
                        return e2mvidx;
                    }
                    break;

                case MVCode.StdVolumeFlow:
                    e2mvidx = 84;
                    if (IsE2MVIndexSupported(device, e2mvidx) &&
                        mvCode == E2MVIndexToMVCode(device, e2mvidx, out factor))
                    {
                        return e2mvidx;
                    }
                    break;

                case MVCode.StdVolumeFlowCfm:
                    e2mvidx = 85;
                    if (IsE2MVIndexSupported(device, e2mvidx) &&
                        mvCode == E2MVIndexToMVCode(device, e2mvidx, out factor))
                    {
                        return e2mvidx;
                    }
                    break;

                case MVCode.FlowVelocity:
                    e2mvidx = 86;
                    if (IsE2MVIndexSupported(device, e2mvidx) &&
                        mvCode == E2MVIndexToMVCode(device, e2mvidx, out factor))
                    {
                        return e2mvidx;
                    }
                    break;

                case MVCode.FlowVelocityFpm:
                    e2mvidx = 87;
                    if (IsE2MVIndexSupported(device, e2mvidx) &&
                        mvCode == E2MVIndexToMVCode(device, e2mvidx, out factor))
                    {
                        return e2mvidx;
                    }
                    break;

                case MVCode.Oxygen:
                    e2mvidx = 88;
                    if (IsE2MVIndexSupported(device, e2mvidx) &&
                        mvCode == E2MVIndexToMVCode(device, e2mvidx, out factor))
                    {
                        return e2mvidx;
                    }
                    break;

                case MVCode.OxygenPressure:
                    e2mvidx = 89;
                    if (IsE2MVIndexSupported(device, e2mvidx) &&
                        mvCode == E2MVIndexToMVCode(device, e2mvidx, out factor))
                    {
                        return e2mvidx;
                    }
                    break;

                case MVCode.Humidex:
                    e2mvidx = 90;
                    if (IsE2MVIndexSupported(device, e2mvidx) &&
                        mvCode == E2MVIndexToMVCode(device, e2mvidx, out factor))
                    {
                        return e2mvidx;
                    }
                    break;

                case MVCode.CO2:
                    e2mvidx = 100;
                    if (IsE2MVIndexSupported(device, e2mvidx) &&
                        mvCode == E2MVIndexToMVCode(device, e2mvidx, out factor))
                    {
                        return e2mvidx;
                    }
                    break;

                case MVCode.CO2Raw:
                    e2mvidx = 101;
                    if (IsE2MVIndexSupported(device, e2mvidx) &&
                        mvCode == E2MVIndexToMVCode(device, e2mvidx, out factor))
                    {
                        return e2mvidx;
                    }
                    break;

                case MVCode.CO2Avg:
                    e2mvidx = 104;
                    if (IsE2MVIndexSupported(device, e2mvidx) &&
                        mvCode == E2MVIndexToMVCode(device, e2mvidx, out factor))
                    {
                        return e2mvidx;
                    }
                    break;

                case MVCode.Voltage:
                    e2mvidx = 130;
                    if (IsE2MVIndexSupported(device, e2mvidx) &&
                        mvCode == E2MVIndexToMVCode(device, e2mvidx, out factor))
                    {
                        return e2mvidx;
                    }

                    e2mvidx = 131;
                    if (IsE2MVIndexSupported(device, e2mvidx) &&
                        mvCode == E2MVIndexToMVCode(device, e2mvidx, out factor))
                    {
                        return e2mvidx;
                    }

                    e2mvidx = 132;
                    if (IsE2MVIndexSupported(device, e2mvidx) &&
                        mvCode == E2MVIndexToMVCode(device, e2mvidx, out factor))
                    {
                        return e2mvidx;
                    }

                    e2mvidx = 133;
                    if (IsE2MVIndexSupported(device, e2mvidx) &&
                        mvCode == E2MVIndexToMVCode(device, e2mvidx, out factor))
                    {
                        return e2mvidx;
                    }

                    e2mvidx = 134;
                    if (IsE2MVIndexSupported(device, e2mvidx) &&
                        mvCode == E2MVIndexToMVCode(device, e2mvidx, out factor))
                    {
                        return e2mvidx;
                    }
                    break;

                case MVCode.Current:
                    e2mvidx = 153;
                    if (IsE2MVIndexSupported(device, e2mvidx) &&
                        mvCode == E2MVIndexToMVCode(device, e2mvidx, out factor))
                    {
                        return e2mvidx;
                    }

                    e2mvidx = 154;
                    if (IsE2MVIndexSupported(device, e2mvidx) &&
                        mvCode == E2MVIndexToMVCode(device, e2mvidx, out factor))
                    {
                        return e2mvidx;
                    }

                    e2mvidx = 155;
                    if (IsE2MVIndexSupported(device, e2mvidx) &&
                        mvCode == E2MVIndexToMVCode(device, e2mvidx, out factor))
                    {
                        return e2mvidx;
                    }
                    break;

                case MVCode.Resistance:
                    e2mvidx = 159;
                    if (IsE2MVIndexSupported(device, e2mvidx) &&
                        mvCode == E2MVIndexToMVCode(device, e2mvidx, out factor))
                    {
                        return e2mvidx;
                    }

                    e2mvidx = 160;
                    if (IsE2MVIndexSupported(device, e2mvidx) &&
                        mvCode == E2MVIndexToMVCode(device, e2mvidx, out factor))
                    {
                        return e2mvidx;
                    }

                    e2mvidx = 161;
                    if (IsE2MVIndexSupported(device, e2mvidx) &&
                        mvCode == E2MVIndexToMVCode(device, e2mvidx, out factor))
                    {
                        return e2mvidx;
                    }
                    break;

                case MVCode.Frequency:
                    e2mvidx = 171;
                    if (IsE2MVIndexSupported(device, e2mvidx) &&
                        mvCode == E2MVIndexToMVCode(device, e2mvidx, out factor))
                    {
                        return e2mvidx;
                    }

                    e2mvidx = 172;
                    if (IsE2MVIndexSupported(device, e2mvidx) &&
                        mvCode == E2MVIndexToMVCode(device, e2mvidx, out factor))
                    {
                        return e2mvidx;
                    }

                    e2mvidx = 173;
                    if (IsE2MVIndexSupported(device, e2mvidx) &&
                        mvCode == E2MVIndexToMVCode(device, e2mvidx, out factor))
                    {
                        return e2mvidx;
                    }
                    break;
            }

            // No supported candidate: index 0 with factor 1, which the byte converters treat as
            // invalid.
            factor = 1;
            return 0x00;
        }

        public bool IsE2MVIndexSupported(Device device, int e2MVIdx)
        {
            // The first call parses the MeasurementIndices XML lists, stores them on the device
            // and calls itself to answer from them. Indices are compared as bytes.
            DeviceE2Bus devE2 = device as DeviceE2Bus;
            if (null == devE2)
            {
                return false;
            }

            if (null != devE2.CfgMeasIndicesSupported)
            {
                if (null != devE2.CfgMeasIndicesUnsupported &&
                    devE2.CfgMeasIndicesUnsupported.Contains((byte)e2MVIdx))
                {
                    return false;   //-- MeasInx is explicitly disabled by configuration
                }

                // Unsupported takes precedence; an empty Supported list allows every other index.
                // With Supported="1,10", index 3 gives false.
                if (0 == devE2.CfgMeasIndicesSupported.Count ||
                    devE2.CfgMeasIndicesSupported.Contains((byte)e2MVIdx))
                {
                    return true;    //-- MeasInx is allowed since all are enabled or list explcitly holds MeasInx
                }
                return false;       //-- MeasInx is NOT in list of supported indices
            }

            //-- Scan for "Supported" and "Unsupported" indices in XML node "MeasurementIndices"
            IList<byte> suppIdxList = new List<byte>();
            IList<byte> unsuppIdxList = new List<byte>();
            XPathNavigator naviMeasIdx = XmlExtension.AdjustNaviIfNeeded(devE2.XmlDataDeviceCfg, "//CommProt/E2BusProtocol/MeasurementIndices");
            string atrSupportedLst = naviMeasIdx.GetAttribute("Supported", string.Empty);
            string atrUnsupportedLst = naviMeasIdx.GetAttribute("Unsupported", string.Empty);

            // Comma-separated entries that ByteConverter cannot parse are skipped, and an absent
            // attribute gives an empty list.
            foreach (string sp in atrSupportedLst.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries))
            {
                try
                {
                    suppIdxList.Add(ByteConverter.Parse(sp));
                }
                catch
                {
                    continue;
                }
            }

            foreach (string sp in atrUnsupportedLst.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries))
            {
                try
                {
                    unsuppIdxList.Add(ByteConverter.Parse(sp));
                }
                catch
                {
                    continue;
                }
            }

            //-- Store explicit flag vectors and restart...
            devE2.CfgMeasIndicesSupported = suppIdxList;
            devE2.CfgMeasIndicesUnsupported = unsuppIdxList;
            return IsE2MVIndexSupported(devE2, e2MVIdx);
        }

        /// <summary>
        /// Loads MeasurementIntervalData from device config file.
        /// </summary>
        protected override void GetMeasurementIntervalsData(Device device, out IList<MeasurementIntervalData> measIntervalData)
        {
            // Parsed once from the XML and cached in devE2.CfgMeasIntervals; an empty list is
            // cached too, so the XML is not read again.
            measIntervalData = null;

            DeviceE2Bus devE2 = device as DeviceE2Bus;
            if (null == devE2)
            {
                return;
            }

            if (null != devE2.CfgMeasIntervals)
            {
                measIntervalData = devE2.CfgMeasIntervals;
                return;
            }

            measIntervalData = new List<MeasurementIntervalData>();
            const string xpathMeasIntervalsSectionBase = "//CommProt/E2BusProtocol/MeasurementIntervals";
            foreach (XPathNavigator navDbMeasInterval in XmlExtension.AdjustNaviIfNeeded(device.XmlDataDeviceCfg, xpathMeasIntervalsSectionBase).SelectChildren("MeasurementInterval", string.Empty))
            {
                string atrMVClass = navDbMeasInterval.GetAttribute("MVClass", string.Empty);
                string atrMinValue = navDbMeasInterval.GetAttribute("MinValue", string.Empty);
                string atrMaxValue = navDbMeasInterval.GetAttribute("MaxValue", string.Empty);

                // Entries without an MVClass are skipped, and missing MinValue or MaxValue become
                // 0.0.
                if (!string.IsNullOrEmpty(atrMVClass))
                {
                    if (string.IsNullOrEmpty(atrMinValue))
                    {
                        atrMinValue = "0.0";
                    }

                    if (string.IsNullOrEmpty(atrMaxValue))
                    {
                        atrMaxValue = "0.0";
                    }

                    MeasurementIntervalData mdata = new MeasurementIntervalData();
                    mdata.MVClass = (MVClassHelper.ParseSafe(atrMVClass));
                    mdata.MinValue = DoubleConverter.ParseInvariantCulture(atrMinValue);
                    mdata.MaxValue = DoubleConverter.ParseInvariantCulture(atrMaxValue);
                    measIntervalData.Add(mdata);
                }
            }

            devE2.CfgMeasIntervals = measIntervalData;
        }

        protected override bool getProductionStep(Device device, out byte? step)
        {
            // Production step and CO2 calibration date are not available on this protocol: the
            // methods return false and leave their outputs null.
            step = null;
            return false;
        }

        protected override bool setProductionStep(Device device, byte step)
        {
            return false;
        }

        protected override bool GetCO2CalibDate(Device device, out DateTime? calibDate)
        {
            calibDate = null;
            return false;
        }

        #endregion measurement substrate

        #endregion P R O T O C O L   S P E C I F I C   M E T H O D S
    }
}
