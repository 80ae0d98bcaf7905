using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.XPath;
using QuaviTra.CRC;
using QuaviTra.Measurement;
using NLog;

namespace QuaviTra.CommProt
{
    /// <summary>
    /// Communication protocol implementation for the "EE31" protocol.
    /// </summary>
    public partial class CommProtEE31 : ACommProtBase
    {
        /// <summary>
        /// Reads the System of Units command response from the connected device and updates device object.
        /// </summary>
        /// <param name="device">The device.</param>
        /// <returns>true if successfully.</returns>
        protected virtual bool ReadSettingSIUS(Device device)
        {
            // Opens or checks the port before the 50 ms pause, so the settle delay runs on a live
            // connection.
            this.EnsureConnection(device.Port);
            System.Threading.Thread.Sleep(50);

            byte cmd = 0x6a;
            byte[] answer;
            try
            {
                // Any reply other than ACK, a NAK for instance, still counts as success: the
                // device is taken to use the default unit system and the caller sees true.
                if (this.SendCmd(device, cmd, null, device.BusAddr, out answer) != EE31Result.ACK)
                {
                    // assume defaultvalue (which will be stored to the devices db)
                    device.SIUS = SIUSUnit.Default;
                    return true;
                }
            }
            catch (TimeoutException ex)
            {
                // A timeout on the first attempt gets exactly one retry with the same command. If
                // the retry also times out, the TimeoutException reaches the caller.
                if (this.DiagnosticOutputsLevel > 0)
                    this.DiagnosticMsg(MethodBase.GetCurrentMethod().Name, "Exception: " + ex.Message);
                // Same rule as the first attempt: a non-ACK on the retry falls back to Default and
                // returns true.
                if (this.SendCmd(device, cmd, null, device.BusAddr, out answer) != EE31Result.ACK)
                {
                    // assume defaultvalue (which will be stored to the devices db)
                    device.SIUS = SIUSUnit.Default;
                    return true;

                }
            }

            // An ACK with an empty payload is the one case that throws. A short reply is treated
            // differently from a refused command.
            if (answer.Length < 1)
                throw new CommProtException(this, "exception.invalid.data.received", cmd, answer);
            // Only the first payload byte is read. Extra bytes are ignored, and unknown values
            // fall back to Default instead of failing.
            switch (answer[0])
            {
                //yes I know it's obtuse, but I want to take care of future additions and any additional parameters
                case 0x00:
                    device.SIUS = SIUSUnit.SI; //metric
                    break;
                case 0x01:
                    device.SIUS = SIUSUnit.US; // USCustomary
                    break;
                default:
                    // assume default
                    device.SIUS = SIUSUnit.Default;
                    break;
            }

            return true;
        }

        /// <summary>
        /// Sets SIUS Unit in Device by cmdCode 0x53
        /// </summary>
        /// <param name="device">The device.</param>
        /// <param name="siusUnit">The SIUS unit.</param>
        /// <returns>True if successfuly.</returns>
        protected virtual bool WriteSettingSIUS(Device device, SIUSUnit siusUnit)
        {
            this.EnsureConnection(device.Port);

            //Param1: Value(8 bits)
            //If set to 00h, then the device must be set for SI units(metric) operation.
            //If set to 01h, then the device must be set for US units(IP) operation.

            byte[] answer;

            // Only SI maps to 0x00. Every other SIUSUnit value, Default included, becomes 0x01.
            byte[] par = new byte[1] { (byte)(SIUSUnit.SI == siusUnit ? 0x00 : 0x01) };
            if (EE31Result.ACK != this.SendCmd(device, 0x53, par, device.BusAddr, out answer))
                return false;

            // Stores the requested unit, not the byte that was sent, so with Default the device
            // holds US while device.SIUS holds Default.
            device.SIUS = siusUnit;
            return true;
        }

