/*
 * Runs a firmware update on a device over the EE31 command set and reads or changes its serial
 * communication parameters. firmwareUpdate sends a bootloader request, an init request and then
 * each firmware data block through cmd0xF1. Whenever the device agrees through SendCmd0xE2 to use
 * other settings, the host port follows them via ensureNeededComPortSettings, and
 * TryRestoreComSettings puts the copied original settings back on failure and at the end.
 * changeCommParameters and readCustomerCommParameters write and read the customer interface
 * settings using one matching com page bit layout. attachConfig and getDeviceName query device
 * data during initialization, and several methods lower CmdTimeoutMSec and CmdTimeoutAutoRetries
 * for a single command and restore them in finally blocks.
 */
using QuaviTra.CRC;
using QuaviTra.DataTypeConverter;
using QuaviTra.Measurement;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace QuaviTra.CommProt
{
    /// <summary>
    /// Class for communication protocol EE31 with some additional confidential/proprietary modifications
    /// </summary>
    public partial class CommProtEE31 : ACommProtBase
    {
        #region Firmware Update

        /// <summary>
        /// Apply the provided firmware at a device.
        /// </summary>
        /// <param name="fwToApply">Firmware to the provided devices</param>
        /// <param name="fwInfo">The FirmwareUpdateProcessInfo instance to override the part communication settings</param>
        protected override void firmwareUpdate(FirmwareUpdateDefinition fwToApply, FirmwareUpdateProcessInfo fwInfo)
        {
            // Without both a definition and process info the method returns silently instead of
            // throwing, so the caller gets no signal that nothing was sent.
            if (fwToApply == null || fwInfo == null)
                return;

            // addr starts at bus address 0x00 and takes the device's own address only in the
            // bootloader activation branch below. Bit 0 of the reset reply can then send it back
            // to 0x00, and every later request in the update goes to this address.
            int addr = 0x00;
            byte[] arrBuff = null;
            // response carries the reply of the latest cmd0xF1 call from step to step. The reset
            // flags, the frame size limit and the final wait time are all read from it.
            byte[] response = null;
            int waitTimeAfterReset;
            // Set only when the bootloader reply makes the host switch to the 9600 baud default.
            // It suppresses the forced restore of the original settings after the blocks are sent.
            bool isEEProgReset = false;

            // copy the non-persistent update connection parameters for pre-connection settings
            var ctup = new ComPortSettings(fwInfo.ComPortSettingsWithPort);
            // ctup is the copy of the update connection settings that is restored on failure and
            // at the end. cps tracks the settings the host port is using now and is reapplied if
            // the final command has to be retried.
            var cps = ctup;
            // The hardware code is read as a 16-bit value from offset 0 of HWCode. It is always
            // used in the init request, even when an override value is configured.
            var targetHwCode = fwInfo.HWCode.ToUInt16(0);

            // isUsbAdapter_3 is true only when the port info is a ComPortInfoSerialUsb reporting
            // IsUniAdapter. In that case the frame size is capped at 0x40 bytes and the baud rate
            // increase is skipped.
            var cpi = default(ComPortInfoBase);
            bool isUsbAdapter_3 = false;

            if (fwInfo.ComPortSettingsWithPort.ComPortInfo != null)
            {
                cpi = fwInfo.ComPortSettingsWithPort.ComPortInfo;
                isUsbAdapter_3 = (cpi != null) && (cpi is ComPortInfoSerialUsb) && ((ComPortInfoSerialUsb)cpi).IsUniAdapter;
            }

            // The request buffer holds a command byte followed by a 16-bit hardware code, low byte
            // first. Example: code 0x1234 gives { 0x0A, 0x34, 0x12 }.
            arrBuff = new byte[] { 0x0A, 0, 0 };

            // When enabled, the override value replaces the hardware code only in this first
            // request.
            if (fwInfo.UseHWCodeOverrideOption)
            {
                var specifiedHwCode = fwInfo.HWCodeOverrideValue.ToUInt16(0);
                arrBuff[1] = (byte)((specifiedHwCode) & 0xff);
                arrBuff[2] = (byte)((specifiedHwCode >> 8) & 0xff);
            }
            else
            {
                arrBuff[1] = (byte)((targetHwCode) & 0xff);
                arrBuff[2] = (byte)((targetHwCode >> 8) & 0xff);
            }

            // The host port moves to the update connection settings when there is no device or its
            // active settings differ. The device record is updated as well, so later restores
            // compare against these settings.
            if (fwInfo.Device == null || !fwInfo.ComPortSettingsWithPort.Equals(fwInfo.Device.ComPortSettingsActive))
            {
                if (fwInfo.Device != null)
                    fwInfo.Device.ComPortSettingsActive = fwInfo.ComPortSettingsWithPort;
                cps = fwInfo.ComPortSettingsWithPort;
                ensureNeededComPortSettings(cps);
            }

            // The bootloader activation handshake runs only for a known device whose update is not
            // mandatory. In every other case the init request below goes straight to bus address
            // 0x00.
            if ((fwInfo.Device != null) && (!fwInfo.IsUpdateMandatory))
            {
                // The flag stays true when the first request is accepted, and the reply is then
                // parsed for reset flags and a wait time. It is cleared only when a failed request
                // returns 0xFD, either at once or on the single retry that follows 0xEB. Every
                // other failure throws.
                bool firstBootloaderTimedOut = true;
                addr = fwInfo.Device.BusAddr;

                OnFirmwareUpdateProgress(fwInfo, pctDone: 0, currentActionText: "fw.update.activate.bootloader");

                // Now check if the device is already in bootloader mode:
                if (!cmd0xF1(fwInfo.Device, arrBuff, out response, addr))
                {
                    // A failed call is classified by the first response byte alone. A null or
                    // empty reply throws with its own code, so the message shows which branch gave
                    // up.
                    if ((response != null) && (response.Length >= 1))
                    {
                        var respCode = response[0];

                        if (0xEB == respCode) // NACK
                        {
                            // This is the retry after NACK. If it succeeds,
                            // firstBootloaderTimedOut stays true and the reset handling below
                            // parses this second response instead of the first.
                            if (!cmd0xF1(fwInfo.Device, arrBuff, out response, addr))
                            {
                                if ((response != null) && (response.Length >= 1))
                                {
                                    respCode = response[0];

                                    if (0xFD == respCode) // ERR
                                    {
                                        firstBootloaderTimedOut = false;
                                    }
                                    else
                                    {
                                        var sHexData = GetAsHexBlocks(response);
                                        throw new CommProtException(this, "Firmware update failed code F1.10.4 (" + sHexData + ")!");
                                    }
                                }
                                else
                                {
                                    var sHexData = GetAsHexBlocks(response);
                                    throw new CommProtException(this, "Firmware update failed code F1.10.3 (" + sHexData + ")!");
                                }
                            }
                        }
                        else if (0xFD == respCode) // ERR
                        {
                            firstBootloaderTimedOut = false;
                        }
                        else
                        {
                            var sHexData = GetAsHexBlocks(response);
                            throw new CommProtException(this, "Firmware update failed code F1.10.2 (" + sHexData + ")!");
                        }
                    }
                    else
                    {
                        var sHexData = GetAsHexBlocks(response);
                        throw new CommProtException(this, "Firmware update failed code F1.10.1 (" + sHexData + ")!");
                    }
                }

                // In the reply, byte 0 feeds flags871 and byte 1 feeds flags873, and bytes 2-3
                // give a wait time in milliseconds. Missing bytes keep the defaults 0x01, 0x00 and
                // 2000. So a null or empty reply means: switch the host to 9600 baud, use address
                // 0x00 and wait 2000 ms.
                if (firstBootloaderTimedOut)
                {
                    byte flags871 = 0x01;
                    byte flags873 = 0x00;
                    waitTimeAfterReset = 2000;

                    if (response != null)
                    {
                        if (response.Count() >= 1)
                            flags871 = response[0];
                        if (response.Count() >= 2)
                            flags873 = response[1];
                        if (response.Count() >= 4)
                            waitTimeAfterReset = ByteConverter.ToUInt16(response, 2);
                    }

                    // A wait time of 0 read from the reply skips the sleep entirely.
                    if (waitTimeAfterReset != 0)
                        Thread.Sleep(waitTimeAfterReset);

                    // Are settings changed?
                    if (0x01 == (flags871 & 0x01))
                    {
                        // try default settings (9600 baud)
                        cps = new ComPortSettings() { Baudrate = 9600 };
                        // The host port is switched to a settings instance where only Baudrate is
                        // set to 9600 and the other fields keep their defaults. The device record
                        // is not changed here.
                        ensureNeededComPortSettings(cps);
                        isEEProgReset = true;
                    }

                    // Is bus address changed?
                    if (0x01 != (flags873 & 0x01))
                    {
                        // When bit 0 of flags873 is clear, every later request goes to bus address
                        // 0x00 instead of the device's own address.
                        addr = 0x00;
                    }
                }
            }

            OnFirmwareUpdateProgress(fwInfo, pctDone: 0, currentActionText: "fw.update.init");

            // The init request reuses arrBuff with command byte 0x1E and the target hardware code.
            // A failure throws before any firmware data is written, and the settings are not
            // restored.
            arrBuff[0] = 0x1E;
            arrBuff[1] = (byte)((targetHwCode) & 0xff);
            arrBuff[2] = (byte)((targetHwCode >> 8) & 0xff);
            if (!cmd0xF1(fwInfo.Device, arrBuff, out response, addr))
            {
                var sHexData = GetAsHexBlocks(response);
                throw new CommProtException(this, "Firmware update failed code F1.30.1 (" + sHexData + ")!");
            }

            // This is the maximum EEProm frame payload. It defaults to 0x80 bytes and is replaced
            // by the 16-bit value at the start of the init reply when that reply has at least two
            // bytes. A value of 0 is read as 0x10000, and the USB adapter case then forces 0x40
            // whatever was received.
            long maxDataLen = 0x80;
            if ((response != null) && (response.Count() >= 2))
            {
                maxDataLen = ByteConverter.ToUInt16(response, 0);
            }

            if (0 == maxDataLen)
                maxDataLen = 0x10000;

            if (isUsbAdapter_3)
                maxDataLen = 0x40;

            // if used com settings are not already maximal one
            if (!isUsbAdapter_3 && !fwInfo.MultipleDevicesFound)
            {
                var cpSettingsList = new List<ComPortSettings>() {
                    new ComPortSettings() { Baudrate = 57600 },
                    new ComPortSettings() { Baudrate = 38400 },
                    new ComPortSettings() { Baudrate = 19200 },
                    new ComPortSettings() { Baudrate = 9600 } };

                foreach (var cpSettings in cpSettingsList)
                {
                    if (cpSettings.Baudrate <= CurrentComPortSettings.Baudrate)
                        break;

                    // The request goes to bus address 0x00 on port 0xFE with
                    // ComPortChangeMode.NextPowerCycle. If the device acknowledges but answers
                    // 0x01, applyNewSettings is false, so the host keeps its rate and the next
                    // slower rate is tried.
                    if (SendCmd0xE2(fwInfo.Device, cpSettings, 0x00, 0xFE, ComPortChangeMode.NextPowerCycle, out var applyNewSettings))
                    {
                        if (applyNewSettings)
                        {
                            // Set new com page for all updated devices:
                            if (fwInfo.Device != null)
                                fwInfo.Device.ComPortSettingsActive = cpSettings;
                            cps = cpSettings;
                            ensureNeededComPortSettings(cps);
                            break;
                        }
                    }
                }
            }

            arrBuff = new byte[10];
            // curr starts at 1, so the first block already reports 1/max of the progress and the
            // last block reports 100. Example: four blocks report 25, 50, 75 and 100 percent.
            var curr = 1.0;
            var max = fwToApply.DataBlocks.Count();

            foreach (var fwBlock in fwToApply.DataBlocks)
            {
                // Progress: 100 % at the end (all blocks sent)
                OnFirmwareUpdateProgress(fwInfo, pctDone: Math.Min(100.0, (curr++ / max) * 100.0), currentActionText: "fw.update.tx.blocks");

                byte[] blockData = fwBlock.Data;
                // A null Data array counts as length 0. Flash and SerialNumbers requests then
                // carry only the command byte, and an EEProm block sends no frame at all.
                int blockSize = (blockData != null) ? blockData.Length : 0;

                // Flash blocks are sent whole in one request, command byte 0x64 followed by the
                // block bytes, without splitting by maxDataLen. On failure the device is asked to
                // return to ctup before the exception is thrown.
                if (FirmwareUpdateDefinition.BlockType.Flash == fwBlock.BlockType)
                {
                    arrBuff = new byte[1 + blockSize];
                    arrBuff[0] = 0x64; // Programmieren Flash
                    if (blockSize > 0)
                        Array.Copy(blockData, 0, arrBuff, 1, blockSize);
                    if (!cmd0xF1(fwInfo.Device, arrBuff, out response, addr))
                    {
                        TryRestoreComSettings(fwInfo.Device, ctup);
                        var sHexData = GetAsHexBlocks(response);
                        throw new CommProtException(this, "Firmware update failed code F1.100.1 (" + sHexData + ")!");
                    }
                }

                // Serial number blocks use the same whole-block layout and failure handling, with
                // command byte 0x28.
                if (FirmwareUpdateDefinition.BlockType.SerialNumbers == fwBlock.BlockType)
                {
                    arrBuff = new byte[1 + blockSize];
                    arrBuff[0] = 0x28; // Serial numbers
                    if (blockSize > 0)
                        Array.Copy(blockData, 0, arrBuff, 1, blockSize);
                    if (!cmd0xF1(fwInfo.Device, arrBuff, out response, addr))
                    {
                        TryRestoreComSettings(fwInfo.Device, ctup);
                        var sHexData = GetAsHexBlocks(response);
                        throw new CommProtException(this, "Firmware update failed code F1.40.1 (" + sHexData + ")!");
                    }
                }

                // EEProm blocks are split into frames of at most maxDataLen bytes. Each frame gets
                // a 10-byte header: 0x32, MemoryId, the 32-bit start address at offset 2, the
                // 16-bit length at offset 6 and the CRC16 Modbus of the frame at offset 8.
                // Example: 300 bytes at 0x1000 with limit 0x80 go out as 128 bytes at 0x1000, 128
                // bytes at 0x1080 and 44 bytes at 0x1100.
                if (FirmwareUpdateDefinition.BlockType.EEProm == fwBlock.BlockType)
                {
                    uint startAddr = fwBlock.StartAddress;
                    uint length = (uint)blockSize;
                    int index = 0;
                    while (length > 0)
                    {
                        var frameData = new byte[Math.Min(length, maxDataLen)];
                        if (frameData.Length > 0)
                            Array.Copy(blockData, index, frameData, 0, frameData.Length);

                        arrBuff = new byte[10];
                        arrBuff[0] = 0x32;
                        arrBuff[1] = fwBlock.MemoryId;
                        ByteConverter.CopyToArray(startAddr, arrBuff, 2);
                        ByteConverter.CopyToArray((UInt16)frameData.Length, arrBuff, 6);
                        ByteConverter.CopyToArray(CRC16_Modbus.GetCRC16(frameData, frameData.Length), arrBuff, 8);
                        // The frame bytes go to cmd0xF1 separately from the header, so the
                        // checksum in the header covers exactly the bytes sent with it.
                        if (!cmd0xF1(fwInfo.Device, arrBuff, out response, addr, frameData))
                        {
                            // Only a reply starting with 0x02 earns a single resend of the same
                            // header and frame. Any other failure, or a failed resend, restores
                            // ctup on the device and throws.
                            if ((response != null) && (response.Length >= 1) && (0x02 == response[0])) // ERR
                            {
                                if (!cmd0xF1(fwInfo.Device, arrBuff, out response, addr, frameData))
                                {
                                    TryRestoreComSettings(fwInfo.Device, ctup);
                                    var sHexData = GetAsHexBlocks(response);
                                    throw new CommProtException(this, "Firmware update failed code F1.50.1 (" + sHexData + ")!");
                                }
                            }
                            else
                            {
                                TryRestoreComSettings(fwInfo.Device, ctup);
                                var sHexData = GetAsHexBlocks(response);
                                throw new CommProtException(this, "Firmware update failed code F1.50.2 (" + sHexData + ")!");
                            }
                        }
                        // The remaining count, the source index and the device address all advance
                        // by the same frame length, which keeps them in step for the next frame.
                        length -= (uint)frameData.Length;
                        index += frameData.Length;
                        startAddr += (uint)frameData.Length;
                    }
                }
            } // foreach

            // After all blocks, ctup is sent to the device with force set, even when the device
            // record already matches it. The only exception is when the 9600 baud default was
            // taken during bootloader activation.
            if (!isEEProgReset)
            {
                TryRestoreComSettings(fwInfo.Device, ctup, true);
            }

            // Wait to let devices some time
            Thread.Sleep(250);
            OnFirmwareUpdateProgress(fwInfo, pctDone: 100, currentActionText: "fw.update.finishing");

            // The final request uses command byte 0x5A. If it fails, the host and the device
            // record go back to cps and a restore of ctup is attempted, with 100 ms pauses between
            // the steps. The request is then sent once more, and a second failure throws.
            arrBuff = new byte[1];
            arrBuff[0] = 0x5A;
            if (!cmd0xF1(fwInfo.Device, arrBuff, out response, addr))
            {
                Thread.Sleep(100);
                if (fwInfo.Device != null)
                    fwInfo.Device.ComPortSettingsActive = cps;
                ensureNeededComPortSettings(cps);
                Thread.Sleep(100);
                TryRestoreComSettings(fwInfo.Device, ctup);
                Thread.Sleep(100);

                if (!cmd0xF1(fwInfo.Device, arrBuff, out response, addr))
                {
                    var sHexData = GetAsHexBlocks(response);
                    throw new CommProtException(this, "Firmware update failed code F1.90.1a (" + sHexData + ")!");
                }
            }

            // The wait after the final request is 2000 ms by default. It is replaced by the 16-bit
            // value at the start of the reply when that reply has two or more bytes, and 0 skips
            // the sleep.
            waitTimeAfterReset = 2000;
            if ((response != null) && (response.Count() >= 2))
            {
                waitTimeAfterReset = ByteConverter.ToUInt16(response, 0);
            }

            if (waitTimeAfterReset != 0)
                Thread.Sleep(waitTimeAfterReset);

            // The device is asked to return to ctup if its record differs. The host port itself is
            // then switched to ctup when there is no device or the record still differs, so the
            // update ends on the settings it was given.
            TryRestoreComSettings(fwInfo.Device, ctup);

            if ((fwInfo.Device == null) || !ctup.Equals(fwInfo.Device.ComPortSettingsActive))
            {
                if (fwInfo.Device != null)
                    fwInfo.Device.ComPortSettingsActive = ctup;
                ensureNeededComPortSettings(ctup);
            }

            OnFirmwareUpdateProgress(fwInfo, pctDone: 100, currentActionText: "fw.update.finished");
        }

        /// <summary>
        /// Sends previousComPortSettings to the device through SendCmd0xE2 at bus address 0x00 on
        /// port 0xFE, taking effect at the next power cycle. Nothing is sent without a device, or
        /// when the active settings already match and force is not set. The device record and the
        /// host port switch only when the device acknowledges and does not answer 0x01. An
        /// ArgumentException for unsupported settings propagates to the caller.
        /// </summary>
        void TryRestoreComSettings(Device device, ComPortSettings previousComPortSettings, bool force = false)
        {
            if (device != null)
            {
                if (force || !previousComPortSettings.Equals(device.ComPortSettingsActive))
                {
                    if (SendCmd0xE2(device, previousComPortSettings, 0x00, 0xFE, ComPortChangeMode.NextPowerCycle, out var applyNewSettings))
                    {
                        // Set previous com page for all updated devices:
                        if (applyNewSettings)
                        {
                            if (device != null)
                                device.ComPortSettingsActive = previousComPortSettings;
                            // Apply for next resync retry
                            ensureNeededComPortSettings(previousComPortSettings);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Formats the bytes as two-digit uppercase hex separated by single spaces for exception
        /// messages. Example: { 0x0A, 0xFF } gives "0A FF". A null array gives "null" and an empty
        /// one gives an empty string.
        /// </summary>
        private string GetAsHexBlocks(byte[] response)
        {
            if (response == null)
                return "null";

            string sHexData = "";
            foreach (var b in response)
            {
                sHexData += $"{b:X2} ";
            }
            return sHexData.TrimEnd();
        }

        #endregion

        #region Change Communication Parameters

        /// <summary>
        /// Change the communication parameters of the customer interface
        /// </summary>
        /// <param name="device">a device to be processed</param>
        /// <param name="newBusAddr">new bus address within the allowed range</param>
        /// <param name="newCps">new com port settings of the customer interface, baud rate, databits, stopbits and parity</param>
        /// <returns>True, if not error and change is ok</returns>
        protected override bool changeCommParameters(Device device, int newBusAddr, ComPortSettings newCps)
        {
            IList<object> allowedValues;
            bool busAddressChangeSupported;

            #region busaddress
            // setBusAddress
            if (MayChangeCommParameters(device, "busaddress", out allowedValues))
            {
                // allowedValues must be a two-element inclusive range. The address changes only
                // when it differs from the current one and lies inside that range, for example
                // newBusAddr 300 against range {0, 99} is skipped. A skipped address change does
                // not stop the serial settings from being applied below.
                var baList = Unboxer.IntList(allowedValues);

                if ((newBusAddr != device.BusAddr) && (2 == baList.Count) && (newBusAddr >= baList[0]) && (newBusAddr <= baList[1]))
                {
                    // The new address is encoded as 16-bit little-endian and sent with command
                    // 0x50 to the current address.
                    byte[] arrBuff = new byte[2];
                    arrBuff[0] = (byte)((newBusAddr) & 0xff);
                    arrBuff[1] = (byte)((newBusAddr >> 8) & 0xff);

                    byte[] response;
                    var resp = EE31Result.Invalid;

                    busAddressChangeSupported = false;
                    int retries;
                    // There are up to two attempts, and only a TimeoutException triggers the
                    // second one. After two timeouts resp stays Invalid, so the method returns
                    // false after the pause.
                    for (retries = 2; !busAddressChangeSupported && (retries > 0); retries--)
                    {
                        try
                        {
                            resp = SendCmd(device, (byte)0x50, arrBuff, device.BusAddr, out response);
                            busAddressChangeSupported = true;
                        }
                        catch (TimeoutException tex)
                        {
                            if (DiagnosticOutputsLevel > 0) this.DiagnosticMsg(nameof(changeCommParameters), "Exception: " + tex.Message);
                        }
                    }

                    // If reply is ACK memorize new bus address:
                    bool isOk = false;

                    // Only an ACK updates the stored address, so later commands, including the
                    // 0xE2 request below, go to the new address.
                    if (EE31Result.ACK == resp)
                    {
                        device.BusAddr = newBusAddr;
                        isOk = true;
                    }

                    // Time to let bus stabilize, address changed:
                    Thread.Sleep(50);

                    // If the new bus address could not be applied, skip the rest of the method execution and quit
                    if (!isOk)
                        return false;
                }
            }
            #endregion

            // Create a temporary com port settings instance with updated device settings
            // as a copy of the actual ones:
            var cpsTemp = new ComPortSettings(device.ComPortSettingsCustomer);

            #region baudrate
            // Each field is copied from newCps only if the device permits changing it, and the
            // rest keep the current customer values. If cpsTemp ends up equal to the current
            // customer settings, nothing is sent and true is returned.
            if (MayChangeCommParameters(device, "baudrate", out allowedValues))
                cpsTemp.Baudrate = newCps.Baudrate;
            #endregion
            #region databits
            if (MayChangeCommParameters(device, "databits", out allowedValues))
                cpsTemp.Databits = newCps.Databits;
            #endregion
            #region parity
            if (MayChangeCommParameters(device, "parity", out allowedValues))
                cpsTemp.Parity = newCps.Parity;
            #endregion
            #region stopbits
            if (MayChangeCommParameters(device, "stopbits", out allowedValues))
                cpsTemp.Stopbits = newCps.Stopbits;
            #endregion
            // true if the customer interface is using different settings on the service interface
            bool separateCustomerInterface = false;
            // The presence of this permission alone marks a separate customer interface. The host
            // port then keeps its active settings after the customer settings change.
            if (MayChangeCommParameters(device, "separatecustomerinterface", out allowedValues))
                separateCustomerInterface = true;

            // apply the 0xE2 command
            if ((device == null) || (!cpsTemp.Equals(device.ComPortSettingsCustomer)))
            {
                // When the customer interface runs iec62056_21, the baud rate is written as
                // process parameter 0x0B instead of being sent with 0xE2. Rates outside the listed
                // ones are sent as code 0x0A. The settings are then stored and true is returned at
                // once, without calling revitalizeDevice.
                if ((device != null) && (device.BusProtocolCustomerInterface == BusProtocolKind.iec62056_21))
                {
                    byte iBaud = 0x0A; // Default: Automatic adjustment of baud rate (partner station sets baud rate), 0 kBaud
                    switch (cpsTemp.Baudrate)
                    {
                        case 10000: iBaud = 0x01; break;
                        case 20000: iBaud = 0x02; break;
                        case 40000: iBaud = 0x03; break;
                        case 50000: iBaud = 0x04; break;
                        case 125000: iBaud = 0x05; break;
                        case 250000: iBaud = 0x06; break;
                        case 500000: iBaud = 0x07; break;
                        case 800000: iBaud = 0x08; break;
                        case 1000000: iBaud = 0x09; break;
                    }
                    // process parameter 0x0B (customer interface baud rate), data group 0x00, telegram group 0x400
                    setProcessParameter(device, 0x0B, (ushort)BusProtocolKind.iec62056_21, 0x00, 0x400, new byte[] { iBaud });
                    device.ComPortSettingsCustomer = cpsTemp;
                    return true;
                }

                bool isOK = false;

                // The request goes to the device's address on port 0xFF with
                // ComPortChangeMode.Immediately. On ACK the customer settings are stored, and the
                // host port follows them only when the device does not answer 0x01 and the
                // interface is not separate.
                if (SendCmd0xE2(device, cpsTemp, device.BusAddr, 0xFF, ComPortChangeMode.Immediately, out var applyNewSettings))
                {
                    if (device != null)
                        device.ComPortSettingsCustomer = cpsTemp;

                    if (applyNewSettings && !separateCustomerInterface)
                    {
                        if (device != null)
                            device.ComPortSettingsActive = cpsTemp;
                        // Apply for next resync retry
                        ensureNeededComPortSettings(cpsTemp);
                    }

                    isOK = true;
                }

                // Before changes are applied (needs some time without communication), revitalize device with its actual active com port settings
                revitalizeDevice(device);

                if (!isOK)
                {
                    // If for any reason new settings could not be applied, quit the method now
                    return false;
                }
            }

            // Return positive feedback if new bus address and new com page is successfully applied
            return true;
        }

        /// <summary>
        /// Encodes cps into one com page byte: the baud code sits in bits 0-2, with bit 7 selecting
        /// the 300-2400 table. Parity takes bits 3-4, two stop bits set bit 5 and seven data bits
        /// set bit 6. Example: 9600 baud, no parity, one stop bit and 8 data bits give 0x01 | 0x08
        /// = 0x09. Unsupported values throw ArgumentException before anything is sent.
        /// </summary>
        bool SendCmd0xE2(Device device, ComPortSettings cps, int busAddr, byte portNumber, ComPortChangeMode changeMode, out bool applyNewSettings)
        {
            // applyNewSettings defaults to true, so it stays true when both attempts time out or
            // the reply is not ACK, even though the method then returns false.
            applyNewSettings = true;

            // Com page setting bit mask:
            byte comPageBitMask = 0x00;

            // Baud rate:
            switch (cps.Baudrate)
            {
                case 300: comPageBitMask |= 0x80; break;
                case 600: comPageBitMask |= 0x81; break;
                case 1200: comPageBitMask |= 0x82; break;
                case 2400: comPageBitMask |= 0x83; break;
                case 4800: comPageBitMask |= 0x00; break;
                case 9600: comPageBitMask |= 0x01; break;
                case 19200: comPageBitMask |= 0x02; break;
                case 38400: comPageBitMask |= 0x03; break;
                case 57600: comPageBitMask |= 0x04; break;
                case 76800: comPageBitMask |= 0x05; break;
                case 115200: comPageBitMask |= 0x06; break;
                default:
                    throw new ArgumentException("Invalid baud rate setting!");
            }

            // Parity:
            switch (cps.Parity)
            {
                case System.IO.Ports.Parity.None: comPageBitMask |= 0x08; break;
                case System.IO.Ports.Parity.Odd: comPageBitMask |= 0x10; break;
                case System.IO.Ports.Parity.Even: comPageBitMask |= 0x18; break;
                default:
                    throw new ArgumentException("Invalid parity setting!");
            }

            // Stop bits:
            switch (cps.Stopbits)
            {
                case System.IO.Ports.StopBits.One: comPageBitMask |= 0x00; break;
                case System.IO.Ports.StopBits.Two: comPageBitMask |= 0x20; break;
                default:
                    throw new ArgumentException("Invalid stop bits setting!");
            }

            // Data bits:
            switch (cps.Databits)
            {
                case 7: comPageBitMask |= 0x40; break;
                case 8: comPageBitMask |= 0x00; break;
                default:
                    throw new ArgumentException("Invalid data bits setting!");
            }

            // The request is three bytes: the com page byte, the port number, and the change mode
            // value cast to a byte.
            byte[] arrBuff = new byte[3];
            arrBuff[0] = comPageBitMask;
            arrBuff[1] = portNumber;
            arrBuff[2] = (byte)changeMode;

            byte[] response;
            var resp = EE31Result.Invalid;

            int retries;
            bool customerIfComPortSettingOk = false;

            // There are two attempts, retried only on TimeoutException. The loop ends after the
            // first call that returns at all, whatever its result.
            for (retries = 2; !customerIfComPortSettingOk && (retries > 0); retries--)
            {
                try
                {
                    resp = SendCmd(device, 0xE2, arrBuff, busAddr, out response);
                    // An ACK whose first reply byte is 0x01 tells the caller not to switch its own
                    // port to the new settings.
                    if ((EE31Result.ACK == resp) && (response.Length >= 1) && (0x01 == response[0]))
                    {
                        applyNewSettings = false;
                    }

                    customerIfComPortSettingOk = true;
                }
                catch (TimeoutException tex)
                {
                    if (DiagnosticOutputsLevel > 0) this.DiagnosticMsg(nameof(SendCmd0xE2), "Exception: " + tex.Message);
                }
            }

            // Returns true only for ACK. Exceptions from SendCmd other than timeouts propagate to
            // the caller.
            return (resp == EE31Result.ACK);
        }

        /// <summary>
        /// Reads communication parameters of the customer interface if any are found
        /// </summary>
        /// <param name="device">a device to be processed</param>
        protected override void readCustomerCommParameters(Device device)
        {
            // Only DeviceEE31 instances are handled, because the method relies on their record of
            // which commands are supported.
            if (!(device is DeviceEE31 dev))
                return;

            EnsureConnection(device.Port);

            int retries;
            bool readCustCpsSupported;
            byte cmd;
            byte[] resp = null;
            byte[] arrBuff = null;
            var res = EE31Result.Invalid;

            cmd = 0xE3;

            if (dev.IsCmdSupported(cmd))
            {
                // Command 0xE3 reads the customer interface com page. cps starts as a copy of the
                // active settings, so an ACK with an empty reply stores those settings unchanged
                // as the customer settings.
                var cps = new ComPortSettings(device.ComPortSettingsActive);
                readCustCpsSupported = false;
                for (retries = 2; !readCustCpsSupported && (retries > 0); retries--)
                {
                    try
                    {
                        res = SendCmd(device, cmd, arrBuff, device.BusAddr, out resp);
                        if ((EE31Result.ACK == res) && (resp.Length >= 1))
                        {
                            byte bEng = resp[0];

                            // Decodes the layout SendCmd0xE2 writes: bit 7 chooses between the
                            // 300-2400 and 4800-115200 tables, and bits 0-2 pick the entry.
                            // Example: 0x09 decodes to 9600 baud, no parity, one stop bit and 8
                            // data bits. Unlisted baud codes, or both parity bits clear, throw
                            // ArgumentException, which the retry loop does not catch.
                            if (0x80 == (bEng & 0x80))
                            {
                                // bit 8 set -> extended baud rate 300-2400 baud
                                switch (bEng & 0x07)
                                {
                                    case 0x00: cps.Baudrate = 300; break;
                                    case 0x01: cps.Baudrate = 600; break;
                                    case 0x02: cps.Baudrate = 1200; break;
                                    case 0x03: cps.Baudrate = 2400; break;
                                    default:
                                        throw new ArgumentException("Invalid baud rate setting!");
                                }
                            }
                            else
                            {
                                // baud rate 4800-115200
                                switch (bEng & 0x07)
                                {
                                    case 0x00: cps.Baudrate = 4800; break;
                                    case 0x01: cps.Baudrate = 9600; break;
                                    case 0x02: cps.Baudrate = 19200; break;
                                    case 0x03: cps.Baudrate = 38400; break;
                                    case 0x04: cps.Baudrate = 57600; break;
                                    case 0x05: cps.Baudrate = 76800; break;
                                    case 0x06: cps.Baudrate = 115200; break;
                                    default:
                                        throw new ArgumentException("Invalid baud rate setting!");
                                }
                            }
                            switch (bEng & 0x18)
                            {
                                case 0x08: cps.Parity = System.IO.Ports.Parity.None; break;
                                case 0x10: cps.Parity = System.IO.Ports.Parity.Odd; break;
                                case 0x18: cps.Parity = System.IO.Ports.Parity.Even; break;
                                default:
                                    throw new ArgumentException("Invalid parity setting!");
                            }
                            switch (bEng & 0x20)
                            {
                                case 0x00: cps.Stopbits = System.IO.Ports.StopBits.One; break;
                                case 0x20: cps.Stopbits = System.IO.Ports.StopBits.Two; break;
                                default:
                                    throw new ArgumentException("Invalid stop bits setting!");
                            }
                            switch (bEng & 0x40)
                            {
                                case 0x00: cps.Databits = 8; break;
                                case 0x40: cps.Databits = 7; break;
                                default:
                                    throw new ArgumentException("Invalid data bits setting!");
                            }
                        }
                        // Any call that returns ends the retries, ACK or not, and only an ACK
                        // stores the decoded settings below.
                        readCustCpsSupported = true;
                    }
                    catch (TimeoutException tex)
                    {
                        if (DiagnosticOutputsLevel > 0) this.DiagnosticMsg("readCustomerCommParameters/1", "Exception: " + tex.Message);
                    }
                }
                if (EE31Result.ACK == res)
                    // memorize customer com port settings if command is known and supported:
                    device.ComPortSettingsCustomer = cps;
            }

            #region special function 'separated customer interface'
            cmd = 0xE6;

            if (dev.IsCmdSupported(cmd))
            {
                // Command 0xE6 is sent with argument 0xFF under a shortened 750 ms timeout and one
                // auto retry. The stored timeout values are put back in finally whatever happens.
                var cmdTimeoutMSecStored = CmdTimeoutMSec;
                var cmdTimeoutAutoRetriesStored = CmdTimeoutAutoRetries;
                CmdTimeoutMSec = 750;
                CmdTimeoutAutoRetries = 1;
                res = EE31Result.Invalid;

                try
                {
                    arrBuff = new byte[] { 0xFF };

                    res = SendCmd(device, cmd, arrBuff, device.BusAddr, out resp);
                }
                catch (Exception ex)
                {
                    if (DiagnosticOutputsLevel > 0) this.DiagnosticMsg("readCustomerCommParameters/2", "Exception: " + ex.Message);
                }
                finally
                {
                    CmdTimeoutMSec = cmdTimeoutMSecStored;
                    CmdTimeoutAutoRetries = cmdTimeoutAutoRetriesStored;
                }
                // Any non-ACK result, including one left by a caught exception, marks 0xE6
                // unsupported for this device so later reads skip it.
                if (EE31Result.ACK != res)
                {
                    // Deactivate command for further use
                    dev.SetCmdUnsupported(cmd);
                    return;
                }

                // An ACK with an empty reply is treated as invalid data and throws.
                if (resp.Length < 1)
                    throw new CommProtException(this, "exception.invalid.data.received", cmd, resp);

                // The first reply byte is cast to BusProtocolKind. For iec62056_21 the customer
                // baud rate is read from process parameter 0x0B and mapped back through the codes
                // changeCommParameters writes, with 0x0A stored as 0 and unknown codes leaving it
                // unchanged. A failed read, a reply other than one byte, or any exception in this
                // block falls back to EE31.
                byte protoNum = resp[0];
                try
                {
                    device.BusProtocolCustomerInterface = (BusProtocolKind)protoNum;
                    if (device.BusProtocolCustomerInterface == BusProtocolKind.iec62056_21)
                    {
                        byte[] outBuff;
                        // process parameter 0x0B (customer interface baud rate), data group 0x00, telegram group 0x400
                        if (getProcessParameter(device, 0x0B, (ushort)BusProtocolKind.iec62056_21, 0x00, 0x400, out outBuff) && (outBuff.Length == 1))
                        {
                            switch (outBuff[0])
                            {
                                case 0x01: device.ComPortSettingsCustomer.Baudrate = 10000; break;
                                case 0x02: device.ComPortSettingsCustomer.Baudrate = 20000; break;
                                case 0x03: device.ComPortSettingsCustomer.Baudrate = 40000; break;
                                case 0x04: device.ComPortSettingsCustomer.Baudrate = 50000; break;
                                case 0x05: device.ComPortSettingsCustomer.Baudrate = 125000; break;
                                case 0x06: device.ComPortSettingsCustomer.Baudrate = 250000; break;
                                case 0x07: device.ComPortSettingsCustomer.Baudrate = 500000; break;
                                case 0x08: device.ComPortSettingsCustomer.Baudrate = 800000; break;
                                case 0x09: device.ComPortSettingsCustomer.Baudrate = 1000000; break;
                                case 0x0A: device.ComPortSettingsCustomer.Baudrate = 0; break;
                            }
                        }
                        else
                        {
                            device.BusProtocolCustomerInterface = BusProtocolKind.EE31;
                        }
                    }
                }
                catch
                {
                    device.BusProtocolCustomerInterface = BusProtocolKind.EE31;
                }
            }
            #endregion
        }

        #endregion

        #region Get device basic data and information

        /// <summary>
        /// Load early XML device configuration settings, usually performed in
        /// method 'ACommProtBase.ReadXmlDeviceConfig' after basic check of data
        /// for empty sections/for minimal XML device configuration settings.
        /// </summary>
        /// <param name="device">a device to be processed</param>
        protected override void loadEarlyXmlDeviceConfigSettings(Device device)
        {
            LoadCmdSpecialTreatments(device);
        }

        /// <summary>
        /// Cyclic method 'attachConfig' for this data logger
        /// </summary>
        /// <param name="device">a device to be processed</param>
        protected override void attachConfig(Device device)
        {
            // Reads device data in a fixed order: the SIUS setting, the total measurement
            // capabilities and the physical outputs. After that come the slave serial number and
            // firmware version, but only when the device is set to show them.
            ReadSettingSIUS(device);

            GetMeasCapabilities(device, MVOrigin.MV_ORIGIN_TOTAL);
            GetPhysicalOutputs(device);
            if (device.ShowDeviceSlaveFwAndSerial || device.ShowDeviceSlaveSerial)
            {
                if (device is DeviceEE31 dev)
                {
                    if (device.ShowDeviceSlaveFwAndSerial || device.ShowDeviceSlaveSerial)
                        dev.SerialNumberSlave = ReadSerialNumber(dev, false, true);

                    if (device.ShowDeviceSlaveFwAndSerial)
                        ReadFirmwareVersion(dev, true);
                }
            }

            // An optional HeatOutput node decides whether the heat output mode level needs
            // updating. Both attributes are parsed into a coded firmware version and a level. The
            // "until" level applies when the slave firmware is at or below its version, otherwise
            // the "above" level when it is strictly above its version, each only if it differs
            // from the current level.
            var heatNode = device.XmlDataDeviceCfg.SelectSingleNode("//ConfigurationUpdates/HeatOutput");

            if (heatNode != null)
            {
                // The slave firmware version is read here if it was not already read above,
                // because the coded comparison below depends on it.
                if (string.IsNullOrEmpty(device.FirmwareVersionSlave))
                {
                    if (device is DeviceEE31 dev)
                        ReadFirmwareVersion(dev, true);
                }

                uint hwNew = Device.BuildFirmwareVersionCoded(device.FirmwareVersionSlave);
                byte levelOld;
                GetModeConfiguration(device, EE31ModeConfig.Index.ModeHeatOutput, out levelOld);

                string applyUntilFw = heatNode.GetAttributeAsString("LevelUntilFw");
                string applyFromFw = heatNode.GetAttributeAsString("LevelAboveFw");

                // If either attribute fails to parse, no heat output update is recorded.
                if (GetHeatOutputUpdateData(applyUntilFw, out uint fwUntil, out byte levelTo1) && GetHeatOutputUpdateData(applyFromFw, out uint fwFrom, out byte levelTo2))
                {
                    if ((hwNew <= fwUntil) && (levelOld != levelTo1))
                        device.UpdateHeatOutputNeeded = levelTo1;
                    else if ((hwNew > fwFrom) && (levelOld != levelTo2))
                        device.UpdateHeatOutputNeeded = levelTo2;
                }
            }

            // An optional ProductionStep node requests a production step change. All four
            // attributes must parse, the device's current step must equal ValueOld, and the CO2
            // calibration date must lie strictly between CalibDateAbove and CalibDateBelow. Only
            // then is ValueNew stored in UpdateProductionStepNeeded.
            var psNode = device.XmlDataDeviceCfg.SelectSingleNode("//ConfigurationUpdates/ProductionStep");

            if (psNode != null)
            {
                string valueOld = psNode.GetAttributeAsString("ValueOld");
                string valueNew = psNode.GetAttributeAsString("ValueNew");
                string calibDateAbove = psNode.GetAttributeAsString("CalibDateAbove");
                string calibDateBelow = psNode.GetAttributeAsString("CalibDateBelow");

                if (ByteConverter.TryParse(valueOld, out byte produsStepOld) && ByteConverter.TryParse(valueNew, out byte produsStepNew) && DateTime.TryParse(calibDateAbove, out var dtAbove) && DateTime.TryParse(calibDateBelow, out var dtBelow))
                {
                    // Read device attributes
                    getProductionStep(device, out byte? produsStep);
                    GetCO2CalibDate(device, out DateTime? co2CalibDate);

                    // A device that returns no production step or no CO2 calibration date never
                    // gets a production step update.
                    if (produsStep.HasValue && ((int)produsStepOld == (int)produsStep) && co2CalibDate.HasValue)
                    {
                        if ((co2CalibDate > dtAbove) && (co2CalibDate < dtBelow))
                            device.UpdateProductionStepNeeded = produsStepNew;
                    }
                }
            }
        }

        /// <summary>
        /// Device name reading method which is usually called at beginning of the part initialization communication
        /// </summary>
        /// <param name="device">An instance of a mounted device at the device communication port</param>
        /// <returns>Result string of device from data logger or null if command is not supported</returns>
        protected override string getDeviceName(Device device)
        {
            if (!(device is DeviceEE31 dev))
                return null;

            EnsureConnection(device.Port);

            // Command 0x32 is sent with no arguments under a temporary 1000 ms timeout and one
            // auto retry, and the previous values are restored in finally.
            byte cmd = 0x32;
            byte[] arrBuff = null;
            byte[] response = null;
            var timeout = CmdTimeoutMSec;
            var retries = CmdTimeoutAutoRetries;
            CmdTimeoutMSec = 1000;
            CmdTimeoutAutoRetries = 1;
            var res = EE31Result.Invalid;

            try
            {
                res = SendCmd(device, cmd, arrBuff, device.BusAddr, out response);
            }
            catch (Exception ex)
            {
                if (DiagnosticOutputsLevel > 0) this.DiagnosticMsg(nameof(getDeviceName), "Exception: " + ex.Message);
            }
            finally
            {
                CmdTimeoutMSec = timeout;
                CmdTimeoutAutoRetries = retries;
            }
            // Any failure, including one left by a caught exception, marks 0x32 unsupported for
            // this device and returns null.
            if (EE31Result.ACK != res)
            {
                // Deactivate command for further use
                dev.SetCmdUnsupported(cmd);
                return null;
            }
            if (response.Length < 1)
                throw new CommProtException(this, "exception.invalid.data.received", cmd, response);
            // The reply is a length byte followed by characters. The name is taken only when the
            // length fits in the reply; otherwise the DeviceName already stored is returned
            // unchanged. Example: a four-byte reply starting with 3 passes bytes 1-3 to
            // StringHelper.ExtractStringContent.
            int iChLen = response[0];
            if (iChLen <= response.Length - 1)
                device.DeviceName = StringHelper.ExtractStringContent(response, 1, iChLen);
            return device.DeviceName;
        }
        #endregion
    }
}
