using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.XPath;
using System.Xml.Schema;
using System.Diagnostics;

namespace CommProt
{
    public class CommProtE2Bus : CommProtEE31
    {
        /// <summary>
        /// Major version of the E2 bus adapter, read by E2ReadAdapterVersion()
        /// </summary>
        public byte E2AdapterVersionMajor { get; private set; }

        /// <summary>
        /// Minor version of the E2 bus adapter, read by E2ReadAdapterVersion()
        /// </summary>
        public byte E2AdapterVersionMinor { get; private set; }

        /// <summary>
        /// Bus speed to use instead of the default (0 = default)
        /// </summary>
        public int E2AdapterBusSpeedOverride { get; set; }

        /// <summary>
        /// Adapter voltage to set (0.0 = don't set)
        /// </summary>
        public double E2AdapterVoltageOverride { get; set; }

        /// <summary>
        /// Initial constructor
        /// </summary>
        public CommProtE2Bus() : base()
        {
            // set default E2 bus parameters

            // this protocol (and devices) don't use the network address
            this.IncludeNetworkAddress = false;

            this.E2AdapterVersionMajor = 0;
            this.E2AdapterVersionMinor = 0;
            this.E2AdapterBusSpeedOverride = 0;
            this.E2AdapterVoltageOverride = 0.0;

        } // public CommProtE2Bus()

        /// <summary>
        /// Releases protocol resources bound to the current com port; nothing to do for this protocol.
        /// </summary>
        protected override void disposeProtocolForCurrentComPort()
        {

        } // protected override void disposeProtocolForCurrentComPort()

        /// <summary>
        /// Restricts the conditions under which a UIControl must be offered.
        /// 
        /// One common use of this function is to make sure that the UIControl
        /// is only shown for it's suitable device.
        /// </summary>
        /// <param name="device">Selected device</param>
        /// <param name="controlId">Identfication number of UIControl concerned (defined by protocol exclusively)</param>
        /// <param name="attribs">Attribute list of the UIControl (defined only in the protocol description file)</param>
        /// <returns>true: Don't show; false: Show.</returns>
        protected override bool mayShowUIControl(Device device, string controlId, IDictionary<string, string> attribs)
        {
            return base.mayShowUIControl(device, controlId, attribs);
        } // protected override bool mayShowUIControl(Device device, string controlId, IDictionary<string, string> attribs)

        /// <summary>
        /// Query the protocol id from the particular protocol.
        /// </summary>
        /// <returns>Numerical protocol id.</returns>
        protected override int getProtocolId()
        {
            return 100;
        } // protected override int getProtocolId()

        /// <summary>
        /// Prepares the communication to the E2 BUS Adapter by setting some default parameters, depending
        /// on the communication port and protocol settings.
        /// </summary>
        /// <returns></returns>
        private bool PrepareE2BusAdapter()
        {
            // E2 BUS adapter will be accessed through port RegisteredPort
            if (!E2ReadAdapterVersion(this.RegisteredPort))
                return false;

            // Without an override the bus speed is 2000. E2SetAdapterSpeed rejects values outside
            // 350..12750 without reporting it here.
            if (E2AdapterBusSpeedOverride == 0)
                E2SetAdapterSpeed(this.RegisteredPort, 2000);
            else
                E2SetAdapterSpeed(this.RegisteredPort, E2AdapterBusSpeedOverride);

            // The adapter voltage is set only for a non-zero override. Its result is not checked.
            if (0.0 != E2AdapterVoltageOverride)
                E2SetAdapterVoltage(this.RegisteredPort, E2AdapterVoltageOverride);

            return true;
        } // private bool PrepareE2BusAdapter()


        /// <summary>
        /// Scans for devices that support this protocol.
        /// The search is done as follows:
        /// - Repeated for each comm port
        ///   - Ensure comm port 
        ///     - Ensure E2 bus adapter
        ///     - Query general device information
        /// </summary>
        /// <param name="expectedCnt">Number of expected devices, 0 = search for all</param>
        /// <returns>List of devices found.</returns>
        protected override IList<Device> scan(int expectedCnt)
        {
            IList<Device> allFoundDevices = new List<Device>();

            this.AbortTimeConsumingOperation = false;
            
            int scannedComPorts = 0;

            foreach (var comPortSettings in this.ComPortSettingsForScan)
            {
                // Progress is reported before each port as a percentage of the ports already
                // handled. For example, 2 of 4 done reports 50.
                OnTimeConsumingOperation(null, (double)scannedComPorts / (double)ComPortSettingsForScan.Count * 100.0);

                if (this.AbortTimeConsumingOperation)
                    break;

                scannedComPorts++;
                
                this.ensureNeededComPortSettings(comPortSettings);

                if (!this.PrepareE2BusAdapter()) // Prepare E2 bus adapter
                    continue;

                var device = IdentifyDevice(RegisteredPort, null, 0);
                if (device != null)
                {
                    // A device found on several port settings is listed once, keyed by product id
                    // and serial number.
                    if (allFoundDevices.FirstOrDefault(d => d.ProductId == device.ProductId && d.SerialNumber == device.SerialNumber) == null)
                        allFoundDevices.Add(device);
                }
                // An expectedCnt of 0 scans every port. Otherwise the scan stops as soon as enough
                // distinct devices are found.
                if (expectedCnt != 0 && allFoundDevices.Count >= expectedCnt)
                    break;
            } // foreach (var comPortSettings in this.ComPortSettingsForScan)

            // The result is ordered by bus address. This protocol always passes 0 here from scan,
            // so the order mostly follows port iteration.
            return allFoundDevices.OrderBy(d => d.BusAddr).ToList();
        } // protected override IList<Device> scan(int expectedCnt)

        /// <summary>
        /// Scans for devices that support this protocol on the specified networks.
        /// </summary>
        /// <param name="minBusAddr">For some protocols: Minimum bus address to scan, N/A: 0</param>
        /// <param name="maxBusAddr">For some protocols: Maximum bus address to scan, N/A: 0</param>
        /// <returns>List of devices found.</returns>
        protected override IList<Device> busScan(int minBusAddr, int maxBusAddr)
        {
            return this.scan(0);
        } // protected override IList<Device> busScan(int minBusAddr, int maxBusAddr)


        /// <summary>
        /// Queries a specific device to check that all parameters are correct.
        /// This method is used when the expected device is known (e.g. after scanning).
        /// 
        /// The search is done as follows:
        /// - Repeated for each given comm port or general protocol comm port configuration.
        ///   - Ensure comm port 
        ///     - Ensure E2 bus adapter
        ///     - Query general device information
        /// </summary>
        /// <param name="busAddr">For some protocols: Bus address, N/A: 0.</param>
        /// <param name="productId">Product id of device to query.</param>
        /// <param name="productVariationId">Product variation id of device to query.</param>
        /// <param name="cps">Predefined com port settings.</param>
        /// <returns>Successfully merged data. Null: Device not found.</returns>
        protected override Device queryDevice(int busAddr, string productId, string productVariationId, ComPortSettings cps)
        {
            this.ensureNeededComPortSettings(cps);

            if (!this.PrepareE2BusAdapter()) // Prepare E2 bus adapter
                return null;

            var device = IdentifyDevice(RegisteredPort, null, busAddr);
            if (device == null)
                return null;

            if (device.ProductId != productId)
                return null;

            return device;
        } // protected override Device queryDevice(int busAddr, string productId, string productVariationId, ComPortSettings cps)


        /// <summary>
        /// Tries to revitalize a device.
        /// </summary>
        /// <param name="device">Affected device.</param>
        /// <returns>False: Revitalization not supported; otherwise: True.</returns>
        protected override bool revitalizeDevice(Device device)
        {
            // NOP
            return false;
        } // protected override bool revitalizeDevice(Device device)

        /// <summary>
        /// Queries a device to verify that the device is still alive and available unchanged.
        /// </summary>
        /// <exception cref="CommProtExceptionDeviceDead">Something went wrong which may indicate a not existing device.</exception>
        /// <exception cref="CommProtExceptionDeviceReplaced">Something went wrong which indicates a changed device id data.</exception>
        protected override void verifyDeviceAliveAndSameId(Device device)
        {
            DeviceE2Bus deviceE2 = (DeviceE2Bus)device;
            string initialSnr = device.SerialNumber;

            try
            {
                // reload the serial number
                this.ReadSerialNumber(deviceE2);
            }
            catch
            {
                var ex = new CommProtExceptionDeviceDead("Device is not responding!");
                ex.Device = device;
                throw ex;
            }

            // An empty serial after a non-empty one means the device did not answer properly. The
            // old serial is put back so the device object keeps its identity.
            if (!string.IsNullOrEmpty(initialSnr) && string.IsNullOrEmpty(device.SerialNumber))
            {
                device.SerialNumber = initialSnr; // set back
                var ex = new CommProtExceptionDeviceDead("Device is not responding!");
                ex.Device = device;
                throw ex;
            }

            // If initialSnr is null, Equals throws a NullReferenceException here instead of
            // raising a device exception.
            if (!initialSnr.Equals(device.SerialNumber))
            {
                var ex = new CommProtExceptionDeviceReplaced("Device was replaced, it reports other id data now!");
                ex.Device = device;
                ex.SerialBefore = initialSnr;
                ex.SerialAfter = device.SerialNumber;
                throw ex;
            }
        } // protected override void verifyDeviceAliveAndSameId(Device device)

        /// <summary>
        /// Identifies a device by its type-id, verifies all additonal data and returns the device object.
        /// </summary>
        /// <param name="port">Affected port.</param>
        /// <param name="response">E2BUS Identify response, as byte[](5) = [0], [1], [2], [3], [4] </param>
        /// <param name="curBusAddr">Bus address N/A: 0.</param>
        /// <returns>Device object upon success or null upon error.</returns>
        protected Device IdentifyDevice(string port, byte[] response, int curBusAddr)
        {
            try
            {
                int probeType, probeSubType;
                if (ReadDeviceType(out probeType))
                {
                    if (ReadDeviceSubType(out probeSubType))
                    {
                        // >>> build a product id 
                        string curProductId = string.Format("EE{0:00}", probeType);

                        // >>> build a product variation id using a EE30/EE33 compatible semantic: "S#.##"
                        string curProductVariationId = probeSubType.ToString(); // 1-13: S1-S13; 14-15: = SRFU

                        DeviceE2Bus curDevice;
                        curDevice = new DeviceE2Bus(this.RegisteredPort, curBusAddr, this.GetProtocolId(), curProductId, "", curProductVariationId);

                        curDevice.ComPortSettingsActive = base.CurrentComPortSettings;
                        curDevice.ComPortSettingsCustomer = base.CurrentComPortSettings;

                        curDevice.ProbeType = probeType;
                        curDevice.ProbeSubType = probeSubType;

                        bool ok = false;
                        int retries = 3;

                        // Up to 3 attempts are made. An IOException means the port is gone and
                        // ends identification at once, while other errors count as a failed
                        // attempt.
                        do
                        {
                            try
                            {
                                if (ReadFirmwareVersion(curDevice))
                                    ok = true;
                            }
                            catch (IOException) // e.g. port was closed
                            {
                                return null;
                            }
                            catch (Exception)
                            {

                            }
                            retries--;
                        } while (!ok && retries > 0);

                        if (!ok)
                            return null;


                        ok = false;
                        retries = 3;

                        do
                        {
                            try
                            {
                                // For some devices, the serial number is apparently reported a little bit different.
                                // Sometimes it's empty and needs a 2nd or 3rd reading to have it.
                                // Therefore we try at least 3 times before assuming the serial number is indeed empty.
                                if (ReadSerialNumber(curDevice))
                                    if (retries <= 1 || curDevice.SerialNumber.Length > 0)
                                        ok = true;
                            }
                            catch (IOException) // e.g. port was closed
                            {
                                return null;
                            }
                            catch (Exception)
                            {

                            }
                            retries--;
                        } while (!ok && retries > 0);
                        
                        if (!ok)
                            return null;


                        // Failing to read the communication parameters does not block
                        // identification.
                        try
                        {
                            this.ReadCustomerCommParameters(curDevice);
                        } catch 
                        { }

                        try
                        {
                            // allow modification of any settings, e.g. ProductId
                            base.OnRequestAttachConfig(curDevice);

                            return curDevice;
                        } 
                        catch
                        {
                           // NOP
                        }
                        return null;

                    } // if (ReadDeviceSubType(out probeSubType))
                } // if (ReadDeviceType(out probeType))
            } // try
            catch (IOException)  // e.g. port was closed
            {
                return null;
            }
            catch (Exception)
            {
               
            }
            return null;
        } // protected Device IdentifyDevice(string port, byte[] response, int curBusAddr)


        /// <summary>
        /// Changes communication parameters in a device.
        /// </summary>
        /// <param name="device">Device to be changed, ProductId and SerialNumber identify the device to be changed.</param>
        /// <param name="newBusAddr">CommProtBase.NewCommParam.NoChange try to preserve, CommProtBase.NewCommParam.Unspecified use default for port type.</param>
        /// <param name="newCps">null = preserve, specific comm port settings for device</param>
        protected override void changeCommParameters(Device device, int newBusAddr, ComPortSettings newCps)
        {
            // NOP
        } // protected override void changeCommParameters(Device device, int newBusAddr, ComPortSettings newCps)


        /// <summary>
        /// Communication for device is assured: Read communication parameters from device into device object.
        /// </summary>
        /// <param name="device">Device object to update.</param>
        /// <exception cref="CommProtExceptionFatal">Data could not be loaded.</exception>
        protected override void readCustomerCommParameters(Device device)
        {
            // NOP
        } // protected override void readCustomerCommParameters(Device device)


        /// <summary>
        /// Read additional settings for device if configured.
        /// </summary>
        /// <param name="device">Device object to update.</param>
        /// <param name="navi">Cursor to device definition</param>
        protected override void attachConfig(Device device, XPathNavigator navi)
        {
            var e2bDevice = (DeviceE2Bus)device;
            e2bDevice.E2SpeedMax = XmlHelper.GetAttributeAsInt32(navi, "SpeedMax", "//CommProt/E2Bus", 0);

            // A configured maximum speed applies only when no explicit adapter override is set.
            // The override always wins.
            if (e2bDevice.E2SpeedMax != 0 && E2AdapterBusSpeedOverride == 0)
                this.E2SetAdapterSpeed(device.Port, e2bDevice.E2SpeedMax);

            base.attachConfig(device, navi);
        } // protected override void attachConfig(Device device, XPathNavigator navi)


        /// <summary>
        /// Retrieve a device name (if available)
        /// </summary>
        /// <param name="device">Respective device</param>
        /// <returns>null for N/A</returns>
        protected override string getDeviceName(Device device)
        {
            // may refresh the device
            base.EnsureConnection(device.Port);
           
            var deviceE2b = (DeviceE2Bus)device;
            byte[] data = null;

            if (E2IsCustomerMemorySupported(deviceE2b))
            {
                // Bit 1 of GenCfgAvail announces the name field at customer address 176.
                if (!IS_FLAGGED(deviceE2b.GenCfgAvail, 0x02)) // string to address 176
                    return null;
                
                // string is in customer memory at address 176, 16 ASCIIZ chars
                try
                {
                    if (E2ReadBytesCustomer(deviceE2b, 176, 16, out data))
                        device.DeviceName = StringHelper.ExtractStringContent(data);
                }
                catch { }

                // After a failed read the previously cached name is returned.
                return device.DeviceName;  // upon success update from device and upon error any old string
            }

            return null; // N/A
        } // protected override string getDeviceName(Device device)

        /// <summary>
        /// Sets a new device name (if available)
        /// </summary>
        /// <param name="device">Respective device</param>
        /// <param name="name">Device name to set</param>
        protected override void setDeviceName(Device device, string name)
        {
            if (name == null)
                name = string.Empty;

            // may refresh the device
            base.EnsureConnection(device.Port);

            var deviceE2b = (DeviceE2Bus)device;
            byte[] data = null;

            if (E2IsCustomerMemorySupported(deviceE2b))
            {
                if (!IS_FLAGGED(deviceE2b.GenCfgAvail, 0x02)) // string to address 176
                    return;

                // string is in customer memory at address 176, 16 ASCIIZ chars
                try
                {
                    data = new byte[16];
                    // Only the first 16 characters are sent. The rest of the block is zero-filled,
                    // so a name of exactly 16 characters has no terminator.
                    Array.Copy(StringHelper.StringToByteArray(name), data, Math.Min(16, name.Length));

                    // When the name is 16 characters or longer, this loop does nothing.
                    for (int i = name.Length; i < 16; i++) // fill up with zero
                        data[i] = 0;

                    this.E2WriteBytesCustomer(deviceE2b, 176, data);
                    
                    device.DeviceName = name;

                    // The name is cached and published only after a successful write. A failed
                    // write leaves the old name.
                    base.OnRequestUpdateDeviceInfo(device); // publish the updated name
                }
                catch { }
            }
            return;
        } // protected override void setDeviceName(Device device, string name)
        