        /// <summary>
        /// This will fill a collection of measvalues with plausible values to e.g. be able to do a measurement run.
        /// </summary>
        /// <param name="device">device to use.</param>
        /// <param name="mvCodesMeasured">collection of measured quantities for which dummy measvalues are created.</param>
        /// <returns>collection of measvalues with plausible dummy values.</returns>
        protected IList<MeasValue> GetPlausibleDummyMeasVals(Device device, IList<MVCode> mvCodesMeasured)
        {
            IList<MeasValue> retDummyVals = new List<MeasValue>();

            foreach (MVCode mvCode in mvCodesMeasured)
            {
                switch (mvCode)
                {
                    case MVCode.T:
                        retDummyVals.Add(new MeasValue(mvCode, MVOrigin.GetDummyValue, 20.0, false)); // °C
                        break;
                    case MVCode.TdtF:
                        retDummyVals.Add(new MeasValue(mvCode, MVOrigin.GetDummyValue, 68.0, false)); // °F
                        break;
                    case MVCode.TdtK:
                        retDummyVals.Add(new MeasValue(mvCode, MVOrigin.GetDummyValue, 20.0 + 273.15, false)); // K
                        break;
                    case MVCode.Tdp:
                        retDummyVals.Add(new MeasValue(mvCode, MVOrigin.GetDummyValue, 50.0, false));
                        break;
                    case MVCode.Tdp_C:
                        retDummyVals.Add(new MeasValue(mvCode, MVOrigin.GetDummyValue, 1.0, false));
                        break;
                    case MVCode.Tdp_G:
                        retDummyVals.Add(new MeasValue(mvCode, MVOrigin.GetDummyValue, 197.0, false));
                        break;
                    case MVCode.pv:
                    case MVCode.pamb:
                        retDummyVals.Add(new MeasValue(mvCode, MVOrigin.GetDummyValue, 1000.0, false)); // hPa
                        break;
                    case MVCode.pp_N2:
                        retDummyVals.Add(new MeasValue(mvCode, MVOrigin.GetDummyValue, 25.0, false));
                        break;
                    case MVCode.rH:
                        retDummyVals.Add(new MeasValue(mvCode, MVOrigin.GetDummyValue, 16.0, false));
                        break;
                    case MVCode.rHUS:
                        retDummyVals.Add(new MeasValue(mvCode, MVOrigin.GetDummyValue, 0.23, false));
                        break;
                    case MVCode.cmg_m3_CO2:
                        retDummyVals.Add(new MeasValue(mvCode, MVOrigin.GetDummyValue, 8.0, false));
                        break;
                    case MVCode.crel_CO2:
                        retDummyVals.Add(new MeasValue(mvCode, MVOrigin.GetDummyValue, 46.4, false));
                        break;
                    case MVCode.cmg_m3:
                        retDummyVals.Add(new MeasValue(mvCode, MVOrigin.GetDummyValue, 17.95, false));
                        break;
                    case MVCode.cmg_m3_n:
                        retDummyVals.Add(new MeasValue(mvCode, MVOrigin.GetDummyValue, 64.31, false));
                        break;
                    case MVCode.cft3:
                        retDummyVals.Add(new MeasValue(mvCode, MVOrigin.GetDummyValue, 11.57, false));
                        break;
                    case MVCode.cft3_n:
                        retDummyVals.Add(new MeasValue(mvCode, MVOrigin.GetDummyValue, 5.05, false));
                        break;
                    case MVCode.cgr7_SCFf3:
                        retDummyVals.Add(new MeasValue(mvCode, MVOrigin.GetDummyValue, 9.0, false));
                        break;
                    case MVCode.cgr7_NCMf3:
                        retDummyVals.Add(new MeasValue(mvCode, MVOrigin.GetDummyValue, 63.0, false));
                        break;
                    case MVCode.Pabs_mb_1000:
                        retDummyVals.Add(new MeasValue(mvCode, MVOrigin.GetDummyValue, 43.0, false));
                        break;
                    case MVCode.Pabs_InHg_100:
                        retDummyVals.Add(new MeasValue(mvCode, MVOrigin.GetDummyValue, 100000.0, false));
                        break;
                    case MVCode.Pabs_Torr_760:
                        retDummyVals.Add(new MeasValue(mvCode, MVOrigin.GetDummyValue, 300.0, false));
                        break;
                    case MVCode.Qn_m3_min_n:
                        retDummyVals.Add(new MeasValue(mvCode, MVOrigin.GetDummyValue, -4.0, false));
                        break;
                    case MVCode.Qn_SCFM:
                        retDummyVals.Add(new MeasValue(mvCode, MVOrigin.GetDummyValue, 24.8, false));
                        break;
                    case MVCode.v:
                        retDummyVals.Add(new MeasValue(mvCode, MVOrigin.GetDummyValue, 0.5, false));
                        break;
                    case MVCode.c:
                        retDummyVals.Add(new MeasValue(mvCode, MVOrigin.GetDummyValue, 50.0, false));
                        break;
                    case MVCode.Q:
                        retDummyVals.Add(new MeasValue(mvCode, MVOrigin.GetDummyValue, 1000.0, false));
                        break;
                    case MVCode.Qv:
                        retDummyVals.Add(new MeasValue(mvCode, MVOrigin.GetDummyValue, 25.0, false));
                        break;
                    case MVCode.Pabs:
                        retDummyVals.Add(new MeasValue(mvCode, MVOrigin.GetDummyValue, 1013.25, false));
                        break;
                    case MVCode.p_bar:
                        retDummyVals.Add(new MeasValue(mvCode, MVOrigin.GetDummyValue, 1.01325, false));
                        break;
                }
            }
            return retDummyVals;
        }

