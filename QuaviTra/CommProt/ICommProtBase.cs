using QuaviTra.Measurement;
using System;
using System.Collections.Generic;
using System.Xml.XPath;

namespace QuaviTra.CommProt
{
    /// <summary>
    /// Contract every protocol implementation fulfils so callers can drive any transmitter family
    /// through one interface. Most members take a Device that already has a connected communication
    /// working set. Optional features report absence through a false return or an empty list rather
    /// than by being left out of the interface.
    /// </summary>
    public interface ICommProtBase : IDisposable
    {
        /// <summary>
        /// Checks if UI control is read only -> cannot be changed.
        /// Generated UI controls always have X in "readonly" column -> If Column = F -> writeable
        /// </summary>
        /// <param name="device">Reference to device to check.</param>
        /// <param name="controlId">Control queried</param>
        /// <param name="attribs">Parameters of control element to be able to decide depending on variation</param>
        /// <returns>True=writeable else readonly</returns>
        bool MayShowUIControl(Device device, string controlId, IDictionary<string, string> attribs);

        /// <summary>
        /// Opens the transport (if not already done) for the so far defined port.
        /// </summary>
        /// <param name="newPortNr">e.g. "COM1"</param>
        void Connect(string newPortNr);

        /// <summary>
        /// Gets the protocol type id.
        /// </summary>
        int GetProtocolId();

        /// <summary>
        /// Checks whether the port is in use. If not, we should try to open it
        /// and see if condition changes.
        /// </summary>
        bool IsPortInUse();

        /// <summary>
        /// Scans the port for all devices of this protocol type.
        /// </summary>
        /// <param name="port">The port name, e.g. "COM1".</param>
        /// <param name="scanTimeoutMSec">Maximum scan time in msec. If set to 0 (default) scan will be
        /// completed after one communication timeout at most.</param>
        /// <param name="comPortInfo">COM port information with e.g. assigned USB bridge data. If not set
        /// session will try to lookup.</param>
        /// <returns>List of device(s) with all information available at scan (name, type, variation, version)</returns>
        IList<Device> Scan(string port, uint scanTimeoutMSec = 0, ComPortInfoBase comPortInfo = null);
        /// <summary>
        /// Same scan, but also reports through fwNeeded whether a firmware update process is needed
        /// for what was found.
        /// </summary>
        IList<Device> Scan(string port, out FirmwareUpdateProcessInfo fwNeeded, uint scanTimeoutMSec = 0, ComPortInfoBase comPortInfo = null);
        /// <summary>
        /// expectedCnt gives the number of devices the caller expects on the port.
        /// </summary>
        IList<Device> Scan(string port, int expectedCnt, uint scanTimeoutMSec = 0, ComPortInfoBase comPortInfo = null);
        /// <summary>
        /// Combines the expected device count with the firmware update report.
        /// </summary>
        IList<Device> Scan(string port, int expectedCnt, out FirmwareUpdateProcessInfo fwNeeded, uint scanTimeoutMSec = 0, ComPortInfoBase comPortInfo = null);
        /// <summary>
        /// Scans only bus addresses from minBusAddr to maxBusAddr. Both bounds are part of the
        /// range the caller passes in.
        /// </summary>
        IList<Device> BusScan(string port, int minBusAddr, int maxBusAddr, out FirmwareUpdateProcessInfo fwNeeded, uint scanTimeoutMSec = 0, ComPortInfoBase comPortInfo = null);
        /// <summary>
        /// Queries one known device at a fixed bus address with given comm settings instead of
        /// scanning the whole bus.
        /// </summary>
        Device QueryDevice(string port, int busAddr, string productId, string productVariationId, ComPortSettings cps, ComPortInfoBase comPortInfo = null);

        /// <summary>
        /// Puts a device back into productive state by leaving download mode or similar.
        /// Sometimes devices won't come back after communication settings have changed.
        /// </summary>
        /// <param name="device">Connected device with assigned communication working set.</param>
        bool RevitalizeDevice(Device device);
        /// <summary>
        /// Confirms the device still answers and is the same device as before. Call it after
        /// operations such as comm parameter changes or reboots, where a different unit could
        /// answer at the same address.
        /// </summary>
        void VerifyDeviceAliveAndSameId(Device device);

        /// <summary>
        /// Reads the factory serial number of the connected device.
        /// </summary>
        /// <param name="device">Already connected device.</param>
        /// <param name="serial">Read out serial number.</param>
        void GetFactorySerialNumber(Device device, out string serial);