        /// <summary>
        /// Query capabilities of measured values determined by connect_methoasd.
        /// Measurements may be triggered in this method.
        /// </summary>
        /// <param name="device">Respective device</param>
        /// <param name="mvOrigin">Queried kind of measured values</param>
        /// <returns>List of [probe, offering structure]</returns>
        protected override IList<Probe> getMeasCapabilities(Device device, MVOrigin mvOrigin)
        {
            var deviceE2b = (DeviceE2Bus)device;

            // just query once
            if (device.MVCodesMeasured != null && device.MVCodesMeasured.Count() > 0)
            {
                // Normal sensors/transmitters: Return single probe with measurement values
                Probe pMeasCaps = null;
                switch (mvOrigin)
                {
                    case MVOrigin.Original:
                        pMeasCaps = new Probe(1, device.MVCodesMeasured);
                        break;
                    case MVOrigin.Calculated:
                        pMeasCaps = new Probe(1, device.MVCodesCalculated);
                        break;
                    default: // mean MVOrgin.NotClassified:
                        pMeasCaps = new Probe(1, device.MVCodesTotal);
                        break;
                }

                return new List<Probe> { pMeasCaps };
            } // if (device.MVCodesMeasured != null && device.MVCodesMeasured.Count() > 0)

            deviceE2b.MeasValsAvail = 0;
            byte[] data;

            #region Check device for available measurement values and prepare codes

            // request feature options
            if (!E2ReadByteMainCmd(0x31 /* 49 main ctrl options */, out data))
                return null;

            if (data != null && data.Length > 0)
                deviceE2b.MeasValsAvail = data[0];

            // create list of MVCodes which are definitely available

            IList<MVCode> mvCodes = new List<MVCode>();

            if (IS_FLAGGED(deviceE2b.MeasValsAvail, 0x01))
            {
                // The zero value is passed through the unit strategy only to find which code the
                // device reports in its current unit system.
                MeasValue mvT = conv.ApplyUnitConversionStrategy(device, new MeasValue(MVCode.Temp, MVOrigin.NotClassified, 0.0));
                mvCodes.Add(mvT.Code);
            } // if (IS_FLAGGED(deviceE2b->MeasValsAvail, 0x01))

            if (IS_FLAGGED(deviceE2b.MeasValsAvail, 0x02))
            {
                MeasValue mvRh = conv.ApplyUnitConversionStrategy(device, new MeasValue(MVCode.RH, MVOrigin.NotClassified, 0.0));
                mvCodes.Add(mvRh.Code);
            } // if (IS_FLAGGED(deviceE2b->MeasValsAvail, 0x02))

            if (IS_FLAGGED(deviceE2b.MeasValsAvail, 0x04))
            {
                MeasValue mvP = conv.ApplyUnitConversionStrategy(device, new MeasValue(MVCode.AbsPressure, MVOrigin.NotClassified, 0.0));
                mvCodes.Add(mvP.Code);
            } // if (IS_FLAGGED(deviceE2b->MeasValsAvail, 0x04))

            if (IS_FLAGGED(deviceE2b.MeasValsAvail, 0x08))
            {
                MeasValue mvSpC = conv.ApplyUnitConversionStrategy(device, new MeasValue(MVCode.SpCond, MVOrigin.NotClassified, 0.0));
                mvCodes.Add(mvSpC.Code);
            } // if (IS_FLAGGED(deviceE2b->MeasValsAvail, 0x08))

            // Create additional plausible but simulated MVCodes
            // Depending on available MVs, return additional ones, which will be calculated by GetMeasVal()
                
            IList<MeasValue> measVals = this.GetPlausibleDummyMeasVals(device, mvCodes);

            // Find and append possible, calculated values (usually at least DewPoint).
            IList<MVCode> codesCalculated = this.FindPossibleCalculatedValues(device, measVals, mvCodes);

            // create total list of measured (attainable) and calculated (plausible) MVCodes
            IList<MVCode> codesTotal = new List<MVCode>();
            codesTotal = mvCodes.Union(codesCalculated).ToList();

            // Fill in all 3 mv groups
            device.MVCodesMeasured = mvCodes;
            device.MVCodesCalculated = codesCalculated;
            device.MVCodesTotal = codesTotal;

            // When nothing was detected, the empty lists are cached already. Later calls then
            // return an empty probe from the cache path, which checks Count > 0, and detect again.
            if (mvCodes.Count() == 0) // could not detect anything: select dummy empty probe
            {
                Probe pDummyNone = new Probe(1, new List<MVCode>());

                return new List<Probe> { pDummyNone };
            }
            #endregion


            this.UpdateDefaultMVCodeRanges(device);

            // The cached lists are not empty here, so this recursion always ends in the first
            // branch.
            return getMeasCapabilities(device, mvOrigin); // return result from 2nd recursion (1st recursion will not be processed further)
        } // protected override IList<Probe> getMeasCapabilities(Device device, MVOrigin mvOrigin) 


        /// <summary>
        /// Changes Measured MVCode in device
        /// </summary>
        /// <param name="device">Respective device</param>
        /// <param name="mvCodesToEnable">SetCodes</param>
        protected override void setMeasCapabilities(Device device, IList<MVCode> mvCodesToEnable)
        {
            // only one possible measurand, nothing to do here
            return;
        } // protected override void setMeasCapabilities(Device device, IList<MVCode> mvCodesToEnable)


        /// <summary>
        /// Retrieve a single unambiguous measurement.
        /// </summary>
        /// <param name="device">Respective device</param>
        /// <param name="mvType">WitnessMeasVal, ReferenceVal, Nominal, Set; Display: Use WitnessMeasVal instead.</param>
        /// <param name="probeId">Index of probe</param>
        /// <param name="mvCode">MVCode</param>
        /// <param name="mvOrigin">Distiction between measured and calculated values</param>
        /// <param name="allowAge">In msec - Alternative value source: Value cached until maximum allowed age is reached. 0: No cache (always retrieve fresh value)!</param>
        /// <returns>Single measurement containing the result.</returns>
        protected override MeasValue getMeasValue(Device device, MVType mvType, int probeId, MVCode mvCode, MVOrigin mvOrigin, uint allowAge)
        {
            var deviceE2b = (DeviceE2Bus)device;

            if (!base.IsMeasValueSupported(device, mvType, probeId, mvCode, mvOrigin))
                return null; // unsupported

            // calculate requested values, uses cached data
            // no MV x-changing, since getMeasCapabilities() includes it this is supposed to be done earlier

            // allow_age (in msecs) controls that no values will be used which are older than
            // the given age in millisecs, negative values mean don't process cached data
            if (allowAge == 0)
                allowAge = this.getCacheMeasValsMSec(device);

            // All values come from one bus reading, so the age of the first entry stands for the
            // whole set.
            if (device.LastMeasVals == null || device.LastMeasVals.Count() == 0 || device.LastMeasVals.First().Age() > allowAge)
            {
                // E2 bus protocol fetched values are accurate within 100 msec
                device.LastMeasVals = this.E2ReadAllMeasValues(deviceE2b);
            }

            MeasValue mv;
            // try to return requested MV
            if (conv.TryGetMeasValue(mvCode, device.LastMeasVals.ToArray(), out mv))
                return mv; // found

            // not possible to calculate requested value: return NULL value 
            return null;
        }  // protected override MeasValue getMeasValue(...)

        /// <summary>
        /// Determine minimum and maximum value of a mv-code or other mv class.
        /// If the valid values are stored in the .pdd file (=== ranges are not given by specs), the .pdd values are returned,
        /// otherwise they are read from the product and cached for future calls.
        /// </summary>
        /// <param name="device">Respective device</param>
        /// <param name="probeId">(reserved, always 1)</param>
        /// <param name="mvCode">mv code</param>
        /// <param name="rangeType">Measurement range or physical output range</param>
        /// <param name="min">Return: Lower limit</param>
        /// <param name="max">Return: Upper limit</param>
        /// <returns>true: Values given; min, max assigned; false: Unknown / invalid mvCode.</returns>
        protected override bool getMeasValueRange(Device device, int probeId, MVCode mvCode, RangeType rangeType, out double min, out double max)
        {
            min = 0;
            max = 0;

            switch (rangeType) // what range type is requested?
            {
                case RangeType.Measurement:
                    {
                        var curDeviceEe31 = (DeviceE2Bus)device;
                        // Ranges are built once per device from the configuration plus device
                        // reads. A code missing from the cache gives false and does not trigger
                        // another read.
                        if (curDeviceEe31.CfgMeasValueRanges != null) // some ranges have been cached already
                        {
                            if (!curDeviceEe31.CfgMeasValueRanges.ContainsKey(mvCode))
                                return false;

                                MinMax<double> r = curDeviceEe31.CfgMeasValueRanges[mvCode];

                            if (r != null)
                            {
                                min = r.Min;
                                max = r.Max;
                                return true;
                            }

                            return false;
                        }


                        // cached ranges have not been present: query them from protocol description (.PDD file)
                        var mvLimits = new Dictionary<MVCode, MinMax<double>>();

                        var nfi = new NumberFormatInfo();
                        nfi.NumberDecimalSeparator = ".";

                        string sXPath = "//CommProt/E2BusProtocol/MVLimits";

                        XPathNavigator curDevConfig = XmlHelper.AdjustNaviIfNeeded(device.XmlData, sXPath); // get device specific config or global config
                        XPathNodeIterator nodes = curDevConfig.SelectChildren("MVLimit", String.Empty);
                        foreach (XPathNavigator node in nodes)
                        {
                            string endMinValAddr = node.GetAttribute("MinValueAddr", String.Empty);
                            string endMaxValAddr = node.GetAttribute("MaxValueAddr", String.Empty);                            
                            string sDataType = node.GetAttribute("DataType", String.Empty);
                            string sSourceMVCode = node.GetAttribute("SourceMVCode", String.Empty);
                            string sSourceMVFactor = node.GetAttribute("SourceMVFactor", String.Empty);

                            if (!String.IsNullOrEmpty(endMinValAddr) && !String.IsNullOrEmpty(endMaxValAddr)) // send command only if command code and data length are available
                            {
                                // A missing DataType defaults to coded type 1 and a missing factor
                                // to 1.0. Numbers are parsed with a "." decimal separator,
                                // independent of the culture.
                                if (String.IsNullOrEmpty(sDataType))
                                    sDataType = "1"; // = Device.E2% (default)

                                if (String.IsNullOrEmpty(sSourceMVFactor))
                                    sSourceMVFactor = "1.0";

                                // data type
                                int eePrefix = int.Parse(sDataType, nfi);
                                MVCode eeMvCode = (MVCode)Enum.Parse(typeof(MVCode), sSourceMVCode);
                                float eeFactor = float.Parse(sSourceMVFactor, nfi);
                               
                                double eeMin = double.NaN;
                                double eeMax = double.NaN;

                                // Pass 1 reads the minimum address and pass 2 the maximum. A pair
                                // is stored only when both reads succeed.
                                for (int minMaxIdx = 1; minMaxIdx <= 2; minMaxIdx++)
                                {
                                    int eeDataSize = CodedDataTypeSize(eePrefix);
                                    byte eeDataAddr = 0;

                                    switch (minMaxIdx)
                                    {
                                        case 1:
                                            eeDataAddr = ByteConverter.Parse(endMinValAddr);
                                            break;
                                        case 2:
                                            eeDataAddr = ByteConverter.Parse(endMaxValAddr);
                                            break;
                                    }

                                    // query min or max, first check the result, on success convert the raw value to float
                                    double eeValue;
                                    byte[] readData;
                                    if (E2ReadBytesCylaTec(device, eeDataAddr, eeDataSize, out readData) &&
                                        ByteArray2CodedDataType(eePrefix, readData, 0 /* offset */, out eeValue))
                                    {
                                        switch (minMaxIdx)
                                        {
                                            case 1:
                                                eeMin = eeValue;
                                                break;
                                            case 2:
                                                eeMax = eeValue;
                                                break;
                                        }
                                    } // if (E2ReadBytesCylaTec(device, eeDataAddr, eeDataSize, out readData) && ByteArray2CodedDataType(...))

                                } // for (int minMaxIdx = 1; minMaxIdx <= 2; minMaxIdx++)

                                if (!double.IsNaN(eeMin) && !double.IsNaN(eeMax)) // general result: do a successful add of max and min required both at once
                                {
                                    // The raw values are divided by SourceMVFactor. For example, a
                                    // raw 10000 with factor 100 gives 100.0. Two entries with the
                                    // same source code make Add throw.
                                    eeMin /= eeFactor;
                                    eeMax /= eeFactor;
                                    mvLimits.Add(eeMvCode, new MinMax<double>(eeMin, eeMax));
                                } // if (!double.IsNaN(eeMin) && !double.IsNaN(eeMax))
                            } // if (!String.IsNullOrEmpty(endMinValAddr) && !String.IsNullOrEmpty(endMaxValAddr))
                        } // foreach (XPathNavigator node in nodes)

                        // query ranges for further calls from cache
                        curDeviceEe31.CfgMeasValueRanges = mvLimits;

                        // now recursive call to read from cache
                        return getMeasValueRange(device, probeId, mvCode, rangeType, out min, out max);
                    } // 

                case RangeType.Output:
                default:
                    // could not find codes in above static list
                    return false;
            } // switch (rangeType)
        } // protected override bool getMeasValueRange(Device device, int probeId, MVCode mvCode, out double min, out double max)


        /// <summary>
        /// Trigger measurement on device.
        /// The measured values can be later retrieved via device.ReadMeasVal.
        /// </summary>
        /// <param name="device"></param>
        protected override void triggerMeasurement(Device device)
        {
            // no explicit trigger needed here, just switch COM port and call measvals query required for CNT
            this.E2ReadStatusByte((DeviceE2Bus)device);
        } // protected override void triggerMeasurement(Device device)

        /// <summary>
        /// Retrieve all possible parameters of all phyiscal outputs, e.g. of a display device.
        /// Using RangeTypes.Output PhysOutput's MinMax member should hold the value range for an
        /// attached output device.
        /// </summary>
        /// <param name="device">Respective device</param>
        /// <param name="outputCnt">[OPTIIONAL] Number of output ports, set to -1 to ignore</param>
        /// <returns>List of physical output information, output parameters are per port</returns>
        /// <remarks>
        /// An empty result list means that no physical output ports are availble.
        /// </remarks>
        protected override void getPhysicalOutputs_PreProcessing(Device device, int outputCnt)
        {
            if (!(device is DeviceE2Bus))
                return;

            var e2bDevice = (DeviceE2Bus)device;

            bool getPhysOutputRangeFromSubTypeOrderCode = XmlHelper.GetAttributeAsBoolean(device.XmlData, "GetPhysOutputRangeFromSubTypeOrderCode", "//CommProt/E2Bus", true);
            if (getPhysOutputRangeFromSubTypeOrderCode)
            {
                PhysOutputType order_pot = PhysOutputType.Undefined;
                float order_pF_Lo = 0;
                float order_pF_Hi = 0;

                // The low 4 bits of the subtype encode the output type and range, and these are
                // stored for later AnalogOutput construction.
                byte subTypeOrderCode = (byte)(e2bDevice.ProbeSubType & 0x0F); // lower 4 bits of the sub type

                DecodePhysOutputOrderCode(subTypeOrderCode, out order_pot, out order_pF_Lo, out order_pF_Hi);

                e2bDevice.PhysType = order_pot;
                e2bDevice.PhysRangeMin = order_pF_Lo;
                e2bDevice.PhysRangeMax = order_pF_Hi;
            }
        } // protected override void getPhysicalOutputs_PreProcessing(Device device, int outputCnt)

        /// <summary>
        /// Retrieve all possible parameters of all phyiscal outputs, e.g. of a display device.
        /// Using RangeTypes.Output PhysOutput's MinMax member should hold the the value range for an attached output device.
        /// </summary>
        /// <param name="device">Respective device</param>
        /// <param name="outputCnt">[OPTIIONAL] Number of output ports, set to -1 to ignore</param>
        /// <returns>List of physical output information, output parameters are per port</returns>
        /// <remarks>
        /// An empty result list means that no physical output ports are availble.
        /// </remarks>
        protected override void getPhysicalOutputs_PostProcessing(Device device, int outputCnt, IList<PhysOutput> outputs)
        {
            // NOP
        }

        /// <summary>
        /// Get setting range parameters for analog outputs
        /// </summary>
        /// <param name="device"></param>
        /// <param name="portId"></param>
        /// <param name="e2BusEEMemAddr"></param>
        /// <param name="sourceMVCode"></param>
        /// <param name="sourceMVFactor"></param>
        private void getPhysicalOutputs_CylaTecMemSettings(Device device, int portId, out byte e2BusEEMemAddr, out MVCode sourceMVCode, out float sourceMVFactor)
        {
            e2BusEEMemAddr = 0;
            sourceMVCode = (MVCode)0;
            sourceMVFactor = 1f;

            DeviceE2Bus curDeviceEe31 = (DeviceE2Bus)device;

            string xPath = string.Format("//CommProt/PhysOutputs/Output[@PortId={0}]", portId);
            XPathNavigator curDevConfig = XmlHelper.AdjustNaviIfNeeded(device.XmlData, xPath);

            e2BusEEMemAddr = 0;
            string memAddress = curDevConfig.GetAttribute("E2BusEEMemAddr", String.Empty);
            if (!String.IsNullOrEmpty(memAddress))
            {
                e2BusEEMemAddr = ByteConverter.Parse(memAddress);
            }
            // Address 0 means the device has no analog output range in its memory. The remaining
            // outputs then keep their defaults: code 0 and factor 1.
            if (e2BusEEMemAddr == 0) // analog output support not available for this device
            {
                return;
            }

            sourceMVCode = (MVCode)0;
            string sSourceMVCode = curDevConfig.GetAttribute("SourceMVCode", String.Empty);
            if (!String.IsNullOrEmpty(sSourceMVCode))
            {
                sourceMVCode = (MVCode)Enum.Parse(typeof(MVCode), sSourceMVCode);
            }
            if ((byte)sourceMVCode == 0)
            {
                return;
            }

            sourceMVFactor = 1f;
            string sSourceMVFactor = curDevConfig.GetAttribute("SourceMVFactor", String.Empty);
            if (!String.IsNullOrEmpty(sSourceMVFactor))
            {
                NumberFormatInfo nfi = new NumberFormatInfo();
                nfi.NumberDecimalSeparator = ".";
                sourceMVFactor = float.Parse(sSourceMVFactor, nfi);
            }
        }