        /// <summary>
        /// Finds those MV-Codes that can be calculated automaticatlly by the PC (those calculations are available in MeasValueConverter from
        /// MVCode a to MVCode b and so on) and which are not yet directly measured by the device
        /// </summary>
        /// <param name="device">Device to inspect</param>
        /// <param name="measVals">MeasValues to use</param>
        /// <param name="mvCodesMeasured">mvCodesMeasured</param>
        /// <returns>Collection of mvCodes that can be calculated from measVals</returns>
        protected IList<MVCode> FindPossibleCalculatedValues(Device device, IList<MeasValue> measVals, IList<MVCode> mvCodesMeasured)
        {
            IList<MVCode> retMVCodeCalculated = new List<MVCode>();
            MeasValue dummy;

            foreach (MVCode mv in Enum.GetValues(typeof(MVCode)).Cast<MVCode>().Distinct())
            {
                // Asks the converter whether each MVCode can be derived from the given values. The
                // cost grows with the enum size, and measVals is copied to an array on every pass.
                if (conv.TryGetMeasValue(mv, measVals.ToArray(), out dummy)) // calculatable
                {
                    retMVCodeCalculated.Add(mv);
                }
            }

            // remove those values that are also measured
            foreach (MVCode mv in mvCodesMeasured)
            {
                // Removes the codes the device measures itself, so the result lists only codes the
                // PC has to compute. Codes that are measured but not derivable are unaffected.
                retMVCodeCalculated.Remove(mv);
            }

            return retMVCodeCalculated;
        }

        /// <summary>
        /// Maps MVIndex from outdated EE31 spec to MVCode enum values.
        /// </summary>
        /// <param name="device">Devices</param>
        /// <param name="ee31MVIdx">EE31-prove MVIndex</param>
        /// <returns>MVCode</returns>
        public MVCode EE31MVIndexToMVCode(Device device, int ee31MVIdx)
        {
            // Any SIUS other than US, Default included, selects the SI codes.
            bool isUnitUS = SIUSUnit.US == device.SIUS;
            return this.EE31MVIndexToMVCode(device, ee31MVIdx, isUnitUS);
        }

        /// <summary>
        /// Maps MVIndex from outdated EE31 spec to MVCode enum values. Prefers returning the US-codes
        /// </summary>
        /// <param name="device">Devices</param>
        /// <param name="ee31MVIdx">EE31-prove MVIndex</param>
        /// <param name="bIsUnitSystemUS">Defines that if MVIndex may have different code in US than in SI UnitSystem (which typically is the case with e.g. length units), that US codes are returned instead of the SI-codes.</param>
        /// <returns>MVCode</returns>
        public MVCode EE31MVIndexToMVCode(Device device, int ee31MVIdx, bool bIsUnitSystemUS)
        {
            DeviceEE31 deviceEE31 = device as DeviceEE31;
            if (deviceEE31 != null && deviceEE31.UseMVCodeInsteadOfEE31Index)
            {
                try
                {
                    // Casts through byte, so an index above 255 wraps. For example, 256 becomes 0
                    // before the IsDefined check, and only byte-sized enum values can round-trip.
                    MVCode mvCode = (MVCode)((byte)ee31MVIdx);
                    if (Enum.IsDefined(typeof(MVCode), mvCode))
                        return mvCode;
                }
                catch (Exception ex)
                {
                    if (this.DiagnosticOutputsLevel > 0)
                        this.DiagnosticMsg(MethodBase.GetCurrentMethod().Name, "Exception: " + ex.Message);
                }
                // Reached when the value is not a defined MVCode or the cast threw. The configured
                // and built-in tables are never tried for these devices.
                return MVCode.UNDEF;
            }

            // get optional firmware specific configurations
            IDictionary<byte, IList<MVCodeTranslationData>> cfgMVCodeTranslations;
            // The translation data is loaded once per device and cached. It holds only the entries
            // whose firmware range matches the device.
            this.GetMVCodeTranslationData(device, out cfgMVCodeTranslations);
            byte cmdByte = 0x33;
            if (cfgMVCodeTranslations != null
                && cfgMVCodeTranslations.ContainsKey(cmdByte)
                && cfgMVCodeTranslations[cmdByte].Count > 0)
            {
                // configured translations exist for this cmd
                // lets try to find a matching translation and return the mvCode specified in the config
                MVCodeTranslationData translation = cfgMVCodeTranslations[cmdByte].FirstOrDefault(a => a.EE31Index == ee31MVIdx);
                if (translation != null)
                {
                    if (bIsUnitSystemUS)
                        return translation.MVCodeUS;
                    else
                        return translation.MVCode;
                }
            }
            //Cmd 0x67
            cmdByte = 0x67;
            if (cfgMVCodeTranslations != null
                && cfgMVCodeTranslations.ContainsKey(cmdByte)
                && cfgMVCodeTranslations[cmdByte].Count > 0)
            {
                // configured translations exist for this cmd
                // lets try to find a matching translation and return the mvCode specified in the config
                MVCodeTranslationData translation = cfgMVCodeTranslations[cmdByte].FirstOrDefault(a => a.EE31Index == ee31MVIdx);
                if (translation != null)
                {
                    if (bIsUnitSystemUS)
                        return translation.MVCodeUS;
                    else
                        return translation.MVCode;
                }
            }

            // Built-in table. Indices 9, 15–26, 29–39 and anything above 40 have no mapping and
            // yield UNDEF. Indices 1, 10, 11, 13, 14, 27, 28 and 40 return the same code in both
            // unit systems.
            switch (ee31MVIdx)
            {
                case 0:
                    if (bIsUnitSystemUS)
                        return MVCode.TdtF;
                    else
                        return MVCode.T;
                case 1:
                    return MVCode.Tdp;
                case 2:
                    if (bIsUnitSystemUS)
                        return MVCode.rHUS;
                    else
                        return MVCode.rH;
                case 3:
                    if (bIsUnitSystemUS)
                        return MVCode.crel_CO2;
                    else
                        return MVCode.cmg_m3_CO2;
                case 4:
                    if (bIsUnitSystemUS)
                        return MVCode.cmg_m3_n;
                    else
                        return MVCode.cmg_m3;
                case 5:
                    if (bIsUnitSystemUS)
                        return MVCode.cft3_n;
                    else
                        return MVCode.cft3;
                case 6:
                    if (bIsUnitSystemUS)
                        return MVCode.cgr7_NCMf3;
                    else
                        return MVCode.cgr7_SCFf3;
                case 7:
                    if (bIsUnitSystemUS)
                        return MVCode.Pabs_InHg_100;    // inHg
                    else
                        return MVCode.Pabs_mb_1000;     // hPa
                case 8:
                    if (bIsUnitSystemUS)
                        return MVCode.Qn_SCFM;
                    else
                        return MVCode.Qn_m3_min_n;
                case 10:
                    return MVCode.pamb;
                case 11:
                    return MVCode.pv;
                case 12:
                    if (bIsUnitSystemUS)
                        return MVCode.Tdp_G;
                    else
                        return MVCode.Tdp_C;
                case 13:
                    return MVCode.v;
                case 14:
                    return MVCode.Qv;
                case 27:
                    return MVCode.Q;
                case 28:
                    return MVCode.c;
                case 40:
                    return MVCode.pp_N2;
                default:
                    return MVCode.UNDEF;
            }

        }