        /// <summary>
        /// Sets a (new) factory serial number to a connected device.
        /// </summary>
        /// <param name="device">Already connected device.</param>
        /// <param name="serial">New serial number to set. If null or empty no write will be performed.</param>
        void SetFactorySerialNumber(Device device, string serial);

        /// <summary>
        /// Reads the customer serial number of the connected device.
        /// </summary>
        /// <param name="device">Already connected device.</param>
        /// <param name="serial">Read out serial number.</param>
        void GetCustomerSerialNumber(Device device, out string serial);

        /// <summary>
        /// Sets a (new) customer serial number to a connected device.
        /// </summary>
        /// <param name="device">Already connected device.</param>
        /// <param name="serial">New serial number to set. If null or empty no write will be performed.</param>
        void SetCustomerSerialNumber(Device device, string serial);

        /// <summary>
        /// Replaces firmware or parts of it (e.g. U-Boot) of a connected device. This may alter all existing
        /// calibration coefficients which are backuped before. 
        /// </summary>
        /// <param name="fwToApply">File(s) and operations to be performed.</param>
        /// <param name="fwId">id of firmware update. (Will only be used for monitoring/tracing/logging).</param>
        /// <param name="device">Connected device with assigned communication working set.</param>
        /// <param name="multipleDevicesFound">True = multiple devices of the same type found on same bus. Firmware update may not use broadcasts.</param>
        void FirmwareUpdate(FirmwareUpdateDefinition fwToApply, FirmwareID fwId, Device device, bool multipleDevicesFound);

        /// <summary>
        /// Replaces firmware or parts of it (e.g. U-Boot) of a connected device. This may alter all existing
        /// calibration coefficients which are backuped before. Specific parameters like broadcast support are
        /// assigned within POD.
        /// </summary>
        /// <param name="fwToApply">File(s) and operations to be performed.</param>
        /// <param name="fwInfo">All update process related parameters like firmware id or serial port (all externally already initialised, allocated and in use)</param>
        void FirmwareUpdate(FirmwareUpdateDefinition fwToApply, FirmwareUpdateProcessInfo fwInfo);

        /// <summary>
        /// Checks if address and baudrate may be changed
        /// </summary>
        /// <param name="device">Connected device with assigned communication working set.</param>
        /// <param name="fieldId">The field that causes this question</param>
        /// <param name="validItems">Outgoing optional list of valid (numeric) items</param>
        /// <returns>True = may change</returns>
        bool MayChangeCommParameters(Device device, string fieldId, out IList<object> validItems);

        /// <summary>
        /// Sets a new bus address to a connected device.
        /// </summary>
        /// <param name="device">Connected device with assigned communication working set.</param>
        /// <param name="newBusAddr">New bus address to set.</param>
        /// <param name="newCps">New comm settings to set. 
        /// If zero, BR is left unchanged to originally assigned.</param>
        /// <exception cref="Exception">Exceptions will be thrown in case of any errors up to master code.</exception>
        bool ChangeCommParameters(Device device, int newBusAddr, ComPortSettings newCps);

        /// <summary>
        /// Reads customer bus address and baudrate from device and assigns new comm params to device and working set.
        /// </summary>
        /// <param name="device">Connected device with assigned communication working set.</param>
        void ReadCustomerCommParameters(Device device);

        /// <summary>
        /// Attaches device type depending config settings and calibration coefficient names to device.
        /// </summary>
        void AttachConfig(Device device, XPathNavigator naviDeviceCfg, XPathNavigator naviOverrides = null);

        /// <summary>
        /// Retrieves the device name (if supported) from the given device.
        /// </summary>
        /// <param name="device">To be queried device.</param>
        /// <returns>Read out name.</returns>
        string GetDeviceName(Device device);

        /// <summary>
        /// Assigns a new device name to the given device (if supported).
        /// </summary>
        /// <param name="device">Affected device.</param>
        /// <param name="name">New asset tag (device name).</param>
        void SetDeviceName(Device device, string name);

        /// <summary>
        /// Gets the list of currently active device errors.
        /// </summary>
        /// <param name="device">The device instance to be queried.</param>
        /// <returns>List of active device errors or empty list if none of the known error flags are set.</returns>
        IList<DeviceErrorItem> GetDeviceErrorList(Device device);

        /// <summary>
        /// Acknowledges a single device error.
        /// </summary>
        /// <param name="device">Device on which error was reported.</param>
        /// <param name="errorItem">The error to be deleted from error flags.</param>
        void AcknowledgeDeviceError(Device device, DeviceErrorItem errorItem);