        /// <summary>
        /// Retrieve analog output parameters
        /// </summary>
        /// <param name="types"></param>
        /// <param name="outputs"></param>
        protected override void getPhysicalOutputs_AnalogOutput(Device device, int portId, int hwPortId, IList<PhysOutput> outputs)
        {
            if (!(device is DeviceE2Bus))
                return;

            var e2bDevice = (DeviceE2Bus)device;

            byte eeMemAddr;
            MVCode sourceMVCode;
            float sourceMVFactor;
            getPhysicalOutputs_CylaTecMemSettings(device, portId, out eeMemAddr, out sourceMVCode, out sourceMVFactor);

            float output_range_min = 0f;
            float output_range_max = 0f;

            byte[] data;
            if (E2ReadBytesCylaTec(device, eeMemAddr, 4, out data)) 
            {
                // Two little-endian words, min then max, are stored raw and scaled by the factor.
                // For example, 5000 with factor 100 gives 50.0 before unit conversion.
                output_range_min = (float)ByteConverter.ToInt16(data, 0);
                output_range_min /= sourceMVFactor;
                output_range_max = (float)ByteConverter.ToUInt16(data, 2);
                output_range_max /= sourceMVFactor;

                var mvMin = conv.ApplyUnitConversionStrategy(device, new MeasValue(sourceMVCode, MVOrigin.Original, output_range_min));
                var mvMax = conv.ApplyUnitConversionStrategy(device, new MeasValue(sourceMVCode, MVOrigin.Original, output_range_max));
                mvMin.Value = Prettifier.PrettifyMin(mvMin.Value, sourceMVFactor);
                mvMax.Value = Prettifier.PrettifyMax(mvMax.Value, sourceMVFactor);

                var ao = new AnalogOutput(device, e2bDevice.PhysType, portId, mvMin.Code, 1, new MinMax<double>(e2bDevice.PhysRangeMin, e2bDevice.PhysRangeMax),
                    new MinMax<double>(mvMin.Value, mvMax.Value));

                outputs.Add(ao);
            }
        } // protected override void getPhysicalOutputs_AnalogOutput(Device device, int portId, int hwPortId, IList<PhysOutput> outputs)

        /// <summary>
        /// Set all phyisical outputs, e.g. of ao display device.
        /// </summary>
        /// <param name="device">Respective device</param>
        /// <param name="output">New and full info</param>
        /// <param name="outIdx">Index of output</param>
        /// <param name="oldPhysOutput">Old and full info</param>
        /// <remarks>
        /// All parameters of the members must have consistent values.
        /// The HwPortId will change the range types - it must be checked first and then the minimum or maximum can be assigned.
        /// 
        /// Throws exceptions on fatal errors
        /// </remarks>
        protected override void setPhysicalOutput_Internal(Device device, PhysOutput output, int outIdx, PhysOutput oldPhysOutput)
        {
            var e2bDevice = (DeviceE2Bus)device;

            // analog output support available?
            if (!(output is AnalogOutput))
                return; // no - skip

            var ao = (AnalogOutput)output;

            bool hasOldAo = oldPhysOutput is AnalogOutput;
            var oldAo = !hasOldAo ? null : (AnalogOutput)oldPhysOutput;

            // If none exists: Set all
            if (oldAo != null)
            {   // If id filled: Try to find old output and compare parameter, skip if nothing has changed
                // Nothing is written when the measurement range is unchanged, even if other output
                // fields differ.
                if (ao.MVRange.Min == oldAo.MVRange.Min && ao.MVRange.Max == oldAo.MVRange.Max)
                    return; // no change
            }
            
            byte eeMemAddr;
            MVCode sourceMVCode;
            float sourceMVFactor;
            getPhysicalOutputs_CylaTecMemSettings(device, ao.PortId, out eeMemAddr, out sourceMVCode, out sourceMVFactor);

            switch (MVEnumerator.GetClass(ao.Code))  
            {
                case MVClass.Temp:
                    {
                        var mvMin = new MeasValue(ao.Code, MVOrigin.NotClassified, ao.MVRange.Min, sourceMVCode);
                        var mvMax = new MeasValue(ao.Code, MVOrigin.NotClassified, ao.MVRange.Max, sourceMVCode);

                        // This is the reverse of the read: the value times the factor, rounded,
                        // stored as two little-endian words. For example, -20.0 times 100 gives
                        // -2000, whose low 16 bits are stored.
                        int eeOutMin = (int)Round(mvMin.Value * sourceMVFactor);
                        int eeOutMax = (int)Round(mvMax.Value * sourceMVFactor);

                        var eeData = new byte[4];
                        eeData[0] = (byte)(eeOutMin & 0xFF);
                        eeData[1] = (byte)((eeOutMin >> 8) & 0xFF);
                        eeData[2] = (byte)(eeOutMax & 0xFF);
                        eeData[3] = (byte)((eeOutMax >> 8) & 0xFF);

                        E2WriteBytesCylaTec(device, eeMemAddr, eeData);
                        break;
                    }
                case MVClass.RH:
                    {
                        var mvMin = new MeasValue(ao.Code, MVOrigin.NotClassified, ao.MVRange.Min, sourceMVCode);
                        var mvMax = new MeasValue(ao.Code, MVOrigin.NotClassified, ao.MVRange.Max, sourceMVCode);

                        int eeOutMin = (int)Round(mvMin.Value * sourceMVFactor);
                        int eeOutMax = (int)Round(mvMax.Value * sourceMVFactor);

                        var eeData = new byte[4];
                        eeData[0] = (byte)(eeOutMin & 0xFF);
                        eeData[1] = (byte)((eeOutMin >> 8) & 0xFF);
                        eeData[2] = (byte)(eeOutMax & 0xFF);
                        eeData[3] = (byte)((eeOutMax >> 8) & 0xFF);

                        E2WriteBytesCylaTec(device, eeMemAddr, eeData);
                        break;
                    }
                default:
                    break;
            } // xtimes switch (ao->MVClass)
        } // protected override void setPhysicalOutput_Internal(Device device, PhysOutput output, int outIdx, PhysOutput oldPhysOutput)

        /// <summary>
        /// Checks device and returns capabilities on custom adjustments.
        /// </summary>
        /// <param name="device">Check capabities for this device.</param>
        /// <param name="mvClass">Field ignored if protocol does not support MVClass specific calibration.</param>
        /// <param name="hideGlobalIfAnyOtherAvailable">Only valid for MVClass Global: Hide global calibration if any other class is supported too.</param>
        /// <returns>result</returns>
        protected override bool isCustomerCalibrationSupported(Device device, MVClass mvClass, bool hideGlobalIfAnyOtherAvailable=true)
        {
            var e2bDevice = (DeviceE2Bus)device;

            // do not rely on eeMvClass
            switch (mvClass)
            {
                case MVClass.Global:
                    // Global stays hidden when any per-measurand capability bit is set. A global
                    // reset only clears those separate adjustments anyway.
                    if (hideGlobalIfAnyOtherAvailable && (e2bDevice.CATSMVCfgAvail & 0x0F) != 0)
                        // The "combined" row must only be shown if no other is available, because "combined" will only reset seperately available calibrations.
                        // Therefore no additional connect method is provided.
                        return false; // n/a

                    return IS_FLAGGED(e2bDevice.CATSGenCfgAvail, 0x01);
                case MVClass.Temp:
                    if (IS_FLAGGED(e2bDevice.CATSMVCfgAvail, 0x01))
                        return true;

                    // On this probe type a measurand the probe measures counts as adjustable even
                    // without capability bits.
                    if (0x07 == e2bDevice.ProbeType) // EE33 exception: Calibration is not supported via special data, but via common connect method
                    {
                        byte eeMeasValsAvail = (byte)(e2bDevice.MeasValsAvail & 0x0F);
                        if (0x01 == (eeMeasValsAvail & 0x01))
                            return true;
                    }
                    return false;
                case MVClass.RH:
                    if (IS_FLAGGED(e2bDevice.CATSMVCfgAvail, 0x02))
                        return true;

                    if (0x07 == e2bDevice.ProbeType) // EE33 exception: Calibration is not supported via special data, but via common connect method
                    {
                        byte eeMeasValsAvail = (byte)(e2bDevice.MeasValsAvail & 0x0F);
                        if (0x02 == (eeMeasValsAvail & 0x02))
                            return true;
                    }
                    return false;
                case MVClass.Pressure:
                    return IS_FLAGGED(e2bDevice.CATSMVCfgAvail, 0x04);
                case MVClass.SpCond:
                    return IS_FLAGGED(e2bDevice.CATSMVCfgAvail, 0x08);
                default:
                    return false;
            }
        } // protected override bool isCustomerCalibrationSupported(Device device, MVClass mvClass, bool hideGlobalIfAnyOtherAvailable)

        /// <summary>
        /// Checks device and returns capabilities on custom adjustments.
        /// </summary>
        /// <param name="device">Check capabities for this device.</param>
        /// <param name="mvClass">Field ignored if protocol does not support MVClass specific calibration.</param>
        /// <param name="dateOfCalibration">Return: Value (if calibration is supported) or null (N/A).</param>
        /// <param name="hideGlobalIfAnyOtherAvailable">Only valid for MVClass Global: Hide global calibration if any other class is supported too.</param>
        /// <returns>result</returns>
        protected override bool isCustomerCalibrated(Device device, MVClass mvClass, out DateTime? dateOfCalibration, bool hideGlobalIfAnyOtherAvailable = true)
        {
            dateOfCalibration = null;

            // device supports custom adjustment?
            if (!isCustomerCalibrationSupported(device, mvClass, hideGlobalIfAnyOtherAvailable))
                return false; // n/a

            var deviceE2b = (DeviceE2Bus)device;
            
            byte[] data;

            // This probe type keeps its adjustment in its own memory and has no customer date
            // fields. The answer is therefore derived from the coefficient values alone, and the
            // date lookup below is never reached for it.
            if (0x07 == deviceE2b.ProbeType) // F_PROT_E2_EE33
            {
                switch (mvClass)
                {
                    case MVClass.Temp:
                        {
                            if (this.E2ReadBytesCylaTec(device, 20, 16, out data))
                            {
                                // The calibration block at 20 holds four 16-bit words per
                                // measurand. The temperature words at offsets 2, 6, 10 and 14 are
                                // compared against their reset values of 1000 and 7600. Any
                                // difference means the probe has been customer adjusted.
                                if (1000 != ByteConverter.ToInt16(data, 2) || 1000 != ByteConverter.ToInt16(data, 6) || 7600 != ByteConverter.ToInt16(data, 10) || 7600 != ByteConverter.ToInt16(data, 14))
                                    return true;
                            }
                            return false;
                        }
                    case MVClass.RH:
                        {
                            if (this.E2ReadBytesCylaTec(device, 20, 16, out data))
                            {
                                // The RH words sit at the even offsets 0, 4, 8 and 12 of the same
                                // block and are compared against -2000 and 6000. Any deviation is
                                // reported as calibrated, but no date is available, so
                                // dateOfCalibration stays null.
                                if (-2000 != ByteConverter.ToInt16(data, 0) || -2000 != ByteConverter.ToInt16(data, 4) || 6000 != ByteConverter.ToInt16(data, 8) || 6000 != ByteConverter.ToInt16(data, 12))
                                    return true;
                            }
                            return false;
                        }
                    default:
                        return false;
                } // switch (mvClass)

            } // if (0x07 == deviceE2b->ProbeType)


            byte dateOfCalMemAddress = 0;
            switch (mvClass)
            {
                case MVClass.Global:
                    dateOfCalMemAddress = 0x80;
                    break;
                
                case MVClass.Temp:
                    dateOfCalMemAddress = 0x83;
                    break;
                
                case MVClass.RH:
                    dateOfCalMemAddress = 0x86;
                    break;
                
                case MVClass.Pressure:
                    dateOfCalMemAddress = 0x89;
                    break;
                
                case MVClass.SpCond:
                    dateOfCalMemAddress = 0x8C;
                    break;
                
                default:
                    break;
            }

            if (dateOfCalMemAddress != 0)
            {
                // The date is stored as three bytes: year offset from 2000, month and day. A first
                // byte of 0x00, 0x01, 0xFF or 0x55 counts as "not calibrated", and so does a month
                // outside 1..12 or a day outside 1..31. For example, bytes 0x18, 0x03, 0x0F become
                // 15 March 2024. An impossible day such as 31 February still passes these checks,
                // and the DateTime constructor then throws.
                if (this.E2ReadBytesCustomer(device, dateOfCalMemAddress, 3, out data) && data[0] != 0 && data[0] != 0x01 && data[0] != 0xFF && data[0] != 0x55 && (data[1] >= 1 && data[1] <= 12) && (data[2] >= 1 && data[2] <= 31))
                {
                    dateOfCalibration = new DateTime(data[0] + 2000, data[1], data[2]);
                    return true;
                }
                return false;
            }

            // Date of Calibration read for this mv class, N/A
            return false;
        } // protected override bool isCustomerCalibrated(Device device, MVClass mvClass, out DateTime? dateOfCalibration, bool hideGlobalIfAnyOtherAvailable=true)
        
        /// <summary>
        /// Reset customer adjustment of specified measured values (as far as possible = centered coefficients)
        /// </summary>
        /// <param name="device">Change settings for this device.</param>
        /// <param name="mvClass">Measured value class to affect</param>
        protected override void resetCustomerCalibration(Device device, MVClass mvClass)
        {
            MVCode internalCode = 0;

            switch (mvClass)
            {
                // Global resets each measurand in turn. Unsupported ones return early in their own
                // call.
                case MVClass.Global: // all
                    this.resetCustomerCalibration(device, MVClass.Temp);
                    this.resetCustomerCalibration(device, MVClass.RH);
                    this.resetCustomerCalibration(device, MVClass.Pressure);
                    this.resetCustomerCalibration(device, MVClass.SpCond);
                    return;
                case MVClass.Temp:
                    internalCode = MVCode.Temp;
                    break;
                case MVClass.RH:
                    internalCode = MVCode.RH;
                    break;
                case MVClass.Pressure:
                    internalCode = MVCode.AbsPressure;
                    break;
                case MVClass.SpCond:
                    internalCode = MVCode.SpCond;
                    break;
            }
            if ((byte)internalCode == 0)
                return;

            var deviceE2b = (DeviceE2Bus)device;

            // but not resetting the timestamp to unknown, like it is done by EE33 native.

            if (0x07 == deviceE2b.ProbeType) // F_PROT_E2_EE33)
            {
                byte[] data = new byte[4];
                // The adapter's compare mode is switched off only for this write. The following
                // line restores the previous mode so that later writes keep their usual
                // verification.
                bool oldUseBlockWriteWithAdapterCompare = deviceE2b.E2UseBlockWriteWithAdapterCompare;
                switch (mvClass)
	            {
                    case MVClass.Temp:
                        // The reset pattern is written to address 61, which is 0x3D.
                        // E2WriteBytesCylaTec skips read-back verification for this address on
                        // probe type 7.
                        data[0] = 0x00;
                        data[1] = 0x00;
                        data[2] = 0x08;
                        data[3] = data[2];
                        deviceE2b.E2UseBlockWriteWithAdapterCompare = false;
		                E2WriteBytesCylaTec(device, 61, data);
                        deviceE2b.E2UseBlockWriteWithAdapterCompare = oldUseBlockWriteWithAdapterCompare;
                        break;
                    case MVClass.RH:
                        data[0] = 0x00;
                        data[1] = 0x00;
                        data[2] = 0x80;
                        data[3] = data[2];
                        deviceE2b.E2UseBlockWriteWithAdapterCompare = false;
                        E2WriteBytesCylaTec(device, 61, data);
                        deviceE2b.E2UseBlockWriteWithAdapterCompare = oldUseBlockWriteWithAdapterCompare;
                        break;
                    default:
                        break;
	           } // switch (mvClass)
                
               return;	      
            } // if (0x07 == deviceE2b->ProbeType)

            switch (mvClass)
            {
                case MVClass.Temp:
                    if (!IS_FLAGGED(deviceE2b.CAOffsGainCfgAvail, 0x01))
                        return;
                    break;
                case MVClass.RH:
                    if (!IS_FLAGGED(deviceE2b.CAOffsGainCfgAvail, 0x02))
                        return;
                    break;
                case MVClass.Pressure:
                    if (!IS_FLAGGED(deviceE2b.CAOffsGainCfgAvail, 0x04))
                        return;
                    break;
                case MVClass.SpCond:
                    if (!IS_FLAGGED(deviceE2b.CAOffsGainCfgAvail, 0x08))
                        return;
                    break;
                default:
                    break;
            }

            // >>> from the valid ranges of the reference values to be measured...
            MeasValue mvLo = null, mvHi = null;

            double iPtLo = 0, iPtHi = 0;

            // 2. try to get the min and max value of the desired m.val. type and exact device type/id (IDE level)
            if (this.GetMeasValueRange(device, 0, internalCode, RangeType.Measurement, out iPtLo, out iPtHi))
            {
                mvLo = new MeasValue(internalCode, MVOrigin.NotClassified, iPtLo); // in internal units
                mvHi = new MeasValue(internalCode, MVOrigin.NotClassified, iPtHi);
            }

            // 3. if the client/device doesn't support the desired parameter, it's
            //    possible that there is at least a physical output which supports the
            //    desired mv type. Then we can use the physical output's min/max values.
            if (mvLo == null || mvHi == null)
            {
                var physOutputs = this.GetPhysicalOutputs(device);
                var ao = (AnalogOutput)physOutputs.FirstOrDefault(o => MVEnumerator.GetClass(o.Code).Equals(mvClass));

                if (ao != null)
                {
                    mvLo = new MeasValue(ao.Code, MVOrigin.NotClassified, ao.MVRange.Min, internalCode /* MVClass */);
                    mvHi = new MeasValue(ao.Code, MVOrigin.NotClassified, ao.MVRange.Max, internalCode /* MVClass */);
                }
            }

            if (mvLo != null && mvHi != null)
            {
                var calData = new CalData00();
                calData.offset = 0;
                calData.gain = 1;
                calData.ptLo = mvLo.Value;
                calData.ptHi = mvHi.Value;
                // The timestamp is 1 Jan 2000, which is stored as year byte 0.
                // isCustomerCalibrated treats a year byte of 0 as "not calibrated".
                calData.timestamp = new DateTime(2000, 1, 1);

                // Reset the adjustment for the selected type
                this.writeCustomerCalData(device, internalCode, calData);
            }
        } // protected override void resetCustomerCalibration(Device device, MVClass mvClass)