        /// <summary>
        /// Maps MVCode to MVProt EE31 MVIndex.
        /// </summary>
        /// <param name="device">Device</param>
        /// <param name="mvCode">MVCode</param>
        /// <returns>EE31 MVIndex.</returns>
        public byte MVCodeToEE31MVIndex(Device device, MVCode mvCode)
        {
            DeviceEE31 deviceEE31 = device as DeviceEE31;
            if (deviceEE31 != null && deviceEE31.UseMVCodeInsteadOfEE31Index)
                return (byte)mvCode;

            // get optional firmware specific configurations
            IDictionary<byte, IList<MVCodeTranslationData>> cfgMVCodeTranslations;
            this.GetMVCodeTranslationData(device, out cfgMVCodeTranslations);
            byte cmdByte = 0x33;
            if (cfgMVCodeTranslations != null
                && cfgMVCodeTranslations.ContainsKey(cmdByte)
                && cfgMVCodeTranslations[cmdByte].Count > 0)
            {
                // configured translations exist for this cmd
                // lets try to find a matching translation and return the mvCode specified in the config
                MVCodeTranslationData translation = cfgMVCodeTranslations[cmdByte].FirstOrDefault(a => a.MVCode == mvCode || a.MVCodeUS == mvCode);
                if (translation != null)
                {
                    // EE31Index is an int from config. Values above 255 are truncated by this
                    // cast.
                    return (byte)translation.EE31Index;
                }
            }
            //Cmd 0x67
            cmdByte = 0x67;
            if (cfgMVCodeTranslations != null
                && cfgMVCodeTranslations.ContainsKey(cmdByte)
                && cfgMVCodeTranslations[cmdByte].Count > 0)
            {
                // configured translations exist for this cmd
                // lets try to find a matching translation and return the mvCode specified in the config
                MVCodeTranslationData translation = cfgMVCodeTranslations[cmdByte].FirstOrDefault(a => a.MVCode == mvCode || a.MVCodeUS == mvCode);
                if (translation != null)
                {
                    return (byte)translation.EE31Index;
                }
            }

            switch (mvCode)
            {
                // T
                case MVCode.T:
                case MVCode.TdtF:
                case MVCode.TdtK:
                    return 0;
                // Tdp
                case MVCode.Tdp:
                    return 1;
                // rH
                case MVCode.rH:
                case MVCode.rHUS:
                    return 2;
                case MVCode.cmg_m3_CO2:
                case MVCode.crel_CO2:
                // cft3_CO2, cmg_m3_L, TdtK, Pabs_Torr_760 and Qn_m3_s_n have an index here but are
                // never produced by the reverse mapping.
                case MVCode.cft3_CO2:
                    return 3;
                case MVCode.cmg_m3:
                case MVCode.cmg_m3_n:
                case MVCode.cmg_m3_L:
                    return 4;
                case MVCode.cft3:
                case MVCode.cft3_n:
                    return 5;
                case MVCode.cgr7_SCFf3:
                case MVCode.cgr7_NCMf3:
                    return 6;
                // pabs
                case MVCode.Pabs_mb_1000:
                case MVCode.Pabs_InHg_100:
                case MVCode.Pabs_Torr_760:
                    return 7;
                // Qn
                case MVCode.Qn_m3_min_n:
                case MVCode.Qn_SCFM:
                case MVCode.Qn_m3_s_n:
                    return 8;
                // pamb
                case MVCode.pamb:
                    return 10;
                // pv
                case MVCode.pv:
                    return 11;
                // Tdp
                case MVCode.Tdp_C:
                case MVCode.Tdp_G:
                    return 12;
                // v
                case MVCode.v:
                    return 13;
                case MVCode.Qv:
                    return 14;
                case MVCode.Q:
                    return 27;
                case MVCode.c:
                    return 28;
                case MVCode.pp_N2:
                    return 40;
                default:
                    // byte.MaxValue marks "no index". Callers must check for 255 before sending
                    // it.
                    return byte.MaxValue;
            }
        }