        /// <summary>
        /// Gets the available measurements.
        /// </summary>
        /// <param name="device">Connected device.</param>
        /// <param name="mvOrigin">Specifies the type of measurements that are of interest.</param>
        /// <returns>Collection with available measurements.</returns>
        IList<Probe> GetMeasCapabilities(Device device, MVOrigin mvOrigin);

        /// <summary>
        /// Sets the measurement capabilities of a device.
        /// </summary>
        /// <param name="device">Connected device.</param>
        /// <param name="mvCodesToEnable">Collection with measurements that will be provided by the device.</param>
        void SetMeasCapabilities(Device device, IList<MVCode> mvCodesToEnable);

        /// <summary>
        /// Checks if a measurement is supported.
        /// </summary>
        /// <param name="device">Connected device.</param>
        /// <param name="mvType">Raw, cal or any.</param>
        /// <param name="mvCode">Physical quantity to check.</param>
        /// <param name="mvOrigin">Measured, computed or any.</param>
        bool IsMeasValueSupported(Device device, MVType mvType, int probeId, MVCode mvCode,
            MVOrigin mvOrigin);

        /// <summary>
        /// Reads measurements from a connected device.
        /// </summary>
        /// <param name="device">Connected device.</param>
        /// <param name="mvType">raw|calibrated (in factory unit|with adjustments)</param>
        /// <param name="probeId">Sensor/Probe/Channel/Instance id</param>
        /// <param name="mvCode">Physical quantity</param>
        /// <param name="mvOrigin">If of interest (e.g. after setting pressure) specify ORIG_COMPUTED</param>
        /// <returns>Read measurement</returns>
        MeasValue GetMeasValue(Device device, MVType mvType, int probeId, MVCode mvCode,
            MVOrigin mvOrigin);

        /// <summary>
        /// Reads measurements from a connected device.
        /// </summary>
        /// <param name="device">Connected device.</param>
        /// <param name="mvType">raw|calibrated (in factory unit|with adjustments)</param>
        /// <param name="probeId">Sensor/Probe/Channel/Instance id</param>
        /// <param name="mvCode">Physical quantity</param>
        /// <param name="mvOrigin">If of interest (e.g. after setting pressure) specify ORIG_COMPUTED</param>
        /// <returns>Read measurement</returns>
        MeasValue GetMeasValue(Device device, MVType mvType, int probeId, MVCode mvCode,
            MVOrigin mvOrigin, uint allowAge);

        /// <summary>
        /// Returns false when no range is known. min and max are only meaningful on true.
        /// RangeType.Custom falls back to factory ranges when no customer limits are set.
        /// </summary>
        bool GetMeasValueRange(Device device, int probeId, MVCode mvCode,
            RangeType rangeType,
            out double min, out double max);

        /// <summary>
        /// Triggers a measurement if the device supports and measurement is in trigger moe
        /// </summary>
        /// <param name="device">Connected device.</param>
        void TriggerMeasurement(Device device);

        /// <summary>
        /// Reads the minimum time interval between two measurement cycles.
        /// </summary>
        /// <param name="device">Connected device.</param>
        /// <returns>Value in msec. Zero, if measurement trigger (at least for one MVCode) is supported.</returns>
        uint GetMinimumMeasInterval(Device device);

        /// <summary>
        /// Age in msec up to which cached measurement values may be reused instead of being read
        /// again from the device.
        /// </summary>
        uint GetCacheMeasValsMSec(Device device);

        /// <summary>
        /// Drops cached knowledge of which measurements are available. Call it after
        /// SetMeasCapabilities or a probe change so the next query rereads the device.
        /// </summary>
        void InvalidateMeasAvailability(Device device);
        /// <summary>
        /// Drops cached physical output data so GetPhysicalOutputs reads the device again.
        /// </summary>
        void InvalidatePhysOutputCaches(Device device);

        /// <summary>
        /// Gets the physical outputsignals from the device
        /// </summary>
        /// <param name="device">Connected device.</param>
        /// <param name="combined">If true, all outputs are returned combined for one MVCode in one PhysOutput.
        /// Otherwise (default) every physical output is returned as separate PhysOutput.</param>
        /// <returns>List of PhysOutput</returns>
        IList<PhysOutput> GetPhysicalOutputs(Device device, bool combined = false);

        /// <summary>
        /// Sets the physical output signals to the device
        /// </summary>
        /// <param name="device">Connected device.</param>
        /// <param name="output">PhysOutput that should be set</param>
        /// <returns>Returns true if the physical output is changed.</returns>
        bool SetPhysicalOutput(Device device, PhysOutput output);