        /// <summary>
        /// This method writes a CalData structure to the device for a given MVCode (in V3 based protocols)
        /// </summary>
        /// <param name="device">Query specific values for this device.</param>
        /// <param name="mvCode">Measured value requested.</param>
        /// <param name="calData">Read calibration data set.</param>
        protected override void writeCustomerCalData(Device device, MVCode mvCode, CalData calData)
        {
            var deviceE2b = (DeviceE2Bus)device;

            // This probe type has no offset/gain block, so calibration is written only through
            // E2MultiPointCalibrationSetPointEE07.
            if (0x07 == deviceE2b.ProbeType) // F_PROT_E2_EE33)
                return;

            CalData00 calData00 = null;
            if (calData is CalData00)
                calData00 = calData as CalData00;

            // check valid mv code
            if ((byte)mvCode == 0)
                return;


            byte caOffsGainCfgAddr = 0; // = CAOffsGainCfgAddr means NOT_SUPPORTED
            byte dateOfAdjustmentAddr = 0;
            double nCommaShiftFactor = 100;
                
            MVClass mvClass = MVEnumerator.GetClass(mvCode);
            switch (mvClass)
            {
                case MVClass.Temp:
                    if (IS_FLAGGED(deviceE2b.CAOffsGainCfgAvail, 0x01))
                    {
                        caOffsGainCfgAddr = 0x40;
                        nCommaShiftFactor = 100;
                    }
                    if (isCustomerCalibrationSupported(deviceE2b, mvClass)) // any special dateOfCal
                        dateOfAdjustmentAddr = 0x83;
                    break;
                
                case MVClass.RH:
                    if (IS_FLAGGED(deviceE2b.CAOffsGainCfgAvail, 0x02))
                    {
                        caOffsGainCfgAddr = 0x48;
                        nCommaShiftFactor = 100;
                    }
                    if (isCustomerCalibrationSupported(deviceE2b, mvClass)) // any special dateOfCal
                        dateOfAdjustmentAddr = 0x86;
                    break;
                
                case MVClass.Pressure:
                    if (IS_FLAGGED(deviceE2b.CAOffsGainCfgAvail, 0x04))
                    {
                        caOffsGainCfgAddr = 0x50;
                        nCommaShiftFactor = 100;
                    }
                    if (isCustomerCalibrationSupported(deviceE2b, mvClass)) // any special dateOfCal
                        dateOfAdjustmentAddr = 0x89;
                    break;
                case MVClass.SpCond:
                    if (IS_FLAGGED(deviceE2b.CAOffsGainCfgAvail, 0x08))
                    {
                        caOffsGainCfgAddr = 0x58;
                        nCommaShiftFactor = 1;
                    }
                    if (isCustomerCalibrationSupported(deviceE2b, mvClass)) // any special dateOfCal
                        dateOfAdjustmentAddr = 0x8C;
                    break;
                default:
                    break;
            } // switch (mvClass)

            if (caOffsGainCfgAddr != 0) // supported: customer calibr. offset, gain and point 1 & 2
            {
                double offset = calData00.offset;
                double gain = calData00.gain;
                double ptLo = calData00.ptLo;
                double ptHi = calData00.ptHi;

                // Older firmware of probe type 8 expects the RH offset shifted by the gain around
                // 273.15. readCustomerCalData00 applies the exact inverse, so both places must
                // change together. For example, with gain 1.01 and offset 0.5 the value written is
                // 1.01*273.15+0.5-273.15 = 3.2315.
                if (MVClass.RH == MVEnumerator.GetClass(mvCode) && 0x08 == deviceE2b.ProbeType && deviceE2b.FwVerMajor < 2)
                    offset = gain * 273.15 + offset - 273.15;

                // write through cal data
                // 8 bytes: offset(2), gain(2), ptLo(2), ptHi(2)
                IList<byte> txData = new List<byte>();

                // Values are written as four little-endian 16-bit words: offset, gain, ptLo and
                // ptHi. Offset and points are scaled by nCommaShiftFactor, so 12.34 with factor
                // 100 becomes 1234. A negative offset or point goes through int to ushort, so it is
                // stored as its two's-complement word, which the reader decodes again with ToInt16.
                ByteConverter.AppendToList((ushort)(int)Round(offset * nCommaShiftFactor), txData);
                // Gain is stored in fixed point as gain*32768, so 1.0 is stored as 0x8000. A gain
                // of 2.0 or more does not fit in 16 bits.
                ByteConverter.AppendToList((ushort)Round(gain * 32768), txData); // cal factor: for gain 0x7FFF = 1.9999 , for gain 0x8000=2 
                ByteConverter.AppendToList((ushort)(int)Round(ptLo * nCommaShiftFactor), txData);
                ByteConverter.AppendToList((ushort)(int)Round(ptHi * nCommaShiftFactor), txData);

                this.E2WriteBytesCustomer(device, caOffsGainCfgAddr, txData.ToArray());
            } // supported: customer calibr. offset, gain and point 1 & 2

            // The per-measurand date is written only when a timestamp is given and the class
            // supports customer calibration.
            if (dateOfAdjustmentAddr != 0 && calData00.timestamp.HasValue && isCustomerCalibrationSupported(device, MVEnumerator.GetClass(mvCode)))
            {    // write calibration timestamp for this MV class only if supported
                DateTime date = (DateTime)calData00.timestamp;
                byte[] dataOfCal = new byte[3];
                dataOfCal[0] = (byte)(date.Year - 2000);
                dataOfCal[1] = (byte)(date.Month);
                dataOfCal[2] = (byte)(date.Day);

                this.E2WriteBytesCustomer(device, dateOfAdjustmentAddr, dataOfCal);
            }

            // Always write to global cal data too
            if (calData00.timestamp.HasValue && isCustomerCalibrationSupported(device, MVClass.Global, false))
            {
                DateTime date = (DateTime)calData00.timestamp;
                byte[] dataOfCal = new byte[3];
                dataOfCal[0] = (byte)(date.Year - 2000);
                dataOfCal[1] = (byte)(date.Month);
                dataOfCal[2] = (byte)(date.Day);
                this.E2WriteBytesCustomer(device, 0x80, dataOfCal);
            }

            // remove all cached measured values to force a fresh polling on next access
            device.LastMeasVals = null;
        } // protected override void writeCustomerCalData(Device device, MVCode mvCode, CalData calData)

        /// <summary>
        /// Query customer calibration data on a per MVCode and (usually) per-device basis.
        /// This function is used for factory (type of) protocols (e.g. V3) only.
        /// </summary>
        /// <param name="device">Query specific values for this device.</param>
        /// <param name="mvCode">Measured value requested.</param>
        /// <returns>Read calibration data set.</returns>
        protected override CalData00 readCustomerCalData00(Device device, MVCode mvCode)
        {
            var deviceE2b = (DeviceE2Bus)device;

            CalData00 calData = null;

            if (0x07 == deviceE2b.ProbeType) //F_PROT_E2_EE33)
                return null;

            byte caOffsGainCfgAddr = 0;
            byte dateOfAdjustmentAddr = 0;
            double nCommaShiftFactor = 100; // it is fixed, the devices always use it

            MVClass mvClass = MVEnumerator.GetClass(mvCode);
            switch (mvClass)
            {
                case MVClass.Temp:
                    if (IS_FLAGGED(deviceE2b.CAOffsGainCfgAvail, 0x01))
                    {
                        caOffsGainCfgAddr = 0x40;
                        nCommaShiftFactor = 100;
                    }
                    if (isCustomerCalibrationSupported(deviceE2b, mvClass)) // any special dateOfCal
                        dateOfAdjustmentAddr = 0x83;
                    break;
                case MVClass.RH:
                    if (IS_FLAGGED(deviceE2b.CAOffsGainCfgAvail, 0x02))
                    {
                        caOffsGainCfgAddr = 0x48;
                        nCommaShiftFactor = 100;
                    }
                    if (isCustomerCalibrationSupported(deviceE2b, mvClass)) // any special dateOfCal
                        dateOfAdjustmentAddr = 0x86;
                    break;
                case MVClass.Pressure:
                    if (IS_FLAGGED(deviceE2b.CAOffsGainCfgAvail, 0x04))
                    {
                        caOffsGainCfgAddr = 0x50;
                        nCommaShiftFactor = 100;
                    }

                    if (isCustomerCalibrationSupported(deviceE2b, mvClass)) // any special dateOfCal
                        dateOfAdjustmentAddr = 0x89;
                    break;
                case MVClass.SpCond:
                    if (IS_FLAGGED(deviceE2b.CAOffsGainCfgAvail, 0x08))
                    {
                        caOffsGainCfgAddr = 0x58;
                        nCommaShiftFactor = 1;
                    }

                    if (isCustomerCalibrationSupported(deviceE2b, mvClass)) // any special dateOfCal
                        dateOfAdjustmentAddr = 0x8C;
                    break;
                default:
                    break;
            } // switch (mvClass)


            byte[] data;            
            if (caOffsGainCfgAddr != 0 && this.E2ReadBytesCustomer(device, caOffsGainCfgAddr, 8, out data))
            {
                calData = new CalData00();

                // The offset is signed and the gain unsigned. The points are signed for temperature,
                // whose range goes below zero, so that the words writeCustomerCalData stores read back.
                calData.offset = ByteConverter.ToInt16(data, 0);
                calData.gain = ByteConverter.ToUInt16(data, 2);
                calData.ptLo = MVClass.Temp == mvClass ? ByteConverter.ToInt16(data, 4) : ByteConverter.ToUInt16(data, 4);
                calData.ptHi = MVClass.Temp == mvClass ? ByteConverter.ToInt16(data, 6) : ByteConverter.ToUInt16(data, 6);

                // This undoes the 32768 fixed-point scale used when writing. For example, 0x8000
                // reads back as a gain of 1.0.
                calData.gain /= 32768;

                // SpCond uses factor 1, so its values are used as read. All other classes are
                // divided by 100 to get back to engineering units.
                if (nCommaShiftFactor > 1) // overflow avoidence
                {
                    calData.offset /= nCommaShiftFactor;
                    calData.ptLo /= nCommaShiftFactor;
                    calData.ptHi /= nCommaShiftFactor;
                }

                // This is the inverse of the shift applied in writeCustomerCalData for the same
                // probe type and firmware. It turns the stored offset back into the plain offset.
                if (MVClass.RH == MVEnumerator.GetClass(mvCode) && 0x08 == deviceE2b.ProbeType && deviceE2b.FwVerMajor < 2)
                    calData.offset = calData.offset + 273.15 - calData.gain * 273.15;
            }

            if (calData != null) // cal. data only (w/o timestamp)
            {
                // Try to read calibration timestamp of selected mv class first.
                if (dateOfAdjustmentAddr != 0 &&
                    this.E2ReadBytesCustomer(device, dateOfAdjustmentAddr, 3, out data) &&
                    0xFF != data[0] && 0x55 != data[0] && (data[1] >= 1 && data[1] <= 12) && (data[2] >= 1 && data[2] <= 31))
                {
                    calData.timestamp = new DateTime(data[0] + 2000, data[1], data[2]); // y, m, d
                }
            }

            // If not found: Fallback: use the global timestamp.
            if (calData != null && !calData.timestamp.HasValue && this.isCustomerCalibrationSupported(device, MVClass.Global, false))
            {
                if (this.E2ReadBytesCustomer(device, 0x80, 3, out data) &&
                    0xFF != data[0] && 0x55 != data[0] && (data[1] >= 1 && data[1] <= 12) && (data[2] >= 1 && data[2] <= 31))
                {
                    calData.timestamp = new DateTime(data[0] + 2000, data[1], data[2]); // y, m, d
                }
            }

            return calData;
        } // protected override CalData00 readCustomerCalData00(Device device, MVCode mvCode)

        /// <summary>
        /// From the specs described MV classes which allow an automatic adjustment trigger.
        /// </summary>
        /// <param name="device"></param>
        /// <returns></returns>
        protected override IList<MVClass> getAutoAdjustmentSupportedMVClasses(Device device)
        {
            IList<MVClass> supportedMvClasses = new List<MVClass>();

            this.EnsureConnection(device.Port);

            var deviceE2b = (DeviceE2Bus)device;

            if (E2IsCustomerMemorySupported(deviceE2b))
            {
                if (!IS_FLAGGED(deviceE2b.SpCondCfgAvail, 0x01))
                    return supportedMvClasses;

                supportedMvClasses.Add(MVClass.SpCond);
            } // if (E2IsCustomerMemorySupported(deviceE2b))
            
            return supportedMvClasses;
        } // protected override IList<MVClass> getAutoAdjustmentSupportedMVClasses(Device device)


        /// <summary>
        /// Check if auto adjustment is supported and if it is currently active
        /// </summary>
        /// <param name="device">Respective device</param>
        /// <param name="mvClass">If multiple classes support it: Check only for this one.</param>
        /// <returns>Result of checks.</returns>
        protected override bool isAutoAdjusting(Device device, MVClass mvClass)
        {
            this.EnsureConnection(device.Port);

            var deviceE2b = (DeviceE2Bus)device;

            byte[] data = null;

            if (E2IsCustomerMemorySupported(deviceE2b))
            {
                if (!IS_FLAGGED(deviceE2b.SpCondCfgAvail, 0x01))
                    return false;

                try
                {
                    // Bit 0 at customer address 0xD9 is set while an adjustment is running.
                    // Writing it starts a new adjustment.
                    if (this.E2ReadBytesCustomer(deviceE2b, 0xD9, 1, out data) && IS_FLAGGED(data[0], 0x01))
                    {
                        return true;
                    }
                }
                catch { }
            }

            return false;
        } // protected override bool isAutoAdjusting(Device device, MVClass mvClass)

        /// <summary>
        /// Check if auto adjustment is supported and trigger a new run
        /// </summary>
        /// <param name="device">Respective device</param>
        /// <param name="mvClass">Restrict to mv class. MVClass.Undefined: ALL or not supported.</param>
        /// <returns>Result of trigger request: true OK, false n/a.</returns>
        protected override bool startAutoAdjustment(Device device, MVClass mvClass)
        {
            this.EnsureConnection(device.Port);

            var deviceE2b = (DeviceE2Bus)device;

            if (E2IsCustomerMemorySupported(deviceE2b))
            {
                if (!IS_FLAGGED(deviceE2b.SpCondCfgAvail, 0x01))
                    return false;

                try
                {
                    byte[] data = new byte[1];
                    data[0] = 0x01; // BIT0 set - start adjustment
                    
                    this.E2WriteBytesCustomer(deviceE2b, 0xD9, data);

                    return true;
                }
                catch { }
            }

            return false;
        } // protected override bool startAutoAdjustment(Device device, MVClass mvClass)

        /// <summary>
        /// Retrieve the measurement intervals for all measured value groups (not the actual value,
        /// but its allowed range) from one single device via protocol-specific commands.
        /// </summary>
        /// <param name="device"></param>
        /// <returns></returns>
        protected override IList<KeyValuePair<MVClass, double>> getMeasurementIntervals(Device device)
        {
            IList<KeyValuePair<MVClass, double>> pairs = new List<KeyValuePair<MVClass, double>>();

            IList<MeasurementIntervalData> data;
            GetMeasuremenIntervalsData(device, out data); // Get valid mv-code specific intervals for this device

            if (data == null || data.Count == 0)
                return pairs;

            // first check if measintervals are supported
            this.EnsureConnection(device.Port);
            DeviceE2Bus deviceE2b = (DeviceE2Bus)device;

            double? periodSec = null;

            byte[] data2 = null;

            if (E2IsCustomerMemorySupported(deviceE2b))
            {
                if (!IS_FLAGGED(deviceE2b.GenCfgAvail, 0x10))
                    return pairs;

                try
                {
                    // The period is stored as a little-endian word in tenths of a second, so 600
                    // means 60.0 s. One period is shared by all measurands.
                    if (E2ReadBytesCustomer(deviceE2b, 0xC6, 2, out data2))
                        periodSec = BitConverter.ToUInt16(data2, 0) / 10.0;
                } 
                catch { }
            }

            if (periodSec == null)
                return pairs;


            // now assign all individual periodSec to its assigned MV class
            foreach (var item in data)
            {
                if (item.MVClass != MVClass.Undefined)
                    pairs.Add(new KeyValuePair<MVClass, double>(item.MVClass, (double)periodSec));
            } // foreach (var item in data)

            return pairs;
        } // protected override IList<KeyValuePair<MVClass, double>> getMeasurementIntervals(Device device)

