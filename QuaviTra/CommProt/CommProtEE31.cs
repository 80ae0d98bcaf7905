/*
 * Finds, identifies and maintains devices on a serial port for this protocol. scan and busScan go
 * through the configured port settings and send discovery packets. They pass each ACK response to
 * IdentifyDevice, which checks the frame, flags needed firmware updates and reads firmware
 * version, serial number, error list and comm parameters, calling OnIdentifyDevice between stages.
 * queryDevice, revitalizeDevice and the serial-number accessors use the same bounded-retry loop.
 * Many steps save CmdTimeoutMSec and CmdTimeoutAutoRetries, override them for one exchange and
 * restore them afterwards, and BuildNewDiscoveryId(1) is called after each discovery pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.Ports;
using System.Threading;
using System.Xml.Serialization;
using System.IO;

using NLog;
using QuaviTra.Measurement;
using QuaviTra.DataTypeConverter;
using QuaviTra.CRC;

namespace QuaviTra.CommProt
{
  public partial class CommProtEE31 : ACommProtBase
  {
    /// <summary>
    /// Determines, whether the device address should be included in an 
    /// EE31-package. This is necessary when using the serial EE31-Master
    /// protocol (also called bus address).
    /// </summary>
    public bool IncludeNetworkAddress { get; set; }

    /// <summary>
    /// The byte, of which value is set to the kind byte, when having to switch, 
    /// e.g. to the EE31 Master Protocol while scanning.
    /// </summary>
    public byte SwitchToProtocol { get; set; }

    /// <summary>
    /// When disposing this protocol object, should the com port switch back
    /// to the defult protocol (normally the Dia-Nativeprotocol).
    /// </summary>
    public bool SwitchBackToNativeProtocol { get; set; }

    #region Logger

    private Logger logger = LogManager.GetCurrentClassLogger();

    #endregion // Logger


    #region Serial port
    SerialPort serPort = null;
    readonly object __lock_serPort = new Object();
    /// <summary>
    /// Returned to the base class by isPortInUse.
    /// </summary>
    bool _isPortInUse = false;
    readonly object __lock_SendCmdMultiResponse = new Object();
    DateTime timestampLastTx;

    #endregion // Serial port

    /// <summary>
    /// Sets the default command timing to 2000 ms with one automatic retry. It also appends an
    /// Even-parity entry to ComPortSettingsForScan, so scans and queryDevice try that setting as
    /// well.
    /// </summary>
    public CommProtEE31()
    {
      CmdTimeoutMSec = 2000;
      CmdTimeoutAutoRetries = 1;
      this.IncludeNetworkAddress = true; // default value.
      // Sent as the kind byte of every discovery packet in scan, busScan and revitalizeDevice.
      // IdentifyDevice also reads it: when it equals 176, no device is built.
      this.SwitchToProtocol = 177;
      this.SwitchBackToNativeProtocol = true;

      ComPortSettingsForScan.Add(new ComPortSettings() { Parity = Parity.Even });
    }

    /// <summary>
    /// Runs only when SwitchBackToNativeProtocol is set. For each setting tried on the registered
    /// port, it reapplies that setting and sends three discovery packets with kind 176, using a
    /// discovery id of 100 during the sends and resetting it to 1 afterwards.
    /// </summary>
    protected override void disposeProtocolForCurrentComPort()
    {
      if (!this.SwitchBackToNativeProtocol)
        return;

      // The filter keeps every entry whose Port equals RegisteredPort, so the switch-back is sent
      // once for each of those settings, in the order they appear in ComPortSettingsTried.
      var dsps = ComPortSettingsTried.Where(cpsp => cpsp.Port.Equals(RegisteredPort)).ToList();

      Thread.Sleep(200);
      BuildNewDiscoveryId((byte)100);
      foreach (var ds in dsps)
      {

        ensureNeededComPortSettings(ds); // has to be the current port settings to allow successfull switch back
        IList<EE31CmdResponseData> rd = null;

        // timouting switch back commands as standard is intolerable, because no answer from the device is expected.
        uint save_CmdTimeoutMSec = CmdTimeoutMSec;
        uint save_CmdTimeoutAutoRetries = CmdTimeoutAutoRetries;
        // With retries at zero, each send is a single attempt. The three sends wait at most 200,
        // 100 and 10 ms, so one setting costs about 260 ms plus the 50 ms pause. Any exception,
        // including a timeout, is swallowed.
        CmdTimeoutMSec = 200;
        CmdTimeoutAutoRetries = 0;
        try
        {
          Thread.Sleep(50);
          SendTransmitterDiscoveryPacket(0, 0, 176, out rd);
        }
        catch { }
        CmdTimeoutMSec = 100;
        try
        {
          SendTransmitterDiscoveryPacket(0, 0, 176, out rd);
        }
        catch { }
        CmdTimeoutMSec = 10;
        try
        {
          SendTransmitterDiscoveryPacket(0, 0, 176, out rd);
        }
        catch { }
        // Restoration is reached on every path because the empty catch blocks stop any exception
        // from leaving the loop. Later commands therefore run with the caller's timing again.
        CmdTimeoutMSec = save_CmdTimeoutMSec;
        CmdTimeoutAutoRetries = save_CmdTimeoutAutoRetries;

        BuildNewDiscoveryId(1);
      }
    }

    /// <summary>
    /// Matches the control id in lower case, so "Reboot" and "reboot" behave the same. An
    /// unrecognised id returns true. Known ids whose branch does not return fall through to the
    /// final true.
    /// </summary>
    protected override bool mayShowUIControl(Device device, string controlId, IDictionary<string, string> attribs)
    {
      string ctrlId = controlId.ToLower();
      if (ctrlId.Equals("displaysettings"))
        return device.HasDisplayModule;

      else if (ctrlId.Equals("ethernetsettings"))
        return device.HasEthernetModule;

      else if (ctrlId.Equals("reboot"))
        return device.SupportsReboot;

      else if (ctrlId.Equals("calibrationreset"))
      {
        // For calibrationreset, NotSupported always hides the control. Without attribs or a
        // non-empty MVClass entry, the branch falls through and the control is shown.
        if (ResetCustomerAdjustmentsLimitation.NotSupported == device.ResetCustomerAdjustmentsLimitation)
          return false;
        if (attribs != null)
        {
          string _mvClass = null;
          if (attribs.TryGetValue("MVClass", out _mvClass) && (_mvClass.Length > 0)
            )
          {
            MVClass mvc = MVClassHelper.ParseSafe(_mvClass);
            // Temperature is hidden when the device allows only calibratable classes, and every
            // other class is hidden when it allows temperature only. For example, a TEMPERATURE
            // class with TemperatureOnly passes both checks, and isCustomerCalibrationSupported
            // decides.
            if (MVClass.TEMPERATURE == mvc)
            {
              if (ResetCustomerAdjustmentsLimitation.CalibratableMVClassesOnly == device.ResetCustomerAdjustmentsLimitation)
                return false;
            }
            else
            {
              if (ResetCustomerAdjustmentsLimitation.TemperatureOnly == device.ResetCustomerAdjustmentsLimitation)
                return false;
            }
            return isCustomerCalibrationSupported(device, mvc, true);
          }
        }
      }
      else if (ctrlId.Equals("showdevicemvcoderanges"))
      {
        // A null range list shows the control and an empty list hides it. A non-empty list falls
        // through to the final true.
        if (null == device.ShowDeviceMVCodeRanges)
          return true;
        else if (0 == device.ShowDeviceMVCodeRanges.Count)
          return false;
      }
      else if (ctrlId.Equals("changecommparameters"))
        return true;
      else if (ctrlId.Equals("getmeasurementinterval"))
      {
        // Hidden when the device reports no measurement intervals, whether the result is null or
        // empty.
        var intervals = GetMeasurementIntervals(device);
        if (null == intervals || 0 == intervals.Count)
          return false;
      }
      else if (ctrlId.Equals("changedevicename"))
      {
        if (null == GetDeviceName(device))
          return false;
      }
      else if (ctrlId.Equals("autoadjustment"))
      {
        // Shown only when at least one auto-adjustment class is returned.
        var mvClassesOut = GetAutoAdjustmentSupportedMVClasses(device);
        if ((null != mvClassesOut) && (0 < mvClassesOut.Count()))
          return true;
        return false;
      }

      return true;
    }

    protected override int getProtocolId()
    {
      // queryDevice and IdentifyDevice pass this id, via GetProtocolId, into every DeviceEE31 they
      // create.
      return 200;
    }

    protected override bool isPortInUse()
    {
      return _isPortInUse;
    }

    /// <summary>
    /// Broadcast scan. Each port setting is applied in turn, and discovery is repeated until three
    /// passes in a row find nothing new or expectedCnt devices exist. Settings stop being tried
    /// once any device is found. fwNeeded holds the last non-null firmware request seen. A timeout
    /// of 0 is replaced by 500 ms.
    /// </summary>
    protected override IList<Device> scan(int expectedCnt, out FirmwareUpdateProcessInfo fwNeeded, uint scanTimeoutMSec, ComPortInfoBase comPortInfo)
    {
      IList<Device> devices_found = new List<Device>();
      fwNeeded = null;

      AbortTimeConsumingOperation = false;
      if (scanTimeoutMSec == 0)
        scanTimeoutMSec = 500;

      int i_cps = 0;
      foreach (var cps in this.ComPortSettingsForScan)
      {
        // Progress is the share of settings started before this one. With two settings it reports
        // 0 then 50; 100 is never reported here.
        OnTimeConsumingOperation(null, (double)i_cps / (double)ComPortSettingsForScan.Count * 100.0);
        if (AbortTimeConsumingOperation)
          break;
        ++i_cps;

        ensureNeededComPortSettings(cps);

        IList<EE31CmdResponseData> rds = null;
        // A pass that adds a device resets the counter to 3, and a pass without one decrements it.
        // For example, passes found, empty, empty, empty end the loop after the fourth pass.
        int repeatIfFound = 3;
        while (repeatIfFound > 0)
        {
          // timouting hard here, because if any other device was available, an answer would have reached here.
          uint save_CmdTimeoutMSec = CmdTimeoutMSec;
          uint save_CmdTimeoutAutoRetries = CmdTimeoutAutoRetries;
          CmdTimeoutMSec = scanTimeoutMSec;
          CmdTimeoutAutoRetries = 0;
          // some component protocols return exceptions due to resolution mistakes. Therefor, accepting timeout here, to
          // allow all possible com ports being scanned.
          try
          {
            Thread.Sleep(50);
            // Sent to bus address 0 with parameter 0x14 under the scan timeout and no retries. A
            // failure leaves rds null, and the pass counts as empty.
            SendTransmitterDiscoveryPacket(0, 0x14, SwitchToProtocol, out rds);
          }
          catch (Exception ex)
          {
            if (this.DiagnosticOutputsLevel > 0)
              DiagnosticMsg("scan", "SendTransmitterDiscoveryPacket Exception: " + ex.Message);
          }
          CmdTimeoutMSec = save_CmdTimeoutMSec;
          CmdTimeoutAutoRetries = save_CmdTimeoutAutoRetries;

          bool newDevFound = false;
          if (null != rds)
          {
            foreach (var rd in rds)
            {
              // Only ACK responses are identified. devices_found is passed along so a device
              // already seen is rejected.
              if (EE31Result.ACK == rd.Result)
              {
                // The check for a device addr is not used because only one device is expected after scan 
                // and its device-addr can be read out with the scan cmd.
                Thread.Sleep(50);
                DeviceEE31 dev = null;
                FirmwareUpdateProcessInfo fwNeededDev = null;
                dev = IdentifyDevice(RegisteredPort, comPortInfo, rd, devices_found, out fwNeededDev);
                if (null != fwNeededDev)
                  fwNeeded = fwNeededDev;
                if (null != dev)
                {
                  devices_found.Add(dev);
                  newDevFound = true;
                }
                Thread.Sleep(50);
                // The discovery ACK is sent for every ACK response, even when IdentifyDevice
                // returned null.
                SendTransmitterDiscoveryACK(dev);
              }
            }
          }

          // An expectedCnt of 0 means no limit. Otherwise reaching the count ends the repeat loop,
          // and the non-empty list then also stops the loop over settings.
          if (expectedCnt != 0)
          {
            if (devices_found.Count >= expectedCnt)
              break;
          }

          if (!newDevFound)
            --repeatIfFound;
          else
            repeatIfFound = 3;
        }
        BuildNewDiscoveryId(1);
        if (0 < devices_found.Count)
          break;
      }

      // Devices come back in ascending BusAddr order, whatever order they answered in.
      return devices_found.OrderBy(d => d.BusAddr).ToList();
    }

    /// <summary>
    /// Addressed scan. Every bus address from minBusAddr to maxBusAddr inclusive is probed, with up
    /// to three attempts per address. The first ACK response is passed to IdentifyDevice. A timeout
    /// of 0 becomes 750 ms. With no device present, addresses 1 to 10 take about 10 × 3 × (50 +
    /// 750) ms, which is 24 s per setting.
    /// </summary>
    protected override IList<Device> busScan(int minBusAddr, int maxBusAddr, out FirmwareUpdateProcessInfo fwNeeded, uint scanTimeoutMSec, ComPortInfoBase comPortInfo)
    {
      IList<Device> devices_found = new List<Device>();
      fwNeeded = null;
      EE31CmdResponseData rd = null;

      AbortTimeConsumingOperation = false;
      if (scanTimeoutMSec == 0)
        scanTimeoutMSec = 750;

      int i_cps = 0;
      foreach (var cps in this.ComPortSettingsForScan)
      {
        OnTimeConsumingOperation(null, (double)i_cps / (double)ComPortSettingsForScan.Count * 100.0);
        if (AbortTimeConsumingOperation)
          break;
        ++i_cps;

        ensureNeededComPortSettings(cps);

        for (int i_addr = minBusAddr; i_addr <= maxBusAddr; ++i_addr)
        {
          // do not use the other scan-result objects here.
          rd = null;
          int repeatIfFound = 3;
          while ((null == rd) && (repeatIfFound > 0))
          {
            IList<EE31CmdResponseData> rds = null;
            // timouting hard here, because if any other device was available, an answer would have reached here.
            uint save_CmdTimeoutMSec = CmdTimeoutMSec;
            uint save_CmdTimeoutAutoRetries = CmdTimeoutAutoRetries;
            CmdTimeoutMSec = scanTimeoutMSec;
            CmdTimeoutAutoRetries = 0;
            // some component protocols return exceptions due to resolution mistakes. Therefor, accepting timeout here, to
            // allow all possible com ports being scanned.
            try
            {
              Thread.Sleep(50);
              SendTransmitterDiscoveryPacket(i_addr, 0, SwitchToProtocol, out rds);
              if (null != rds)
              {
                foreach (var rd_ in rds)
                {
                  if (EE31Result.ACK == rd_.Result)
                  {
                    rd = rd_;
                    break;
                  }
                }
              }
            }
            catch (Exception ex)
            {
              if (this.DiagnosticOutputsLevel > 0)
                DiagnosticMsg("busScan", "SendTransmitterDiscoveryPacket Exception: " + ex.Message);
            }
            CmdTimeoutMSec = save_CmdTimeoutMSec;
            CmdTimeoutAutoRetries = save_CmdTimeoutAutoRetries;

            // Each attempt uses up one try, so the loop ends after an ACK or after three attempts,
            // whichever comes first.
            --repeatIfFound;
          }

          if (null != rd)
          {
            // The check for a device addr is not used because only one device is expected after scan 
            // and its device-addr can be read out with the scan cmd.
            Thread.Sleep(50);
            DeviceEE31 dev = null;
            FirmwareUpdateProcessInfo fwNeededDev = null;
            dev = IdentifyDevice(RegisteredPort, comPortInfo, rd, devices_found, out fwNeededDev);
            if (null != fwNeededDev)
              fwNeeded = fwNeededDev;
            if (null != dev)
            {
              devices_found.Add(dev);
            }
          }
        }
        BuildNewDiscoveryId(1);
        if (0 < devices_found.Count)
          break;
      }

      return devices_found.OrderBy(d => d.BusAddr).ToList();
    }

    /// <summary>
    /// When cps is given, only that setting is tried; otherwise every scan setting is. The first
    /// setting where the firmware version can be read decides the result. A serial-number failure
    /// at that point returns null without trying the remaining settings.
    /// </summary>
    protected override Device queryDevice(int busAddr, string productId, string productVariationId, ComPortSettings cps, ComPortInfoBase comPortInfo = null)
    {
      DeviceEE31 dev = null;
      IList<ComPortSettings> deviceCps = new List<ComPortSettings>();

      if (null != cps)
        deviceCps.Add(cps);
      else
        deviceCps = ComPortSettingsForScan;

      foreach (var cps2 in deviceCps)
      {
        ensureNeededComPortSettings(cps2);

        // A fresh DeviceEE31 is built for each setting, so data read under an earlier setting does
        // not carry over.
        dev = new DeviceEE31(RegisteredPort, busAddr, GetProtocolId(), productId, "", productVariationId);
        dev.ComPortInfo = comPortInfo;
        dev.ComPortSettingsActive = CurrentComPortSettings;
        dev.ComPortSettingsCustomer = CurrentComPortSettings;
        revitalizeDevice(dev);
        Thread.Sleep(50);

        bool success = false;
        int repeatIfFail = 3;
        while (!success && (repeatIfFail > 0))
        {
          try
          {
            // Only a true return counts as success. Exceptions other than IOException are logged
            // and use up one of the three attempts.
            if (ReadFirmwareVersion(dev, false))
              success = true;
          }
          catch (System.IO.IOException)
          {
            /// Bluetooth SPP just lost connection, returning null will reboot the protocol and returns all available devices again.
            return null;
          }
          catch (Exception ex)
          {
            if (this.DiagnosticOutputsLevel > 0)
              DiagnosticMsg("queryDevice", "ReadFirmwareVersion Exception: " + ex.Message);
          }
          --repeatIfFail;
        }

        if (success == true)
        {
          success = false;
          repeatIfFail = 3;
          string _serial_number = null;
          while (!success && (repeatIfFail > 0))
          {
            try
            {
              _serial_number = ReadSerialNumber(dev, IdentifyUsingFactorySerialNumber, false);
              // A non-empty serial ends the loop. On the third attempt (repeatIfFail is 1), any
              // read that does not throw is accepted, even an empty one. If the third attempt
              // throws, success stays false and null is returned.
              if (1 >= repeatIfFail || (!string.IsNullOrEmpty(_serial_number)))
                success = true;
            }
            catch (System.IO.IOException)
            {
              /// Bluetooth SPP just lost connection, returning null will reboot the protocol and returns all available devices again.
              return null;
            }
            catch (Exception ex)
            {
              if (this.DiagnosticOutputsLevel > 0)
                DiagnosticMsg("queryDevice", "ReadSerialNumber Exception: " + ex.Message);
            }
            --repeatIfFail;
          }

          if (!success)
          {
            dev.SerialNumber = "";
            return null;
          }
          dev.SerialNumber = _serial_number;

          // Failing to read the comm parameters is only logged; the device is still returned.
          try
          {
            ReadCustomerCommParameters(dev);
          }
          catch (Exception ex)
          {
            if (this.DiagnosticOutputsLevel > 0)
              DiagnosticMsg("queryDevice", "ReadCustomerCommParameters Exception: " + ex.Message);
          }

          return dev;
        }
      }
      return null;
    }

    /// <summary>
    /// Sends two discovery packets to the device's bus address, the first with a 100 ms timeout and
    /// the second with 50 ms, each without retries. Responses and exceptions are discarded. The
    /// result is always true, and the discovery id is reset to 1 afterwards.
    /// </summary>
    protected override bool revitalizeDevice(Device device)
    {
      IList<EE31CmdResponseData> rds = null;
      // timouting double to avioid if connection is lost in the rage of 
      // possible devices (more then one!?)
      uint save_CmdTimeoutMSec = CmdTimeoutMSec;
      uint save_CmdTimeoutAutoRetries = CmdTimeoutAutoRetries;
      CmdTimeoutMSec = 100;
      CmdTimeoutAutoRetries = 0;
      // some component protocols return exceptions due to resolution mistakes. Therefor, accepting timeout here, to
      // allow all possible com ports being scanned.
      try
      {
        Thread.Sleep(50);
        SendTransmitterDiscoveryPacket(device.BusAddr, 0, SwitchToProtocol, out rds);
      }
      catch { }
      CmdTimeoutMSec = 50;
      try
      {
        SendTransmitterDiscoveryPacket(device.BusAddr, 0, SwitchToProtocol, out rds);
      }
      catch { }
      CmdTimeoutMSec = save_CmdTimeoutMSec;
      CmdTimeoutAutoRetries = save_CmdTimeoutAutoRetries;

      BuildNewDiscoveryId(1);
      return true;
    }

    /// <summary>
    /// Only DeviceEE31 instances are checked. Any exception while reading, or an empty read when a
    /// serial was stored, raises DeviceDead. A different serial raises DeviceReplaced: stored "A1"
    /// and read "B2" reports both values, while stored "" and read "X" also counts as replaced.
    /// </summary>
    protected override void verifyDeviceAliveAndSameId(Device device)
    {
      DeviceEE31 dev = device as DeviceEE31;
      if (null == dev)
        return;

      string check_serial = dev.SerialNumber;

      string rcv_serial_str = null;
      // at this point, the serial number read is not used to build a new device type. Therefor,
      // the reading is only done to get replaced or dead devices identified here.
      try
      {
        rcv_serial_str = ReadSerialNumber(dev, IdentifyUsingFactorySerialNumber, false);
      }
      catch
      {
        throw new CommProtExceptionDeviceDead(this, "exception.device.dead") { Device = dev };
      }
      if (!string.IsNullOrEmpty(check_serial) && (string.IsNullOrEmpty(rcv_serial_str)))
        throw new CommProtExceptionDeviceDead(this, "exception.device.dead") { Device = dev };

      if (!(check_serial.Equals(rcv_serial_str)))
        throw new CommProtExceptionDeviceReplaced(this, "exception.device.replaced") { Device = dev, SerialBefore = check_serial, SerialAfter = rcv_serial_str };
    }

    /// <summary>
    /// Uses the same three-attempt acceptance as queryDevice, so an empty serial read without an
    /// exception on the last attempt is returned as "". An IOException, or three failed attempts,
    /// leaves serial null.
    /// </summary>
    protected override void getFactoryOrCustomerSerialNumber(Device device, bool fromFactory, out string serial)
    {
      serial = null;
      DeviceEE31 dev = device as DeviceEE31;
      if (null == dev)
        return;

      bool success = false;
      int repeatIfFail = 3;
      string serial_read = null;
      while (!success && (repeatIfFail > 0))
      {
        try
        {
          serial_read = ReadSerialNumber(dev, fromFactory, false);
          if ((1 >= repeatIfFail) || (!string.IsNullOrEmpty(serial_read)))
            success = true;
        }
        catch (System.IO.IOException)
        {
          /// Bluetooth SPP just lost connection, returning null will reboot the protocol and returns all available devices again.
          return;
        }
        catch (Exception ex)
        {
          if (this.DiagnosticOutputsLevel > 0)
            DiagnosticMsg("getFactoryOrCustomerSerialNumber", "ReadSerialNumber Exception: " + ex.Message);
        }
        --repeatIfFail;
      }
      if (!success)
        return;

      serial = serial_read;
    }

    /// <summary>
    /// Converts the string with StringHelper.StringToByteArray and counts a call to
    /// WriteSerialNumber that does not throw as success. After three failures, or on an
    /// IOException, it returns silently, so the caller gets no failure signal.
    /// </summary>
    protected override void setFactoryOrCustomerSerialNumber(Device device, bool fromFactory, string serial)
    {
      DeviceEE31 dev = device as DeviceEE31;
      if (null == dev)
        return;

      bool success = false;
      int repeatIfFail = 3;
      while (!success && (repeatIfFail > 0))
      {
        try
        {
          WriteSerialNumber(dev, fromFactory, StringHelper.StringToByteArray(serial));
          success = true;
        }
        catch (System.IO.IOException)
        {
          /// Bluetooth SPP just lost connection, returning null will reboot the protocol and returns all available devices again.
          return;
        }
        catch (Exception ex)
        {
          if (this.DiagnosticOutputsLevel > 0)
            DiagnosticMsg("setFactoryOrCustomerSerialNumber", "WriteSerialNumber Exception: " + ex.Message);
        }
        --repeatIfFail;
      }
    }








    /// <summary>
    /// Builds a DeviceEE31 from one discovery response, or returns null. A null response or frame
    /// gives null. A trailer that marks the firmware as corrupt gives null, possibly with fwNeeded
    /// filled in. Otherwise the device is read in stages guarded by OnIdentifyDevice(1..5), and a
    /// false from any stage aborts.
    /// </summary>
    private DeviceEE31 IdentifyDevice(string port, ComPortInfoBase comPortInfo, EE31CmdResponseData responseData, IList<Device> devicesFound, out FirmwareUpdateProcessInfo fwNeeded)
    {
      fwNeeded = null;
      if ((null == responseData)
        || (null == responseData.Response)
        || null == responseData.FoundFrame
        )
        return null;

      byte dias = 0;
      // The trailer check uses the first 0x00 0x11 match, at index s. The checksum byte sits at
      // s+6 and the CRC at s+7..s+8, and the response length must be exactly s+9. For s=3 that
      // gives a checksum at 9, a CRC at 10 and 11, a length of 12, dias at 7 and idType at 8.
      var seqIdxs_0011 = responseData.Response.FindSequences(new byte[] { 0x00, 0x11 });
      if (0 < seqIdxs_0011.Count)
      {
        int startIdx_hexIdVarId = seqIdxs_0011[0];
        int checkSumIdx = startIdx_hexIdVarId + 6;
        int crcIdx = checkSumIdx + 1;
        if (responseData.Response.Count() == crcIdx + 2)
        {
          // The Modbus CRC covers FoundFrame without its last three bytes and must equal the
          // 16-bit value stored at crcIdx. Only when it matches and the checksum byte is 0xED are
          // dias and idType read.
          ushort crc_16_modbus_rsp = CRC16_Modbus.GetCRC16(responseData.FoundFrame, responseData.FoundFrame.Count() - 3);
          ushort crc_16_modbus_pkg = ByteConverter.ToUInt16(responseData.Response, crcIdx);
          if (0xED == responseData.Response[checkSumIdx] && crc_16_modbus_pkg == crc_16_modbus_rsp)
          {
            dias = responseData.Response[checkSumIdx - 2];
            byte idType = responseData.Response[checkSumIdx - 1];

            if ((0xAE == dias) || (0xAE == idType))
            {
              // firmware of probe is corrupt, identification data may be wrong. Dias signals, that firmware should be updated.
              // To get firmware check function, it might be am 0x00 0x35 packet, containing character or decimal HWCode...
              if (0x35 == responseData.Response[0])
              {
                // The prefix before 0x00 0x11 determines the HW code. With three bytes, it is the
                // UInt16 at index 1 read with the false flag. With five, four characters from
                // index 1 are parsed as hex, so "1A2B" gives "6699".
                int idVarLength = startIdx_hexIdVarId;
                string hwCode = null;
                if (3 == idVarLength)
                  hwCode = ByteConverter.ToUInt16(responseData.Response, startIdx_hexIdVarId - 2, false).ToString();
                if (5 == idVarLength)
                  hwCode = UInt16Converter.Parse("0x" + StringHelper.ExtractStringContent(responseData.Response, startIdx_hexIdVarId - 4, 4)).ToString();
                if (null != hwCode)
                {
                  // The online check runs first, then the local definitions are searched with
                  // version 0. A local match fills fwNeeded as a mandatory update without a
                  // device. No match combined with a false online check raises the unavailable
                  // exception.
                  bool needFirmwareDownload = OnRequestOnlineFirmwareFilesCheck(hwCode, null, 0, true);

                  IList<FirmwareUpdateDefinition> fwud = FirmwareUpdateDefinition.GetSuitableFirmwareUpdateDefinitions(hwCode, AvailableFirmwares, 0);
                  if (0 != fwud.Count)
                  {
                    ComPortSettingsWithPort cps = new ComPortSettingsWithPort(port, CurrentComPortSettings, comPortInfo);
                    fwNeeded = new FirmwareUpdateProcessInfo();
                    fwNeeded.ComPortSettingsWithPort = cps;
                    fwNeeded.HWCode = hwCode;
                    fwNeeded.HWCodeOverrideValue = null;
                    fwNeeded.UseHWCodeOverrideOption = false;
                    fwNeeded.IsUpdateMandatory = true;
                    fwNeeded.SuitableFirmwares = fwud;
                    fwNeeded.Device = null;
                    fwNeeded.MultipleDevicesFound = false;
                  }
                  else
                  {
                    if (!needFirmwareDownload)
                      throw new CommProtException(this, "exception.device.firmware.needed.unavailable", hwCode);
                  }
                }
              }
              return null;
            }
          }
        }
      }

      // A five-byte response starting with 0x04 also has its first byte skipped.
      string serial = string.Empty;

      // If a sending byte error occurs, the first byte will be 0x06, so ignore it for subsequent string extraction.
      if ((0 < responseData.Response.Length && 0x06 == responseData.Response[0]) ||
        (5 == responseData.Response.Length && 0x04 == responseData.Response[0]))
        serial = StringHelper.ExtractStringContent(responseData.Response, 1, responseData.Response.Length - 1);
      else
        serial = StringHelper.ExtractStringContent(responseData.Response);

      // The extracted text goes into the constructor slot that queryDevice fills with productId,
      // and the duplicate check below compares it as ProductId.
      DeviceEE31 devEE31 = new DeviceEE31(port, responseData.RxBusAddr, GetProtocolId(), serial, "", string.Empty);
      devEE31.ComPortInfo = comPortInfo;
      devEE31.ComPortSettingsActive = CurrentComPortSettings;
      devEE31.ComPortSettingsCustomer = CurrentComPortSettings;
      devEE31.DiasNativeProtocol = dias;

      // When SwitchToProtocol equals 176, no reads happen and the method falls through to return
      // null.
      if (this.SwitchToProtocol != 176)
      {
        if (!OnIdentifyDevice(1, devEE31))
          return null;

        bool success = false;
        int repeatIfFail = 3;
        while (!success && (repeatIfFail > 0))
        {
          try
          {
            if (ReadFirmwareVersion(devEE31, false))
              success = true;
          }
          catch (System.IO.IOException)
          {
            /// Bluetooth SPP just lost connection, returning null will reboot the protocol and returns all available devices again.
            return null;
          }
          catch (Exception ex)
          {
            if (this.DiagnosticOutputsLevel > 0)
              DiagnosticMsg("IdentifyDevice", "ReadFirmwareVersion Exception: " + ex.Message);
          }
          --repeatIfFail;
        }
        if (!success)
          return null;

        if (!OnIdentifyDevice(2, devEE31))
          return null;

        success = false;
        repeatIfFail = 3;
        string serialNumber = null;
        while (!success && (repeatIfFail > 0))
        {
          try
          {
            serialNumber = ReadSerialNumber(devEE31, IdentifyUsingFactorySerialNumber, false);
            // A non-empty serial, or any non-throwing read on the final attempt, is accepted,
            // matching queryDevice.
            if ((1 >= repeatIfFail) || (!string.IsNullOrEmpty(serialNumber)))
            {
              success = true;
            }
          }
          catch (System.IO.IOException)
          {
            /// Bluetooth SPP just lost connection, returning null will reboot the protocol and returns all available devices again.
            return null;
          }
          catch (Exception ex)
          {
            if (this.DiagnosticOutputsLevel > 0)
              DiagnosticMsg("IdentifyDevice", "ReadSerialNumber Exception: " + ex.Message);
          }
          --repeatIfFail;
        }
        if (!success)
        {
          devEE31.SerialNumber = "";
          return null;
        }
        devEE31.SerialNumber = serialNumber;

        // Compares product id and serial with devices already found in this scan. A null list
        // skips the check.
        if ((null != devicesFound) && (null != devicesFound.FirstOrDefault(d => ((d.ProductId == devEE31.ProductId) && (d.SerialNumber == devEE31.SerialNumber)))))
        {
          // device was found yet on another port or with another stack.
          return null;
        }

        if (!OnIdentifyDevice(3, devEE31))
          return null;

        #region Device errors
        // DIAS master can not disable dias native protocol.
        getDeviceErrorList(devEE31);

        // Each firmware ID gets the online check first. The local search uses version 0, which
        // offers every suitable definition, unless OfferOnlyNewerFirmwareUpdates passes the
        // current coded version. Empty results leave FirmwareUpdatePossibleTo unchanged.
        if ((null != devEE31.FirmwareIDs) && (0 < devEE31.FirmwareIDs.Count))
          foreach (FirmwareID fwID in devEE31.FirmwareIDs)
          {
            bool needFirmwareDownload = OnRequestOnlineFirmwareFilesCheck(fwID.HWCode.ToString(), devEE31.ProductId, fwID.FWVersionCoded, false);

            uint version = 0;
            if (OfferOnlyNewerFirmwareUpdates)
              version = fwID.FWVersionCoded;
            IList<FirmwareUpdateDefinition> fwud = FirmwareUpdateDefinition.GetSuitableFirmwareUpdateDefinitions(fwID.HWCode.ToString(), AvailableFirmwares, version);
            if (fwud.Count > 0)
              fwID.FirmwareUpdatePossibleTo = fwud;
          }
        #endregion Device errors
        if (!OnIdentifyDevice(4, devEE31))
          return null;

        try
        {
          // Failing to read the comm parameters is only logged; identification continues to stage
          // 5.
          ReadCustomerCommParameters(devEE31);
        }
        catch (Exception ex)
        {
          if (this.DiagnosticOutputsLevel > 0)
            DiagnosticMsg("IdentifyDevice", "ReadCustomerCommParameters Exception: " + ex.Message);
        }

        if (!OnIdentifyDevice(5, devEE31))
          return null;

        try
        {
          // The device is returned only if OnRequestAttachConfig does not throw. An exception is
          // logged, and the method falls through to null.
          OnRequestAttachConfig(devEE31);
          return devEE31;
        }
        catch (Exception ex)
        {
          if (this.DiagnosticOutputsLevel > 0)
            DiagnosticMsg("IdentifyDevice", "OnRequestAttachConfig Exception: " + ex.Message);
        }
      }
      return null;
    }

    /// <summary>
    /// Sends command 0xF1 with a 5000 ms timeout and two automatic retries, then restores the
    /// caller's timing. Any exception is logged and leaves the result Invalid. Only an ACK result
    /// returns true, and response holds whatever SendCmd produced.
    /// </summary>
    private bool cmd0xF1(Device device, byte[] param, out byte[] response, int busAddr, byte[] rawDataToTx = null)
    {
      byte cmd = 0xF1;
      response = null;
      uint save_cmdTimeoutMs = CmdTimeoutMSec;
      uint save_cmdTimeoutRetries = CmdTimeoutAutoRetries;
      CmdTimeoutMSec = 5000;
      CmdTimeoutAutoRetries = 2;

      EE31Result result = EE31Result.Invalid;
      try
      {
        result = SendCmd(device, cmd, param, busAddr, out response, rawDataToTx);
      }
      catch (Exception ex)
      {
        if (this.DiagnosticOutputsLevel > 0)
          DiagnosticMsg("cmd0xF1", "Exception: " + ex.Message);
      }
      CmdTimeoutMSec = save_cmdTimeoutMs;
      CmdTimeoutAutoRetries = save_cmdTimeoutRetries;
      if (EE31Result.ACK != result)
        return false;

      return true;
    }
  }
}