        /// <summary>
        /// Mapps physical output type from protocol to PhysOutputType.
        /// </summary>
        /// <param name="ee31PhysType">output type in protocol</param>
        /// <returns>physical output type</returns>
        public PhysOutputType EE31PhysTypeToPhysType(byte ee31PhysType)
        {
            // Only 0x00 means current. Every other protocol byte is taken as voltage.
            switch (ee31PhysType)
            {
                case 0x00:
                    return PhysOutputType.Current;
                default:
                    return PhysOutputType.Voltage;
            }
        }

        /// <summary>
        /// Mapps physical output type PhysOutputType to type in protocol.
        /// </summary>
        /// <param name="physType">physical output type</param>
        /// <returns>output type in protocol</returns>
        public byte PhysTypeToEE31PhysType(PhysOutputType physType)
        {
            // Anything other than Current, including values that may be added to the enum later,
            // is sent as voltage (0x01).
            switch (physType)
            {
                case PhysOutputType.Current:
                    return 0x00;
                default:
                    return 0x01;
            }
        }

        /// <summary>
        /// Loads the protocol cmd specific treatments.
        /// </summary>
        /// <param name="device">The device.</param>
        protected void LoadCmdSpecialTreatments (Device device)
        {
            DeviceEE31 deviceEE31 = device as DeviceEE31;
            if (deviceEE31 == null)
                return;

            // UseMVCodeInsteadOfEE31Index
            bool b = false;
            // A missing or empty attribute leaves the flag false. The flag is reset on every load
            // rather than kept from an earlier value.
            string v = device.XmlDataDeviceCfg.GetAttributeAsString("UseMVCodeInsteadOfEE31Index", "//CommProt/EE31Protocol/CmdSpecialTreatments", String.Empty);
            if (!String.IsNullOrEmpty(v))
            {
                b = v.ToBool(false);
            }
            deviceEE31.UseMVCodeInsteadOfEE31Index = b;


            // CmdSpecialTreatments
            string selector = "//CommProt/EE31Protocol/CmdSpecialTreatments";
            // Elements without a Cmd attribute are skipped. A Cmd that does not parse as a byte
            // makes the parser fail here.
            XPathNavigator navi = device.XmlDataDeviceCfg.AdjustNaviIfNeeded(selector);
            XPathNodeIterator cmdSpecialTreatments = navi.SelectChildren("CmdSpecialTreatment", String.Empty);
            foreach (XPathNavigator cmdSpecialTreatment in cmdSpecialTreatments)
            {
                string cmd = cmdSpecialTreatment.GetAttribute("Cmd", String.Empty);
                string unsupported = cmdSpecialTreatment.GetAttribute("Unsupported", String.Empty);
                string reverseByteOrder = cmdSpecialTreatment.GetAttribute("ReverseByteOrder", String.Empty);
                string maxParams = cmdSpecialTreatment.GetAttribute("MaxParams", String.Empty);
                if (!String.IsNullOrEmpty(cmd))
                {
                    byte cmdByte = DataTypeConverter.ByteConverter.Parse(cmd, null);
                    // unsupported
                    if (!String.IsNullOrEmpty(unsupported) && unsupported.ToBool(false))
                    {
                        // The settings are additive and are tagged as HostConfig. This method
                        // never clears a command that was marked earlier.
                        deviceEE31.SetCmdUnsupported(cmdByte, SettingSource.HostConfig);
                    }
                    // reverseByteOrder
                    if (!String.IsNullOrEmpty(reverseByteOrder) && reverseByteOrder.ToBool(false))
                    {
                        deviceEE31.SetReverseByteOrder(cmdByte, SettingSource.HostConfig);
                    }
                    // maxParams
                    if (!String.IsNullOrEmpty(maxParams))
                    {
                        // Int32.Parse throws on a non-numeric MaxParams and stops the remaining
                        // entries from loading.
                        deviceEE31.LookupOrCreateCmdSpecialTreatment(cmdByte).MaxParams = Int32.Parse(maxParams);
                    }
                }
            }
        }