        /// <summary>
        /// Uploads all measurement interval specifications of one single device via protocol-specific commands into the device.
        /// </summary>
        /// <param name="device"></param>
        /// <param name="measIntv">Seconds</param>
        /// <returns></returns>
        protected override bool setMeasurementIntervals(Device device, IList<KeyValuePair<MVClass, double>> measIntv)
        {
            IList<MeasurementIntervalData> data;
            GetMeasuremenIntervalsData(device, out data); // Get valid mv-code specific intervals for this device

            if (data == null || data.Count == 0)
                return false;

            // first check if measintervals are supported
            this.EnsureConnection(device.Port);
            DeviceE2Bus deviceE2b = (DeviceE2Bus)device;

            if (!E2IsCustomerMemorySupported(deviceE2b))
                return false;

            if (!IS_FLAGGED(deviceE2b.GenCfgAvail, 0x10))
                return false;

            // update...
            bool ok = true;

            foreach (var kvp in measIntv) // write measurement period individually
            {
                var mid = data.FirstOrDefault(e => e.MVClass.Equals(kvp.Key));
                if (mid != null)
                {
                    double periodSec = kvp.Value;
                    try
                    {
                        // Every class matched in the configuration writes the same address, so the
                        // last matching entry wins. For example, 60 s is written as 600.
                        ushort periodSecInTime = (ushort)Round(periodSec * 10);

                        var txBuf = new byte[2];
                        txBuf[0] = (byte)(periodSecInTime & 0xFF);
                        txBuf[1] = (byte)((periodSecInTime >> 8) & 0xFF);

                        this.E2WriteBytesCustomer(deviceE2b, 0xC6, txBuf);
                    }
                    catch
                    {
                        ok = false; // write error
                    }
                } // if (mid != null)
            } // foreach (var kvp in measIntv)
            
            return ok;
        } // protected override bool setMeasurementIntervals(Device device, IList<KeyValuePair<MVClass, double>> measIntv)

        /// <summary>
        /// Standardized way to prepare multi point adjustment
        /// </summary>
        /// <param name="device">Device to adjust</param>
        /// <param name="mvClass">Affected mv class</param>
        /// <param name="calibrationType">Type of calibration method, 0: any protocol specific</param>
        /// <param name="numberOfPoints">1, 2: Number of calibration points</param>
        /// <returns>Base object for multi point adjustment procedure, null on error</returns>
        protected override MultiPtCalData multiPointCalibrationInit(Device device, MVClass mvClass, int calibrationType, int numberOfPoints)
        {
            var data = new MultiPtCalDataE2Bus(device, mvClass, calibrationType, numberOfPoints);

            if (data != null) {
                try
                {
                    // The backup is taken before any point is set, so the first point can work
                    // from the unchanged coefficients.
                    var backupData = backup(device, BackupRestoreMode.Full);
                    data.BackupData = backupData; // will only hold cal values, timestamps and units
                }
                catch
                { }
            }

            return data;
        } // protected override MultiPtCalData multiPointCalibrationInit(Device device, MVClass mvClass, int calibrationType, int numberOfPoints)

        /// <summary>
        /// Standardized way to configure a point of a multi point adjustment
        /// </summary>
        /// <param name="mpcd">Common multi point adjustment data object</param>
        /// <param name="pointNumber">[0, mpcd.NumberOfPoints] Target point, (0: Reset only)</param>
        /// <param name="reference">Reference value</param>
        /// <param name="measured">Measured value by device</param>
        /// <exception cref="ArgumentException">invalid parameters</exception>
        /// <exception cref="NotSupportedException">command not supported</exception>
        /// <exception cref="CommProtExceptionDeviceReplaced">device errror</exception>
        /// <exception cref="CommProtException">defice communication error</exception>
        protected override void multiPointCalibrationSetPoint(MultiPtCalData mpcd, int pointNumber, MeasValue reference, MeasValue measured)
        {
            var deviceE2b = (DeviceE2Bus)mpcd.Device;

            // This probe type is adjusted by writing a reference point to its own command area. It
            // skips the coefficient path and also leaves LastCompletedPoint untouched. Other
            // measurands of this type fall through to the generic path.
            if (0x07 == deviceE2b.ProbeType) // F_PROT_E2_EE33
            {
                switch (mpcd.MVClass)
                {
                    case MVClass.Temp:
                        E2MultiPointCalibrationSetPointEE07(deviceE2b, MVCode.Temp, reference, measured);
                        return;
                    case MVClass.RH:
                        E2MultiPointCalibrationSetPointEE07(deviceE2b, MVCode.Humidity, reference, measured);
                        return;
                    default:
                        break;
                }
            }


            switch (mpcd.MVClass)
            {
                case MVClass.Temp:
                    mpcd.codeInternal = MVCode.Temp;
                    ((MultiPtCalDataE2Bus)mpcd).commaShiftFactor = 100;
                    if (IS_FLAGGED(deviceE2b.CAOffsGainCfgAvail, 0x01))
                        ((MultiPtCalDataE2Bus)mpcd).addressData = 0x40;
                    if (isCustomerCalibrationSupported(deviceE2b, mpcd.MVClass)) // any special dateOfCal
                        ((MultiPtCalDataE2Bus)mpcd).addressTimestamp = 0x83;
                    break;
                case MVClass.RH:
                    mpcd.codeInternal = MVCode.RH;
                    ((MultiPtCalDataE2Bus)mpcd).commaShiftFactor = 100;
                    if (IS_FLAGGED(deviceE2b.CAOffsGainCfgAvail, 0x02))
                        ((MultiPtCalDataE2Bus)mpcd).addressData = 0x48;
                    if (isCustomerCalibrationSupported(deviceE2b, mpcd.MVClass)) // any special dateOfCal
                        ((MultiPtCalDataE2Bus)mpcd).addressTimestamp = 0x86;
                    break;
                case MVClass.Pressure:
                    mpcd.codeInternal = MVCode.AbsPressure;
                    ((MultiPtCalDataE2Bus)mpcd).commaShiftFactor = 100;
                    if (IS_FLAGGED(deviceE2b.CAOffsGainCfgAvail, 0x04))
                        ((MultiPtCalDataE2Bus)mpcd).addressData = 0x50;

                    if (isCustomerCalibrationSupported(deviceE2b, mpcd.MVClass)) // any special dateOfCal
                        ((MultiPtCalDataE2Bus)mpcd).addressTimestamp = 0x89;
                    break;
                case MVClass.SpCond:
                    mpcd.codeInternal = MVCode.SpCond;
                    ((MultiPtCalDataE2Bus)mpcd).commaShiftFactor = 1;
                    if (IS_FLAGGED(deviceE2b.CAOffsGainCfgAvail, 0x08))
                        ((MultiPtCalDataE2Bus)mpcd).addressData = 0x58;
                    if (isCustomerCalibrationSupported(deviceE2b, mpcd.MVClass)) // any special dateOfCal
                        ((MultiPtCalDataE2Bus)mpcd).addressTimestamp = 0x8C;
                    break;

                default:
                    throw new ArgumentException("Unknown measurand for calibration!");
            } // switch (mpcd.MVClass)

            // addressData stays 0 when the device's capability flags lack this measurand. Nothing
            // may be written in that case.
            if (((MultiPtCalDataE2Bus)mpcd).addressData == 0)
                throw new NotSupportedException("Unsupported measurand for calibration!");

            if (mpcd.CalibrationType == 0 || 1 == mpcd.CalibrationType)
            {   // preset last cal. data to its calibrated values even if new cal. type is higher then 0
            
                var ct00 = (MultiPtCalData.CalType00)((MultiPtCalDataE2Bus)mpcd).CalTypeData;
                ct00.lastCalData = null;

                // read current value for the parameter to be calibrated, so that the points are set in the right direction
                // if the parameter is currently calibrated, or it is reset before if native adjustment is outdated
                if (1 == pointNumber && mpcd.BackupData != null && mpcd.BackupData.CalDatas != null)
                {
                    var kvp = mpcd.BackupData.CalDatas.FirstOrDefault(x => x.Key == mpcd.MVClass);
                    if (kvp.Value is CalData00)
                        ct00.lastCalData = kvp.Value as CalData00; // use last cal data for this param --> COFPT values will be calculated from here
                }

                // If no backup entry exists, the current device coefficients are read instead.
                // Without a base, no new point can be calculated, hence the exception below.
                if (ct00.lastCalData == null) // backup failed to create or contain prev. data for ref. mv class
                    ct00.lastCalData = readCustomerCalData00(deviceE2b, mpcd.codeInternal);

                if (ct00.lastCalData == null)
                    throw new CommProtException("exception.readcustomercaldata.failed");
            } // if (mpcd.CalibrationType == 0 || 1 == mpcd.CalibrationType)


            if (mpcd.CalibrationType == 0 || 1 == mpcd.CalibrationType)
            {   
                double offset, gain, ptLo, ptHi;
                multiPointCalibrationSetPoint__CalType00_01(mpcd, pointNumber, reference, measured, out offset, out gain, out ptLo, out ptHi);

                // initialize cal data struct
                var calData = new CalData00();
                calData.offset = offset;
                calData.gain = gain;
                calData.ptLo = ptLo;
                calData.ptHi = ptHi;
                calData.timestamp = DateTime.Now; // write timestamp with separate command

                // islocal to calData scope.
                gain *= 32768; // see writeCustomerCalData()
                
                var mpcdEeE2 = (MultiPtCalDataE2Bus)mpcd;
                if (mpcdEeE2.commaShiftFactor > 1.0)
                {   // adapt native range of parameter to match restrictions of GAIN factor
                    offset *= mpcdEeE2.commaShiftFactor;
                    ptLo *= mpcdEeE2.commaShiftFactor;
                    ptHi *= mpcdEeE2.commaShiftFactor;
                }

                // round out the calculated values, all else was validated in responsible method
                offset = Round(offset);
                gain = Round(gain);

                // This checks the scaled integers that would land in the 16-bit words. It does
                // this before anything is written, so out-of-range coefficients never reach the
                // device. The check uses local copies only: calData still holds the unscaled
                // values, and writeCustomerCalData scales them itself.
                if (offset < -32767 || offset > 32768 || gain < 0 || gain > 65535)
                    throw new CommProtException("exception.customer.adjustment.values.out.of.range");

                writeCustomerCalData(deviceE2b, mpcd.codeInternal, calData); // custom device calibrated for mv class, so write its cal. data
            }

            // This is set only after a successful write. Any exception above leaves the previous
            // point as the last completed one.
            mpcd.LastCompletedPoint = pointNumber;
        } // protected override void multiPointCalibrationSetPoint(MultiPtCalData mpcd, int pointNumber, MeasValue reference, MeasValue measured)


        private void E2MultiPointCalibrationSetPointEE07(DeviceE2Bus deviceE2, MVCode codeInternal, MeasValue reference, MeasValue measured)
        {
            reference.EnsureMVCode(codeInternal);
            measured.EnsureMVCode(codeInternal);

            double rngLo, rngHi;
            GetMeasValueRange(deviceE2, 0, codeInternal, RangeType.Measurement, out rngLo, out rngHi);
            // nH is the midpoint of the measurement range. A reference at or below it is sent as
            // the low point, anything above as the high point. For example, a range of 0..100
            // gives nH = 50.
            double nH = rngLo + (rngHi - rngLo) / 2;

            var data = new List<byte>();
            // The reference is sent as a signed word in hundredths, so 23.45 becomes 2345.
            ByteConverter.AppendToList((short)Round(reference.Value * 100.0), data);

            switch (codeInternal)
            {
                case MVCode.Humidity:
                    if (reference.Value <= nH)
                        data.Add((byte)0x10);
                    else
                        data.Add((byte)0x20);
                    break;

                case MVCode.Temp:
                    if (reference.Value <= nH)
                        data.Add((byte)0x01);
                    else
                        data.Add((byte)0x02);
                    break;

                default:
                    break;
            }

            // The device expects the last byte repeated as a check byte.
            data.Add(data.Last()); // compare byte

            // The block write with adapter compare is turned off just for this write and then
            // restored. If the write throws, the restore line is skipped and the flag stays false
            // on the device object.
            bool oldUseBlockWriteWithAdapterCompare = deviceE2.E2UseBlockWriteWithAdapterCompare;
            deviceE2.E2UseBlockWriteWithAdapterCompare = false;
            E2WriteBytesCylaTec(deviceE2, 61, data.ToArray());
            deviceE2.E2UseBlockWriteWithAdapterCompare = oldUseBlockWriteWithAdapterCompare;
        } // void E2MultiPointCalibrationSetPointEE07(DeviceE2Bus deviceE2, MvCode codeInternal, MeasValue reference, MeasValue measured)

        /// <summary>
        /// Read response time (opt.) function from device
        /// </summary>
        /// <param name="device"></param>
        /// <returns></returns>
        protected override IList<Jumper> getResponseTimeJumper(Device device)
        {
            var list = new List<Jumper>(); // empty list N/A
            return list;
        } // protected override IList<Jumper> getResponseTimeJumper(Device device)

        #region family specific methods
        /// <summary>
        /// Read all possible native and calculated measured values in one step.
        /// </summary>
        /// <param name="devE2">Operational device</param>
        /// <returns></returns>
        private IList<MeasValue> E2ReadAllMeasValues(DeviceE2Bus devE2)
        {
            // arrangement of measured values in this protocol
            var codeSeq = new MVCode[] { MVCode.Temp, MVCode.RH, MVCode.AbsPressure, MVCode.SpCond };

            int RETRIES = 3;
            MeasValue mv;
            IList<MeasValue> list = null;

            // backup standard comm properties
            uint bakCmdTimeoutMSec = this.CmdTimeoutMSec;
            uint bakCmdTimeoutAutoRetries = this.CmdTimeoutAutoRetries;

            try
            {
                // use shorter timeout while polling
                this.CmdTimeoutMSec = 2000; // Although this protocol may need 100-150 ms to complete, give some head room
                // Automatic retries are turned off, so the loop controls the total attempts: 3
                // tries. The finally block restores both settings even when an exception is
                // thrown.
                this.CmdTimeoutAutoRetries = 0; // Do own retry handling here

                while (true)
                {
                    byte bitsReqMeasVals = (byte)(devE2.MeasValsAvail & 0x0F);
                    if (bitsReqMeasVals == 0)
                        break; // sensorless device?

                    ushort[] wMeasVals;
                    byte status;
                    if (E2ReadMeasValues(devE2, bitsReqMeasVals, out wMeasVals, out status))
                    {   // typically, one reading for all suppoted measurands
                        // A set bit in the status marks a failed measurand. Clearing those bits
                        // from the requested set leaves the values that arrived. For example, a
                        // request of 0x03 with status 0x02 leaves 0x01, which is temperature only.
                        byte bitsReceivedMeasVals = (byte)(~status & bitsReqMeasVals);
                        int iData = 0;

                        list = new List<MeasValue>();

                        // Words arrive only for requested measurands, in the fixed order
                        // temperature, RH, pressure, SpCond. iData advances for every requested
                        // bit, even a failed one, so later values keep their slot.
                        foreach (var code in codeSeq)
                        {
                            if (1 == (bitsReqMeasVals & 0x01))
                            {   // LSB of 4 bit MV-requested field is set, query status for this field
                                if (1 == (bitsReceivedMeasVals & 0x01))
                                {   // LSB of received MV's field is set, no error for this MV detected
                                    mv = new MeasValue(code, MVOrigin.Original, E2MeasValWord2Float(devE2, code, wMeasVals[iData]));
                                    if (mv != null)
                                        list.Add(mv);
                                }
                                iData++; // array index to word measured value list
                            }
                            bitsReqMeasVals >>= 1;
                            bitsReceivedMeasVals >>= 1;
                        }

                        return list;
                    } // if (E2ReadMeasValues(bitsReqMeasVals, out wMeasVals, out status))
                    
                    RETRIES--;
                    if (RETRIES <= 0)
                        break; // no more retries

                    // The wait between retries is at least the minimum interval but capped at 1 s.
                    // A long configured interval therefore cannot stall polling.
                    Thread.Sleep(Math.Min((int)this.getMinimumMeasInterval(devE2), 1000)); // just wait a while for a period of time greater than minimum measurement interval
                }
            } catch (Exception e) {
                throw e;

            } finally {
                this.CmdTimeoutMSec = bakCmdTimeoutMSec;
                this.CmdTimeoutAutoRetries = bakCmdTimeoutAutoRetries;
            }

            return new List<MeasValue>(); // no data available (sensorless device?)
        } // private IList<MeasValue> E2ReadAllMeasValues(DeviceE2Bus devE2)

