/*
 * Adds EE31 device operations to the protocol class. Each one casts the Device to DeviceEE31,
 * checks IsCmdSupported for its command byte, and exchanges frames through SendCmd or ReceiveCmd.
 * The operations are a block-wise log download (0x25) with an optional temporary baud rate raise,
 * log clearing, Ethernet flag and address access (0x26), mode configuration (0xD5) and process
 * parameters (0xEB). Several save the shared CmdTimeoutMSec and CmdTimeoutAutoRetries, override
 * them for one exchange and restore them in finally. Helpers convert coded data types and decode
 * output codes, and the last two methods check and open the serial port.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using System.IO.Ports;
using System.Threading;

using QuaviTra.DataTypeConverter;
using QuaviTra.Measurement;

namespace QuaviTra.CommProt
{
    public partial class CommProtEE31 : ACommProtBase
    {
        #region internal functions

        /// <summary>
        /// Helper function getting log data. Although it is a public function (by inheritance), it's not
        /// wanted to be called by clients; therefore it is marked protected.
        /// </summary>
        /// <param name="device">Device instance, holding needed informations at least about the bus address.</param>
        /// <param name="fromUtc">Start timestamp (UTC).</param>
        /// <param name="toUtc">Stop timestamp (UTC).</param>
        /// <param name="stepWidth">Step width given in seconds.</param>
        /// <param name="mvCodes">List of wanted MV codes (should be contained in logged values).</param>
        /// <param name="logEntries">Returned found log entries.</param>
        /// <returns>true/false in case of success/failure.</returns>
        protected override bool getLogData(Device device, DateTime fromUtc, DateTime toUtc, int stepWidth, IList<MVCode> mvCodes, out IList<LogEntry> logEntries, bool raiseBaudrate = false)
        {
            // The out list is created before any check, so callers get a non-null list on every
            // failure path, and blocks received before a failure stay in it.
            logEntries = new List<LogEntry>();

            // Only an EE31 device carries the supported-command table used below; any other Device
            // type ends the call with false before any port traffic.
            DeviceEE31 deviceEE31 = device as DeviceEE31;
            if (null == deviceEE31)
            {
                return false;
            }

            // 0x25 serves both the support check and the download request; data and result are
            // declared here so the ACK test after the try block still sees them when SendCmd
            // throws.
            byte cmd = 0x25;
            byte[] data = null;
            EE31Result result = EE31Result.Invalid;

            // Snapshot of the port settings taken before any baud change; the finally block
            // compares it with CurrentComPortSettings through Equals and switches the device back
            // to it when they differ.
            ComPortSettings prevComPortSettings = new ComPortSettings(CurrentComPortSettings);
            
            if (raiseBaudrate)
            {
                // Candidates run fastest first, and the loop stops at the first one not above the
                // current rate, so only faster rates are tried. Example: at 19200 it tries 57600,
                // then 38400, then breaks; at 57600 or above nothing is tried.
                List<ComPortSettings> comPortSettingsToCheckForRorate = new List<ComPortSettings>();
                comPortSettingsToCheckForRorate.Add(new ComPortSettings() { Baudrate = 57600 });
                comPortSettingsToCheckForRorate.Add(new ComPortSettings() { Baudrate = 38400 });
                comPortSettingsToCheckForRorate.Add(new ComPortSettings() { Baudrate = 19200 });
                comPortSettingsToCheckForRorate.Add(new ComPortSettings() { Baudrate = 9600 });

                bool mecDriverFound;
                foreach (var comSet in comPortSettingsToCheckForRorate)
                {
                    if (comSet.Baudrate <= CurrentComPortSettings.Baudrate)
                    {
                        break;
                    }

                    // SendCmd0xE2 asks the device to move to comSet. The device's active settings
                    // and the local port are switched only when the call succeeds and reports
                    // mecDriverFound, and then the search ends. Otherwise the next slower
                    // candidate is tried; if none works, the download runs at the current rate.
                    if (SendCmd0xE2(device, comSet, 0, 0xFE, ComPortChangeMode.AUTO, out mecDriverFound))
                    {
                        if (mecDriverFound)
                        {
                            if (device != null)
                            {
                                device.ComPortSettingsActive = comSet;
                            }
                            // The local side follows only after the device has agreed, and 250 ms
                            // pass before the first command at the new rate.
                            ensureNeededComPortSettings(comSet);

                            Thread.Sleep(250);

                            break;
                        }
                    }
                }
            }

            // This try/finally runs the baud rate restore on every exit, including the early
            // returns and the successful return from inside the receive loop.
            try
            {
                LogStatistic logStat;
                // The statistic supplies the oldest and newest stored sample times; without it no
                // download request is sent.
                if (!GetLogStatistic(device, out logStat))
                {
                    return false;
                }

                uint oldestSampleTimestamp = DateTimeHelper.ToUnixTimeInSeconds(logStat.OldestSampleTime);
                uint newestSampleTimestamp = DateTimeHelper.ToUnixTimeInSeconds(logStat.NewestSampleTime);

                // take global region of wanted data and intersect with global logged data
                uint statisticFrom = DateTimeHelper.ToUnixTimeInSeconds(fromUtc);
                uint statisticTo = DateTimeHelper.ToUnixTimeInSeconds(toUtc);
                // The requested range is clipped to the logged range for progress only; the
                // request itself carries the unclipped statisticFrom and statisticTo. Example:
                // logged 1000..5000 s and requested 2000..9000 s give 2000..5000 and a distance of
                // 3000 s. An empty or single-instant range gets 0.1 so the progress division never
                // divides by zero.
                uint statisticFromReal = Math.Max(oldestSampleTimestamp, statisticFrom);
                uint statisticToReal = Math.Min(newestSampleTimestamp, statisticTo);
                double statisticDistance = (statisticToReal > statisticFromReal) ? statisticToReal - statisticFromReal : 0.1;

                #region check command supported (0x25)
                cmd = 0x25;
                if (deviceEE31.IsCmdSupported(cmd))
                {
                    // Handlers are told 0 before the request; their answer is ignored here and
                    // only counts during block reception.
                    OnLogDownloadProgress(0.0);

                    #region start log data download 0x25
                    // Request layout: operation type 0x14, transaction number 0, download type 1,
                    // maximum block length, start and stop timestamps, step width and code count,
                    // then three bytes per code. The count, MaxPayload and step width are cast
                    // down to byte or ushort, so they must fit those ranges. Example: codes A and
                    // B follow the count 2 as A, 1, 1, B, 1, 1.
                    IList<byte> param = new List<byte>();
                    param.Add(0x14);                                        // operation type
                    param.Add(0x00);                                        // TNr
                    param.Add(0x01);                                        // Download type
                    param.Add((byte)MaxPayload);                            // Max. Data Tx Length
                    ByteConverter.AppendToList(statisticFrom, param);       // Start Timestamp
                    ByteConverter.AppendToList(statisticTo, param);         // Stop Timestamp
                    ByteConverter.AppendToList((ushort)stepWidth, param);    // Step width
                    param.Add((byte)mvCodes.Count);                         // Nr of required meas. vals
                    foreach (var mvCode in mvCodes)                         // each mv code itself
                    {
                        param.Add((byte)mvCode);
                        param.Add(0x01);                                    // "physical" (not apportioned) values
                        param.Add(1);                                       // source memory := sample memory
                    }
                    try
                    {
                        // A throwing SendCmd is only logged. result then stays Invalid, the else
                        // branch below returns false, and the finally block still restores the
                        // baud rate.
                        result = SendCmd(device, cmd, param.ToArray(), out data);
                    }
                    catch (Exception ex)
                    {
                        if (DiagnosticOutputsLevel > 0)
                        {
                            DiagnosticMsg("getLogData/1", "Exception: " + ex.Message);
                        }
                    }
                    if (EE31Result.ACK == result)
                    {
                        if (data.Length < 1)
                        {
                            throw new CommProtException(this, "exception.invalid.data.received", cmd, data);
                        }
                        // On ACK, the reply's second byte must echo the operation type 0x14 sent
                        // as param[0]; any other value abandons the download.
                        if (param[0] != data[1])    // data shall contain the executed operation type
                        {
                            return false;
                        }
                    }
                    else
                    {
                        return false;
                    }
                    #endregion

                    // Progress is reset to 0 once more, after the request was acknowledged and
                    // before the first block arrives.
                    OnLogDownloadProgress(0.0);

                    #region Rx data loop
                    // The shared timeout settings are switched to 5000 ms with no automatic
                    // retries while the loop runs, and the finally block below restores them on
                    // every exit.
                    uint cmdTimeoutMSec = CmdTimeoutMSec;
                    uint cmdTimeoutAutoRetries = CmdTimeoutAutoRetries;

                    CmdTimeoutMSec = 5000;
                    CmdTimeoutAutoRetries = 0;
                    try
                    {
                        // These describe the expected incoming frame for ReceiveCmd: the command
                        // byte 0x25 and the two address codes, 0 and the device's bus address.
                        IList<byte> txListData = new List<byte>();
                        IList<int> txListAddr = new List<int>();

                        txListData.Add(0x25);                       // cmd қ
                        txListAddr.Add(0);                          // codeh
                        txListAddr.Add(device.BusAddr);             // codel
                        // Keeps the answer from the last progress callback of the current block.
                        // It is not reset between blocks, so a block with zero records is answered
                        // with the previous block's decision.
                        bool isCancellationSuggested = false;
                        // The loop ends when a handler returns or a receive fails; a failed
                        // ReceiveCmd falls through to return false.
                        while (EE31Result.ACK == result)            // loop continues as long there is no error
                        {
                            byte txBusAddress;
                            byte[] payload;
                            int unparsedPayloads;
                            result = ReceiveCmd(device, txListData, txListAddr, out txBusAddress, out payload, out unparsedPayloads);
                            if (EE31Result.ACK == result)
                            {
                                if (payload.Length < 1)
                                {
                                    return false;
                                }
                                int subCmdIdx = 0;
                                // The first payload byte selects the sub-command. 0x1E carries a
                                // data block and 0x28 ends the operation; any other value is
                                // skipped and the loop waits for the next frame.
                                byte subCmd = payload[subCmdIdx++];
                                switch (subCmd)
                                {
                                    case 0x1E:
                                        {
                                            // 0x1E layout: sub-command, operation type (must be
                                            // 0), transaction number, record count and values per
                                            // record. Then each record has a 4-byte timestamp
                                            // followed by one 4-byte float per value. Example: 2
                                            // records with 3 values need 5 + 2 × (4 + 12) = 37
                                            // bytes. Each record and value is length-checked
                                            // before it is read, and a short payload returns false
                                            // without answering the block.
                                            if (payload.Length < 4)
                                            {
                                                return false;
                                            }
                                            byte operationType = payload[subCmdIdx++];
                                            if (operationType != 0x00)
                                            {
                                                return false;
                                            }
                                            byte transactionNumberRecbd = payload[subCmdIdx++];
                                            byte dataRecordsTransmitted = payload[subCmdIdx++];
                                            byte codeRecordsTransmitted = payload[subCmdIdx++];

                                            for (int dataRecordIdx = 0; dataRecordIdx < dataRecordsTransmitted; dataRecordIdx++)
                                            {
                                                if (payload.Length < subCmdIdx + 4)
                                                {
                                                    return false;
                                                }
                                                // The timestamp is taken as Unix seconds with
                                                // ByteConverter's byte-order flag false, the same as
                                                // for the float values below, and is copied onto
                                                // every value of the record.
                                                uint newestTimestampRx = ByteConverter.ToUInt32(payload, subCmdIdx, false);
                                                subCmdIdx += 4;
                                                LogEntry nextLogEntry = new LogEntry();
                                                nextLogEntry.TimestampUtc = DateTimeHelper.FromUnixTimeInSeconds(newestTimestampRx);
                                                nextLogEntry.Measvals = new List<MeasValue>();
                                                float mv;
                                                for (int codeRecordIdx = 0; codeRecordIdx < codeRecordsTransmitted; codeRecordIdx++)
                                                {
                                                    if (payload.Length < subCmdIdx + 4)
                                                    {
                                                        return false;
                                                    }
                                                    mv = ByteConverter.ToFloat(payload, subCmdIdx, false);
                                                    subCmdIdx += 4;
                                                    // Values pair with the requested codes by position,
                                                    // so the n-th float of a record belongs to
                                                    // mvCodes[n]. Each value is marked Original and
                                                    // carries the record's timestamp.
                                                    nextLogEntry.Measvals.Add(new MeasValue(mvCodes[codeRecordIdx], MVOrigin.Original, mv) { TimestampUtc = nextLogEntry.TimestampUtc });
                                                }
                                                logEntries.Add(nextLogEntry);

                                                // Progress is the record's offset into the clipped
                                                // range, capped at 100. Example: start 2000 s,
                                                // distance 3000 s and a record at 3500 s give 1500 /
                                                // 3000 × 100 = 50. Records at or before the start
                                                // give 0; with the 0.1 fallback distance any later
                                                // record gives 100.
                                                uint diffToTotalDuration = (newestTimestampRx > statisticFromReal) ? (uint)(newestTimestampRx - statisticFromReal) : 0;
                                                double prgrs = Math.Min(100.0, ((double)diffToTotalDuration / (double)statisticDistance) * 100.0);

                                                // Only the answer for the last record in the block
                                                // is kept; it decides whether this block is
                                                // acknowledged or aborted.
                                                // The handlers answer true to go on (and so does
                                                // OnLogDownloadProgress without any), false to cancel.
                                                isCancellationSuggested = !OnLogDownloadProgress(prgrs);
                                            }
                                            // The block reply reuses the param list: 0x06, 0x00,
                                            // 0x1E, the received transaction number, then 0x01 to
                                            // abort or 0x02 to acknowledge. It goes to the
                                            // sender's bus address. After an abort the loop keeps
                                            // receiving until a 0x28 frame arrives or a receive
                                            // fails.
                                            param.Clear();
                                            param.Add(0x06);                            // cmd қ
                                            param.Add(0x00);                            // codeh
                                            param.Add(0x1E);                            // codel
                                            param.Add(transactionNumberRecbd);
                                            if (isCancellationSuggested)
                                            {
                                                param.Add(0x01);                        // operation aborted by GUI operator
                                            }
                                            else
                                            {
                                                param.Add(0x02);                        // operation acknowledged
                                            }
                                            SendResponseForReceivedCmd(device, txBusAddress, param.ToArray(), device.BusAddr);
                                            break;
                                        }
                                    case 0x28:
                                        {
                                            // 0x28 layout: sub-command, operation type (must be 0)
                                            // and an end-of-operation value. The end frame is
                                            // acknowledged with 0x06, 0x00, 0x28 before that value
                                            // is judged.
                                            if (payload.Length < 2)
                                            {
                                                return false;
                                            }
                                            byte operationType = payload[subCmdIdx++];
                                            if (operationType != 0x00)
                                            {
                                                return false;
                                            }
                                            byte endOfOperationValue = payload[subCmdIdx++];
                                            param.Clear();
                                            param.Add(0x06);                            // cmd қ
                                            param.Add(0x00);                            // codeh
                                            param.Add(0x28);                            // codel
                                            SendResponseForReceivedCmd(device, txBusAddress, param.ToArray(), device.BusAddr);
                                            // Only end value 3 counts as a completed download. It
                                            // is the sole path on which getLogData returns true,
                                            // after reporting 100 percent; any other value returns
                                            // false and keeps the entries already collected.
                                            if (3 == endOfOperationValue)
                                            {
                                                OnLogDownloadProgress(100.0);
                                                return true;
                                            }
                                            return false;
                                        }
                                    default:
                                        {
                                    #region generic response parsing
                                            string payloadStr = "";
                                            foreach (var payloadElem in payload)
                                            {
                                                payloadStr += string.Format("{0:X2} ", payloadElem);
                                            }
                                    #endregion
                                            break;
                                        }
                                }
                            }
                        }
                        // Reached only when a ReceiveCmd result is not ACK.
                        return false;
                    }
                    catch (Exception ex)
                    {
                        // Exceptions from inside the receive loop are only logged. Execution then
                        // passes both finally blocks and ends at the final return false.
                        if (DiagnosticOutputsLevel > 0)
                        {
                            DiagnosticMsg("getLogData/2", "Exception: " + ex.Message);
                        }
                    }
                    finally
                    {
                        CmdTimeoutMSec      = cmdTimeoutMSec;
                        CmdTimeoutAutoRetries = cmdTimeoutAutoRetries;
                    }
                    #endregion
                }
                #endregion
            }
            finally
            {
                // The restore runs only when a faster rate was requested and the current settings
                // now differ from the snapshot. Up to three attempts ask the device to return: at
                // once, after 250 ms and after a further 500 ms. Each attempt swallows its own
                // exceptions, and the method's result does not depend on whether restoring worked.
                if (raiseBaudrate && !prevComPortSettings.Equals(CurrentComPortSettings))
                {
                    bool mecDriverFound = false;

                    try
                    {
                        bool doSwitch;
                        // An accepted 0xE2 ends the retries even when doSwitch is false. Only a
                        // true doSwitch moves the device's active settings and the local port
                        // back, followed by a 250 ms pause.
                        if (SendCmd0xE2(deviceEE31, prevComPortSettings, 0, 0xFE, ComPortChangeMode.AUTO, out doSwitch))
                        {
                            if (doSwitch)
                            {
                                if (device != null)
                                {
                                    device.ComPortSettingsActive = prevComPortSettings;
                                }
                                ensureNeededComPortSettings(prevComPortSettings);

                                Thread.Sleep(250);
                            }
                            mecDriverFound = true;
                        }
                    }
                    catch { }


                    // Second attempt after a 250 ms pause, identical to the first.
                    if (!mecDriverFound)
                    {
                        Thread.Sleep(250);

                        try
                        {
                            bool doSwitch;
                            if (SendCmd0xE2(deviceEE31, prevComPortSettings, 0, 0xFE, ComPortChangeMode.AUTO, out doSwitch))
                            {
                                if (doSwitch)
                                {
                                    if (device != null)
                                    {
                                        device.ComPortSettingsActive = prevComPortSettings;
                                    }
                                    ensureNeededComPortSettings(prevComPortSettings);

                                    Thread.Sleep(250);
                                }
                                mecDriverFound = true;
                            }
                        }
                        catch { }
                    }

                    // Third and last attempt after a 500 ms pause; if it also fails, the local
                    // settings stay as they are.
                    if (!mecDriverFound)
                    {
                        Thread.Sleep(500);

                        try
                        {
                            bool doSwitch;
                            if (SendCmd0xE2(deviceEE31, prevComPortSettings, 0, 0xFE, ComPortChangeMode.AUTO, out doSwitch))
                            {
                                if (doSwitch)
                                {
                                    if (device != null)
                                    {
                                        device.ComPortSettingsActive = prevComPortSettings;
                                    }
                                    ensureNeededComPortSettings(prevComPortSettings);

                                    Thread.Sleep(250);
                                }
                                mecDriverFound = true;
                            }
                        }
                        catch { }
                    }
                }
            }

            // Reached when the command is unsupported or after a caught exception in the receive
            // loop; every other failure has already returned false.
            return false;
        }

        /// <summary>
        /// Sends the log command 0x25 with the single byte 0x02 to clear the stored datasets.
        /// Nothing is reported: an unsupported command, a thrown SendCmd (only logged) and a
        /// non-ACK reply all return silently. Only an ACK reply shorter than two bytes raises
        /// CommProtException.
        /// </summary>
        protected override void clearLogData(Device device)
        {
            DeviceEE31 deviceEE31 = device as DeviceEE31;
            if (null == deviceEE31)
            {
                return;
            }

            byte cmd = 0x25;
            byte[] data = null;
            EE31Result result = EE31Result.Invalid;

            #region check command supported (0x25)
            cmd = 0x25;
            if (deviceEE31.IsCmdSupported(cmd))
            {
                IList<byte> param = new List<byte>();
                param.Add(0x02);                                        // Dataset memory clear

                try
                {
                    result = SendCmd(device, cmd, param.ToArray(), device.BusAddr, out data);
                }
                catch (Exception ex)
                {
                    if (DiagnosticOutputsLevel > 0)
                    {
                        DiagnosticMsg("clearLogData/1", "Exception: " + ex.Message);
                    }
                }
                if (EE31Result.ACK == result)
                {
                    if (data.Length < 2)
                    {
                        throw new CommProtException(this, "exception.invalid.data.received", cmd, data);
                    }
                }
            }
            #endregion
        }

        /// <summary>
        /// Sends a 0x26 status query of three zero bytes under a temporary 750 ms timeout with one
        /// automatic retry. It answers true only when the reply has at least five bytes and bit 0
        /// of the flag word is set. Example: flags 0x05 give true and flags 0x04 give false.
        /// Failures and exceptions give false, and the shared timeouts are restored in finally.
        /// </summary>
        protected override bool hasEthernetModule(Device device)
        {
            DeviceEE31 deviceEE31 = device as DeviceEE31;
            if (null == deviceEE31)
            {
                return false;
            }

            byte cmd = 0x26;
            byte[] data = null;

            #region check command supported (0x26)
            if (deviceEE31.IsCmdSupported(cmd))
            {
                data = new byte[3];
                data[0] = 0x00;
                data[1] = 0x00;
                data[2] = 0x00;

                uint cmdTimeoutMSec = CmdTimeoutMSec;
                uint cmdTimeoutAutoRetries = CmdTimeoutAutoRetries;
                CmdTimeoutMSec = 750;
                CmdTimeoutAutoRetries = 1;
                try
                {
                    byte[] readBack;
                    if ((EE31Result.ACK == SendCmd(device, cmd, data, device.BusAddr, out readBack)) && readBack.Length >= 5)
                    {
                        int readBackIdx = 1;
                        // Byte 0 of the reply is skipped as the command echo. Bytes 1 to 4 form
                        // the flag word, in the byte order DeviceEE31 reports for this command.
                        uint flagsReadBack = ByteConverter.ToUInt32(readBack, readBackIdx, deviceEE31.IsReverseByteOrder(cmd)); readBackIdx += 4;
                        if (1 == (flagsReadBack & 0x01))
                        {
                            return true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (DiagnosticOutputsLevel > 0)
                    {
                        DiagnosticMsg("hasEthernetModule", "Exception: " + ex.Message);
                    }
                }
                finally
                {
                    CmdTimeoutMSec          = cmdTimeoutMSec;
                    CmdTimeoutAutoRetries = cmdTimeoutAutoRetries;
                }
            }
            #endregion

            return false;
        }

        /// <summary>
        /// Reads the stored Ethernet addresses in two 0x26 exchanges, each under a temporary 750 ms
        /// timeout with one retry. The first reads the flag word and keeps bit 2 (0x04); the second
        /// requests the stored settings and decodes the addresses. ec stays null on any failure.
        /// </summary>
        protected override bool getEthernetSettings(Device device, EthernetConfigurationKind kind, out EthernetConfiguration ec)
        {
            ec = null;

            DeviceEE31 deviceEE31 = device as DeviceEE31;
            if (null == deviceEE31)
            {
                return false;
            }

            byte cmd = 0x26;
            byte[] data = null;
            byte[] readBack;
            #region check command supported (0x26)

            // Stays false when the first query fails or throws, so the default request variant and
            // the returned Kind fall back to DHCP.
            bool isEthernetCommunicationModuleInstalled = false;
            if (deviceEE31.IsCmdSupported(cmd))
            {
                data = new byte[3];
                data[0] = 0x00;
                data[1] = 0x00;
                data[2] = 0x00;

                uint cmdTimeoutMSec = CmdTimeoutMSec;
                uint cmdTimeoutAutoRetries = CmdTimeoutAutoRetries;
                CmdTimeoutMSec = 750;
                CmdTimeoutAutoRetries = 1;
                try
                {
                    if ((EE31Result.ACK == SendCmd(device, cmd, data, device.BusAddr, out readBack)) && readBack.Length >= 5)
                    {
                        int readBackIdx = 1;
                        uint flagsReadBack = ByteConverter.ToUInt32(readBack, readBackIdx, deviceEE31.IsReverseByteOrder(cmd)); readBackIdx += 4;
                        if (4 == (flagsReadBack & 0x04))
                        {
                            isEthernetCommunicationModuleInstalled = true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (DiagnosticOutputsLevel > 0)
                    {
                        DiagnosticMsg("getEthernetSettings/1", "Exception: " + ex.Message);
                    }
                }
                finally
                {
                    CmdTimeoutMSec          = cmdTimeoutMSec;
                    CmdTimeoutAutoRetries = cmdTimeoutAutoRetries;
                }
            }
            #endregion

            if (deviceEE31.IsCmdSupported(cmd))
            {
                data = new byte[4];
                data[0] = 0x00;
                data[1] = 0x00;
                data[2] = 0x02;     // always(!) return stored settings
                // The fourth byte selects the DHCP (0x00) or Static (0x01) variant. For any other
                // kind it follows the bit 2 flag from the first query: 0x01 when set, 0x00
                // otherwise.
                switch (kind)
                {
                    case EthernetConfigurationKind.DHCP:    data[3] = 0x00;
                                        break;
                    case EthernetConfigurationKind.Static:  data[3] = 0x01;
                                        break;
                    default:
                        {
                            if (isEthernetCommunicationModuleInstalled) // before by DHCP, now rather by Static
                            {
                                data[3] = 0x01;
                            }
                            else
                            {
                                data[3] = 0x00;
                            }
                            break;
                        }
                }

                uint cmdTimeoutMSec = CmdTimeoutMSec;
                uint cmdTimeoutAutoRetries = CmdTimeoutAutoRetries;
                CmdTimeoutMSec = 750;
                CmdTimeoutAutoRetries = 1;
                try
                {
                    // A usable reply has at least 18 bytes: the command echo, one DHCP byte that
                    // is skipped, and four 4-byte addresses.
                    if ((EE31Result.ACK == SendCmd(device, cmd, data, device.BusAddr, out readBack)) && readBack.Length >= 18)
                    {
                        EthernetConfiguration ecTmp = new EthernetConfiguration();
                        int readBackIdx = 1;    // cmd echo
                        // Kind comes from the bit 2 flag of the first query, not from the
                        // requested kind or the skipped DHCP byte, so a request for DHCP can still
                        // return Static.
                        ecTmp.Kind = (isEthernetCommunicationModuleInstalled) ? EthernetConfigurationKind.Static : EthernetConfigurationKind.DHCP;
                        readBackIdx++;          // DHCP excluded (already part of 'Kind' interpretation for the later returned ec)
                        ecTmp.IPv4 = new byte[4];
                        // Each address arrives with its last array element first, so wire bytes a,
                        // b, c, d become {d, c, b, a}. setEthernetSettings writes them in the same
                        // reversed order, which keeps the two methods symmetric.
                        ecTmp.IPv4[3] = readBack[readBackIdx++];
                        ecTmp.IPv4[2] = readBack[readBackIdx++];
                        ecTmp.IPv4[1] = readBack[readBackIdx++];
                        ecTmp.IPv4[0] = readBack[readBackIdx++];
                        ecTmp.SubnetMask = new byte[4];
                        ecTmp.SubnetMask[3] = readBack[readBackIdx++];
                        ecTmp.SubnetMask[2] = readBack[readBackIdx++];
                        ecTmp.SubnetMask[1] = readBack[readBackIdx++];
                        ecTmp.SubnetMask[0] = readBack[readBackIdx++];
                        ecTmp.Gateway = new byte[4];
                        ecTmp.Gateway[3] = readBack[readBackIdx++];
                        ecTmp.Gateway[2] = readBack[readBackIdx++];
                        ecTmp.Gateway[1] = readBack[readBackIdx++];
                        ecTmp.Gateway[0] = readBack[readBackIdx++];
                        ecTmp.DNSServer = new byte[4];
                        ecTmp.DNSServer[3] = readBack[readBackIdx++];
                        ecTmp.DNSServer[2] = readBack[readBackIdx++];
                        ecTmp.DNSServer[1] = readBack[readBackIdx++];
                        ecTmp.DNSServer[0] = readBack[readBackIdx++];
                        ec = ecTmp;
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    if (DiagnosticOutputsLevel > 0)
                    {
                        DiagnosticMsg("getEthernetSettings/2", "Exception: " + ex.Message);
                    }
                }
                finally
                {
                    CmdTimeoutMSec          = cmdTimeoutMSec;
                    CmdTimeoutAutoRetries = cmdTimeoutAutoRetries;
                }
            }
            
            return false;
        }

        /// <summary>
        /// Writes stored Ethernet settings with 0x26: SET mode 0x01, then 0x00, 0x02 and 0x00, then
        /// each address with index 3 first, matching how getEthernetSettings reads them. The reply
        /// is not checked, and exceptions are only logged.
        /// </summary>
        protected override void setEthernetSettings(Device device, EthernetConfiguration ec)
        {
            DeviceEE31 deviceEE31 = device as DeviceEE31;
            if (null == deviceEE31)
            {
                return;
            }

            byte cmd = 0x26;

            #region check command supported (0x26)
            if (deviceEE31.IsCmdSupported(cmd))
            {
                IList<byte> param = new List<byte>();
                param.Add(0x01);        // 0x01 = SET mode
                param.Add(0x00);
                param.Add(0x02);        // DYNAMIC read := 0x03 // STORED read := 0x02
                param.Add(0x00);
                // An address that is null or shorter than four bytes is left out, so the addresses
                // after it move up by four bytes in the frame.
                if (null != ec.IPv4)
                {
                    if (ec.IPv4.Length >= 4)
                    {
                        param.Add(ec.IPv4[3]);
                        param.Add(ec.IPv4[2]);
                        param.Add(ec.IPv4[1]);
                        param.Add(ec.IPv4[0]);
                    }
                }
                if (null != ec.SubnetMask)
                {
                    if (ec.SubnetMask.Length >= 4)
                    {
                        param.Add(ec.SubnetMask[3]);
                        param.Add(ec.SubnetMask[2]);
                        param.Add(ec.SubnetMask[1]);
                        param.Add(ec.SubnetMask[0]);
                    }
                }
                if (null != ec.Gateway)
                {
                    if (ec.Gateway.Length >= 4)
                    {
                        param.Add(ec.Gateway[3]);
                        param.Add(ec.Gateway[2]);
                        param.Add(ec.Gateway[1]);
                        param.Add(ec.Gateway[0]);
                    }
                }
                if (null != ec.DNSServer)
                {
                    if (ec.DNSServer.Length >= 4)
                    {
                        param.Add(ec.DNSServer[3]);
                        param.Add(ec.DNSServer[2]);
                        param.Add(ec.DNSServer[1]);
                        param.Add(ec.DNSServer[0]);
                    }
                }

                // Same temporary 750 ms timeout and single retry as the reads, restored in
                // finally.
                uint cmdTimeoutMSec = CmdTimeoutMSec;
                uint cmdTimeoutAutoRetries = CmdTimeoutAutoRetries;
                CmdTimeoutMSec = 750;
                CmdTimeoutAutoRetries = 1;
                try
                {
                    SendCmd(device, cmd, param.ToArray(), device.BusAddr);
                }
                catch (Exception ex)
                {
                    if (DiagnosticOutputsLevel > 0)
                    {
                        DiagnosticMsg("setEthernetSettings", "Exception: " + ex.Message);
                    }
                }
                finally
                {
                    CmdTimeoutMSec          = cmdTimeoutMSec;
                    CmdTimeoutAutoRetries = cmdTimeoutAutoRetries;
                }
            }
            #endregion
        }


        /// <summary>
        /// Reads one mode byte with 0xD5 {0x00, mode index}. The reply needs at least four bytes,
        /// its third byte must match the data type EE31ModeConfig gives for the index, and the
        /// fourth byte becomes modeValue. Invalid replies throw CommProtException inside the try,
        /// so they are logged and end as false like a non-ACK, with modeValue left at 0.
        /// </summary>
        protected override bool getModeConfiguration(Device device, EE31ModeConfig.Index modeIdx, out byte modeValue)
        {
            modeValue = 0;

            DeviceEE31 deviceEE31 = device as DeviceEE31;
            if (null == deviceEE31)
            {
                return false;
            }

            byte cmd = 0xD5;
            #region check command supported (0xD5)
            if (deviceEE31.IsCmdSupported(cmd))
            {
                try
                {
                    byte[] data;
                    byte[] param = new byte[2];
                    param[0] = 0x00;
                    param[1] = (byte)modeIdx;
                    if (EE31Result.ACK == SendCmd(device, cmd, param, device.BusAddr, out data))
                    {
                        if (data.Length < 4)
                        {
                            throw new CommProtException(this, "exception.invalid.data.received", cmd, data);
                        }
                        if (data[2] != EE31ModeConfig.GetDataType(modeIdx))
                        {
                            throw new CommProtException(this, "exception.invalid.data.received", cmd, data);
                        }
                        modeValue = data[3];
                    }
                    else
                    {
                        return false;
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    if (DiagnosticOutputsLevel > 0)
                    {
                        DiagnosticMsg("getModeConfiguration", "Exception: " + ex.Message);
                    }
                }
            }
            #endregion
            return false;
        }

        /// <summary>
        /// Writes one mode byte with 0xD5 {0x01, index, data type, value}.
        /// CheckForUnsupportedCmdResponse sees the raw result and reply first, and only an ACK
        /// returns true. Unlike the getter, this method logs exceptions and then rethrows them to
        /// the caller.
        /// </summary>
        protected override bool setModeConfiguration(Device device, EE31ModeConfig.Index modeIdx, byte modeValue)
        {
            byte cmd = 0xD5;
            DeviceEE31 deviceEE31 = device as DeviceEE31;
            if (null == deviceEE31)
            {
                return false;
            }
            if (deviceEE31.IsCmdSupported(cmd))
            {
                try
                {
                    byte[] data;
                    byte[] param = new byte[]
                    {
                        0x01,
                        (byte)modeIdx,
                        EE31ModeConfig.GetDataType(modeIdx),
                        modeValue
                    };
                    EE31Result result = SendCmd(device, cmd, param, device.BusAddr, out data);
                    CheckForUnsupportedCmdResponse(device, cmd, result, data, false);
                    if (result != EE31Result.ACK)
                    {
                        return false;
                    }
                    return result == EE31Result.ACK;
                }
                catch (Exception ex)
                {
                    if (DiagnosticOutputsLevel > 0)
                    {
                        DiagnosticMsg("setModeConfiguration", "Exception: " + ex.Message);
                    }
                    throw;
                }
            }
            else
            {
                return false;
            }
        }



        /// <summary>
        /// Writes a process parameter with 0xEB: 0x01 for write, then class, category, number and
        /// ID through ByteConverter, then paramData byte by byte. A thrown SendCmd is logged and
        /// leaves result Invalid, so every outcome other than ACK ends in CommProtException. A
        /// command missing from the device's table returns silently.
        /// </summary>
        protected override void setProcessParameter(Device device, ushort paramClass, ushort paramCat, byte paramNr, uint paramId, byte[] paramData)
        {
            DeviceEE31 deviceEE31 = device as DeviceEE31;
            if (null == deviceEE31)
            {
                return;
            }

            byte cmd = 0xEB;
            byte[] data = null;
            EE31Result result = EE31Result.Invalid;

            #region check command supported (0xEB)
            cmd = 0xEB;
            if (deviceEE31.IsCmdSupported(cmd))
            {
                IList<byte> param = null;

                param = new List<byte>();
                param.Add(0x01);                                    // Write

                ByteConverter.AppendToList(paramClass, param);        // Parameter class
                ByteConverter.AppendToList(paramCat, param);          // Parameter category
                ByteConverter.AppendToList(paramNr, param);           // Parameter number
                ByteConverter.AppendToList(paramId, param);           // Parameter ID

                // Payload
                foreach (var b in paramData)
                {
                    ByteConverter.AppendToList(b, param);
                }

                try
                {
                    result = SendCmd(device, cmd, param.ToArray(), device.BusAddr, out data);
                }
                catch (Exception ex)
                {
                    if (DiagnosticOutputsLevel > 0)
                    {
                        DiagnosticMsg("setConstantValueOutput", "Exception: " + ex.Message);
                    }
                }
                if (EE31Result.ACK != result)
                {
                    throw new CommProtException(this, "exception.NAK.received", cmd, data);
                }
            }
            #endregion
        }

        /// <summary>
        /// Reads a process parameter. paramData receives the reply without its echo byte. The
        /// method returns true even when the command is unsupported, and false when the read
        /// fails or is not acknowledged; paramData then stays empty, so callers must check its length.
        /// </summary>
        protected override bool getProcessParameter(Device device, ushort paramClass, ushort paramCat, byte paramNr, uint paramId, out byte[] paramData)
        {
            // An empty array rather than null, so paramData.Length can be read on every return
            // path.
            paramData = new byte[0];

            DeviceEE31 deviceEE31 = device as DeviceEE31;
            if (null == deviceEE31)
            {
                return false;
            }

            byte cmd = 0xEB;
            byte[] data = null;
            byte[] readBack = null;
            EE31Result result = EE31Result.Invalid;

            #region check command supported (0xEB)
            cmd = 0xEB;
            if (deviceEE31.IsCmdSupported(cmd))
            {
                // Fixed 10-byte read request: 0x00 for read, class copied at offset 1, category at
                // 3, number at 5 and ID at 6.
                data = null;
                data = new byte[10];
                data[0] = 0x00;                                 // Read
                ByteConverter.CopyToArray(paramClass, data, 1); // Parameter class
                ByteConverter.CopyToArray(paramCat, data, 3);   // Parameter category
                ByteConverter.CopyToArray((short)paramNr, data, 5);    // Parameter number
                ByteConverter.CopyToArray(paramId, data, 6);    // Parameter ID

                try
                {
                    result = SendCmd(device, cmd, data, device.BusAddr, out readBack);
                }
                catch (Exception ex)
                {
                    if (DiagnosticOutputsLevel > 0)
                    {
                        DiagnosticMsg("getProcessParameter", "Exception: " + ex.Message);
                    }
                }
                // A short ACK reply throws CommProtException outside the try, so that exception
                // reaches the caller instead of being logged.
                if (EE31Result.ACK == result)
                {
                    if (readBack.Length < 2)
                    {
                        throw new CommProtException(this, "exception.invalid.data.received", cmd, readBack);
                    }
                    // The echo byte is dropped. Example: a 5-byte reply yields 4 bytes of
                    // parameter data.
                    paramData = new byte[readBack.Length - 1];
                    Array.Copy(readBack, 1, paramData, 0, paramData.Length);
                }
                else
                {
                    return false;
                }
            }
            #endregion
            return true;
        }

        /// <summary>
        /// Copies the float's four bytes in the platform's byte order, as BitConverter produces
        /// them, into param from paramIdx. param must have room for four bytes from that index, or
        /// Array.Copy throws.
        /// </summary>
        protected void Float2ByteArray(float value, byte[] param, int paramIdx)
        {
            byte[] data = BitConverter.GetBytes(value);
            if (4 != data.Length)
            {
                throw new ArgumentException("float must have 4 bytes!");
            }
            Array.Copy(data, 0, param, paramIdx, data.Length);
        }


        /// <summary>
        /// Wire size of a coded data type, used by ByteArray2CodedDataType to check buffer length.
        /// Types not listed, including BYTE 0x06 and BOOLEAN 0x07, give 0.
        /// </summary>
        protected int CodedDataTypeSize(int dataType)
        {
            switch (dataType)
            {
                case 0x01: // float     4 bytes	Any valid floating point number (32-bit)
                case 0x02: // INT       4 bytes	Signed integer (32-bit)
                case 0x03: // LONG      4 bytes	Unsigned integer (32-bit)
                    return 4;

                case 0x04: // INTEGER   2 bytes	Signed integer (16-bit)
                case 0x05: // SHORT     2 bytes	Unsigned integer (16-bit)
                    return 2;

                // The auto recovery / automatic mode types of EE31Commands.cs: BIT_FIELD_8 is one
                // byte of flags, SHORT_TIME a duration in seconds as unsigned 16-bit, QUADWORD_TIME
                // a duration in seconds as unsigned 32-bit (a quad word of bytes).
                case (int)CodedDataType.BIT_FIELD_8:
                    return 1;
                case (int)CodedDataType.SHORT_TIME:
                    return 2;
                case (int)CodedDataType.QUADWORD_TIME:
                    return 4;
            }
            return 0;
        }
        /// <summary>
        /// Encodes value with BitConverter, so the bytes follow the platform's byte order. Integral
        /// casts drop the fraction, so 3.7 as INT 0x02 becomes 3. Types without a case, including
        /// BIT_FIELD_8, return false with buffer left null.
        /// </summary>
        protected bool CodedDataType2ByteArray(int dataType, double value, out byte[] buffer)
        {
            buffer = null;
            switch (dataType)
            {
                case 0x01: // float     4 bytes	Any valid floating point number (32-bit)
                    buffer = BitConverter.GetBytes((float)value);
                    return true;
                case 0x02: // INT       4 bytes	Signed integer (32-bit)
                    buffer = BitConverter.GetBytes((Int32)value);
                    return true;
                case 0x03: // LONG      4 bytes	Unsigned integer (32-bit)
                    buffer = BitConverter.GetBytes((UInt32)value);
                    return true;
                case 0x04: // INTEGER   2 bytes	Signed integer (16-bit)
                    buffer = BitConverter.GetBytes((Int16)value);
                    return true;
                case 0x05: // SHORT     2 bytes	Unsigned integer (16-bit)
                    buffer = BitConverter.GetBytes((UInt16)value);
                    return true;
                case 0x06: // BYTE      1 byte	Unsigned byte, value between 0..255
                case 0x07: // BOOLEAN   1 byte	0 = False, 1 = True
                    buffer = BitConverter.GetBytes((Int16)((byte)value));   // 2 bytes for port compatibility
                    return true;
                case (int)CodedDataType.SHORT_TIME:
                    buffer = BitConverter.GetBytes((UInt16)value);
                    return true;
                case (int)CodedDataType.QUADWORD_TIME:
                    buffer = BitConverter.GetBytes((UInt32)value);
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Decodes one value at startIdx using the same type codes. value stays NaN when the buffer
        /// is null, too short for CodedDataTypeSize, or the type is unknown. Example: type 0x05
        /// with bytes 0x34, 0x12 on a little-endian platform gives 0x1234 = 4660.
        /// </summary>
        protected bool ByteArray2CodedDataType(int dataType, byte[] buffer, int startIdx, out double value)
        {
            value = double.NaN;
            if (null == buffer)
            {
                return false;
            }
            if (buffer.Length < startIdx + CodedDataTypeSize(dataType))
            {
                return false;
            }
            switch (dataType)
            {
                case 0x01: // float     4 bytes	Any valid floating point number (32-bit)
                    value = BitConverter.ToSingle(buffer, startIdx);
                    return true;
                case 0x02: // INT       4 bytes	Signed integer (32-bit)
                    value = (double)BitConverter.ToInt32(buffer, startIdx);
                    return true;
                case 0x03: // LONG      4 bytes	Unsigned integer (32-bit)
                    value = (double)BitConverter.ToUInt32(buffer, startIdx);
                    return true;
                case 0x04: // INTEGER   2 bytes	Signed integer (16-bit)
                    value = (double)BitConverter.ToInt16(buffer, startIdx);
                    return true;
                case 0x05: // SHORT     2 bytes	Unsigned integer (16-bit)
                    value = (double)BitConverter.ToUInt16(buffer, startIdx);
                    return true;
                case 0x06: // BYTE      1 byte	Unsigned byte, value between 0..255
                case 0x07: // BOOLEAN   1 byte	0 = False, 1 = True
                    value = (double)buffer[startIdx];
                    return true;
                case (int)CodedDataType.BIT_FIELD_8:
                    value = (double)buffer[startIdx];
                    return true;
                case (int)CodedDataType.SHORT_TIME:
                    value = (double)BitConverter.ToUInt16(buffer, startIdx);
                    return true;
                case (int)CodedDataType.QUADWORD_TIME:
                    value = (double)BitConverter.ToUInt32(buffer, startIdx);
                    return true;
            }
            return false;
        }


        /// <summary>
        /// Maps an output order code to a range and type. Codes 0x01 to 0x03 give 0..1, 0..5 and
        /// 0..10 but leave the type None; 0x05 and 0x06 give 0..20 and 4..20 in mA. Unknown codes
        /// keep NaN bounds and None, yet the method still returns true, so callers must test the
        /// bounds.
        /// </summary>
        protected bool DecodePhysOutputOrderCode(byte physOutOrderCode, out PhysOutputType physType, out float physRangeMin, out float physRangeMax)
        {
            physType = PhysOutputType.None;
            physRangeMin = float.NaN;
            physRangeMax = float.NaN;

            switch (physOutOrderCode)
            {
                case 0x01:
                    physRangeMin = 0.0f;
                    physRangeMax = 1.0f;
                    break;
                case 0x02:
                    physRangeMin = 0.0f;
                    physRangeMax = 5.0f;
                    break;
                case 0x03:
                    physRangeMin = 0.0f;
                    physRangeMax = 10.0f;
                    break;
                case 0x05:
                    physRangeMin = 0.0f;
                    physRangeMax = 20.0f;
                    physType = PhysOutputType.mA;
                    break;
                case 0x06:
                    physRangeMin = 4.0f;
                    physRangeMax = 20.0f;
                    physType = PhysOutputType.mA;
                    break;
            }

            return true;
        }


        /// <summary>
        /// Splits the text at commas and drops empty fields before counting. The first field goes
        /// to Device.BuildFirmwareVersionCoded and the second must parse as a byte; later fields
        /// are ignored. Example: a second field 55 gives outputValue 55, while 300 fails byte
        /// parsing and returns false with fwRev already set.
        /// </summary>
        private bool GetHeatOutputUpdateData(string xmlData, out uint fwRev, out byte outputValue)
        {
            fwRev = 0;
            outputValue = 0;
            string[] split = xmlData.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
            if (split.Length < 2)
            {
                return false;
            }
            fwRev = Device.BuildFirmwareVersionCoded(split[0]);
            return byte.TryParse(split[1], out outputValue);
        }


        /// <summary>
        /// Checks connectivity, i.e. communication interface up and running and at least one dev's response received.
        /// </summary>
        /// <returns>true := OK, false := otherwise</returns>
        protected override bool isConnected()
        {
            // Here, connected means a port object exists and the current settings equal the needed
            // ones. After the needed settings change, this returns false until the current
            // settings match them again.
            if (null == serPort)
            {
                return false;
            }
            if (!this.CurrentComPortSettings.Equals(this.NeededComPortSettings))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Initializes communication hardware like Com/USB and TCP/IP.
        /// </summary>
        /// <returns>true := success, false := otherwise.</returns>
        protected override bool initializeCommunication()
        {
            if (DiagnosticOutputsLevel > 1)
            {
                DiagnosticMsg("initializeCommunication", "Enter");
            }

            {
                // Any existing connection is terminated before a new SerialPort is built.
                terminateCommunication();

                try
                {
                    // Creation and opening run under __lock_serPort. _isPortInUse is cleared first
                    // and set again only when opening fails with UnauthorizedAccessException.
                    lock (__lock_serPort)
                    {
                        _isPortInUse = false;

                        // The needed settings become the current ones before opening. If Open then
                        // fails, the catch path sets serPort to null, which still makes
                        // isConnected return false.
                        CurrentComPortSettings = NeededComPortSettings;

                        serPort = new System.IO.Ports.SerialPort(RegisteredPort,
                                                                 CurrentComPortSettings.Baudrate,
                                                                 CurrentComPortSettings.Parity,
                                                                 CurrentComPortSettings.Databits,
                                                                 CurrentComPortSettings.Stopbits);

                        serPort.Handshake       = CurrentComPortSettings.Handshake;
                        // A zero timeout means not configured, and the SerialPort keeps its
                        // default for that direction.
                        if (0 != CurrentComPortSettings.TxTimeoutMSec)
                        {
                            serPort.WriteTimeout    = (int)CurrentComPortSettings.TxTimeoutMSec;
                        }
                        if (0 != CurrentComPortSettings.RxTimeoutMSec)
                        {
                            serPort.ReadTimeout     = (int)CurrentComPortSettings.RxTimeoutMSec;
                        }
                        // DTR and RTS are raised, and 200 ms pass before Open.
                        serPort.DtrEnable = true;
                        serPort.RtsEnable = true;
                        Thread.Sleep(200);
                        serPort.Open();

                        // The last transmit time starts at the moment the port was opened.
                        timestampLastTx = DateTime.UtcNow;
                    }
                    if (DiagnosticOutputsLevel > 1)
                    {
                        DiagnosticMsg("initializeCommunication", "Leave (success)");
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    lock (__lock_serPort)
                    {
                        if (null != serPort)
                        {
                            // SerialPort.Open raises UnauthorizedAccessException when access to
                            // the port is denied, so that case marks the port as in use. Close and
                            // Dispose each have their own try, so one failing does not skip the
                            // other, and serPort ends up null either way.
                            if (ex is UnauthorizedAccessException)
                            {
                                _isPortInUse = true;
                            }

                            try
                            {
                                serPort.Close();
                            }
                            catch (Exception exClosing)
                            {
                                if (DiagnosticOutputsLevel > 0)
                                {
                                    DiagnosticMsg("initializeCommunication", "Exception @ Close: " + exClosing.Message);
                                }
                            }
                            try
                            {
                                serPort.Dispose();
                            }
                            catch (Exception exDisposing)
                            {
                                if (DiagnosticOutputsLevel > 0)
                                {
                                    DiagnosticMsg("initializeCommunication", "Exception @ Dispose: " + exDisposing.Message);
                                }
                            }
                        
                            serPort = null;
                        }
                    }
                    if (DiagnosticOutputsLevel > 1)
                    {
                        DiagnosticMsg("initializeCommunication", "Leave (failed)");
                    }
                    return false;
                }
            }
        }

        #endregion
    }
}