        /// <summary>
        /// Scans for connected intelligent probes.
        /// </summary>
        /// <param name="device">Connected device.</param>
        /// <returns>List of probes with serial number and availability but without other details.</returns>
        IList<Probe> ScanForIntelligentProbes(Device device, int probesToScan, bool factorySerialNumber = false);

        /// <summary>
        /// Initiates factory reset.
        /// </summary>
        /// <param name="device">Device with assigned working set.</param>
        /// <param name="resetGroup">Values 0 (full reset) or > 0 -> n-th reset technology (group)</param>
        /// <param name="resetElement">Values 0 (all elements of group) or > 0 -> n-th element of group</param>
        void FactoryReset(Device device, ushort resetGroup = 0, ushort resetElement = 0);

        /// <summary>
        /// Initiates a reboot - a software reset - of the device.
        /// </summary>
        /// <param name="device">Connected device.</param>
        void Reboot(Device device);

        /// <summary>
        /// 100% risk to mix APIs -> when property is not available (not set) == 000 == masked -> caller must use
        /// builtin pressure sensor and handle that itself. Such split/usage of pressure value cannot be controlled
        /// by this method. Please update setting after reboot!!!
        /// </summary>
        MeasValue GetAirPressure(Device device);

        /// <summary>
        /// 100% risk to mix APIs -> when property is not set -> caller uses builtin pressure sensor and handle that
        /// itself. Such split/usage of pressure value cannot be controlled by this method. Please update setting due
        /// to own sensor state after reboot!!!
        /// </summary>
        void SetAirPressure(Device device, MeasValue value);

        /// <param name="behavior">EE31 = bitmask,
        /// bit meaning: 0 = CalcDewpointNormallyForEachTriggeredMeasurement: true = calc every meas, false = on demand only
        /// bit meaning: 1 = SimplifiedAdjustmentAppliedToEnthalpy: true = normal adjust applied for enth, false = simple model adjust</param>
        bool GetAutoAdjustmentBehavior(Device device, out byte behavior);

        /// <summary>
        /// behavior uses the same bitmask layout that GetAutoAdjustmentBehavior returns.
        /// </summary>
        void SetAutoAdjustmentBehavior(Device device, byte behavior);

        /// <summary>
        /// Interval between automatic adjustment cycles.
        /// </summary>
        TimeSpanObj GetAutoAdjustmentCycleTime(Device device);

        /// <summary>
        /// Write counterpart to GetAutoAdjustmentCycleTime.
        /// </summary>
        void SetAutoAdjustmentCycleTime(Device device, TimeSpanObj value);

        /// <summary>
        /// Time the outputs are held frozen. It is kept as a TimeSpanObj like the adjustment cycle
        /// time.
        /// </summary>
        TimeSpanObj GetOutputFreezeTime(Device device);

        /// <summary>
        /// Write counterpart to GetOutputFreezeTime.
        /// </summary>
        void SetOutputFreezeTime(Device device, TimeSpanObj value);

        /// <summary>
        /// Gets capacity at 75% relative humidity, ambient temperature and coefficient
        /// </summary>
        /// <param name="device">The device to access into</param>
        /// <param name="capacity76">Capacity at 75% relative humidity and ambient temperature in pF</param>
        /// <param name="coefficient">Coefficient Alpha for linearization of humidity sensor response</param>
        /// <returns>True, if supported</returns>
        bool GetHumiditySensorProperties(Device device, out double capacity76, out double coefficient);

        /// <summary>
        /// Sets capacity at 75% relative humidity, ambient temperature and coefficient
        /// </summary>
        /// <param name="device">The device to access into</param>
        /// <param name="capacity76">Capacity at 75% relative humidity and ambient temperature in pF</param>
        /// <param name="coefficient">Coefficient Alpha for linearization of humidity sensor response</param>
        void SetHumiditySensorProperties(Device device, double capacity76, double coefficient);

        /// <summary>
        /// Gets the offset and gain values.
        /// </summary>
        bool GetHumiditySensorOffsetGain(Device device, out double offset, out double gain);

        /// <summary>
        /// Sets the offset and gain values.
        /// </summary>
        /// <param name="offset">Damp offset correction value (+/- Dp) assigned to temperature sensor [°C Dp] </param>
        /// <param name="gain">humidity sensor damp correction offset (+/- RTD α) [α].</param>
        void SetHumiditySensorOffsetGain(Device device, double offset, double gain);