        /// <summary>
        /// Convert WORD received via E2 bus protocol into a floating point MeasVal of selected MVCode
        /// </summary>
        /// <param name="devE2">Operational device</param>
        /// <param name="mvCode">Request value of this mv code</param>
        /// <param name="wE2Value">Requested 16 bit word from measured value read command</param>
        /// <returns>Floating point result in native system unit according to MVCode.</returns>
        double E2MeasValWord2Float(DeviceE2Bus devE2, MVCode mvCode, ushort wE2Value)
        {
            double fValue = double.NaN;

            switch (mvCode)
            {
                case MVCode.Temp: // unit: DegC * 100
                    fValue = (short)wE2Value / 100.0; // 0.01 DegC res to float
                    break;
                case MVCode.RH: // unit: * 100
                    fValue = wE2Value / 100.0; // 0.01 %RH res to float
                    break;
                case MVCode.AbsPressure: // unit: hPa * 1000
                    fValue = wE2Value / 1000.0; // 0.001 hPa res to float
                    break;
                case MVCode.SpCond: // unit: µS/cm * 1
                    fValue = wE2Value; // 1 µS/cm res to float
                    break;
                default:
                    break;
            } // switch (mvCode)

            return fValue;
        } // double E2MeasValWord2Float(DeviceE2Bus devE2, MVCode mvCode, ushort wE2Value)

        /// <summary>
        /// Retrieve E2 status byte
        /// 
        /// Remarks: Reading the status also triggers an explicit measurement on some devices.
        /// </summary>
        /// <param name="devE2">Operational device</param>
        /// <returns>Status byte as flagged by #defines, upon fatal error 0xFF</returns>
        byte E2ReadStatusByte(DeviceE2Bus devE2)
        {
            byte[] data;

            if (!E2ReadByteMainCmd(0x71, out data))
                return 0xFF;

            return data[0];
        } // byte E2ReadStatusByte(DeviceE2Bus devE2)
        #endregion // family specific methods
        #region E2 Bus and EE31 specific low level methods


        /// <summary>
        /// Checks if a bit or set of bits is aked in a byte.
        /// The function takes the byte value and a mask byte which defines
        /// bits to be checked for.
        /// </summary>
        /// <param name="value">Input byte value</param>
        /// <param name="mask">Mask byte containing the importand bits.</param>
        /// <returns>Result</returns>
        protected bool IS_FLAGGED(byte value, byte mask)
        {
            // True only when all bits of the mask are set, not just any of them.
            return (bool)((value & mask) == mask);
        } // protected bool IS_FLAGGED(byte value, byte mask)

        /// <summary>
        /// E2 bus protocol specific code to retrieve an ELO connect adapter version
        /// </summary>
        /// <param name="port">Affected port.</param>
        /// <returns>Success flag</returns>
        public bool E2ReadAdapterVersion(string port)
        {
            // CMD_READ_ADAPTER_VERSION = 0x5A
            // response: 0x00, MajorVers , MinorVers
            this.EnsureConnection(port);

            byte[] data = null;
            EE31Result ret = 0;

            // This 200 ms wait and the shortened 300 ms timeout without retries apply only to the
            // version query. They are restored below, except when an IOException returns early.
            System.Threading.Thread.Sleep(200); // note: non-standard parameter

            uint bakCmdTimeoutMSec = this.CmdTimeoutMSec;
            uint bakCmdTimeoutAutoRetries = this.CmdTimeoutAutoRetries;
            this.CmdTimeoutMSec = 300;
            this.CmdTimeoutAutoRetries = 0;
            
            try
            {
                ret = SendCmd(0x5A, null, out data);
            }
            catch (IOException) // e.g. port was closed
            {
                return false;
            }
            catch (Exception)
            {

            }

            this.CmdTimeoutMSec = bakCmdTimeoutMSec;
            this.CmdTimeoutAutoRetries = bakCmdTimeoutAutoRetries;

            // A valid reply is a zero status followed by the major and minor version.
            if (EE31Result.OK == ret && 3 == data.Length && data[0] == 0x00)
            {
                E2AdapterVersionMajor = data[1];
                E2AdapterVersionMinor = data[2];
                return true;
            }

            return false;
        } // public bool E2ReadAdapterVersion(string port)

        /// <summary>
        /// E2 bus protocol specific code to set adapter speed
        /// </summary>
        /// <param name="port">Affected port.</param>
        /// <param name="frequency">Frequency, 350-12750, will be adapted internally</param>
        /// <returns>Success flag</returns>
        public bool E2SetAdapterSpeed(string port, int frequency)
        {
            this.EnsureConnection(port);

            if (frequency < 350 || frequency > 12750)
                return false;

            IList<byte> data = new List<byte>();
            // The speed is sent in steps of 50, so 2000 becomes 40. The 350..12750 limits give
            // byte values 7..255.
            data.Add((byte)(frequency / 50));
            byte[] rxData = null;
            EE31Result ret = 0;

            try
            {
                ret = SendCmd(0x54, data.ToArray(), out rxData);

                System.Diagnostics.Debug.Print("ret = {0}, rxData.Length = {1}", ret, (rxData != null) ? rxData.Length : -1);

                if (EE31Result.OK == ret)
                    return true;
            }
            catch (IOException) // e.g. port was closed
            {
                return false;
            }
            catch (Exception)
            {

            }
            return false;
        } // public bool E2SetAdapterSpeed(string port, int frequency)

        /// <summary>
        /// E2 bus protocol specific code to set adapter voltage
        /// </summary>
        /// <param name="port">Affected port.</param>
        /// <param name="voltage">0V - 9V</param>
        /// <returns>Success flag</returns>
        public bool E2SetAdapterVoltage(string port, double voltage)
        {
            this.EnsureConnection(port);

            if (voltage < 0 || voltage > 9)
                return false;

            IList<byte> data = new List<byte>();

            // A voltage of 6 V or more is sent as 0xFF. Lower values are sent in steps of 0.0234
            // V, so 5.0 V becomes 213.
            if (voltage >= 6)
                data.Add((byte)0xFF); // N/A
            else
                data.Add((byte)(voltage / 0.0234)); // resolution: 23.4 mv, offset_mv = 6%/64 * 6 * 1000 V

            byte[] rxData = null;
            EE31Result ret = 0;

            try
            {
                ret = SendCmd(0x52, data.ToArray(), out rxData);

                System.Diagnostics.Debug.Print("ret = {0}, rxData.Length = {1}", ret, (rxData != null) ? rxData.Length : -1);

                if (EE31Result.OK == ret)
                    return true;
            }
            catch (IOException) // e.g. port was closed
            {
                return false;
            }
            catch (Exception)
            {

            }
            return false;
        } // public bool E2SetAdapterVoltage(string port, double voltage)

        /// <summary>
        /// Send and process cyclic data I/O request.
        /// </summary>
        /// <param name="device"></param>
        /// <param name="bitsReqMeasVals">Required native meas. vals.</param>
        /// <param name="measVals">Returned valid measured values.</param>
        /// <param name="status"></param>
        /// <returns>Operation succeeded.</returns>
        public bool E2ReadMeasValues(Device device, byte bitsReqMeasVals, out ushort[] measVals, out byte status)
        {
            byte[] data = null;
            EE31Result ret = 0;

            measVals = null;
            status = 0xFF;

            // The request mask goes in the upper nibble of the command byte. For example, 0x03 is
            // sent as 0x30.
            bitsReqMeasVals <<= 4; // bit0 set hum, bit4 set temp, see protocol specification
            
            // backup standard comm properties
            uint bakCmdTimeoutMSec = CmdTimeoutMSec;
            uint bakCmdTimeoutAutoRetries = CmdTimeoutAutoRetries;

            // use shorter timeout while polling
            CmdTimeoutMSec = 2000; // Although this protocol may need 100-150 ms to complete, give some head room
            CmdTimeoutAutoRetries = 0; // Do own retry handling here

            try
            {
                // The third byte carries the minimum measurement interval in units of 10 ms,
                // truncated to a byte.
                ret = SendCmd(0x58 /* CMD_TRANSFER_DATA_SI */, new byte[] { 0, bitsReqMeasVals, (byte)(getMinimumMeasInterval(device) / 10) }, out data);
            }
            catch (IOException e) // e.g. port was closed
            {
                throw e;
            }
            catch (Exception)
            {
            }

            this.CmdTimeoutMSec = bakCmdTimeoutMSec;
            this.CmdTimeoutAutoRetries = bakCmdTimeoutAutoRetries;

            if (EE31Result.OK ==  ret && data.Length >= 2 && 
                    data.Length % 2 == 0 && data[0] == 0)
            {   // ok, data available
                // The reply is a zero status byte, then N words, then one status byte. This is why
                // an even total length is required. For example, 6 bytes hold 2 values and the
                // last byte is the status.
                int numMeasValsReceived = (data.Length - 2) / 2;

                measVals = new ushort[numMeasValsReceived];
                for (int measValIdx = 0; measValIdx < numMeasValsReceived; measValIdx++)
                {
                    measVals[measValIdx] = ByteConverter.ToUInt16(data, 1 + measValIdx * 2);
                }
                status = data[data.Length - 1];

                return true;
            }
            else // error
                return false;
        } // public bool E2ReadMeasValues(Device device, byte bitsReqMeasVals, out ushort[] measVals, out byte status)

        /// <summary>
        /// Reads config register or other data through main command
        /// </summary>
        /// <param name="ctrl">address data to send via serial bus</param>
        /// <param name="data">data read from config register or other memory structure</param>
        /// <returns>Operation succeeded (true) or failed (false).</returns>
        public bool E2ReadByteMainCmd(byte ctrl, out byte[] data)
        {
            data = null;
            byte[] rxData = null;
            try
            {
                // A valid reply is exactly two bytes: a zero status followed by the value. Only
                // the value is handed back.
                if (EE31Result.OK != SendCmd(0x51, new byte[] { ctrl }, out rxData) || 2 != rxData.Length || rxData[0] != 0x00)
                // final 0x00 is required for further processing
                    return false;
            }
            catch (TimeoutException)
            {
                return false;
            }

            data = new byte[rxData.Length - 1];

            // remove status data from rxData
            Array.Copy(rxData, 1, data, 0, rxData.Length - 1);

            return true;
        } // public bool E2ReadByteMainCmd(byte ctrl, out byte[] data)

        /// <summary>
        /// Read serial number or other data from customer memory
        /// </summary>
        /// <param name="addr">0x00..0xFF adres from where the memory reading should begin</param>
        /// <param name="cnt">1..255. number of data to read. range is not checked!</param>
        /// <param name="data">Requested data on success passed out here.</param>
        /// <returns>Operation succeeded or failed.</returns>
        public bool E2ReadBytesCustomer(Device device, byte addr, int cnt, out byte[] data)
        {
            data = null;
            byte[] rxData = null;

            // Some devices need a status read before their memory can be read. This is enabled per
            // device in the configuration.
            bool requestStatusByte = XmlHelper.GetAttributeAsBoolean(device.XmlData, "ReadBytesCustomerRequestStatusByte", "//CommProt/E2Bus", false); // optional
            if (requestStatusByte)
            {
                E2ReadStatusByte((DeviceE2Bus)device);
            }
            
            int curAddr = addr;
            int curCnt = cnt;

            data = new byte[cnt];

            while (curCnt > 0)
            {
                // Transfers are split into blocks of at most 64 bytes. The timeout grows with
                // block size: 64 bytes gives 1+64/16 = 5 times the base timeout.
                byte readCnt = (byte)((curCnt > 64)? (64) : (curCnt));

                // fast communication desired
                uint bakCmdTimeoutMSec = CmdTimeoutMSec;
                uint bakCmdTimeoutAutoRetries = CmdTimeoutAutoRetries;

                CmdTimeoutMSec = (uint)(CmdTimeoutMSec * (1.0 + readCnt / 16.0)); // 64 byte -> 4 x timeout time of 16 byte response
                CmdTimeoutAutoRetries = 0;

                bool ok = false;

                // Each block gets two attempts. A reply is accepted only when it carries one
                // status byte plus exactly readCnt data bytes.
                for (int i = 2; !ok && i > 0; i--) {
                    try
                    {
                        if (EE31Result.OK == SendCmd(0x55, new byte[] { 0x51 /* read */, (byte)curAddr, readCnt }, out rxData) &&
                            readCnt == rxData.Length - 1)
                            ok = true;
                    }
                    catch (Exception)
                    {

                    }
                }

                CmdTimeoutMSec = bakCmdTimeoutMSec;
                CmdTimeoutAutoRetries = bakCmdTimeoutAutoRetries;

                if (!ok)
                    return false;

                // remove status data from rxData
                Array.Copy(rxData, 1, data, curAddr - addr, rxData.Length - 1);
                
                curCnt -= readCnt;
                curAddr += readCnt;
                
            } // while (curCnt > 0)

            return true;
        } // public bool E2ReadBytesCustomer(Device device, byte addr, int cnt, out byte[] data)

        /// <summary>
        /// Write serial number or other data to customer memory.
        /// </summary>
        /// <exception cref="CommProtException"></exception>
        /// <param name="device"></param>
        /// <param name="addr"></param>
        /// <param name="data"></param>
        public void E2WriteBytesCustomer(Device device, byte addr, byte[] data)
        {
            E2WriteBytesCustomer(device, addr, data, data.Length);
        } // public void E2WriteBytesCustomer(Device device, byte addr, byte[] data)

        /// <summary>
        /// Write data to customer memory
        /// (see maximum memory address and other documentation)
        /// </summary>
        /// <param name="device"></param>
        /// <exception cref="CommProtException"></exception>
        /// <param name="addr">0x00..0xFF</param>
        /// <param name="data">array of the data</param>
        /// <param name="cnt">1...length of data passed (>length of data is an error)</param>
        public void E2WriteBytesCustomer(Device device, byte addr, byte[] data, int cnt)
        {
            if (data.Length < cnt)
                throw new CommProtException("E2WriteBytesCustomer: data.Length < cnt!");

            byte writeDelayMSec = (byte)XmlHelper.GetAttributeAsInt32(device.XmlData, "WaitTimePreWriteMSec", "//CommProt/E2Bus", 80);
            
            var deviceE2 = (DeviceE2Bus)device;

            byte cmdByte = 0x56;
            int curAddr = addr;
            int curCnt = cnt;
            while (curCnt > 0)
            {
                byte writeCnt = (byte)((curCnt > 64)? (64) : (curCnt));

                IList<byte> pdata = new List<byte>();
                pdata.Add(0x10); // write customer memory
                pdata.Add((byte)curAddr); // destination address
                pdata.Add(writeDelayMSec); // preWaitMsec
                // In compare mode the command changes to 0x57 and carries the compare flag and the
                // WMSA byte in front of the data.
                if (deviceE2.E2UseBlockWriteWithAdapterCompare)
                {
                    cmdByte = 0x57;
                    pdata.Add(0x02); // use E2 compare
                    pdata.Add(((DeviceE2Bus)device).WmsaPwd); // compare address
                }
                for (int i = 0; i < writeCnt; i++)
                    pdata.Add(data[curAddr - addr + i]);

                uint bakCmdTimeoutMSec = CmdTimeoutMSec;
                uint bakCmdTimeoutAutoRetries = CmdTimeoutAutoRetries;
                
                // The write timeout scales with block size, a safety factor of 3, and the
                // pre-write delay measured against 80 ms. For example, 64 bytes with 80 ms gives
                // 5*3*1 = 15 times the base timeout.
                CmdTimeoutMSec = (uint)(CmdTimeoutMSec * (1.0 + writeCnt / 16.0) * /* Safety Factor */ 3 * (Math.Max(writeDelayMSec, (byte)80) / /* commonly used value */ 80.0)); // 64 byte -> 4 x timeout time of 16 byte response
                CmdTimeoutAutoRetries = 0;

                bool ok = true;
                try
                {
                    byte[] rxData;
                    if (EE31Result.OK != SendCmd(cmdByte, pdata.ToArray(), out rxData))
                    {   // maybe response is just delayed, retry once...
                        // If the first send fails with 0xFF as the first reply byte, the same
                        // block is sent once more. Any other failure aborts the write with an
                        // exception.
                        if (rxData != null && rxData.Length > 0 && 0xFF == rxData[0])
                        {   // the LCD error code letter was received - retry transfer to overcome restarts of EEPROM
                            if (EE31Result.OK != SendCmd(cmdByte, pdata.ToArray(), out rxData))
                                ok = false;
                        } // if (rxData[0] == 0xFF)
                        else
                            ok = false;
                    } // if (EE31Result.OK != SendCmd(cmdByte, pdata.ToArray(), out rxData))

                } catch (TimeoutException) {
                    ok = false;
                } finally {
                    CmdTimeoutMSec = bakCmdTimeoutMSec;
                    CmdTimeoutAutoRetries = bakCmdTimeoutAutoRetries;
                }

                if (!ok)
                    throw new CommProtException("E2WriteBytesCustomer: SendCmd failed!");

                curCnt -= writeCnt;
                curAddr += writeCnt;
            } // while (curCnt > 0)

            // Without the adapter's compare mode, the whole range is read back and compared. A
            // mismatch throws, so the caller never treats an unverified write as done.
            if (!deviceE2.E2UseBlockWriteWithAdapterCompare)
            {
                // nonstandard for E2 bus adapters < 0.23: no block compare is available, compare here...
                byte[] verifyData;
                if (!E2ReadBytesCustomer(device, addr, cnt, out verifyData) || !data.SequenceEqual(verifyData))
                    throw new CommProtException("E2WriteBytesCustomer: Verify failed!");
            }
        } // public void E2WriteBytesCustomer(Device device, byte addr, byte[] data, int cnt)