        /// <summary>
        /// Get command emulation data (response) if any configured.
        /// </summary>
        /// <param name="device">The device.</param>
        /// <param name="cmdByte">The command byte.</param>
        /// <param name="emulatedResponse">if configured response from config file, otherwise null.</param>
        protected void GetCmdEmulationData(Device device, byte cmdByte, out byte[] emulatedResponse)
        {
            // Null means "not emulated". An empty Response attribute also gives null, never an
            // empty array.
            emulatedResponse = null;
            if (!(device is DeviceEE31))
                return;

            // The key is built as lowercase hex with two digits, for example 0x6a becomes "0x6a".
            // Config Cmd attributes must use that exact spelling for the XPath to match.
            string cmd = String.Format("0x{0:x2}", cmdByte);
            String selector = String.Format("//CommProt/EE31Protocol/Emulate[@Cmd='{0}']", cmd);
            XPathNavigator navi = device.XmlDataDeviceCfg.AdjustNaviIfNeeded(selector);
            IList<byte> response = new List<byte>();
            string attr = navi.GetAttribute("Response", String.Empty);
            if (attr.Length > 0)
            {
                // comma-separated
                foreach (string s in attr.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries))
                {
                    response.Add(DataTypeConverter.ByteConverter.Parse(s, null));
                }
                emulatedResponse = response.ToArray();
            }
        }

        /// <summary>
        /// Gets the customer adjustment access data (the data used to determine the physical address and way to
        /// access (get or set) customer adjustment offset and gain values.
        /// </summary>
        /// <param name="device">The device.</param>
        /// <param name="adjustmentAccessData">The cfg customer adjustment access data (if any).</param>
        protected void GetCustomerAdjustmentAccessData(Device device, out IList<CustomerAdjustmentAccessData> adjustmentAccessData)
        {
            adjustmentAccessData = null;
            DeviceEE31 deviceEE31 = device as DeviceEE31;
            if (deviceEE31 == null)
                return;

            // The first result, even an empty list, is cached on the device. Config changes after
            // that are not seen until the cache field is cleared.
            if (deviceEE31.CfgCustomerAdjustmentAccessDatas != null)
            {
                // we already made the lookups
                adjustmentAccessData = deviceEE31.CfgCustomerAdjustmentAccessDatas;
                return;
            }

            // no lookup was made - lets do it now!
            adjustmentAccessData = new List<CustomerAdjustmentAccessData>();
            // This section is keyed by the literal Cmd value "Multiple", not by a command byte.
            string cmd = String.Format("Multiple");
            String selector = String.Format("//CommProt/EE31Protocol/CustomerAdjustmentDatas[@Cmd='{0}']", cmd);
            XPathNodeIterator adjustSettingsNodes = device.XmlDataDeviceCfg.AdjustNaviIfNeeded(selector).SelectChildren("CustomerAdjustmentData", String.Empty);

            foreach (XPathNavigator adjustSettingsNode in adjustSettingsNodes)
            {
                string mvcClass = adjustSettingsNode.GetAttribute("MVClass", String.Empty);
                string cmdOffsetGain = adjustSettingsNode.GetAttribute("CmdOffsetGain", String.Empty);
                string cmdDate = adjustSettingsNode.GetAttribute("CmdDate", String.Empty);
                // Entries without MVClass or CmdOffsetGain are skipped silently. A missing CmdDate
                // becomes 0.
                if (!String.IsNullOrEmpty(mvcClass)
                    && !String.IsNullOrEmpty(cmdOffsetGain)
                    )
                {
                    if (String.IsNullOrEmpty(cmdDate))
                    {
                        cmdDate = "0";
                    }

                    CustomerAdjustmentAccessData data = new CustomerAdjustmentAccessData();
                    data.MVClass = MVClassHelper.ParseSafe(mvcClass);
                    data.CmdOffsetGain = DataTypeConverter.ByteConverter.ParseInvariantCulture(cmdOffsetGain, null);
                    data.CmdDate = DataTypeConverter.ByteConverter.ParseInvariantCulture(cmdDate, null);
                    adjustmentAccessData.Add(data);
                }
            }
            deviceEE31.CfgCustomerAdjustmentAccessDatas = adjustmentAccessData;
        }