        /// <summary>
        /// Gets properties of the temperature sensor at given index.
        /// </summary>
        /// <param name="device">The Device to access</param>
        /// <param name="index">0 for sensor on the main board, 1 represents sensor on the display board</param>
        /// <param name="r0">Resistance R0 at 0°C</param>
        /// <param name="coefficient">Coefficient Alpha</param>
        /// <returns>True, if supported</returns>
        bool GetTemperatureSensorProperties(Device device, byte index, out double r0, out double coefficient);
        /// <summary>
        /// index uses the same meaning as in GetTemperatureSensorProperties: 0 is the main board
        /// and 1 is the display board.
        /// </summary>
        void SetTemperatureSensorProperties(Device device, byte index, double r0, double coefficient);
        /// <summary>
        /// Returns false if the device does not support a resistance offset. The out value is then
        /// not meaningful.
        /// </summary>
        bool GetTemperatureSensorResistanceOffset(Device device, out double offset);
        void SetTemperatureSensorResistanceOffset(Device device, double offset);
        /// <summary>
        /// The duration is selected by DurationType. enabled reports whether that recovery step is
        /// active.
        /// </summary>
        bool GetAutoRecoveryDuration(Device device, DurationType type, out TimeSpanObj value, out bool enabled);
        void SetAutoRecoveryDuration(Device device, DurationType type, TimeSpanObj value, bool enabled);
        /// <summary>
        /// Humidity level that triggers auto recovery, together with its enabled flag.
        /// </summary>
        bool GetAutoRecoveryHumidityTriggerValue(Device device, out MeasValue value, out bool enabled);
        void SetAutoRecoveryHumidityTriggerValue(Device device, MeasValue value, bool enabled);

        /// <summary>
        /// Gets WaferWPParameterAandB.
        /// </summary>
        /// <param name="device">The Device to access.</param>
        /// <param name="paramA">Water content parameter A[bar]</param>
        /// <param name="paramB">Water content parameter B[]</param>
        /// <returns>True</returns>
        bool GetWaterContentParametersAB(Device device, out double paramA, out double paramB);

        /// <summary>
        /// Sets WaferWPParameterAandB.
        /// </summary>
        /// <param name="device">Connected device.</param>
        /// <param name="paramA">Water content parameter A[bar]</param>
        /// <param name="paramB">Water content parameter B[]</param>
        void SetWaterContentParametersAB(Device device, double paramA, double paramB);

        /// <summary>
        /// Gets WaferWPParameterC1toC4
        /// </summary>
        /// <param name="device">The Device to access.</param>
        /// <param name="paramC1">Water content parameter C1 []</param>
        /// <param name="paramC2">Water content parameter C2 []</param>
        /// <param name="paramC3">Water content parameter C3 []</param>
        /// <param name="paramC4">Water content parameter C4 []</param>
        /// <returns>True.</returns>
        bool GetWaterContentParametersC1ToC4(Device device, out double paramC1, out double paramC2, out double paramC3, out double paramC4);

        /// <summary>
        /// Sets WaferWPParameterC1toC4
        /// </summary>
        /// <param name="device">Connected device.</param>
        /// <param name="paramC1">Water content parameter C1 []</param>
        /// <param name="paramC2">Water content parameter C2 []</param>
        /// <param name="paramC3">Water content parameter C3 []</param>
        /// <param name="paramC4">Water content parameter C4 []</param>
        void SetWaterContentParametersC1ToC4(Device device, double paramC1, double paramC2, double paramC3, double paramC4);

        /// <summary>
        /// Reads the name of the compressed air oil to be used for wet pressure compensation.
        /// </summary>
        /// <param name="device">Connected device.</param>
        /// <returns>String with printable oil name or null if not needed.</returns>
        string GetOilName(Device device);
        /// <summary>
        /// Write counterpart to GetOilName.
        /// </summary>
        void SetOilName(Device device, string name);
        /// <summary>
        /// Polynomial coefficients a0 to a4 of the sorption isotherm, together with the temperature
        /// they refer to.
        /// </summary>
        bool GetSorptionIsotherm(Device device, out double a0, out double a1, out double a2, out double a3, out double a4, out MeasValue temp);
        /// <summary>
        /// Writes all five coefficients and the reference temperature together, so they stay a
        /// consistent set.
        /// </summary>
        void SetSorptionIsotherm(Device device, double a0, double a1, double a2, double a3, double a4, MeasValue temp);

