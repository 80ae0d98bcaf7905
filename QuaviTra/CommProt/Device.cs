using System;
using System.Collections.Generic;
using System.Linq;
using QuaviTra.Measurement;
using System.Xml.XPath;

namespace QuaviTra.CommProt
{
    #region Device properties

    /// <summary>
    /// Describes one connected transmitter. Port, bus address, protocol and product ids are fixed
    /// in the constructor. Everything else is filled in later by the protocol code, so most
    /// collections stay null until a device has been read and callers must check for that.
    /// </summary>
    public class Device
    {
        #region Members
        //------------------------------------------------------------------------
        protected internal uint _minimumMeasInterval;

        /// <summary>
        /// Starts at UInt32.MaxValue, as does _minimumMeasInterval, so any real value a protocol
        /// sets afterwards is smaller.
        /// </summary>
        protected internal uint _cacheMeasValsMSec;

        /// <summary>
        /// Maps each quantity class to the unit code the user last picked for it. The constructor
        /// loads it from saved settings and SetUserSelectedMVCode writes it back.
        /// </summary>
        public Dictionary<MVClass, MVCode> UserSelectedMVCodes = new Dictionary<MVClass, MVCode>();
       
        #endregion
 
        #region Initialization

        /// <summary>
        /// Port and busAddr stay constant for the lifetime of the instance. Capability flags start
        /// false and the measurement lists start null until the protocol fills them.
        /// </summary>
        public Device(string port, int busAddr, int protocolId, string productId, string productClassId, string productVariationId)
        {
            //Port and BusAddr are passed at instantiation and then are constant
            //for all device types
            this.Port = port;
            this.ComPortSettingsActive = new ComPortSettings();
            this.ComPortSettingsCustomer = new ComPortSettings();
            // INVALID marks that no customer interface protocol has been detected yet.
            this.BusProtocolCustomerInterface = BusProtocolKind.INVALID;
            this.DiasNativeProtocol = 0;
            this.BusAddr = busAddr;
            this.ProtocolId = protocolId;
            this.ProductId = productId;
            this.ProductClassId = productClassId;
            this.ProductVariationId = productVariationId;
            // SI is the default interpretation, and values are converted to SI unless a protocol
            // changes the strategy.
            this.SIUS = SIUSUnit.SIU;
            this.UnitConversion = UnitConversionStrategy.ConvertToSIU;
            this.CfgMeasIntervals = null;
            this.HasDisplayModule = false;
            this.HasEthernetModule = false;
            this.SupportsFactoryReset = false;
            this.SupportsReboot = false;
            this.ResetCustomerAdjustmentsLimitation = ResetCustomerAdjustmentsLimitation.NoLimitation;

            //optional device configuration values read from an XML file completing protocol
            //specific functionality
            this.XmlDataDeviceCfg = null;
            //measurement values supported
            this.MVCodesMeasured = null;
            this.MVCodesCalculated = null;
            this.MVCodesTotal = null;
            //the latest MeasValues read from this device
            this.LastMeasVals = null;

            //default physical output  limit settings, independent from this device-
            //depending on specific SIU
            this.LimitDefaultMVCodeRangesByPhysOutputSettings = false;
            this.DefaultMVCodeRanges = null;
            //measurement range limits of the supported physical outputs
            this.DeviceMVCodeRanges = null;
            //physical output ids supported by this device-depending on specific SIU
            this.PhysicalOutputs = null;

            //MVCode properties
            this.MVCodeProperties = null;

            //list MVCodes in edit lists
            this.ShowDeviceMVCodeRanges = null;
            //sorted order for list of MVCodes in Edit list
            this.ShowDeviceMVCodeRangesOrdered = false;
            //show ALL analog outputs for program definition
            this.ShowDeviceAnalogOutputs = false;
            //show protocol name in device name field
            this.ShowProtocolName = false;

            this.HideViewConditions = null;
            this.SupportedApplications = null;

            // UInt32.MaxValue here means that no interval has been set yet.
            this._minimumMeasInterval = UInt32.MaxValue;
            this._cacheMeasValsMSec = UInt32.MaxValue;

            //user selected MVCodes for important mv classes
            try
            {
                // user settings from application will be parsed to a list despite of them beeing 
                // written in any or none sequence,
                // which could have happen in earlier releases
                string xxx = Properties.Settings.Default.UserSelectedMVCodes;
                // If nothing has been saved yet, the dictionary simply stays empty.
                if (!String.IsNullOrEmpty(xxx))
                {
                    // The saved format is "Class[Code],Class[Code],". RemoveEmptyEntries drops the
                    // empty piece after the trailing comma. For example, "TEMP[TEMP_C],RH[RH],"
                    // yields two entries.
                    string[] setting = xxx.Split(new string[] { ",", }, StringSplitOptions.RemoveEmptyEntries);

                    foreach (string part in setting)
                    {
                        // The text inside the brackets is the unit code, and the text before "["
                        // is the class.
                        string id = StringHelper.GetSubstringInsideOf("[","]", part);

                        MVClass mvc = MVClassHelper.ParseSafe(StringHelper.Truncate(part, "[", true));
                        MVCode mv = MVCodeHelper.ParseSafe(id);

                        // Entries that no longer parse, for example after an enum was renamed, are
                        // skipped instead of stopping the load.
                        if ((mv != MVCode.INVALID) && (mvc != MVClass.INVALID))
                        {
                            // Add throws if the same class appears twice. The catch below then
                            // ends the load, so later entries are lost and earlier ones are kept.
                            this.UserSelectedMVCodes.Add(mvc, mv);
                        }

                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Base devices never use an alternative product id. Subclasses override this.
        /// </summary>
        public virtual bool UseAlternativeProductId()
        {
            return false;
        }
        #endregion

        #region Helper methods

        /// <summary>
        /// returns formatted and readable info for debugging purposes.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return this.ProductId + " - Serial: " + this.SerialNumber + ", FW: " + this.FirmwareVersion;
        }

        /// <summary>
        /// Returns the first firmware id that lists at least one update target. Returns null when
        /// there are no firmware ids or none can be updated.
        /// </summary>
        public FirmwareID GetSuggestedFirmwareUpdateId()
        {
            if ((this.FirmwareIDs == null) || (this.FirmwareIDs.Count == 0))
            {
                return null;
            }

            foreach (FirmwareID fwid in this.FirmwareIDs)
            {
                if ((fwid.FirmwareUpdatePossibleTo != null) && (fwid.FirmwareUpdatePossibleTo.Count > 0))
                {
                    return fwid;
                }
            }

            return null;
        }

        public bool IsFirmwareUpdateAvailable()
        {
            return GetSuggestedFirmwareUpdateId() != null;
        }

        /// <summary>
        /// A null error list counts the same as an empty one.
        /// </summary>
        public bool HasDeviceErrors()
        {
            return ((this.DeviceErrors != null) && (this.DeviceErrors.Count > 0));
        }
        /// <summary>
        /// MVDataTypes are referenced by mv code or by mv class. 
        /// For example - color does only exist for @PhysOut1 but should return
        /// calculated datatype by referring mv class. This method handles such
        /// increased/low abstract queries.
        /// </summary>
        /// <param name="mvc"></param>
        public MVDataType GetMVDataType(MVCode mvc)
        {
            // An exact match by code wins. Otherwise any code of the same class that has a data
            // type is used, so a class-level query still gets an answer.
            if ((mvc != MVCode.INVALID) && this.MVDataTypes.ContainsKey(mvc))
            {
                return this.MVDataTypes[mvc];
            }

            // Codes are tried in the order GetCodesOfClass returns them, and the first one with a
            // data type wins.
            foreach (MVCode mvClassType in MVEnumerator.GetCodesOfClass(MVEnumerator.GetClass(mvc)))
            {
                if ((mvClassType != MVCode.INVALID) && this.MVDataTypes.ContainsKey(mvClassType))
                {
                    return this.MVDataTypes[mvClassType];
                }
            }

            return MVDataType.INVALID;
        }
        #endregion

        #region Configuration and MVCode identification methods

        public MVCode ParseMVCode(string value)
        {
            MVCode mvCode = MVCode.INVALID;

            if (value != null)
            {
                try
                {                    
                    string id = StringHelper.Truncate(value, "[").Trim();

                    // Only the last character is read as the index, so "@PhysOut12" is taken as
                    // index 2 of "PhysOut1" and does not match "PhysOut".
                    if (id.Length > 0 && id[0] == '@')
                    {
                        int mvIndex = 0;

                        id = id.Substring(1);
                        if (id.Length > 0 && char.IsDigit(id[id.Length - 1]) == true)
                        {
                            mvIndex = int.Parse(id.Substring(id.Length - 1));
                            id = id.Substring(0, id.Length - 1);
                        }

                        // "@PhysOut" with no digit leaves mvIndex at 0. The count check passes,
                        // index -1 then throws, and the catch returns INVALID.
                        if (id == "PhysOut")
                        {
                            if (this.PhysicalOutputs != null && this.PhysicalOutputs.Count >= mvIndex)
                            {
                                mvCode = this.PhysicalOutputs[mvIndex - 1].Code;
                                return mvCode;
                            }
                            return MVCode.INVALID;
                        }
                    }

                    // Reached for plain names and for "@" names other than PhysOut. In the second
                    // case the name still has its "@" and trailing digit removed.
                    mvCode = MVCodeHelper.ParseSafe(id);
                }
                catch
                {
                    //do nothing, normal case - class not found in our enumeration,
                }
            }

            return mvCode;
        }

        /// <summary>
        /// MVCode or MVClass can be passed by config. This method will be used to unify
        /// formats.
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public MVClass ParseMVClass(string value)
        {
            MVCode? mvCode = null;

            return ParseMVClass(value, out mvCode);            
        }

        public MVClass ParseMVClass(string value, out MVCode? mvCode)
        {
            mvCode = null;
            MVClass mvClass = MVClass.INVALID;

            if (value != null)
            {
                try
                {
                    string id = StringHelper.Truncate(value, "[").Trim();

                    if (id.Length > 0 && id[0] == '@')
                    {
                        int mvIndex = 0;

                        id = id.Substring(1);
                        if (id.Length > 0 && char.IsDigit(id[id.Length-1]) == true)
                        {
                            mvIndex = int.Parse(id.Substring(id.Length - 1));
                            id = id.Substring(0, id.Length - 1);
                        }

                        // Same "@PhysOutN" rules as in ParseMVCode. The class is taken from the
                        // code of the selected physical output.
                        if (id == "PhysOut")
                        {
                           if (this.PhysicalOutputs != null && this.PhysicalOutputs.Count >= mvIndex)
                            {
                                mvCode = this.PhysicalOutputs[mvIndex - 1].Code;
                                mvClass = MVEnumerator.GetClass((MVCode)mvCode);
                                return mvClass;
                            }
                            return MVClass.INVALID;
                        }
                    }

                    mvClass = MVClassHelper.ParseSafe(id);
                }
                catch
                { 
                    //do nothing, normal case - class not found in our enumeration,
                }

                //try if it is a MVCode instead
                if (mvClass == MVClass.INVALID)
                {
                    mvCode = ParseMVCode(value);
                    if (mvCode == MVCode.INVALID)
                    {
                        mvCode = null;
                    }
                    else
                    {
                        mvClass = MVEnumerator.GetClass((MVCode)mvCode);
                    }
                }
            }

            return mvClass;
        }
        #endregion

        #region static firmware version methods

        /// <summary>
        /// From a given coded value, get the version numbers packed into one integer seperately for
        /// deviating further calculations or simply format readable for purposes like GUI display.
        /// major: version major number
        /// minor: version minor number
        /// revision: version revision number
        /// coded = major*1000000 + minor*1000 + revision
        /// </summary>
        /// <param name="coded"></param>
        /// <returns></returns>
        public static string FormatFirmwareVersionForDisplay(uint coded)
        {
            // Example: 3008002 splits into 3, 8 and 2.
            uint major, minor, revision;

            Device.SplitFirmwareVersionCoded(coded, out major, out minor, out revision);

            return Device.FormatFirmwareVersionForDisplay(major, minor, revision);
        }

        /// <summary>
        /// Turn the version numbers into a readable string for purposes
        /// like GUI display.
        /// </summary>
        /// <param name="major"></param>
        /// <param name="minor"></param>
        /// <param name="revision"></param>
        public static string FormatFirmwareVersionForDisplay(uint major, uint minor, uint revision)
        {
            // A zero revision is left out. Example: 3008002 gives " 3.08 Rev.  2" and 3008000
            // gives " 3.08". Major is padded to width 2 and minor is zero-padded to two digits.
            if (revision != 0)
            {
                return string.Format("{0,2}.{1,2:00} Rev. {2,2}", major, minor, revision);
            }

            return string.Format("{0,2}.{1,2:00}", major, minor);
        }

        /// <summary>
        /// From a given coded value, get the version numbers packed into one integer seperately for
        /// deviating further calculations or simply format readable for purposes like GUI display.
        /// major: version major number
        /// minor: version minor number
        /// revision: version revision number
        /// coded = major*1000000 + minor*1000 + revision
        /// </summary>
        /// <param name="coded"></param>
        /// <param name="major"></param>
        /// <param name="minor"></param>
        /// <param name="revision"></param>
        public static void SplitFirmwareVersionCoded(uint coded, out uint major, out uint minor, out uint revision)
        {
            // Each field takes three decimal digits. Minor and revision must stay below 1000 or
            // they spill into the next field.
            major = coded / 1000000;
            coded = coded % 1000000;

            minor = coded / 1000;
            coded = coded % 1000;

            revision = coded;
        }

        /// <summary>
        /// Coded firmware version is used for 
        /// - Comparison - just numbers are relevant
        /// - Firmware update - see CommProtBase.BootloaderFW
        /// 
        /// Numbers are converted into an unambiguous single integer to allow
        /// easy comparison between e.g. two version strings even with different
        /// number of dot-separated minor/major numbers like (3.8.2.1 vs 4.0.2).
        /// Though there must be only 3 numbers.
        /// </summary>
        /// <param name="major"></param>
        /// <param name="minor"></param>
        /// <param name="revision"></param>
        /// <returns></returns>
        public static uint BuildFirmwareVersionCoded(uint major, uint minor, uint revision = 0)
        {
            // Example: 3, 8, 2 gives 3008002. Uint wraps silently when major is 4295 or more.
            return major * 1000000 + minor * 1000 + revision;
        }

        /// <summary>
        /// Build a coded firmware version value from a string.
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static uint BuildFirmwareVersionCoded(string value)
        {
            uint major = 0, minor = 0, revision = 0;

            int idx = 0;
            foreach (string part in value.Split(new char[] { '.' }))
            {
                ++idx;

                switch (idx)
                {
                    case 1:
                        UInt32.TryParse(part, out major);
                        break;
                    
                    case 2:
                        UInt32.TryParse(part, out minor);
                        break;

                    case 3:
                        UInt32.TryParse(part, out revision);
                        break;
                }
            }

            return Device.BuildFirmwareVersionCoded(major, minor, revision);
        }

        #endregion


        #region MVCode defaults

        /// <summary>
        /// Default string format for the given measurement value code as double number.
        /// The returned string format can be used to instanciate a specific MeasValueFormatter.
        /// Always starts with "{0:". Can turn values with too many decimals into undecipherable values. 
        /// </summary>
        /// <param name="mvCode"></param>
        /// <returns></returns>
        public string GetDefaultStringFormat(MVCode mvCode)
        {
            return GetDefaultStringFormat(mvCode, 0);
        }

        /// <summary>
        /// Same as GetDefaultStringFormat() but does not use fixed decimals 
        /// because with fixed decimals might produce undecipherable values-
        /// example: doubles that are really different might appear to have
        /// the same value.
        /// </summary>
        /// <param name="mvCode"></param>
        /// <returns></returns>
        public string GetDefaultStringFormatNoFixedDecimals(MVCode mvCode, int idxPos = 0)
        {
            return GetDefaultStringFormat(mvCode, idxPos, true);
        }

        /// <summary>
        /// Default string format for the given measurement value code as double number.
        /// The returned string format can be used to instantiate a specific MeasValueFormatter.
        /// Always starts with "{x:". Can turn values without defined precision -
        /// so called fixed decimals - into undecipherable values.
        /// </summary>
        /// <param name="mvCode"></param>
        /// <param name="idxPos"></param>
        /// <param name="noFixedDecimals"></param>
        /// <returns></returns>
        public string GetDefaultStringFormat(MVCode mvCode, int idxPos, bool noFixedDecimals = false)
        {
            // fix is the number of decimals always shown as "0". The remaining decimals up to
            // numDecimal become optional "#".
            int fix = 0;
            var props = this.LookupMVCodeProps(mvCode);
            if (!noFixedDecimals && props != null)
            {
                if (props.FormatFixedDecimals != null)
                {
                    fix = (int)props.FormatFixedDecimals;
                }
            }

            // Example: idxPos 0, 3 decimals, 1 of them fixed gives "{0:0.0##}". With 0 decimals
            // the result is "{0:0.}".
            string ret = "{" + idxPos.ToString() + ":0.";

            int numDecimal = this.GetDefaultDecimals(mvCode);
            if (numDecimal < 0)
            {
                numDecimal = 0;
            }

            // security: more than 9 makes no sense
            if (numDecimal > 9)
            {
                numDecimal = 9;
            }

            for (int i = 0; i < numDecimal; i++)
            {
                if (i < fix)
                {
                    ret += "0";
                }
                else
                {
                    ret += "#";
                }
            }

            ret += "}";

            return ret;
        }

        /// <summary>
        /// Default number of decimal places into account for the given measurement value code. 
        /// Should not be used for calculations to prevent too rough calculations.
        /// </summary>
        /// <param name="mvCode"></param>
        /// <returns></returns>
        public int GetDefaultDecimals(MVCode mvCode)
        {
            // Configured properties take precedence over the built-in table. The larger of the
            // optional and fixed decimal counts wins. Example: optional 3 and fixed 1 give 3.
            MVCodeProps props = this.LookupMVCodeProps(mvCode);
            if (props != null && ((props.FormatOptionalDecimals != null) || (props.FormatFixedDecimals != null)))
            {
                int dec1 = 0;
                int dec2 = 0;
                if(props.FormatOptionalDecimals != null)
                {
                    dec1 = (int)props.FormatOptionalDecimals;
                }

                if (props.FormatFixedDecimals != null)
                {
                    dec2 = (int)props.FormatFixedDecimals;
                }

                return Math.Max(dec1, dec2);
            }

            switch (mvCode)
            {
                case MVCode.TEMP:
                case MVCode.TEMP_C:
                case MVCode.TEMP_F:
                    return 2;
                
                case MVCode.RH:
                    return 1;

                case MVCode.MA:
                    return 2;

                case MVCode.MA_FS:
                    return 1;

                case MVCode.VOLT:
                case MVCode.FREQW:
                    return 0;

                case MVCode.TCW:
                    return 1;

                case MVCode.VOLTVA:
                case MVCode.CURRENTVA:
                    return 1;

                // The POWERVA cases have no return of their own and fall through to return 2
                // together with DT and DP.
                case MVCode.POWERVA:
                case MVCode.POWERVA_T1:
                case MVCode.POWERVA_T2:
                case MVCode.POWERVA_T3:

                case MVCode.DT:
                case MVCode.DP:
                    return 2;

                case MVCode.DPPERCENT:
                    return 1;

                case MVCode.NOV:
                    return 0;

                case MVCode.PA:
                    return 3;

                case MVCode.HPA:
                case MVCode.POWERW:
                case MVCode.POWERW_T1:
                case MVCode.POWERW_T2:
                case MVCode.POWERW_T3:
                    return 1;

                case MVCode.FREQ:
                    return 2;

                case MVCode.VOLUME:
                    return 2;

                case MVCode.SPEED:
                    return 2;

                case MVCode.PPM:
                    return 1;

                default:
                    return 2;
            }
        }

        /// <summary>
        /// Returns a reasonable default epsilon when comparing MeasValues on value by the current MeasValueTendency 
        /// implementation in CommProtBase.MeasValueTendency
        /// </summary>
        /// <param name="measValue"></param>
        /// <returns></returns>
        public double GetEpsilonForTendency(MeasValue measValue)
        {
            return this.GetEpsilonForTendency(measValue.Code);
        }

        /// <summary>
        /// The epsilon is chosen by quantity class. RH and DP use 0.01, timestamps and operating
        /// status use 1, and everything else uses 0.1.
        /// </summary>
        public double GetEpsilonForTendency(MVCode mvCode)
        {
            double epsilon = 0.1; //default

            switch (MVEnumerator.GetClass(mvCode))
            {
                case MVClass.RH:
                case MVClass.DP:
                    epsilon = 0.01;
                    break;

                case MVClass.TSTAMP:
                case MVClass.OPERATING_STATUS:
                    epsilon = 1;
                    break;
            }

            return epsilon;
        }

        /// <summary>
        /// Returns the user's saved code for the class if it is still among MVCodesTotal. Otherwise
        /// returns the class's first code after this device's unit conversion strategy has been
        /// applied.
        /// </summary>
        public MVCode GetPresetMVCode(MVClass mvClass, bool returnUserSelectedIfPossible = false)
        {
            try
            {
                MVCode mvCode;
                // If MVCodesTotal is still null, the exception is swallowed and the method falls
                // back to the default.
                if (returnUserSelectedIfPossible && 
                    this.UserSelectedMVCodes.TryGetValue(mvClass, out mvCode) &&
                    this.MVCodesTotal.Contains(mvCode))
                {
                    return mvCode;
                }
            }
            catch (Exception)
            {
            }

            MVCode mv = MVEnumerator.GetFirstCodeOfClass(mvClass);

            return this.GetPresetMVCode(mv);
        }

        /// <summary>
        /// Stores the choice and rewrites the whole setting in the same "Class[Code]," format the
        /// constructor parses. Failures while saving are swallowed, so the in-memory choice can
        /// differ from what is stored.
        /// </summary>
        public void SetUserSelectedMVCode(MVClass mvClass, MVCode mvCode)
        {
            try
            {
                if (this.UserSelectedMVCodes.ContainsKey(mvClass))
                    this.UserSelectedMVCodes[mvClass] = mvCode;
                else
                    this.UserSelectedMVCodes.Add(mvClass, mvCode);

                string xxx = string.Empty;
                foreach (var item in this.UserSelectedMVCodes)
                {
                    xxx += $"{item.Key}[{item.Value}],";
                }

                Properties.Settings.Default.UserSelectedMVCodes = xxx;
                Properties.Settings.Default.Save();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Uses a dummy SI value of 0 only to learn which code the conversion strategy turns the
        /// given code into.
        /// </summary>
        private MVCode GetPresetMVCode(MVCode mvCode)
        {
            MeasValue mv = new MeasValue(mvCode, MVOrigin.SIU, 0.0, false);
            mv = Conversions.Instance.ApplyUnitConversionStrategy(this, mv);
            return mv.Code;
        }
        #endregion


        #region MVCode support informations

        /// <summary>
        /// Throws if MVCodesMeasured has not been set yet.
        /// </summary>
        public bool SupportsMeasuredMVCode(MVCode mvCode)
        {
            if (this.MVCodesMeasured.Contains(mvCode) == true)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Check if the physical device really supports an MV class.
        /// Sample: For just one temperature sensor, the Lascar device may return RHPT (RH + Temperature)
        /// although RH is not supported physically but calculated.
        /// </summary>
        public bool SupportsMeasuredMVClass(MVClass mvClass)
        {
            return this.GetSupportedMVClasses(MVOrigin.Measured).Contains(mvClass);
        }

        /// <summary>
        /// Get the MVCodes of the selected MVOrigin.
        /// </summary>
        /// <param name="origin"></param>
        /// <returns></returns>
        public IList<MVClass> GetSupportedMVClasses(MVOrigin origin)
        {
            switch (origin)
            {
                case MVOrigin.Measured: return this.GetSupportedMVClasses(this.MVCodesMeasured);
                case MVOrigin.Calculated: return this.GetSupportedMVClasses(this.MVCodesCalculated);
                default: return this.GetSupportedMVClasses(this.MVCodesTotal);
            }
        }

        /// <summary>
        /// Each class appears once, in the order its first code appears. A null list gives an empty
        /// result.
        /// </summary>
        private IList<MVClass> GetSupportedMVClasses(IList<MVCode> mvCodes)
        {
            var classes = new List<MVClass>();
            if (mvCodes != null)
            {
                foreach (var code in mvCodes)
                {
                    var mvClass = MVEnumerator.GetClass(code);
                    if (!classes.Contains(mvClass))
                    {
                        classes.Add(mvClass);
                    }
                }
            }

            return classes;
        }
        #endregion


        #region Device details

        /// <summary>
        /// The port name of this device, specifies the physical port where the connection is to be made.
        /// </summary>
        public string Port
        {
            get;
            private set;
        }

        public ComPortInfoBase ComPortInfo
        {
            get;
            internal set;
        }

        /// <summary>
        /// Native connection parameters the device is connected.
        /// </summary>
        public ComPortSettings ComPortSettingsActive
        {
            get;
            internal set;
        }

        /// <summary>
        /// Comm port settings as customer interface data.
        /// </summary>
        public ComPortSettings ComPortSettingsCustomer
        {
            get;
            internal set;
        }

        /// <summary>
        /// Customer interface bus protocol format.
        /// </summary>
        public BusProtocolKind BusProtocolCustomerInterface
        {
            get;
            internal set;
        }

        /// <summary>
        /// Customer interface DIAS protocol format, if applicable.
        /// </summary>
        public Byte DiasNativeProtocol
        {
            get;
            internal set;
        }

        /// <summary>
        /// The communications protocol bus number of this device (deprecated!!).
        /// </summary>
        public int BusAddr
        {
            get;
            internal set;
        }        

        /// <summary>
        /// The ID of the communications protocol implementation providing the communications with this device.
        /// </summary>
        public int ProtocolId
        {
            get;
            private set;
        }      

        /// <summary>
        /// Device model name.
        /// </summary>
        public string ProductId
        {
            get;
            protected set;
        }

        /// <summary>
        /// Device protocol base class name.
        /// </summary>
        public string ProductClassId
        {
            get;
            protected internal set;
        }

        /// <summary>
        /// Device variation name.
        /// </summary>
        public string ProductVariationId
        {
            get;
            protected internal set;
        }

        /// <summary>
        /// User defined name of this device.
        /// </summary>
        public string DeviceName
        {
            get;
            protected internal set;
        }

        /// <summary>
        /// Product IDs speciying the measerument card type
        /// </summary>
        public string MediaCorrectionProductIds
        {
            get;
            protected internal set;
        }

        /// <summary>
        /// Data versions of the measurement card calculations
        /// </summary>
        public string MediaCorrectionDataVersions
        {
            get;
            protected internal set;
        }

        /// <summary>
        /// Calculation versions of the measurement card calculations
        /// </summary>
        public string MediaCorrectionCalculationVersions
        {
            get;
            protected internal set;
        }

        /// <summary>
        /// EF Params versions of the measurement card calculations
        /// </summary>
        public string MediaCorrectionEFParamsVersions
        {
            get;
            protected internal set;
        }

        /// <summary>
        /// Device serial number.
        /// </summary>
        public string SerialNumber
        {
            get;
            protected internal set;
        }

        /// <summary>
        /// Device serial number.
        /// </summary>
        public string SerialNumberSlave
        {
            get;
            protected internal set;
        }

        /// <summary>
        /// Firmware version.
        /// </summary>
        public string FirmwareVersion
        {
            get;
            protected internal set;
        }

        /// <summary>
        /// Firmware version.
        /// </summary>
        public string FirmwareVersionSlave
        {
            get;
            protected internal set;
        }

        /// <summary>
        /// Firmware version as coded information 
        /// major*1000000 + minor*1000 + revision
        /// </summary>
        public uint FirmwareVersionCoded
        {
            get;
            protected internal set;

        }

        /// <summary>
        /// Firmware identifications of separate devices within the (host) system 
        /// like data loggers 
        /// </summary>
        public IList<FirmwareID> FirmwareIDs
        {
            get;
            protected internal set;
        }

        /// <summary>
        /// Defines how MeasValues read from this device shall be interpreted (SI or US).
        /// </summary>
        public SIUSUnit SIUS
        {
            get;
            protected internal set;
        }

        /// <summary>
        /// Defines the unit conversion strategy applied to MeasValues of this device.
        /// </summary>
        public UnitConversionStrategy UnitConversion
        {
            get;
            protected internal set;
        }

        public Byte? UpdateHeatOutputNeeded
        {
            get;
            internal set;
        }

        public Byte? UpdateProductionStepNeeded
        {
            get;
            internal set;
        }

        /// <summary>
        /// Error information returned by the device after most recent request.
        /// Can be null.
        /// </summary>
        public IList<DeviceErrorItem> DeviceErrors
        {
            get;
            protected internal set;
        }

        /// <summary>
        /// Cached measurement intervals read from device.
        /// </summary>
        public IList<MeasurementIntervalData> CfgMeasIntervals
        {
            get;
            set;
        }

        /// <summary>
        /// Device supports a display module.
        /// </summary>
        public Boolean HasDisplayModule
        {
            get;
            internal set;
        }

        /// <summary>
        /// Device supports an ethernet module.
        /// </summary>
        public Boolean HasEthernetModule
        {
            get;
            internal set;
        }

        /// <summary>
        /// Device supports a factory reset.
        /// </summary>
        public Boolean SupportsFactoryReset
        {
            get;
            internal set;
        }

        /// <summary>
        /// Device supports a reboot.
        /// </summary>
        public Boolean SupportsReboot
        {
            get;
            internal set;
        }

        /// <summary>
        /// Device supports a limitation on the resetting of customer adjustments.
        /// </summary>
        public ResetCustomerAdjustmentsLimitation ResetCustomerAdjustmentsLimitation
        {
            get;
            internal set;
        }

        /// <summary>
        /// XML device,deviceConfigLimits section
        /// </summary>
        protected internal XPathNavigator XmlDataDeviceCfg
        {
            get;
            set;
        }

        protected internal XPathNavigator XmlDataOverrides
        {
            get;
            set;
        }
        /// <summary>
        /// MVCodesMeasured
        /// </summary>
        protected internal IList<MVCode> MVCodesMeasured
        {
            get;
            set;
        }
        /// <summary>
        /// MVCodesCalculated
        /// </summary>
        protected internal IList<MVCode> MVCodesCalculated
        {
            get;
            set;
        }
        /// <summary>
        /// MVCodesTotal
        /// </summary>
        protected internal IList<MVCode> MVCodesTotal
        {
            get;
            set;
        }
        /// <summary>
        /// MVDataTypes
        /// </summary>
        protected internal IDictionary<MVCode, MVDataType> MVDataTypes
        {
            get;
            set;
        }
        /// <summary>
        /// The latest MeasValues read from this device
        /// </summary>
        protected internal IList<MeasValue> LastMeasVals
        {
            get;
            set;
        }
        /// <summary>
        /// Should default MVCodeRanges (in DefaultMVCodeRanges) be limited based on the settings
        /// of the corresponding physical output (if any)?
        /// </summary>
        protected internal bool LimitDefaultMVCodeRangesByPhysOutputSettings
        {
            get;
            set;
        }
        /// <summary>
        /// Festgelegte Defaults für den Messbereich eines bestimmten Sensortyps
        /// (korrespondiert immer mit einem PhysOut-Eintrag)
        /// </summary>
        protected internal IDictionary<MVCode, Limit<double>> DefaultMVCodeRanges
        {
            get;
            set;
        }
        /// <summary>
        /// Die mindestens und höchstens ausgebbaren Messwerte des Geräts
        /// (als XML section limits eingelesen)
        /// In SingleMVCodeProcessor YT heisst das output_range_XXX (XXX=MvCode) eingelesen aus XML element <OutputRange>
        /// </summary>
        protected internal IDictionary<MVCode, Limit<double>> DeviceMVCodeRanges
        {
            get;
            set;
        }
        /// <summary>
        /// physical output properties
        /// </summary>
        protected internal IList<PhysOutput> PhysicalOutputs
        {
            get;
            set;
        }
        /// <summary>
        /// physical output ids after analyzing codes of similar physical
        /// output types with identic values. For showing, only a single
        /// device MVCodeRange is relevant.
        /// </summary>
        protected internal IList<PhysOutput> PhysicalOutputsCombined
        {
            get;
            set;
        }

        /// <summary>
        /// MVCode Eigenschaften
        /// </summary>
        internal IDictionary<MVCode, MVCodeProps> MVCodeProperties
        {
            get;
            set;
        }
        /// <summary>
        /// tells the UI, which measureand can be selected for configuration
        /// </summary>
        protected internal IDictionary<MVCode, bool> ShowDeviceMVCodeRanges
        {
            get;
            set;
        }
        /// <summary>
        /// If present, SortOrder attributes of MVClass elements within the
        /// editor/ui section are used for sorting the lists of measurands.
        /// </summary>
        protected internal bool ShowDeviceMVCodeRangesOrdered
        {
            get;
            set;
        }
        /// <summary>
        /// tells the UI, that analog outputs, not declared in XML config,
        /// shall be offered.
        /// </summary>
        protected internal bool ShowDeviceAnalogOutputs
        {
            get;
            set;
        }
        /// <summary>
        /// Show protocol name in device name field
        /// Actually used by DeviceInfo and SingleDeviceConfigCtrl
        /// </summary>
        protected internal bool ShowProtocolName
        {
            get;
            set;
        }

        /// <summary>
        /// Implementiert in CommProtBase Log10r3 (dort wird FilterControlModeHidden, logLimMode 
        /// und logStaticMinMode in Device.HideViewConditions
        /// eingetragen). 
        /// 
        /// Wird in CP_DeviceConfig (HandleXmlViewHideConditions und HandleXmlViewReadOnlyConditions)
        /// eingelesen und von verschiedenen Nutzern abgefragt, um Controls und Feldbezeichnungen
        /// per GUI zu verstecken.
        /// </summary>
        internal IDictionary<String, HideViewConds> HideViewConditions
        {
            get;
            set;
        }

        protected internal Boolean ShowDeviceSlaveFwAndSerial
        {
            get;
            set;
        }

        protected internal Boolean ShowDeviceSlaveSerial
        {
            get;
            set;
        }

        /// <summary>
        ///  für Application selection in CommProtClass_IChannelApplicationSelectionProtocol benutzt
        ///  ruft Dias2.Protocol.GetSupportedApplications() zum befüllen von SupportedApplications
        /// </summary>
        protected internal IDictionary<Byte, String> SupportedApplications
        {
            get;
            set;
        }
        #endregion

        #region Delegates
        internal delegate void DoLoadOverrides(Device device, XPathNavigator naviOverride);

        #endregion

        /// <summary>
        /// Creates the dictionary and the entry on first use, so callers always get a non-null
        /// object for viewId.
        /// </summary>
        internal HideViewConds LookupOrCreateHideViewConditions(string viewId)
        {
            if (HideViewConditions == null)
            {
                HideViewConditions = new Dictionary<string, HideViewConds>();
            }

            if (!HideViewConditions.ContainsKey(viewId))
            {
                var ret = new HideViewConds();
                HideViewConditions.Add(viewId, ret);

                return ret;
            }

            return HideViewConditions[viewId];
        }

        /// <summary>
        /// Returns null instead of creating, when either the dictionary or the entry is missing.
        /// </summary>
        internal HideViewConds LookupHideViewConditions(string viewId)
        {
            if ((HideViewConditions == null) ||
                !HideViewConditions.ContainsKey(viewId)
                )
            {
                return null;
            }

            return HideViewConditions[viewId];
        }

        /// <summary>
        /// Creates the dictionary and the entry on first use, so override loaders can set single
        /// fields.
        /// </summary>
        internal MVCodeProps LookupOrCreateMVCodeProps(MVCode mvCode)
        {
            if(MVCodeProperties == null)
            {
                MVCodeProperties = new Dictionary<MVCode, MVCodeProps>();
            }

            if(!MVCodeProperties.ContainsKey(mvCode))
            {
                var ret = new MVCodeProps();
                MVCodeProperties.Add(mvCode, ret);

                return ret;
            }

            return MVCodeProperties[mvCode];
        }

        internal MVCodeProps LookupMVCodeProps(MVCode mvCode)
        {
            if ((MVCodeProperties == null) ||
                !MVCodeProperties.ContainsKey(mvCode)
                )
            {
                return null;
            }

            return MVCodeProperties[mvCode];
        }

        /// <summary>
        /// Calls the loader for every Overrides/DeviceInfo section that applies to this device. An
        /// empty Names or ClassIds attribute matches every device. Otherwise this device's id must
        /// be one of the comma-separated values, matched exactly with no trimming. Sections are
        /// applied in document order, so later ones can overwrite earlier ones.
        /// </summary>
        internal void ForAllApplicableOverrideSections(String selectPath, DoLoadOverrides doLoadOverrides)
        {
            if (XmlDataOverrides == null)
            {
                return;
            }

            XPathNodeIterator xNaviOverrideIt = XmlDataOverrides.AdjustNaviIfNeeded("//Overrides")
                                .SelectChildren("DeviceInfo", String.Empty);

            while (xNaviOverrideIt.MoveNext() == true)
            {
                String overrideNames = xNaviOverrideIt.Current.GetAttribute("Names", String.Empty);
                String overrideClassIds = xNaviOverrideIt.Current.GetAttribute("ClassIds", String.Empty);

                if (String.IsNullOrEmpty(overrideNames) == false)
                {
                    if (overrideNames.Split(new Char[] { ',' }).Contains(this.ProductId) == false)
                    {
                        continue; //names are not overridden
                    }
                }
                if (String.IsNullOrEmpty(overrideClassIds) == false)
                {
                    if (overrideClassIds.Split(new Char[] { ',' }).Contains(this.ProductClassId) == false)
                    {
                        continue; //class IDs are not overridden
                    }
                }

                doLoadOverrides(this, xNaviOverrideIt.Current.AdjustNaviIfNeeded(selectPath));
            }
        }
    }
    #endregion
}