        /// <summary>
        /// Read E2 memory
        /// </summary>
        /// <param name="device"></param>
        /// <param name="addr">0..0xFF, 0x00 - check documentation for KEys</param>
        /// <param name="cnt">1...length of data passed, 0x00 - check documentation for KEys</param>
        /// <param name="data">Output byte array</param>
        /// <returns></returns>
        public bool E2ReadBytesCylaTec(Device device, byte addr, int cnt, out byte[] data)
        {
            return E2ReadBytesCylaTec(device, getWMSAPwd(device), addr, cnt, out data);
        } // public bool E2ReadBytesCylaTec(Device device, byte addr, int cnt, out byte[] data)

        /// <summary>
        /// Read E2 memory
        /// </summary>
        /// <param name="device">Sender</param>
        /// <param name="pwd">Fields WMSA PWD</param>
        /// <param name="addr">0..0xFF, 0x00 - check documentation for KEys</param>
        /// <param name="cnt">1...length of data passed, 0x00 - check documentation for KEys</param>
        /// <param name="data">Output byte array</param>
        /// <returns></returns>
        private bool E2ReadBytesCylaTec(Device device, byte pwd, byte addr, int cnt, out byte[] data)
        {
            data = null;
            byte[] rxData = null;

            if (this.EnableDiagnosticOutputs)
                this.DiagnosticMsg("E2ReadBytesCylaTec", "Start");
            
            try
            {
                // Every access to this memory first sends the WMSA byte. A failure there stops the
                // read before any data is requested.
                if (EE31Result.OK != SendCmd(0x50, new byte[] { 0x80, 0x00, pwd }))
                {
                    if (this.EnableDiagnosticOutputs)
                        this.DiagnosticMsg("E2ReadBytesCylaTec", "ERROR setting WMSA password!");

                    return false;
                }
            } catch (TimeoutException) {
                if (this.EnableDiagnosticOutputs)
                    this.DiagnosticMsg("E2ReadBytesCylaTec", "Timeout setting WMSA password!");
                
                return false;
            }

            bool requestStatusByte = XmlHelper.GetAttributeAsBoolean(device.XmlData, "ReadBytesCylaTecRequestStatusByte", "//CommProt/E2Bus", false); // optional
            if (requestStatusByte)
            {
                if (this.EnableDiagnosticOutputs)
                    this.DiagnosticMsg("E2ReadBytesCylaTec", "Reading status byte...");

                E2ReadStatusByte((DeviceE2Bus)device);
            }

            int curAddr = addr;
            int curCnt = cnt;

            data = new byte[cnt];

            while (curCnt > 0)
            {
                byte readCnt = (byte)((curCnt > 64)? (64) : (curCnt));

                // fast communication desired
                uint bakCmdTimeoutMSec = CmdTimeoutMSec;
                uint bakCmdTimeoutAutoRetries = CmdTimeoutAutoRetries;
                CmdTimeoutMSec = (uint)(CmdTimeoutMSec * (1.0 + readCnt / 16.0)); // 64 byte -> 4 x timeout time of 16 byte response
                CmdTimeoutAutoRetries = 0;

                bool ok = false;

                for (int i = 2; !ok && i > 0; i--)
                {
                    if (this.EnableDiagnosticOutputs)
                        this.DiagnosticMsg("E2ReadBytesCylaTec", string.Format("Fetching block; address {0}, size {1}, timeout {2}", curAddr, readCnt, CmdTimeoutMSec));
                    
                    try
                    {
                        // This differs from the customer read only in the first parameter, 0x01
                        // instead of 0x51, which selects this memory.
                        if (EE31Result.OK == SendCmd(0x55 /* custom command */, new byte[] { 0x01 /* read */, (byte)curAddr, readCnt }, out rxData) && readCnt == rxData.Length - 1)
                            ok = true;
                    }
                    catch (Exception)
                    {

                    }
                }

                CmdTimeoutMSec = bakCmdTimeoutMSec;
                CmdTimeoutAutoRetries = bakCmdTimeoutAutoRetries;

                if (!ok)
                {
                    if (this.EnableDiagnosticOutputs)
                        this.DiagnosticMsg("E2ReadBytesCylaTec", "Aborted!");

                    return false;
                }
                
                
                // remove status data from rxData
                Array.Copy(rxData, 1, data, curAddr - addr, rxData.Length - 1);

                curCnt -= readCnt;
                curAddr += readCnt;
            } // while (curCnt > 0)

            if (this.EnableDiagnosticOutputs)
                this.DiagnosticMsg("E2ReadBytesCylaTec", "Finished successfully.");

            
            return true;
        } // private bool E2ReadBytesCylaTec(Device device, byte pwd, byte addr, int cnt, out byte[] data)

        /// <summary>
        /// Write into E2 memory
        /// </summary>
        /// <param name="device"></param>
        /// <param name="addr">0..0xFF, 0x00 - check documentation for KEys</param>
        /// <param name="data">Input byte array</param>
        public void E2WriteBytesCylaTec(Device device, byte addr, byte[] data)
        {
            E2WriteBytesCylaTec(device, addr, data, data.Length);
        } // public void E2WriteBytesCylaTec(Device device, byte addr, byte[] data)

        /// <summary>
        /// Write into E2 memory
        /// </summary>
        /// <param name="device"></param>
        /// <param name="addr">0..0xFF, 0x00 - check documentation for KEys</param>
        /// <param name="data">Input byte array</param>
        /// <param name="cnt">which number of bytes to transfer</param>
        public void E2WriteBytesCylaTec(Device device, byte addr, byte[] data, int cnt)
        {
            if (data.Length < cnt)
                throw new CommProtException("E2WriteBytesCylaTec: data.Length < cnt!");
            
            // WMSA is send
            try
            {
                if (EE31Result.OK != SendCmd(0x50, new byte[] { 0x80, 0x00, getWMSAPwd(device) }))
                    throw new CommProtException("E2WriteBytesCylaTec: Send WMSA failed!");
            }
            catch (TimeoutException)
            {
                throw new CommProtException("E2WriteBytesCylaTec: Send WMSA failed!");
            }

            // wait till config data are saved in EEPROM
            byte writeDelayMSec = (byte)XmlHelper.GetAttributeAsInt32(device.XmlData, "WaitTimePreWriteMSec", "//CommProt/E2Bus", 80); // optional
            // The configured pre-write delay is waited once before the first block and also sent
            // inside each block. Its byte cast limits it to 255 ms.
            System.Threading.Thread.Sleep((int)writeDelayMSec);

            // write into destination address
            var deviceE2 = (DeviceE2Bus)device;

            byte cmdByte = 0x56;
            int curAddr = addr;
            int curCnt = cnt;
            while (curCnt > 0)
            {
                byte writeCnt = (byte)((curCnt > 64)? (64) : (curCnt));

                IList<byte> pdata = new List<byte>();
                pdata.Add(0x00); // write CylaTec E2 memory, used WMSA to address E2 memory into start address
                pdata.Add((byte)curAddr); // destination address
                pdata.Add(writeDelayMSec); // preWaitMsec
                if (deviceE2.E2UseBlockWriteWithAdapterCompare)
                {
                    cmdByte = 0x57;
                    pdata.Add(0x02); // use E2 compare
                    pdata.Add(((DeviceE2Bus)device).WmsaPwd); // compare address
                }
                for (int i = 0; i < writeCnt; i++)
                    pdata.Add(data[curAddr - addr + i]);

                uint bakCmdTimeoutMSec = CmdTimeoutMSec;
                uint bakCmdTimeoutAutoRetries = CmdTimeoutAutoRetries;
                
                CmdTimeoutMSec = (uint)(CmdTimeoutMSec * (1.0 + writeCnt / 16.0) * /* Safety Factor */ 3 * (Math.Max(writeDelayMSec, (byte)80) / /* commonly used value */ 80.0)); // 64 byte -> 4 x timeout time of 16 byte response
                CmdTimeoutAutoRetries = 0;

                bool ok = true;

                try
                {
                    byte[] rxData;
                    if (EE31Result.OK != SendCmd(cmdByte, pdata.ToArray(), out rxData))
                    {   // maybe response is just delayed, retry once...
                        if (rxData != null && rxData.Length > 0 && 0xFF == rxData[0])
                        {   // the LCD error code letter was received - retry transfer to overcome restarts of EEPROM
                            if (EE31Result.OK != SendCmd(cmdByte, pdata.ToArray(), out rxData))
                                ok = false;
                        } // if (rxData[0] == 0xFF)
                        else
                            ok = false;
                    } // if (EE31Result.OK != SendCmd(cmdByte, pdata.ToArray(), out rxData))

                } catch (TimeoutException) {
                    ok = false;
                } finally {
                    CmdTimeoutMSec = bakCmdTimeoutMSec;
                    CmdTimeoutAutoRetries = bakCmdTimeoutAutoRetries;
                }

                if (!ok)
                    throw new CommProtException("E2WriteBytesCylaTec: SendCmd failed!");

                curCnt -= writeCnt;
                curAddr += writeCnt;
            } // while (curCnt > 0)

            if (!deviceE2.E2UseBlockWriteWithAdapterCompare)
            {
                // workaround for E2 bus adapters < 0.23: no block compare is available, compare here...
                
                // Some calibration bytes can not be verified with newer probe types, because configuration transfer will trigger auto adjustment.
                if (7 == deviceE2.ProbeType && 0x3D == addr)
                    return; // skip verification
                
                byte[] verifyData;
                if (!E2ReadBytesCylaTec(device, addr, cnt, out verifyData) || !data.SequenceEqual(verifyData))
                    throw new CommProtException("E2WriteBytesCylaTec: Verify failed!");
            }
        } // public void E2WriteBytesCylaTec(Device device, byte addr, byte[] data, int cnt)
        
        /// <summary>
        /// Checkes availability of customer specific memory space.
        /// </summary>
        /// <param name="device"></param>
        /// <returns></returns>
        public bool E2IsCustomerMemorySupported(Device device)
        {
            var deviceE2b = (DeviceE2Bus)device;

            // Customer memory counts as available only after ReadFirmwareVersion found a valid
            // version there.
            if (!deviceE2b.FwReadOfCustMem) 
                return false;

            // Special situation: For EE08 the CU firmware version 1.2.14 Id and 1.2.19 have shown problems reading the customer memory. Workaround: Handle this as not available to give specs, NV and calibration data a chance.
            if (8 == deviceE2b.ProbeType && deviceE2b.FwVerMajor <= 1 && deviceE2b.FwVerMinor <= 2)
                return false;

            return true;
        } // public bool E2IsCustomerMemorySupported()

        /// <summary>
        /// Read E2 Bus Adapter device type id - E2/COM/EE01/LOG31/LOG32/EE32/EE08
        /// </summary>
        /// <param name="devType">0..64xy</param>
        /// <returns></returns>
        protected bool ReadDeviceType(out int devType)
        {
            devType = 0;
            int totalDevType = 0;
            byte[] rxData = null;

            if (!E2ReadByteMainCmd(0x11, out rxData))
                return false;

            totalDevType += rxData[0];

            if (!E2ReadByteMainCmd(0x41, out rxData))
                return false;

            // The high byte is added only when it is not 0x55 or 0xFF, both of which mean it is
            // unset. For example, a low byte of 7 with a high byte of 0xFF gives type 7.
            if (0x55 != rxData[0] && 0xFF != rxData[0])
                totalDevType += rxData[0] * 256;

            devType = totalDevType;
            return true;
        } // protected bool ReadDeviceType(out int devType)

        /// <summary>
        /// Read E2 Bus Adapter device S#
        /// </summary>
        /// <param name="devSubType">1-15 (1: S1, ..., 13: S13, 14: SRFU, 15: reserved)</param>
        /// <returns>Result of read action.</returns>
        protected bool ReadDeviceSubType(out int devSubType)
        {
            devSubType = 0;
            byte[] rxData = null;

            if (!E2ReadByteMainCmd(0x21, out rxData))
                return false;

            devSubType = rxData[0];

            return true;
        } // protected bool ReadDeviceSubType(out int devSubType)

        /// <summary>
        /// Reads E2 Bus Adapter product serial number
        /// </summary>
        /// <param name="devE2">DeviceE2Bus object</param>
        /// <returns>Result of read action.</returns>
        private bool ReadSerialNumber(DeviceE2Bus devE2)
        {
            // following protocol differences are not part of ppec:
            // "com_pwd" field within cfg file for special serial numbers on EE01, 30, 33, 08

            this.EnsureConnection(devE2.Port);

            bool s = false;
            byte[] rxData = null;

            if (E2IsCustomerMemorySupported(devE2))
            {
                // In customer memory mode the serial is read only when bit 0 of GenCfgAvail
                // announces it at address 160.
                if (!IS_FLAGGED(devE2.GenCfgAvail, 0x01)) // string to address 160
                    return false;

                // if device supports the a certain protocol revision the serial number can be read from customer memory
                s = E2ReadBytesCustomer(devE2, 160, 16, out rxData);
            }
            else
            {
                if (3 == devE2.ProbeType) // F_PROT_E2_EE01
                {
                    // EE% 03: Serial number at E2 64
                    // try to read mfg serial nr. from EE01 (96 bit PCB serial nr., ASCIIZ, hex numbers (0..9A..F))
                    s = E2ReadBytesCylaTec(devE2, 0x40, (byte)112, 16, out rxData);
                    // If the first byte is 255, the serial is treated as erased. In that case a
                    // text serial is built from the 32-bit number at 0x40, for example
                    // "EE03-123456".
                    if (!s || 255 == rxData[0])
                    {
                        // no own mfg. number written or has been erased
                        UInt32 snr = 0;
                        byte[] data;
                        s = this.E2ReadBytesCylaTec(devE2, 0x40, 0x40, 4, out data);
                        if (s) // should always succeed
                        {
                            snr = ByteConverter.ToUInt32(data, 0);

                            string snrS = string.Format("EE03-{0}", snr); // use string keynumbers like provided originally
                            rxData = new byte[16];
                            // The built text is copied into a 16-byte zero-filled buffer. A string
                            // longer than 16 bytes would make Array.Copy throw.
                            Array.Copy(Encoding.ASCII.GetBytes(snrS), rxData, snrS.Length);
                        }
                    } // if (!s || 255 == rxData[0])
                }
                else if (6 == devE2.ProbeType) // F_PROT_E2_EE06
                {
                    s = E2ReadBytesCylaTec(devE2, 0xC0, 192, 16, out rxData);
                }
                else if (7 == devE2.ProbeType) // F_PROT_E2_EE33
                {
                    s = E2ReadBytesCylaTec(devE2, 0x40, 132, 16, out rxData);
                }
                else if (8 == devE2.ProbeType) // F_PROT_E2_EE08
                {
                    s = E2ReadBytesCylaTec(devE2, 0x70, 112, 16, out rxData);
                }
                else if (23 == devE2.ProbeType) // F_PROT_E2_LOG23
                {
                    s = E2ReadBytesCylaTec(devE2, 0x7F, 6, 16, out rxData);
                }
                else if (46 == devE2.ProbeType) // F_PROT_E2_EE30s
                {
                    s = E2ReadBytesCylaTec(devE2, 0xC0, 192, 16, out rxData);
                }
                else if (57 == devE2.ProbeType) // F_PROT_E2_EE33s
                {
                    s = E2ReadBytesCylaTec(devE2, 0xC0, 192, 12, out rxData);
                }
                else if (99 == devE2.ProbeType) // multi function devices: The protocol varies per sub type
                {
                    // For this probe type, the upper nibble of the subtype selects the memory
                    // layout.
                    byte subTypeCode = (byte)(devE2.ProbeSubType / 0x10); // SRFU of S% number, select protocol accordingly (reflected also in product id)

                    if (1 == subTypeCode) // EE62 type, see its doku
                    {
                        s = E2ReadBytesCylaTec(devE2, 0x70, 6, 16, out rxData);
                    }
                    else if (8 == subTypeCode) // EE30s type, see its doku
                    {
                        s = E2ReadBytesCylaTec(devE2, 0xC0, 192, 16, out rxData);
                    }
                    else
                        s = false;
                }
                else if (160 == devE2.ProbeType || 16 == devE2.ProbeType || 1 == devE2.ProbeType || 60 == devE2.ProbeType) // F_PROT_E2_EE80/E2L16/E2L01/EEMV
                {
                    // 2ltec standard
                    s = E2ReadBytesCylaTec(devE2, 0xF0, 240, 16, out rxData);
                } // if (160 == devE2->ProbeType || 16 == devE2->ProbeType || 1 == devE2->ProbeType)
            } // if (E2IsCustomerMemorySupported(devE2))


            // On any failure the serial becomes empty. verifyDeviceAliveAndSameId treats this as
            // "not responding" rather than "replaced".
            if (s == false || rxData == null)
            {
                devE2.SerialNumber = ""; // SERIAL = NULL, N/A
                return false;
            }

            devE2.SerialNumber = StringHelper.ExtractStringContent(rxData);
            return true;

        } // protected bool ReadSerialNumber(DeviceE2Bus devE2)