        /// <summary>
        /// Checks whether the connected device supports a customer calibration data set.
        /// </summary>
        /// <param name="device">Connected device.</param>
        /// <param name="mvClass">Of interest calibration kind</param>
        /// <returns>True, if customer calibration is supported.</returns>
        bool IsCustomerCalibrationSupported(Device device, MVClass mvClass,
            bool hideGlobalIfAnyOtherAvailable = true);

        /// <summary>
        /// Checks if customer calibration is already in use.
        /// </summary>
        /// <param name="device">Connected device.</param>
        /// <param name="mvClass">Of interest calibration kind</param>
        /// <returns>True, if customer calibration is applied.</returns>
        bool IsCustomerCalibrated(Device device, MVClass mvClass, out DateTime? dateOfCalibration,
            bool hideGlobalIfAnyOtherAvailable = true);

        /// <summary>
        /// Which customer calibrations may be removed is limited by
        /// ResetCustomerAdjustmentsLimitation.
        /// </summary>
        void ResetCustomerCalibration(Device device, MVClass mvClass);

        /// <summary>
        /// Lists the measurement classes for which automatic adjustment can be started.
        /// </summary>
        IList<MVClass> GetAutoAdjustmentSupportedMVClasses(Device device);
        bool IsAutoAdjustmentSupported(Device device, MVClass mvClass);
        bool IsAutoAdjusting(Device device, MVClass mvClass);
        /// <summary>
        /// Returns false when the adjustment was not started.
        /// </summary>
        bool StartAutoAdjustment(Device device, MVClass mvClass);

        /// <summary>
        /// Allowed interval range for the given measurement class. Use it to check values before
        /// calling SetMeasurementIntervals.
        /// </summary>
        MinMax<double> GetMeasurementIntervalRange(Device device, MVClass mvClass);
        /// <summary>
        /// One interval entry for each measurement class.
        /// </summary>
        IList<KeyValuePair<MVClass, double>> GetMeasurementIntervals(Device device);
        /// <summary>
        /// Returns false when the device did not accept the intervals.
        /// </summary>
        bool SetMeasurementIntervals(Device device, IList<KeyValuePair<MVClass, double>> measIntv);

        /// <summary>
        /// Response time jumper; the available options come from GetResponseTimeJumper.
        /// </summary>
        void SetResponseTimeJumper(Device device, Jumper jumper);
        IList<Jumper> GetResponseTimeJumper(Device device);

        /// <summary>
        /// Checks if Sensors has Display Module
        /// </summary>
        /// <param name="device"> The device to access. </param>
        /// <returns>True, if device has display, false if no display is connected.</returns>
        bool HasDisplayModule(Device device);

        /// <summary>
        /// Only meaningful when HasDisplayModule returns true.
        /// </summary>
        void SetDisplaySettings(Device device, DisplaySettings settings);

        /// <summary>
        /// Only meaningful when HasDisplayModule returns true.
        /// </summary>
        DisplaySettings GetDisplaySettings(Device device);
        
        /// <summary>
        /// void sets environment settings, considering GetPossiblePipeDiameters for recognizing the best fitting dia
        /// </summary>
        /// <param name="mvNormTemp">Normed temperature</param>
        /// <param name="mvNormPres">Normed pressure</param>
        /// <param name="mvProcPres">Process pressure</param>
        /// <param name="mvPipeDia">Pipe diameter</param>
        void SetEnvSettings(Device device, int probeId, MeasValue mvNormTemp, MeasValue mvNormPres, MeasValue mvProcPres, MeasValue mvPipeDia);

        /// <summary>
        /// gets environment settings, considering GetPossiblePipeDiameters for skipping pipe diameter requests
        /// </summary>
        /// <param name="mvNormTemp">Normed temperature</param>
        /// <param name="mvNormPres">Normed pressure</param>
        /// <param name="mvProcPres">Process pressure</param>
        /// <param name="mvPipeDia">Pipe diameter</param>
        /// <param name="skipProcPres">if true, process pressure request will be skipped</param>
        /// <param name="skipPipeDia">if true, process pipe diameter request will be skipped</param>
        bool GetEnvSettings(Device device, int probeId, out MeasValue mvNormTemp, out MeasValue mvNormPres, out MeasValue mvProcPres, out MeasValue mvPipeDia, bool skipProcPres, bool skipPipeDia);
        