        /// <summary>
        /// Gets the customer adjustment access data (the linear addresses).
        /// </summary>
        /// <param name="device">The device.</param>
        /// <param name="adjustmentAccessData">The cfg customer adjustment access data (if any).</param>
        protected void GetCustomerAdjustmentAccessData0x6b(Device device, out IList<CustomerAdjustmentAccessData0x6b> adjustmentAccessData)
        {
            adjustmentAccessData = null;
            DeviceEE31 deviceEE31 = device as DeviceEE31;
            if (deviceEE31 == null)
                return;

            // Cached in the same way as the generic access data, but in its own field so the two
            // sets never mix.
            if (deviceEE31.CfgCustomerAdjustmentAccessDatasCmd0x6b != null)
            {
                // we already made the lookups
                adjustmentAccessData = deviceEE31.CfgCustomerAdjustmentAccessDatasCmd0x6b;
                return;
            }

            // no lookup was made - lets do it now!
            adjustmentAccessData = new List<CustomerAdjustmentAccessData0x6b>();
            string cmd = String.Format("0x{0:x2}", 0x6b);
            String selector = String.Format("//CommProt/EE31Protocol/CustomerAdjustmentDatas[@Cmd='{0}']", cmd);
            XPathNodeIterator adjustSettingsNodes = device.XmlDataDeviceCfg.AdjustNaviIfNeeded(selector).SelectChildren("CustomerAdjustmentData", String.Empty);

            foreach (XPathNavigator adjustSettingsNode in adjustSettingsNodes)
            {
                string mvcClass = adjustSettingsNode.GetAttribute("MVClass", String.Empty);
                string addrOffset = adjustSettingsNode.GetAttribute("AddrOffset", String.Empty);
                string addrGain = adjustSettingsNode.GetAttribute("AddrGain", String.Empty);
                string addrDate = adjustSettingsNode.GetAttribute("AddrDate", String.Empty);
                // Both addresses are required. A missing date address defaults to 0, and all
                // addresses must fit in UInt16.
                if (!String.IsNullOrEmpty(mvcClass)
                    && !String.IsNullOrEmpty(addrOffset)
                    && !String.IsNullOrEmpty(addrGain)
                    )
                {
                    if (String.IsNullOrEmpty(addrDate))
                    {
                        addrDate = "0";
                    }

                    CustomerAdjustmentAccessData0x6b data = new CustomerAdjustmentAccessData0x6b();
                    data.MVClass = MVClassHelper.ParseSafe(mvcClass);
                    data.AddrOffset = DataTypeConverter.UInt16Converter.ParseInvariantCulture(addrOffset, null);
                    data.AddrGain = DataTypeConverter.UInt16Converter.ParseInvariantCulture(addrGain, null);
                    data.AddrDate = DataTypeConverter.UInt16Converter.ParseInvariantCulture(addrDate, null);
                    adjustmentAccessData.Add(data);
                }
            }
            deviceEE31.CfgCustomerAdjustmentAccessDatasCmd0x6b = adjustmentAccessData;
        }

        /// <summary>
        /// Gets the customer adjustment set data.
        /// The available measurement results (physical output parameters) of the Device
        /// that may be adjusted by the customer. Which values are available is configured in the config file!
        /// </summary>
        /// <param name="device">The device.</param>
        /// <param name="adjustmentSetData">The adjustment set data.</param>
        protected void GetCustomerAdjustmentSetData(Device device, out IList<CustomerAdjustmentSetData> adjustmentSetData)
        {
            adjustmentSetData = null;
            DeviceEE31 deviceEE31 = device as DeviceEE31;
            if (deviceEE31 == null)
                return;

            // An empty list is cached too, so a device without SetCustomerAdjustments entries is
            // only looked up once.
            if (deviceEE31.CfgCustomerAdjustmentSetDatas != null)
            {
                // we already made the lookups
                adjustmentSetData = deviceEE31.CfgCustomerAdjustmentSetDatas;
                return;
            }

            // no lookup was made - lets do it now!
            adjustmentSetData = new List<CustomerAdjustmentSetData>();
            String selector = "//CommProt/EE31Protocol/SetCustomerAdjustments";
            XPathNodeIterator nodes = device.XmlDataDeviceCfg.AdjustNaviIfNeeded(selector).SelectChildren("SetCustomerAdjustment", String.Empty);

            foreach (XPathNavigator node in nodes)
            {
                string strMVClass = node.GetAttribute("MVClass", String.Empty);
                string strCmd = node.GetAttribute("Cmd", String.Empty);
                string strMVCode = node.GetAttribute("MVCode", String.Empty);
                string strMVCodeUS = node.GetAttribute("MVCodeUS", String.Empty);

                if (!String.IsNullOrEmpty(strMVClass)
                    && !String.IsNullOrEmpty(strCmd)
                    && !String.IsNullOrEmpty(strMVCode)
                )
                {
                    // If MVCodeUS is absent, the SI code is used for US as well, so lookups by
                    // unit system always find a code.
                    if (String.IsNullOrEmpty(strMVCodeUS))
                    {
                        strMVCodeUS = strMVCode;
                    }

                    CustomerAdjustmentSetData data = new CustomerAdjustmentSetData();
                    data.MVClass = MVClassHelper.ParseSafe(strMVClass);
                    data.Cmd = DataTypeConverter.ByteConverter.ParseInvariantCulture(strCmd, null);
                    data.MVCode = MVCodeHelper.ParseSafe(strMVCode, true);
                    data.MVCodeUS = MVCodeHelper.ParseSafe(strMVCodeUS, true);
                    adjustmentSetData.Add(data);
                }
            }
            deviceEE31.CfgCustomerAdjustmentSetDatas = adjustmentSetData;
        }