        /// <summary>
        /// Reads E2 Bus Adapter product firmware version.
        /// </summary>
        /// <param name="devE2">DeviceE2Bus object</param>
        /// <returns>True, if operation succeeded, otherwise false.</returns>
        private bool ReadFirmwareVersion(DeviceE2Bus devE2)
        {
            this.EnsureConnection(devE2.Port);

            byte[] data = null;

            // Reset....

            devE2.FwVerMajor = 0;
            // All capability flags are cleared first, so a failed or partial read never keeps
            // flags from an earlier device.
            devE2.FwVerMinor = 0;
            devE2.FwReadOfCustMem = false;
            devE2.CAOffsGainCfgAvail = 0;
            devE2.CASavePtCfgAvail = 0;
            devE2.CATSGenCfgAvail = 0;
            devE2.CATSMVCfgAvail = 0;
            devE2.GenCfgAvail = 0;
            devE2.ModeCfgAvail = 0;
            devE2.SpCondCfgAvail = 0;

            // entire device (options) and its customer memory layout may be revised until firmware version 3.x - check documentation periodically with RelNotes

            // device is known: read customer memory to check if device supports this native protocol
            if (E2ReadBytesCustomer(devE2, 0x00, 2, out data))
            {
                // (old firmwares will eventually return 0xFF, but not with this call round)
                if (data[0] != 0x00 || data[1] != 0x00)
                {
                    // Both bytes must equal 0x55 to be rejected. A single 0x55 still counts as a
                    // version.
                    if (0x55 != data[0] || 0x55 != data[1])
                    {
                        if (0xFF != data[0] || 0xFF != data[1])
                        {
                            // has to be checked: meas val. count & options, adjustment values:
                            devE2.FwVerMajor = data[0];
                            devE2.FwVerMinor = data[1];

                            // The result is formatted with width 2, so version 1.5 becomes "
                            // 1.05".
                            devE2.FirmwareVersion = string.Format("{0,2}.{1,2:00}", devE2.FwVerMajor, devE2.FwVerMinor);

                            // Read Fw + Hw options
                            devE2.FwReadOfCustMem = true;

                            if (!E2IsCustomerMemorySupported(devE2))
                            {   // old compat. mode
                                // In compatibility mode, a failed or unset capability read still
                                // returns success. All capability flags then stay 0, so no
                                // calibration or configuration features are offered.
                                if (!E2ReadBytesCustomer(devE2, 0x03, 4, out data) || 0xFF == data[0] || 0x55 == data[0])
                                    return true;
                            }
                            else
                            {   // customer memory mode

                                if (!E2ReadBytesCustomer(devE2, 0x03, 7, out data))
                                    return false;
                                
                                // data is ok!
                            }

                            devE2.CAOffsGainCfgAvail = data[0];	// suc: eskCA_Offs_Gain_Cfg_Avail	= data[0];
                            devE2.CASavePtCfgAvail = data[1];	// suc: eskCA_Save_Pt_Cfg_Avail	= data[1];
                            devE2.CATSGenCfgAvail = data[2];	// suc: eskCATS_Gen_Cfg_Avail	= data[2];
                            devE2.CATSMVCfgAvail = data[3];		// suc: eskCATS_MV_Cfg_Avail		= data[3];
                            
                            // more capabilities for 2022 firmware
                            if (data.Length >= 7)
                            {
                                devE2.GenCfgAvail = data[4];	// suc: eskGen_Cfg_Avail			= data[4];
                                devE2.ModeCfgAvail = data[5];	// suc: eskMode_Cfg_Avail			= data[5];
                                devE2.SpCondCfgAvail = data[6];	// suc: eskSpCond_Cfg_Avail		= data[6];
                            } // if (data.Length >= 7)

                            return true;
                        } // if (255 == data[0] || 255 == data[1])
                    } // if (0x55 == data[0] || 0x55 == data[1])
                } // if (!(0 == data[0] && 0 == data[1]))
            } // if (E2ReadBytesCustomer(devE2, 0x00, 2, out data))
            

            // no Cust mem support, old firmware: read CylaTec firmware version
            if (3 == devE2.ProbeType) // F_PROT_E2_EE01
            {
                    if (!E2ReadBytesCylaTec(devE2, 0x40, 0x44, 1, out data))
                        return false;

                    devE2.FwVerMajor = data[0];
                    devE2.FwVerMinor = 0;
                    devE2.FirmwareVersion = string.Format("{0,2}.{1,2:00}", devE2.FwVerMajor, devE2.FwVerMinor);
                    return true;
            }
            else if (7 == devE2.ProbeType)
            {
                if (!E2ReadBytesCylaTec(devE2, 0x40, 0x80, 4, out data))
                    return false;

                // Each version byte is an ASCII digit, combined as two hex-weighted nibbles. For
                // example, "0","2","1","5" gives major 0x02 = 2 and minor 0x15 = 21.
                devE2.FwVerMajor = (data[0] - 0x30) * 0x10 + (data[1] - 0x30);
                devE2.FwVerMinor = (data[2] - 0x30) * 0x10 + (data[3] - 0x30);
                devE2.FirmwareVersion = string.Format("{0,2}.{1,2:00}", devE2.FwVerMajor, devE2.FwVerMinor);
                return true;
            }
            else if (23 == devE2.ProbeType) // F_PROT_E2_LOG23
            {
                if (!E2ReadBytesCylaTec(devE2, 0x7F, 0x02, 4, out data))
                    return false;

                devE2.FwVerMajor = (data[0] - 0x30) * 0x10 + (data[1] - 0x30);
                devE2.FwVerMinor = (data[2] - 0x30) * 0x10 + (data[3] - 0x30);
                devE2.FirmwareVersion = string.Format("{0,2}.{1,2:00}", devE2.FwVerMajor, devE2.FwVerMinor);
                return true;
            }
            else if (99 == devE2.ProbeType) // F_PROT_E2_EE99, multi function device, subtype specific protocol
            {
                byte subTypeCode = (byte)(devE2.ProbeSubType / 0x10); // SRFU of S% number, select protocol accordingly (reflected also in product id)

                if (1 == subTypeCode) // EE62 type, see its doku
                {
                    if (!E2ReadBytesCylaTec(devE2, 0x70, 0x02, 4, out data))
                        return false;

                    devE2.FwVerMajor = (data[0] - 0x30) * 0x10 + (data[1] - 0x30);
                    devE2.FwVerMinor = (data[2] - 0x30) * 0x10 + (data[3] - 0x30);
                    devE2.FirmwareVersion = string.Format("{0,2}.{1,2:00}", devE2.FwVerMajor, devE2.FwVerMinor);
                    return true;
                }
                else if (8 == subTypeCode) // EE30s type, see its doku
                {
                    return true;
                }
                
            } // else if (99 == devE2.ProbeType)

            return false; // unsupported device at this version
        } // private bool ReadFirmwareVersion(DeviceE2Bus devE2)

        /// <summary>
        /// Check device support for SIUS
        /// </summary>
        /// <param name="device">Base device</param>
        /// <returns>Result (true=Something read, false=Operation/channel error)</returns>
        protected override bool ReadSettingSIUS(Device device)
        {
            device.SIUS = SIUSUnit.SIUS_Undefined;

            this.EnsureConnection(device.Port);

            byte EU01FlagAddr = (byte)XmlHelper.GetAttributeAsInt32(device.XmlData, "E01FlagAddr", "//CommProt/E2Bus", 0);
            byte EU01FlagMask = (byte)XmlHelper.GetAttributeAsInt32(device.XmlData, "E01FlagMask", "//CommProt/E2Bus", 0);

            // A missing address or mask in the configuration means the unit flag is not supported.
            // The call still succeeds, with SIUS left undefined.
            if (EU01FlagAddr == 0 || EU01FlagMask == 0)
                return true; // SIUS: OK, but does not support it

            byte[] readData = null;
            try {
                // After a timeout the read is tried once more. A second timeout leaves the method
                // as an exception.
                if (!E2ReadBytesCylaTec(device, EU01FlagAddr, 0x01, out readData))
                    return false; // FAILED
            }catch (TimeoutException) {
                if (!E2ReadBytesCylaTec(device, EU01FlagAddr, 0x01, out readData))
                    return false; // FAILED
            }

            if (IS_FLAGGED(readData[0], EU01FlagMask))
                device.SIUS = SIUSUnit.SIUS_IP;
            else
                device.SIUS = SIUSUnit.SIUS_SI;

            return true; // OK
        } // protected override bool ReadSettingSIUS(Device device)

        /// <summary>
        /// Writes ADC unit
        /// </summary>
        /// <param name="device">Base device</param>
        /// <param name="siusUnit">Set SI or IP unit system flag.</param>
        /// <returns>Result (true=Something read, false=Operation/channel error)</returns>
        protected override bool WriteSettingSIUS(Device device, SIUSUnit siusUnit)
        {
            this.EnsureConnection(device.Port);

            byte EU01FlagAddr = (byte)XmlHelper.GetAttributeAsInt32(device.XmlData, "E01FlagAddr", "//CommProt/E2Bus", 0);
            byte EU01FlagMask = (byte)XmlHelper.GetAttributeAsInt32(device.XmlData, "E01FlagMask", "//CommProt/E2Bus", 0);

            if (EU01FlagAddr == 0 || EU01FlagMask == 0)
                return true; // silently ignored

            byte[] data = null;
            if (!E2ReadBytesCylaTec(device, EU01FlagAddr, 0x01, out data))
                return false;
            
            // Only the bits in the mask are changed. All other bits of the same byte are written
            // back as read.
            data[0] &= (byte)~EU01FlagMask; // reset
            if (SIUSUnit.SIUS_IP == siusUnit)
            {
                data[0] |= EU01FlagMask; // set
            }

            E2WriteBytesCylaTec(device, EU01FlagAddr, data, 0x01);
            device.SIUS = siusUnit;
            return true;
        } // protected override bool WriteSettingSIUS(Device device, SIUSUnit unit)
        #endregion

        #region Helpers
        public byte GetSerialNumberAddress(Device device)
        {
            return this.getWMSAPwd(device);
        } // public byte GetSerialNumberAddress(Device device)

        /// <summary>
        /// Try to get WMSA of device, which changes the serial number function
        /// </summary>
        /// <param name="device"></param>
        /// <returns>wsma</returns>
        protected byte getWMSAPwd(Device device)
        {
            var deviceE2 = (DeviceE2Bus)device;

            // WMSA is read from the configuration only while the cached value is 0. A configured 0
            // is therefore looked up again on every call.
            if (deviceE2.WmsaPwd == 0)
                deviceE2.WmsaPwd = (byte)XmlHelper.GetAttributeAsInt32(device.XmlData, "WMSA", "//CommProt/E2Bus", 0x00);

            return deviceE2.WmsaPwd;
        } // protected byte getWMSAPwd(Device device)

        /// <summary>
        /// Update device model of an e2bus device with active mesaurement intervals configuration.
        /// </summary>
        /// <param name="device">Bus device</param>
        /// <param name="measIntervalData">Updated data</param>
        protected override void GetMeasuremenIntervalsData(Device device, out IList<MeasurementIntervalData> measIntervalData)
        {
            var deviceE2 = (DeviceE2Bus)device;

            // The interval configuration is parsed once per device and then served from the cache.
            if (deviceE2.CfgMeasIntervals != null)
            {   // return quickly, use cache
                measIntervalData = deviceE2.CfgMeasIntervals;
                return;
            }
            measIntervalData = new List<MeasurementIntervalData>();

            var nfi = new NumberFormatInfo();
            nfi.NumberDecimalSeparator = ".";

            string sXPath = "//CommProt/E2BusProtocol/MeasurementIntervals";

            XPathNavigator curDevConfig = XmlHelper.AdjustNaviIfNeeded(device.XmlData, sXPath); // get device specific config or global config
            XPathNodeIterator nodes = curDevConfig.SelectChildren("MeasurementInterval", String.Empty);
            foreach (XPathNavigator node in nodes)
            {
                string sMVClass = node.GetAttribute("MVClass", String.Empty);
                string sMinValue = node.GetAttribute("MinValue", String.Empty);
                string sMaxValue = node.GetAttribute("MaxValue", String.Empty);

                if (!String.IsNullOrEmpty(sMVClass)) // send command only if command code and data length are available
                {
                    if (String.IsNullOrEmpty(sMinValue))
                        sMinValue = "0.0";

                    if (String.IsNullOrEmpty(sMaxValue))
                        sMaxValue = "0.0";

                    var mid = new MeasurementIntervalData();

                    mid.MVClass = (MVClass)Enum.Parse(typeof(MVClass), sMVClass);
                    mid.MinValue = double.Parse(sMinValue, nfi);
                    mid.MaxValue = double.Parse(sMaxValue, nfi);

                    measIntervalData.Add(mid);
                } // if (!String.IsNullOrEmpty(sMVClass))
            } // foreach (XPathNavigator node in nodes)

            // query interval for all mv codes from cache for further calls
            deviceE2.CfgMeasIntervals = measIntervalData;
        } // protected override void GetMeasuremenIntervalsData(Device device, out IList<MeasurementIntervalData> measIntervalData)
        #endregion // Helpers

        /// <summary>
        /// Device which can use multiple interfaces and protocols simultaneously
        /// </summary>
        protected class DeviceE2Bus : Device
        {
            /// <summary>
            /// E2 Bus protocol specific assigned WMSA
            /// </summary>
            public byte WmsaPwd { get; set; }
            /// <summary>
            /// override the speed on e2bus protocol level (default: 0 = maximum speed possible)
            /// </summary>
            public int E2SpeedMax { get; set; }
            /// <summary>
            /// Use the adapter's block write with compare instead of reading back written data
            /// </summary>
            public bool E2UseBlockWriteWithAdapterCompare { get; set; }
            /// <summary>
            /// Firmware version was read from customer memory
            /// </summary>
            public bool FwReadOfCustMem { get; set; }
            /// <summary>
            /// Product type id, DEC, e.g. 7 S
            /// </summary>
            public int ProbeType { get; set; }
            /// <summary>
            /// Product subtype id, DEC, e.g. 12 for S12
            /// </summary>
            public int ProbeSubType { get; set; }
            /// <summary>
            /// Firmware version native format.
            /// </summary>
            public int FwVerMajor { get; set; }
            /// <summary>
            /// Firmware version native format
            /// </summary>
            public int FwVerMinor { get; set; }
            /// <summary>
            /// Flag field bytes from customer memory
            /// </summary>
            public byte MeasValsAvail { get; set; }
            /// <summary>
            /// Flag field bytes from customer memory
            /// </summary>
            public byte CAOffsGainCfgAvail { get; set; }
            /// <summary>
            /// Flag field bytes from customer memory
            /// </summary>
            public byte CASavePtCfgAvail { get; set; }
            /// <summary>
            /// Flag field bytes from customer memory
            /// </summary>
            public byte CATSGenCfgAvail { get; set; }
            /// <summary>
            /// Flag field bytes from customer memory
            /// </summary>
            public byte CATSMVCfgAvail { get; set; }
            /// <summary>
            /// Flag field bytes from customer memory
            /// </summary>
            public byte GenCfgAvail { get; set; }
            /// <summary>
            /// Flag field bytes from customer memory
            /// </summary>
            public byte ModeCfgAvail { get; set; }
            /// <summary>
            /// Flag field bytes from customer memory
            /// </summary>
            public byte SpCondCfgAvail { get; set; }
            
            public PhysOutputType PhysType { get; set; }
            public float PhysRangeMin { get; set; }
            public float PhysRangeMax { get; set; }

            public IDictionary<MVCode, MinMax<Double>> CfgMeasValueRanges { get; set; }

            public DeviceE2Bus(string port, int busAddr, int protocolId, string productId, string productClassId, string productVariationId) : 
                base(port, busAddr, protocolId, productId, productClassId, productVariationId) 
            {
                this.WmsaPwd = 0;
                this.E2SpeedMax = 0;
                // Block write with adapter compare is on by default. Callers switch it off
                // temporarily for writes that the probe changes after writing.
                this.E2UseBlockWriteWithAdapterCompare = true;
                this.FwReadOfCustMem = false;

                this.ProbeType = 0;
                this.ProbeSubType = 0;
                this.FwVerMajor = 0;
                this.FwVerMinor = 0;
                this.MeasValsAvail = 0x00;
                this.CAOffsGainCfgAvail = 0x00;
                this.CASavePtCfgAvail = 0x00;
                this.CATSGenCfgAvail = 0x00;
                this.CATSMVCfgAvail = 0x00;
                this.GenCfgAvail = 0x00;
                this.ModeCfgAvail = 0x00;
                this.SpCondCfgAvail = 0x00;

                this.PhysType = PhysOutputType.Undefined;
                this.PhysRangeMin = 0;
                this.PhysRangeMax = 0;

                this.CfgMeasValueRanges = null;
            }

            public override bool UseAlternativeProductId()
            {
                // The alternative id uses three digits, for example "EE007" against the two-digit
                // "EE07" from identification. It reports true only when this changed the id.
                string newProductId = string.Format("EE{0:000}", ProbeType);

                if (!newProductId.Equals(base.ProductId))
                {
                    base.ProductId = newProductId;
                    return true;
                }

                // n/a
                return false;
            }
        } // protected class DeviceE2Bus

        protected class MultiPtCalDataE2Bus : MultiPtCalData
        {
            public double commaShiftFactor;
            public byte addressData;
            public byte addressTimestamp;

            public MultiPtCalDataE2Bus(Device device, MVClass mvClass, int calibrationType, int numberOfPoints) : base(device, mvClass, calibrationType, numberOfPoints)
            {
                this.commaShiftFactor = 1.0;
                this.addressData = 0x00;
                this.addressTimestamp = 0x00;
            }
        }
    }
}