        /// <summary>
        /// grabs environment settings
        /// </summary>
        /// <param name="possiblePipeDias">List of possible pipe diameters the device listed.</param>
        /// <param name="mvFactoryPipeDia">Factory setting of pipe diameter = default</param>
        bool GetPossiblePipeDiameters(Device device, int probeId, out IList<PipeDiameterOption> possiblePipeDias,
                out MeasValue mvFactoryPipeDia);

        /// <summary>
        /// One entry for each min/max value of the given probe.
        /// </summary>
        void SetMinMaxValues(Device device, int probeId, IList<MeasValueMinMax> minMax);
        bool GetMinMaxValues(Device device, int probeId, out IList<MeasValueMinMax> minMax);
        /// <summary>
        /// Takes no value argument, so it acts on the consumption counter as a command rather than
        /// writing a chosen number.
        /// </summary>
        void SetConsumptionCounter(Device device, int probeId);
        bool GetConsumptionCounter(Device device, int probeId, out MeasValue consCnt);
        /// <summary>
        /// avgValues is a byte, so at most 255 values can be averaged.
        /// </summary>
        void SetAveragingValues(Device device, int probeId, byte avgValues);
        bool GetAveragingValues(Device device, int probeId, out byte avgValues);
        /// <summary>
        /// A finer grained counterpart to FactoryReset for a single probe, controlled by
        /// FactoryResetOption.
        /// </summary>
        void FactoryResetWithOptions(Device device, int probeId, FactoryResetOption options);

        /// <summary>
        /// Sets the cross-section (m**2). This property is used to calculate the volume flow rate from the average
        /// velocity in the duct. It is assumed to be a simple geometrical cross-section, i.e. correction factors
        /// due to variation in the velocity profile under different flow conditions are not supported.
        /// </summary>
        /// <param name="device">The device to access.</param>
        /// <param name="crossSection">External cross-section in m²[a cross-section < 0 means no cross-section available aka not set!]</param>
        void SetCrossSection(Device device, double crossSection);
        /// <summary>
        /// A negative result means no cross-section is set. This is the same convention
        /// SetCrossSection uses.
        /// </summary>
        double GetCrossSection(Device device);

        /// <summary>
        /// Cable length of the sensor attached to probeId.
        /// </summary>
        double GetSensorCableLength(Device device, int probeId);

        /// <summary>
        /// Write counterpart to GetSensorCableLength for the same probe.
        /// </summary>
        void SetSensorCableLength(Device device, int probeId, double cableLength);

        /// <summary>
        /// Minimum flow setting for the given probe and measurement code.
        /// </summary>
        MinFlux GetMinFlux(Device device, int probeId, MVCode mVCode);
        /// <summary>
        /// Write counterpart to GetMinFlux.
        /// </summary>
        void SetMinFlux(Device device, int probeId, MinFlux minFlow, MVCode mVCode);
        /// <summary>
        /// maySwitch tells whether the active media correction type may be changed. Respect it
        /// before calling SetMediaCorrection with another type.
        /// </summary>
        bool GetMediaCorrection(Device device, int probeId, out MediaCorrection[] mcs, out MediaCorrectionType mcActiveType, out bool maySwitch, out EFParameterSet efParams);
        /// <summary>
        /// efParams is optional and may be left null.
        /// </summary>
        void SetMediaCorrection(Device device, int probeId, MediaCorrection[] mcs, MediaCorrectionType mcActiveType, EFParameterSet efParams = null);

        /// <returns>List of external transmitters, if not supported empty list is returned</returns>
        IList<ExternalTransmitter> GetExternalTransmitterList(Device device);
        /// <summary>
        /// transmitter should be one of the entries returned by GetExternalTransmitterList.
        /// </summary>
        void SetExternalTransmitter(Device device, ExternalTransmitter transmitter);
        /// <summary>
        /// mode selects which parts of the device state are captured.
        /// </summary>
        BackupRestoreData Backup(Device device, BackupRestoreMode mode);
        /// <summary>
        /// Restores the data produced by Backup on the same protocol.
        /// </summary>
        void Restore(Device device, BackupRestoreData data);
        /// <summary>
        /// Lets the caller restore with a mode other than the one used at backup.
        /// </summary>
        void Restore(Device device, BackupRestoreData data, BackupRestoreMode mode);
        