        /// <summary>
        /// Gets the MVCode translation data (used to determine mappings between MVCode, MVCodeUS and EE31Index for commands 0x33 and 0x67).
        /// </summary>
        /// <param name="device">The device.</param>
        /// <param name="translationData">The translation data.</param>
        protected void GetMVCodeTranslationData(Device device,
            out IDictionary<byte, IList<MVCodeTranslationData>> translationData)
        {
            translationData = null;
            DeviceEE31 deviceEE31 = device as DeviceEE31;
            if (deviceEE31 == null)
                return;

            if (deviceEE31.CfgMVCodeTranslations != null)
            {
                // we already made the lookups
                translationData = deviceEE31.CfgMVCodeTranslations;
                return;
            }

            // no lookup was made - lets do it now!
            translationData = new Dictionary<byte, IList<MVCodeTranslationData>>();
            // Both command lists are always created, even when empty, so callers can index them
            // without a ContainsKey failure. The whole config is scanned once for each command
            // byte.
            foreach (byte cmdByte in new byte[] { 0x67, 0x33 })
            {
                translationData[cmdByte] = new List<MVCodeTranslationData>();
                string selector = "//CommProt/EE31Protocol";
                XPathNodeIterator nodes = device.XmlDataDeviceCfg.AdjustNaviIfNeeded(selector).SelectChildren("MVCodeTranslations", String.Empty);

                foreach (XPathNavigator node in nodes)
                {
                    string strCmd = node.GetAttribute("Cmd", String.Empty);
                    string strFromFW = node.GetAttribute("FromFW", String.Empty);
                    string strToFW = node.GetAttribute("ToFW", String.Empty);

                    byte cmd;
                    // Sections whose Cmd is missing, unparsable or belongs to the other command
                    // are skipped quietly, without an error.
                    if (!String.IsNullOrEmpty(strCmd)
                        && DataTypeConverter.ByteConverter.TryParse(strCmd, out cmd)
                        && cmd == cmdByte
                        )
                    {
                        // check fw range
                        uint? mappingFromFW = null;
                        uint? mappingToFW = null;
                        if (!String.IsNullOrEmpty(strFromFW))
                        {
                            mappingFromFW = Device.BuildFirmwareVersionCoded(strFromFW);
                        }
                        if (!String.IsNullOrEmpty(strToFW))
                        {
                            mappingToFW = Device.BuildFirmwareVersionCoded(strToFW);
                        }
                        // Both bounds are inclusive. A device whose firmware equals FromFW or ToFW
                        // uses the mapping, and an empty bound leaves that side open.
                        if (mappingFromFW != null && device.FirmwareVersionCoded < mappingFromFW)
                        {
                            // the mapping should be used with newer fw-versions 
                            // device has an older version
                            continue;
                        }
                        if (mappingToFW != null && device.FirmwareVersionCoded > mappingToFW)
                        {
                            // the mapping should be used for older fw-versions 
                            // device has a newer version
                            continue;
                        }

                        // iterate over translations
                        foreach (XPathNavigator translationNode in node.SelectChildren("MVCodeTranslation", String.Empty))
                        {
                            string strEE31Index = translationNode.GetAttribute("EE31Index", String.Empty);
                            string strMVCode = translationNode.GetAttribute("MVCode", String.Empty);
                            string strMVCodeUS = translationNode.GetAttribute("MVCodeUS", String.Empty);

                            // Translations without EE31Index or MVCode are dropped. Entries from
                            // several matching sections are appended in document order, which is
                            // the order the first-match lookups follow.
                            if (!String.IsNullOrEmpty(strEE31Index)
                                && !String.IsNullOrEmpty(strMVCode)
                                )
                            {
                                if (String.IsNullOrEmpty(strMVCodeUS))
                                {
                                    strMVCodeUS = strMVCode;
                                }

                                MVCodeTranslationData data = new MVCodeTranslationData();
                                data.EE31Index = DataTypeConverter.Int32Converter.ParseInvariantCulture(strEE31Index, null);
                                data.MVCode = MVCodeHelper.ParseSafe(strMVCode, true);
                                data.MVCodeUS = MVCodeHelper.ParseSafe(strMVCodeUS, true);
                                translationData[cmdByte].Add(data);
                            }
                        }
                    }
                }
            }
            // The cache reflects the firmware version at the time of the first call. It is not
            // rebuilt automatically if FirmwareVersionCoded changes later.
            deviceEE31.CfgMVCodeTranslations = translationData;
        }
    }
}