        /// <summary>
        /// Initializes a multipoint calibration by setting the base parameters to the device 
        /// </summary>
        /// <param name="device">Device with working set</param>
        /// <param name="mvClass">Specifies the given MVClass for the new MultipointCalibration</param> 
        /// <param name="calibrationType">Specifies the calibration type that is set for the new calibration</param>
        /// <param name="numberOfPoints">Given number of points allocated for the new MultipointCalibration</param>
        /// <param name="doNotSendCondition">true if no condition should be sent, else false</param>
        /// <returns>MultiPtCalData object with base parameters set</returns>
        MultiPtCalData MultiPointCalibrationInit(Device device, MVClass mvClass, MultiPtCalData.CalibrationTypeEnum calibrationType, int numberOfPoints, bool doNotSendCondition);

        /// <summary>
        /// Sets a Point of a Multipoint calibration
        /// </summary>
        /// <param name="mpcd">MasterPortCalData object with inital parameters</param>
        /// <param name="pointNumber">Sets the number of the point to be sent</param>
        /// <param name="reference">The reference value that the measured ones are getting compared to</param>
        /// <param name="measured">The from the device measured one</param>
        /// <param name="ptType">Set's the given calibration point depending on its type in the MultipointCalibration</param>
        void MultiPointCalibrationSetPoint(MultiPtCalData mpcd, int pointNumber, MeasValue reference, MeasValue measured, CalibrationPointType ptType);

        /// <summary>
        /// Finalizes the current MultipointCalibration and checks if it was saved to the devce or not by going back to the Working Data
        /// </summary>
        /// <param name="mpcd">MasterPortCalData object with finished multipoint calibration</param>
        void MultiPointCalibrationFinalize(MultiPtCalData mpcd);

        /// <summary>
        /// returns timeframe by devices point 0x0009 0x0007
        /// </summary>
        bool GetLogSettings(Device device, out LogSettings logSettings);
        /// <summary>
        /// Write counterpart to GetLogSettings.
        /// </summary>
        void SetLogSettings(Device device, LogSettings logSettings);
        /// <summary>
        /// Returns false when no log statistic is available.
        /// </summary>
        bool GetLogStatistic(Device device, out LogStatistic logStatistic);
        /// <summary>
        /// Times are UTC. stepWidth thins out the returned entries. raiseBaudrate may switch to a
        /// faster rate for the transfer.
        /// </summary>
        bool GetLogData(Device device, DateTime fromUtc, DateTime toUtc, int stepWidth, IList<MVCode> mvCodes, out IList<LogEntry> logEntries, bool raiseBaudrate = false);
        /// <summary>
        /// Erases the device log.
        /// </summary>
        void ClearLogData(Device device);

        /// <summary>
        /// Checks if an ethernet module is available.
        /// </summary>
        bool HasEthernetModule(Device device);
        /// <summary>
        /// kind selects which Ethernet configuration set is read.
        /// </summary>
        bool GetEthernetSettings(Device device, EthernetConfigurationKind kind, out EthernetConfiguration ec);
        /// <summary>
        /// Only meaningful when HasEthernetModule returns true.
        /// </summary>
        void SetEthernetSettings(Device device, EthernetConfiguration ec);

        /// <summary>
        /// Reads one byte of mode configuration selected by modeIdx.
        /// </summary>
        bool GetModeConfiguration(Device device, EE31ModeConfig.Index modeIdx, out byte modeValue);
        /// <summary>
        /// Returns false when the mode value was not written.
        /// </summary>
        bool SetModeConfiguration(Device device, EE31ModeConfig.Index modeIdx, byte modeValue);

        /// <summary>
        /// Generic raw parameter write, addressed by class, category, number and id. paramData is
        /// sent as raw bytes.
        /// </summary>
        void SetProcessParameter(Device device, ushort paramClass, ushort paramCat, byte paramNr, uint paramId, byte[] paramData);
        /// <summary>
        /// Raw counterpart of SetProcessParameter, using the same addressing.
        /// </summary>
        bool GetProcessParameter(Device device, ushort paramClass, ushort paramCat, byte paramNr, uint paramId, out byte[] paramData);

        /// <summary>
        /// Sets the production step byte. Returns false if the step was not set.
        /// </summary>
        bool SetProductionStep(Device device, byte prodStep);

        /// <param name="device">Connected and recognized device.</param>
        /// <returns>Array of size 8 holding all positions.[0] carries jumper 1 value.</returns>
        bool[] GetJumperPositions(Device device);

        /// <summary>
        /// Sets the positions of all jumpers. Jumper positions has been set when ResetDevice finished.
        /// </summary>
        /// <param name="device">Connected and recognized device.</param>
        /// <param name="jumperPositions">Array of size 8 holding all positions.[0] carries jumper 1 value.</param>
        void SetJumperPositions(Device device, bool[] jumperPositions);
    }
}
