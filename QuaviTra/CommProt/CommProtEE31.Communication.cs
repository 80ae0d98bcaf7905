using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO.Ports;
using System.Threading;

using QuaviTra.DataTypeConverter;
using NLog;
using QuaviTra.CRC;

namespace QuaviTra.CommProt
{
    /// <summary>
    /// Class defines Protocol EE31 and 
    /// and wraps all related functionality.
    /// </summary>
    public partial class CommProtEE31 : ACommProtBase
    {
        #region own: private objects for lock

        /// <summary>
        /// Closes and disposes the port under the port lock and sets it to null, so the next
        /// EnsureConnection opens it again. Close and Dispose errors are only logged so the field
        /// is always cleared.
        /// </summary>
        protected override void terminateCommunication()
        {
            lock (__lock_serPort)
            {
                if (null == serPort)
                {
                    return;
                }

                if (DiagnosticOutputsLevel > 1) { DiagnosticMsg("terminateCommunication", $"Enter");  }

                try
                {
                    // Finalizers of the port and its stream are suppressed before closing.
                    System.GC.SuppressFinalize(serPort.BaseStream);
                    System.GC.SuppressFinalize(serPort);
                    serPort.Close();
                }
                catch (Exception ex) { if (DiagnosticOutputsLevel > 0) { DiagnosticMsg("terminateCommunication", $"Exception @ Close: {ex.Message}"); } }
                try { serPort.Dispose(); } catch (Exception ex) { if (DiagnosticOutputsLevel > 0) { DiagnosticMsg("terminateCommunication", $"Exception @ Dispose: {ex.Message}"); } }

                serPort = null; 

                if (DiagnosticOutputsLevel > 1) { DiagnosticMsg("terminateCommunication", $"Leave (disposed)"); }
            }
        }
        #endregion own: private objects for lock

        #region own: PerformAutoDetection

        /// <summary>
        /// Marks curCmd as unsupported on the device and returns true when the result is Invalid,
        /// or a NAK with code 0xFE, or a NAK with 0xFC unless ignoreInvalidParamsResponse is set.
        /// Returns false for devices that are not DeviceEE31. For a NAK, response must not be null.
        /// </summary>
        public bool CheckForUnsupportedCmdResponse(Device device, byte curCmd, EE31Result result, byte[] response, bool ignoreInvalidParamsResponse = false)
        {
            var devEE31 = device as DeviceEE31;

            if (null == devEE31)
            {
                return false;
            }

            if (EE31Result.Invalid == result)
            {
                devEE31.SetCmdUnsupported(curCmd, SettingSource.AutoDetect);
                return true;
            }
            else if ((EE31Result.NAK == result) && (response.Length >= 1))
            {
                if (0xFE == response[0])
                {
                    devEE31.SetCmdUnsupported(curCmd, SettingSource.AutoDetect);
                    return true;
                }
                else if (!ignoreInvalidParamsResponse && (0xFC == response[0]))
                {
                    devEE31.SetCmdUnsupported(curCmd, SettingSource.AutoDetect);
                    return true;
                }
            }

            return false;
        }
        
        /// <summary>
        /// Send a EE31 command and wait for response or throw timeout
        /// 
        /// Warning: Not thread-safe, please use with lock object (e.g. _confDevice)
        /// or use remote service class (= thread-safe)
        /// </summary>
        /// <param name="cmd">Command to be sent</param>
        /// <param name="param">Parameter buffer</param>
        /// <returns>EE31Result enum result of response</returns>
        public EE31Result SendCmd(Device device, byte cmd, byte[] param)
        {
            byte[] response;
            return SendCmd(device, cmd, param, out response);
        }
        /// <summary>
        /// Send a EE31 command via a wireless communication to a specified bus address 
        /// and wait for response or throw timeout
        /// 
        /// Warning: Not thread-safe, please use with lock object (e.g. _confDevice)
        /// or use remote service class (= thread-safe)
        /// </summary>
        /// <param name="cmd">Command to be sent</param>
        /// <param name="param">Parameter buffer</param>
        /// <param name="busAddr">wireless bus address</param>
        /// <returns>EE31Result enum result of response</returns>
        public EE31Result SendCmd(Device device, byte cmd, byte[] param, int busAddr)
        {
            byte[] response;
            return SendCmd(device, cmd, param, busAddr, out response);
        }

        /// <summary>
        /// Send a EE31 command and wait for response or throw timeout
        /// 
        /// Warning: Not thread-safe, please use with lock object (e.g. _confDevice)
        /// or use remote service class (= thread-safe)
        /// </summary>
        /// <param name="cmd">Command to be sent</param>
        /// <param name="param">Parameter buffer</param>
        /// <param name="response">(out) response reference</param>
        /// <returns>EE31Result enum result of response</returns>
        public EE31Result SendCmd(Device device, byte cmd, byte[] param, out byte[] response)
        {
            // Bus address 0 adds no address prefix unless IncludeNetworkAddress is set.
            return SendCmd(device, cmd, param, 0, out response);
        }
        /// <summary>
        /// Send a EE31 command via a wireless communication to a specified bus address 
        /// and wait for response or throw timeout
        /// 
        /// Warning: Not thread-safe, please use with lock object (e.g. _confDevice)
        /// or use remote service class (= thread-safe)
        /// </summary>
        /// <param name="cmd">Command to be sent</param>
        /// <param name="param">Parameter buffer</param>
        /// <param name="busAddr">wireless bus address</param>
        /// <param name="response">(out) response reference</param>
        /// <returns>EE31Result enum result of response</returns>
        public EE31Result SendCmd(Device device, byte cmd, byte[] param, int busAddr, out byte[] response)
        {
            int rxBusAddr;
            return SendCmd(device, cmd, param, busAddr, out response, out rxBusAddr);
        }

        /// <summary>
        /// Send a EE31 command via a wireless communication to a specified bus address 
        /// with raw data appended after the frame and wait for response or throw timeout
        /// 
        /// Warning: Not thread-safe, please use with lock object (e.g. _confDevice)
        /// or use remote service class (= thread-safe)
        /// </summary>
        /// <param name="cmd">Command to be sent</param>
        /// <param name="param">Parameter buffer</param>
        /// <param name="busAddr">wireless bus address</param>
        /// <param name="response">(out) response reference</param>
        /// <param name="rawDataToTx">raw data appended after frame</param>
        /// <returns>EE31Result enum result of response</returns>
        public EE31Result SendCmd(Device device, byte cmd, byte[] param, int busAddr, out byte[] response, byte[] rawDataToTx)
        {
            int rxBusAddr;
            return SendCmd(device, cmd, param, busAddr, out response, out rxBusAddr, rawDataToTx);
        }

        /// <summary>
        /// Send a EE31 command and wait for response or throw timeout
        /// 
        /// Warning: Not thread-safe, please use with lock object (e.g. _confDevice)
        /// or use remote service class (= thread-safe)
        /// </summary>
        /// <param name="cmd">Command to be sent</param>
        /// <param name="param">Parameter buffer</param>
        /// <param name="response">(out) response reference</param>
        /// <param name="rawDataToTx">raw data appended after frame (required by command 0x50)</param>
        /// <returns>EE31Result enum result of response</returns>
        public EE31Result SendCmd(Device device, byte cmd, byte[] param, int busAddr, 
            out byte[] response, out int rxBusAddr, byte[] rawDataToTx = null)
        {
            response = null;
            rxBusAddr = 0;

            IList<EE31CmdResponseData> responses;
            SendCmdMultiResponse(device, cmd, param, busAddr, false, false, out responses, rawDataToTx);
            if (responses.Count > 0)
            {
                response = responses[0].Response;
                rxBusAddr = responses[0].RxBusAddr;
                return responses[0].Result;
            }
            return EE31Result.Invalid;
        }

        /// <summary>
        /// Broadcasts discovery request 0x52 with a 10-byte payload plus CRC16 and gathers every
        /// reply within the timeout. A NAK with code 0xFC means the device does not accept those
        /// parameters, so 0x52 is resent without parameters and without CRC, and only a single
        /// reply is expected.
        /// </summary>
        private void SendTransmitterDiscoveryPacket(int txBusAddr, byte numberOfTimeslices, byte switchToProtocol, out IList<EE31CmdResponseData> responses)
        {
            // EE31_TRANSMITTER_DISCOVERY_PACKETSTATE_REQUEST (0x52)
            var data = new byte[10];
            // accepted interfaces (0x0000 = wireless rx/tx)
            data[0] = 0;
            data[1] = 0;
            // magic bytes
            { data[2] = 0xAC; data[3] = 0xEB; }
            // DiscoveryID
            data[4] = (byte)(QuaviTra.CommProt.ACommProtBase.CurrentDiscoveryId & 0xFF);
            data[5] = (byte)((QuaviTra.CommProt.ACommProtBase.CurrentDiscoveryId >> 8) & 0xFF);
            // number of timeslices
            data[6] = numberOfTimeslices;
            // switchToProtocol
            data[7] = switchToProtocol;
            // magic bytes
            { data[8] = 0xBE; data[9] = 0xCA; }


            SendCmdMultiResponse(null, 0x52, data, txBusAddr, true, true, out responses);

            if (responses != null && responses.Count >= 1)
            {
                if (EE31Result.NAK == responses[0].Result)
                {
                    if ((responses[0].Response != null) && (responses[0].Response.Length >= 1))
                    {
                        if (responses[0].Response[0] == 0xFC)
                        {
                            // resend command for old devices (without network interface)
                            SendCmdMultiResponse(null, 0x52, null, txBusAddr, false, false, out responses);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Acknowledges a discovered device with cmd 0x3F. It sends and returns without listening:
        /// timeout 0 and no retries, so SendCmdMultiResponse returns with no responses instead of
        /// throwing. Any exception is only logged.
        /// </summary>
        private void SendTransmitterDiscoveryACK(Device device)
        {
            // EE31_TRANSMITTER_DISCOVERY_PACKETSTATE_REQUEST (0x3F)

            if (null == device)
            {
                return;
            }

            var data = new byte[10];
            // accepted interfaces (0x0000 = wireless rx/tx)
            data[0] = 0;
            data[1] = 0;
            // magic bytes
            { data[2] = 0xAC; data[3] = 0xEB; }
            // DiscoveryID
            data[4] = (byte)(QuaviTra.CommProt.ACommProtBase.CurrentDiscoveryId & 0xFF);
            data[5] = (byte)((QuaviTra.CommProt.ACommProtBase.CurrentDiscoveryId >> 8) & 0xFF);
            // ACK data
            { data[6] = 0xAB; data[7] = 0xCD; }
            // magic bytes
            { data[8] = 0xBE; data[9] = 0xCA; }

            IList<EE31CmdResponseData> responses = null;

            // do transmission with low timeouts without waiting for responses, errors are clearly ignored
            uint old_CmdTimeoutMSec = CmdTimeoutMSec;
            uint old_CmdTimeoutAutoRetries = CmdTimeoutAutoRetries;
            this.CmdTimeoutMSec = 0;
            this.CmdTimeoutAutoRetries = 0;
            try
            {
                SendCmdMultiResponse(null, 0x3F, data, device.BusAddr, true, false, out responses);
                return; // success                
            }
            catch (Exception ex)
            {
                // errors are clearly expected due to simple specification of wireless receiver product
                if (DiagnosticOutputsLevel > 0) { DiagnosticMsg("SendTransmitterDiscoveryACK", $"Exception: {ex.Message}"); }
                return;
            }
            finally
            {
                this.CmdTimeoutMSec = old_CmdTimeoutMSec;
                this.CmdTimeoutAutoRetries = old_CmdTimeoutAutoRetries;
            }
        }

        /// <summary>
        /// Builds one EE31 frame, sends it, and collects decoded replies until CmdTimeoutMSec
        /// expires or, when multiResponsesExpected is false, the first reply. Retries the whole
        /// send CmdTimeoutAutoRetries times when nothing arrived. Throws TimeoutException when no
        /// reply was received, except when CmdTimeoutMSec is 0, where an empty list is a normal
        /// result.
        /// </summary>
        public void SendCmdMultiResponse(Device device, byte cmd, byte[] param, int busAddr, bool addCrc16ToParams, 
            bool multiResponsesExpected, out IList<EE31CmdResponseData> responses, byte[] rawDataToTx = null)
        {
            lock (__lock_SendCmdMultiResponse)
            {
                responses = new List<EE31CmdResponseData>();

                // get port (if available)
                var serialPortName = RegisteredPort;
                // get port from device (fallback)
                if (String.IsNullOrWhiteSpace(serialPortName) && (null != device))
                {
                    serialPortName = device.Port;
                }

                // open com port
                EnsureConnection(serialPortName);

                // build commmand

                // composition of command frame sent from PC host
                IList<byte> data = new List<byte>();
                byte checksum;
                byte[] tempArr;

                // EE31 - supports network address transmissions
                if (IncludeNetworkAddress || (0 != busAddr))
                {
                    tempArr = BitConverter.GetBytes((UInt16)busAddr);
                    if (2 != tempArr.Length)
                    {
                        throw new ArgumentException("UInt16 must have 2 bytes!");
                    }

                    data.Add(tempArr[0]);
                    data.Add(tempArr[1]);
                }

                data.Add(cmd);
                if (null != param)
                {
                    // With addCrc16ToParams the length byte covers the parameters plus the two
                    // CRC16 bytes appended after them. The length is cast to byte, so parameters
                    // of 254 or more bytes with CRC would wrap.
                    if (addCrc16ToParams)
                    {
                        data.Add((byte)(param.Length + 2));
                    }
                    else
                    {
                        data.Add((byte)param.Length);
                    }
                }
                else
                {
                    if (addCrc16ToParams)
                    {
                        data.Add((byte)2);
                    }
                    else
                    {
                        data.Add((byte)0);
                    }
                }

                if (null != param)
                {
                    foreach (byte b in param)
                    {
                        data.Add(b);
                    }
                }

                if (addCrc16ToParams)
                {
                    // The CRC16 covers everything built so far, address, cmd and length included,
                    // and must be computed before the additive checksum, which then also covers
                    // the CRC bytes.
                    tempArr = BitConverter.GetBytes(CRC16_Modbus.GetCRC16(data.ToArray(), data.Count));
                    if (2 != tempArr.Length)
                    {
                        throw new ArgumentException("UInt16 must have 2 bytes!");
                    }

                    data.Add(tempArr[0]);
                    data.Add(tempArr[1]);
                }

                // Trailing byte is the 8-bit wrapping sum of all previous bytes;
                // TryDecodeEE31Frame checks replies the same way.
                checksum = 0;
                foreach (byte b in data)
                {
                    checksum += b;
                }
                data.Add(checksum);

                lock (__lock_serPort)
                {
                    if (null == this.serPort)
                    {
                        if (DiagnosticOutputsLevel > 1)
                        {
                            DiagnosticMsg("SendCmdMultiResponse", $"FATAL: serPort is null!!!");
                        }
                        return;
                    }
                    uint CmdTimeoutAutoRetriesTmp = CmdTimeoutAutoRetries;

                    // One pass per attempt: wait out the gap, send, drain the output buffer, then
                    // listen. The outer loop exits when any response was collected or the retries
                    // are used up.
                    while (true)
                    {
                        DateTime start = DateTime.UtcNow;

                        // force a minimum pause between last transmission and current transmission
                        // otherwise do-while-loop for not receiving any echo data will continue too early
                        while ((DateTime.UtcNow.Subtract(timestampLastTx)).TotalMilliseconds < 50)
                        {
                            if (DiagnosticOutputsLevel > 1)
                            {
                                DiagnosticMsg("SendCmdMultiResponse", $"Forcing silence before sending cmd...");
                            }
                            Thread.Sleep(20);
                        }

                        serPort.Write(data.ToArray(), 0, data.Count);
                        logger.Debug($"{cmd:X2}");
                        if (logger.IsTraceEnabled) { logger.Trace(String.Join(" ", data.Select(x => $"{x:X2}"))); }
                        if ((null != rawDataToTx) && (0 < rawDataToTx.Length))
                        {
                            serPort.Write(rawDataToTx, 0, rawDataToTx.Length);
                            if (logger.IsTraceEnabled) { logger.Trace(String.Join(" ", rawDataToTx.Select(x => $"{x:X2}"))); }
                        }

                        // Wait up to 1 s for the driver to empty its output buffer, so the receive
                        // window below starts after the frame has actually left.
                        start = DateTime.UtcNow;
                        DateTime timeout_giveup = start.AddMilliseconds(1000);
                        while (DateTime.UtcNow <= timeout_giveup)
                        {
                            if (
                                   (null == serPort)
                                || (0 == serPort.BytesToWrite)
                               )
                            {
                                break;
                            }
                            Thread.Sleep(5);
                        }


                        // Set after draining, so the 50 ms gap is measured from the end of
                        // sending.
                        timestampLastTx = DateTime.UtcNow;

                        // Diagnostic output
                        if (DiagnosticOutputsLevel > 2)
                        {
                            string output = "";
                            foreach (byte b in data)
                            {
                                output += string.Format("{0:X2} ", b);
                            }
                            DiagnosticMsg("SendCmdMultiResponse", $"Cmd {cmd:X2} frame sent: {output}");
                        }


                        // collect all incoming data with timeout monitoring between each received bytes 
                        // using a FiFo-Queue for a sliding data window as big as maxPayload
                        // sliding data window is used because of missing message frame beginnings
                        Queue<byte> n_bytes = new Queue<byte>(); // FiFo queue for collecting all received bytes

                        // get start of recognition window
                        start = DateTime.UtcNow;
                        // With CmdTimeoutMSec at 0 this window closes immediately, so nothing is
                        // read; that is how SendTransmitterDiscoveryACK sends without waiting.
                        timeout_giveup = start.AddMilliseconds(CmdTimeoutMSec);

                        //@ try receiving data
                        DateTime timestampLastMeasureRx = start;
                        bool anyBytesWereReceived_sinceLastRead = false;

                        while (DateTime.UtcNow <= timeout_giveup)
                        {
                            try
                            {
                                // Keep waiting while nothing is buffered, unless bytes arrived
                                // earlier and 250 ms have passed since the last one; in that case
                                // fall through once to decode with timeoutOccured set, which
                                // enables the sliding window over what was collected.
                                if (   
                                       ((null == serPort) || (0 >= serPort.BytesToRead))
                                    && !(((DateTime.UtcNow - timestampLastMeasureRx).TotalMilliseconds > 250.0) && anyBytesWereReceived_sinceLastRead)
                                   )
                                {
                                    // nothing to read and idle timeout (250ms) since last received byte not expired yet => keep waiting
                                    Thread.Sleep(5);
                                    continue;
                                }

                                bool timeoutOccured = false;
                                if ((serPort != null) && (serPort.BytesToRead > 0))
                                {
                                    byte b = (byte)serPort.ReadByte();
                                    n_bytes.Enqueue(b);
                                    timestampLastMeasureRx = DateTime.UtcNow;
                                    anyBytesWereReceived_sinceLastRead = true;

                                    if (DiagnosticOutputsLevel > 7)
                                    {
                                        string output = "";
                                        foreach (byte x in n_bytes)
                                        {
                                            output += string.Format("{0:X2} ", x);
                                        }
                                        DiagnosticMsg("SendCmdMultiResponse", $"RxByte: {b:X2} => {output}");
                                    }
                                }
                                else
                                {
                                    // Clearing the flag makes the idle case decode only once per
                                    // burst of bytes instead of on every 5 ms poll.
                                    anyBytesWereReceived_sinceLastRead = false;
                                    timeoutOccured = true;
                                }

                                // trying to decode message Frame => if an Exception occurs outside EE31 message frame shift it by one position (sliding window)
                                byte[] rx_data;
                                int rxBusAddr;
                                byte[] foundFrame;
                                EE31Result result = TryDecodeEE31Frame(n_bytes.ToArray(), cmd, timeoutOccured, out rx_data, out rxBusAddr, out foundFrame);
                                if (EE31Result.Invalid != result)
                                {
                                    var resp = new EE31CmdResponseData() { Result = result, Response = rx_data, RxBusAddr = rxBusAddr, FoundFrame = foundFrame };
                                    responses.Add(resp);
                                    // Bytes are dropped after each decoded frame, so in
                                    // multi-response mode the next frame is searched for in fresh
                                    // data only.
                                    n_bytes.Clear();
                                    if (!multiResponsesExpected)
                                    {
                                        if (DiagnosticOutputsLevel > 1)
                                        {
                                            DiagnosticMsg("SendCmdMultiResponse", $"TryDecodeEE31Frame was successful, finished!");
                                        }
                                        return;
                                    }
                                    else
                                    {
                                        if (DiagnosticOutputsLevel > 1)
                                        {
                                            DiagnosticMsg("SendCmdMultiResponse", $"TryDecodeEE31Frame was successful, waiting for more frames...");
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                if (DiagnosticOutputsLevel > 0) { DiagnosticMsg("SendCmdMultiResponse", $"Exception: {ex.Message}"); }
                                Thread.Sleep(5);
                            }
                        } // while (DateTime.UtcNow <= timeout_giveup)
                        
                        //@ response was not found for this command, so we are invalid. data frame was dropped meanwhile

                        string n_bytesQueueContent = "";
                        foreach (byte b in n_bytes)
                        {
                            n_bytesQueueContent += string.Format("{0:X2} ", b);
                        }

                        // A retry is only made when this attempt got no reply at all.
                        if (responses.Count > 0)
                        {
                            break;
                        }


                        // Uses a copy, so the CmdTimeoutAutoRetries property is not changed by
                        // retrying.
                        if (0 < CmdTimeoutAutoRetriesTmp)
                        {
                            CmdTimeoutAutoRetriesTmp--;
                            continue;
                        }
                        else
                        {
                            break;
                        }
                    }
                }

                if (0 == responses.Count)
                {
                    if (0 == CmdTimeoutMSec)
                    {
                        if (DiagnosticOutputsLevel > 1)
                        {
                            DiagnosticMsg("SendCmdMultiResponse", $"No responses expected, leaving immediately...");
                        }
                    }
                    else
                    {
                        if (DiagnosticOutputsLevel > 1)
                        {
                            DiagnosticMsg("SendCmdMultiResponse", $"No responses for cmd 0x{cmd:X2} received, throwing TimeoutException!");
                        }

                        throw new TimeoutException($"EE31 protocol timeout: No response for cmd 0x{cmd:X2} received!");
                    }
                }
                else
                {
                    if (DiagnosticOutputsLevel > 1)
                    {
                        DiagnosticMsg("SendCmdMultiResponse", $"{responses.Count} responses for cmd 0x{cmd:X2} successfully received.");
                    }
                }
            }
        }


        #endregion own: PerformAutodetection
        #region own: ReceiveCmd

        /// <summary>
        /// Waits up to CmdTimeoutMSec for an incoming command from validCmds (null accepts any)
        /// without checking an ack byte. Frames from bus addresses outside validBusAddrs are
        /// dropped and listening goes on; throws TimeoutException if nothing valid arrives.
        /// </summary>
        public EE31Result ReceiveCmd(Device device, IList<byte> validCmds, IList<int> validBusAddrs, out byte rxCmd, out byte[] rxPayload, out int rxBusAddr)
        {
            lock (__lock_SendCmdMultiResponse)
            {
                rxCmd = 0;
                rxPayload = null;
                rxBusAddr = 0;

                // get port (if available)
                var serialPortName = RegisteredPort;
                // get port from device (fallback)
                if (String.IsNullOrWhiteSpace(serialPortName) && (null != device))
                {
                    serialPortName = device.Port;
                }

                // open com port
                EnsureConnection(serialPortName);

                lock (__lock_serPort)
                {
                    if (null == this.serPort)
                    {
                        if (DiagnosticOutputsLevel > 1)
                        {
                            DiagnosticMsg("ReceiveCmd", $"FATAL: serPort is null!!!");
                        }
                        return EE31Result.Invalid;
                    }

                    // collect all incoming data with timeout monitoring between each received bytes 
                    // using a FiFo-Queue for a sliding data window as big as maxPayload
                    // sliding data window is used because of missing message frame beginnings
                    Queue<byte> n_bytes = new Queue<byte>(); // FiFo queue for collecting all received bytes

                    // get start of recognition window
                    DateTime timeout_giveup = DateTime.UtcNow.AddMilliseconds(CmdTimeoutMSec);

                    //@ try receiving data
                    DateTime timestampLastMeasureRx = DateTime.UtcNow;
                    bool anyBytesWereReceived_sinceLastRead = false;

                    while (DateTime.UtcNow <= timeout_giveup)
                    {
                        try
                        {
                            if ((serPort == null) || (serPort.BytesToRead <= 0))
                            {
                                if (!(((DateTime.UtcNow - timestampLastMeasureRx).TotalMilliseconds > 250.0) && anyBytesWereReceived_sinceLastRead))
                                {
                                    // nothing to read and idle timeout (250ms) since last received byte not expired yet => keep waiting
                                    Thread.Sleep(5);
                                    continue;
                                }
                            }

                            bool timeoutOccured = false;
                            if ((serPort != null) && (serPort.BytesToRead > 0))
                            {
                                byte b = (byte)serPort.ReadByte();
                                n_bytes.Enqueue(b);
                                timestampLastMeasureRx = DateTime.UtcNow;
                                anyBytesWereReceived_sinceLastRead = true;

                                if (DiagnosticOutputsLevel > 7)
                                {
                                    string output = "";
                                    foreach (byte x in n_bytes)
                                    {
                                        output += string.Format("{0:X2} ", x);
                                    }
                                    DiagnosticMsg("ReceiveCmd", $"RxByte: {b:X2} => {output}");
                                }
                            }
                            else
                            {
                                anyBytesWereReceived_sinceLastRead = false;
                                timeoutOccured = true;
                            }

                            // trying to decode message Frame => if an Exception occurs outside EE31 message frame shift it by one position (sliding window)
                            byte[] rx_data;
                            int rx_busAddr;
                            byte[] foundFrame;
                            // Passes false as checkAckByte, so the payload starts right after the
                            // length byte, and the sliding window is used only after a 250 ms gap.
                            EE31Result result = TryDecodeEE31Frame(n_bytes.ToArray(), validCmds, false, timeoutOccured, out rxCmd, out rx_data, out rx_busAddr, out foundFrame);
                            if (EE31Result.Invalid != result)
                            {
                                n_bytes.Clear(); // empty the Rx buffer

                                if ((validBusAddrs == null) || validBusAddrs.Contains(rx_busAddr))
                                {
                                    // finish if correct CmdId of Response was received (with valid crc)

                                    if (DiagnosticOutputsLevel > 1)
                                    {
                                        DiagnosticMsg("ReceiveCmd", $"TryDecodeEE31Frame was successful, finished!");
                                    }
                                    rxPayload = rx_data;
                                    rxBusAddr = rx_busAddr;
                                    return result;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            if (DiagnosticOutputsLevel > 0) { DiagnosticMsg("ReceiveCmd", $"Exception: {ex.Message}"); }
                            Thread.Sleep(5);
                        }
                    } // while (DateTime.UtcNow <= timeout_giveup)

                    //@ response was not found for this command, so we are invalid. data frame was dropped meanwhile

                    string n_bytesQueueContent = "";
                    foreach (byte b in n_bytes)
                    {
                        n_bytesQueueContent += string.Format("{0:X2} ", b);
                    }
                    if (DiagnosticOutputsLevel > 1)
                    {
                        DiagnosticMsg("ReceiveCmd", $"No commands received, throwing TimeoutException!");
                    }
                    throw new TimeoutException($"EE31 protocol timeout: No commands received!");
                }
            }
        }
    
        /// <summary>
        /// Sends one frame in the same format as SendCmdMultiResponse, respecting the 50 ms gap,
        /// but never waits for a reply. Returns ACK once written, Invalid when no port is open.
        /// </summary>
        public EE31Result SendResponseForReceivedCmd(Device device, byte cmd, byte[] param, int busAddr, bool addCrc16ToParams = false, byte[] rawDataToTx = null)
        {
            lock (__lock_SendCmdMultiResponse)
            {
                // get port (if available)
                var serialPortName = RegisteredPort;
                // get port from device (fallback)
                if (String.IsNullOrWhiteSpace(serialPortName) && (null != device))
                {
                    serialPortName = device.Port;
                }

                // open com port
                EnsureConnection(serialPortName);

                lock (__lock_serPort)
                {
                    if (null == this.serPort)
                    {
                        if (DiagnosticOutputsLevel > 1)
                        {
                            DiagnosticMsg("SendResponseForReceivedCmd", $"FATAL: serPort is null!!!");
                        }
                        return EE31Result.Invalid;
                    }

                    // build commmand

                    // composition of command frame sent from PC host
                    IList<byte> data = new List<byte>();
                    byte checksum;
                    byte[] tempArr;

                    // EE31 - supports network address transmissions
                    if (IncludeNetworkAddress || (0 != busAddr))
                    {
                        tempArr = BitConverter.GetBytes((UInt16)busAddr);
                        if (2 != tempArr.Length)
                        {
                            throw new ArgumentException("UInt16 must have 2 bytes!");
                        }

                        data.Add(tempArr[0]);
                        data.Add(tempArr[1]);
                    }

                    data.Add(cmd);
                    if (null != param)
                    {
                        if (addCrc16ToParams)
                        {
                            data.Add((byte)(param.Length + 2));
                        }
                        else
                        {
                            data.Add((byte)param.Length);
                        }
                    }
                    else
                    {
                        if (addCrc16ToParams)
                        {
                            data.Add((byte)2);
                        }
                        else
                        {
                            data.Add((byte)0);
                        }
                    }

                    if (null != param)
                    {
                        foreach (byte b in param)
                        {
                            data.Add(b);
                        }
                    }

                    if (addCrc16ToParams)
                    {
                        tempArr = BitConverter.GetBytes(CRC16_Modbus.GetCRC16(data.ToArray(), data.Count));
                        if (2 != tempArr.Length)
                        {
                            throw new ArgumentException("UInt16 must have 2 bytes!");
                        }

                        data.Add(tempArr[0]);
                        data.Add(tempArr[1]);
                    }

                    checksum = 0;
                    foreach (byte b in data)
                    {
                        checksum += b;
                    }
                    data.Add(checksum);

                    // force a minimum pause between last transmission and current transmission
                    // otherwise do-while-loop for not receiving any echo data will continue too early
                    while ((DateTime.UtcNow.Subtract(timestampLastTx)).TotalMilliseconds < 50)
                    {
                        if (DiagnosticOutputsLevel > 1)
                        {
                            DiagnosticMsg("SendResponseForReceivedCmd", $"Forcing silence before sending cmd...");
                        }
                        Thread.Sleep(20);
                    }

                    serPort.Write(data.ToArray(), 0, data.Count);
                    logger.Debug($"{cmd:X2}");
                    if (logger.IsTraceEnabled) { logger.Trace(String.Join(" ", data.Select(x => $"{x:X2}"))); }
                    if ((null != rawDataToTx) && (0 < rawDataToTx.Length))
                    {
                        serPort.Write(rawDataToTx, 0, rawDataToTx.Length);
                        if (logger.IsTraceEnabled) { logger.Trace(String.Join(" ", rawDataToTx.Select(x => $"{x:X2}"))); }
                    }

                    DateTime timeout_giveup = DateTime.UtcNow.AddMilliseconds(1000);
                    while (DateTime.UtcNow <= timeout_giveup)
                    {
                        if (
                               (null == serPort)
                            || (0 == serPort.BytesToWrite)
                           )
                        {
                            break;
                        }
                        Thread.Sleep(5);
                    }


                    timestampLastTx = DateTime.UtcNow;

                    // Diagnostic output
                    if (DiagnosticOutputsLevel > 2)
                    {
                        string output = "";
                        foreach (byte b in data)
                        {
                            output += string.Format("{0:X2} ", b);
                        }
                        DiagnosticMsg("SendResponseForReceivedCmd", $"Cmd {cmd:X2} frame sent: {output}");
                    }

                    return EE31Result.ACK;
                }
            }
        }
        #endregion own: ReceiveCmd

        #region own: TryDecodeEE31Frame
        /// <summary>
        /// Single-command wrapper used for replies to our own requests: the ack byte is always
        /// checked and the window slide depends on the caller's flag.
        /// </summary>
        private EE31Result TryDecodeEE31Frame(byte[] buffer, byte cmd, bool useSlidingWindow, out byte[] response, out int rxBusAddr, out byte[] foundFrame)
        {
            byte validRightCmdByte;

            // Note the caller passes its timeoutOccured flag as useSlidingWindow, so the window
            // only slides once no new byte has arrived; while bytes stream in, a misaligned start
            // makes the attempt fail fast.
            return TryDecodeEE31Frame(buffer, new byte[] { cmd }, true, useSlidingWindow,
                out validRightCmdByte, out response, out rxBusAddr, out foundFrame);
        }

        /// <summary>
        /// Decodes one EE31 frame from the front of buffer. Layout: [busAddr lo, hi if
        /// IncludeNetworkAddress] cmd length [ack byte if checkAckByte] payload... checksum, where
        /// length counts the ack byte plus payload plus the trailing checksum. Returns Invalid when
        /// no complete frame with a matching 8-bit sum is found yet; callers keep appending bytes
        /// and retry.
        /// </summary>
        private EE31Result TryDecodeEE31Frame(byte[] buffer, IList<byte> validCmds, bool checkAckByte, 
            bool useSlidingWindow, 
            out byte rxCmd, out byte[] response, out int rxBusAddr, out byte[] foundFrame)
        {
            rxCmd = 0;
            response = null;
            rxBusAddr = 0;
            foundFrame = null;
            
            // fifo queue for logging or reference of timeout exception, slidingWindow_firstElementIdx to the first current member in the sliding window buffer (starting from 0)
            int slidingWindow_firstElementIdx = 0;

            // do data frame recognization, crc16 calculation and response data parsing
            int idxFrameToBeParsed;
            byte length;
            byte ackByte;

            while (true)
            {
                // check for too small message frame length with or without network address
                if ((((IncludeNetworkAddress) && (6 > (buffer.Length - slidingWindow_firstElementIdx)))
                    || ((!IncludeNetworkAddress) && (4 > (buffer.Length - slidingWindow_firstElementIdx)))))
                {
                    //@ Response Data incomplete (minimum EE31 message is e.g. '60 04 06 00 70' (Ack frame), '64 06 00 AA BB CC' (crc error nak received)), go for next frame data. Collect/Recognize next frame
                    return EE31Result.Invalid;
                }

                idxFrameToBeParsed = slidingWindow_firstElementIdx;

                // INCLUDE NETWORK ADDRESS FIELD
                if (IncludeNetworkAddress)
                {
                    // The bus address is read only when IncludeNetworkAddress is set, even if the
                    // request was sent with a nonzero busAddr; rxBusAddr stays 0 otherwise.
                    rxBusAddr = ByteConverter.ToUInt16(buffer, idxFrameToBeParsed);
                    idxFrameToBeParsed += 2;
                }

                // READ CMD FIELD
                if ((validCmds != null) && (!validCmds.Contains(buffer[idxFrameToBeParsed])))
                {
                    // received unknown cmd with correct length after copy operation => invalid => go through rx buffer again

                    if (useSlidingWindow)
                    {
                        slidingWindow_firstElementIdx++;
                        continue;
                    }
                    else
                    {
                        return EE31Result.Invalid;
                    }
                }

                rxCmd = buffer[idxFrameToBeParsed];
                idxFrameToBeParsed++;


                // READ LENGTH FIELD

                length = buffer[idxFrameToBeParsed];
                // parsing too long message or message frame with length = 0
                if ((0 == length) || (length > (byte)MaxPayload))
                {
                    //@ too long data (after collecting response data) => parser error recognized => go for next frame data. Collect/Recognize next frame
                    if (useSlidingWindow)
                    {
                        slidingWindow_firstElementIdx++;
                        continue;
                    }
                    else
                    {
                        return EE31Result.Invalid;
                    }
                }
                idxFrameToBeParsed++;

                // length parsing succeeds => correct wrong created frame by the parser => received too less data until now => parser waits until all data is collected
                if (idxFrameToBeParsed + length + 1 > buffer.Length)
                {
                    if (useSlidingWindow)
                    {
                        slidingWindow_firstElementIdx++;
                        continue;
                    }
                    else
                    {
                        return EE31Result.Invalid;
                    }
                }


                // READ ACK BYTE
                ackByte = 0x00;
                if (checkAckByte)
                {
                    ackByte = buffer[idxFrameToBeParsed];
                    switch (ackByte)
                    {
                        case 0x06: { break; }
                        case 0x15: { break; }
                        default:
                            {
                                if (useSlidingWindow)
                                {
                                    slidingWindow_firstElementIdx++;
                                    continue;
                                }
                                else
                                {
                                    return EE31Result.Invalid;
                                }
                            }
                    }
                } // end if (checkAckByte)

                idxFrameToBeParsed++;

                // Check CRC Checksum
                byte calc_crc = 0x00;
                // Checksum is the 8-bit wrapping sum of every byte from the frame start (bus
                // address included) up to the byte before the last one. Example without address:
                // 60 04 06 00 70 sums 60+04+06+00 = 0x6A before wrap is checked against 0x70 only
                // if it matches exactly.
                for (int i = slidingWindow_firstElementIdx; i < idxFrameToBeParsed + length - 1; i++)
                {
                    calc_crc += buffer[i];
                }

                // The checksum sits at idxFrameToBeParsed + length - 1, because idxFrameToBeParsed
                // already stepped past the ack byte, which length also counts.
                if (calc_crc == (buffer[idxFrameToBeParsed + length - 1]))
                {
                    // found correct Message frame tails => CRC verified successfully => response was found=> parsing finished

                    break; // leave the main crc loop
                }
                else
                {
                    // CRC doesn't match => try to find correct Message frame tail with correct crc => Adjust SlidingWindow => check for next front-end candidate
                    if (useSlidingWindow)
                    {
                        slidingWindow_firstElementIdx++;
                        continue;
                    }
                    else
                    {
                        return EE31Result.Invalid;
                    }
                }
            } // while (true) 


            // Without the ack field the payload starts right after the length byte
            // (idxFrameToBeParsed - 1 after the unconditional increment) and the returned response
            // includes the trailing checksum byte, length bytes in all.
            if (!checkAckByte)
            {
                // simplified frame without ack field
                response = new byte[length];
                Array.Copy(buffer, idxFrameToBeParsed - 1, response, 0, response.Count());

                // set found frame copy
                foundFrame = new byte[idxFrameToBeParsed + length - slidingWindow_firstElementIdx];
                Array.Copy(buffer, slidingWindow_firstElementIdx, foundFrame, 0, foundFrame.Count());

                return EE31Result.ACK;
            }
            else
            {
                // full Frame with ack field
                switch (ackByte)
                {
                    case 0x06: // ACK
                        {
                            // response includes source CmdId
                            response = new byte[length - 1];
                            Array.Copy(buffer, idxFrameToBeParsed, response, 0, response.Count());

                            // set found frame copy
                            foundFrame = new byte[idxFrameToBeParsed + length - slidingWindow_firstElementIdx];
                            Array.Copy(buffer, slidingWindow_firstElementIdx, foundFrame, 0, foundFrame.Count());

                            return EE31Result.ACK;
                        }
                    // On NAK only the first byte after the ack is returned; callers such as
                    // CheckForUnsupportedCmdResponse read it as the error code.
                    case 0x15: // NAK received => frame ok, but unsupported CmdID
                        {
                            // response includes Error-Code
                            response = new byte[] { buffer[idxFrameToBeParsed] };

                            return EE31Result.NAK;
                        }
                    default:
                        {
                            // should never reached normally                            
                            return EE31Result.Invalid;
                        }
                } // switch
            }
        }

        /// <summary>
        /// Reads the serial number with 0x61. Parameter bit 0x80 selects the factory number and bit
        /// 0x01 the slave; both can be combined. An empty user serial triggers one recursive read
        /// of the factory number, which cannot recurse further since fromFactory is then true.
        /// </summary>
        private string ReadSerialNumber(DeviceEE31 devEE31, bool fromFactory = false, bool fromSlave = false)
        {
            EnsureConnection(devEE31.Port);

            byte cmd = 0x61;
            byte[] param = null;

            if (fromFactory)
            {
                param = new byte[] { 0x80 };
            }
            
            if (fromSlave)
            {
                if (null == param)
                {
                    param = new byte[] { 0x01 };
                }
                else
                {
                    param[0] |= 0x01;
                }
            }

            byte[] response;
            if (EE31Result.ACK != SendCmd(devEE31, cmd, param, devEE31.BusAddr, out response))
            {
                throw new CommProtException(this, "exception.NAK.received", cmd, response);
            }

            string serStr = StringHelper.ExtractStringContent(response);

            if (String.IsNullOrWhiteSpace(serStr) && !fromFactory) // no user serial number => read factory serial number as fallback
            {
                return ReadSerialNumber(devEE31, true, false);
            }

            return serStr;
        }

        /// <summary>
        /// The serial is padded or cut to 16 bytes. Factory writes use 0x60 directly; otherwise
        /// 0xF0 is sent with the prefix 00 00 60 before the 16 bytes.
        /// </summary>
        private void WriteSerialNumber(DeviceEE31 devEE31, bool fromFactory, byte[] newSerial)
        {
            EnsureConnection(devEE31.Port);

            byte[] newSerialBuffer = new byte[16]; // max buffer space
            Array.Copy(newSerial, newSerialBuffer, Math.Min(16, newSerial.Length));

            byte writeCmd = 0x00;
            byte[] writeParam = null;


            if (fromFactory)
            {
                writeCmd = 0x60;
                writeParam = newSerialBuffer;
            }
            else
            {
                writeCmd = 0xF0;
                writeParam = new byte[3 + newSerialBuffer.Length];
                writeParam[0] = 0x00;
                writeParam[1] = 0x00;
                writeParam[2] = 0x60;
                Array.Copy(newSerialBuffer, 0, writeParam, 3, newSerialBuffer.Length);
            }

            byte[] response;
            if (EE31Result.ACK != SendCmd(devEE31, writeCmd, writeParam, devEE31.BusAddr, out response))
            {
                throw new CommProtException(this, "exception.NAK.received", writeCmd, response);
            }

            return;
        }

        /// <summary>
        /// Reads the version with 0x64 as 2 or 3 bytes (major, minor, optional build; build
        /// defaults to 0). For the main unit it then asks 0x37 for firmware IDs with a 500 ms
        /// timeout and one retry. Failures there are only logged, so the method always returns true
        /// once 0x64 succeeded.
        /// </summary>
        private bool ReadFirmwareVersion(DeviceEE31 devEE31, bool fromSlave = false)
        {
            EnsureConnection(devEE31.Port);

            byte cmd = 0x64;
            byte[] param = null;

            if (fromSlave)
            {
                param = new byte[] { 0x01 };
            }
            byte[] response;
            if (EE31Result.ACK != SendCmd(devEE31, cmd, param, devEE31.BusAddr, out response))
            {
                throw new CommProtException(this, "exception.NAK.received", cmd, response);
            }

            // firmware revision format {x.z.c} = {M.m.p} = $0DMMmmpp => 2-byte + 1 optional byte)
            if ((2 != response.Length) && (3 != response.Length))
            {
                throw new CommProtException(this, "exception.invalid.data.received", cmd, response);
            }

            uint majorVersion = response[0];
            uint minorVersion = response[1];
            uint buildVersion = 0;
            if (response.Length >= 3)
            {
                buildVersion = response[2];
            }

            if (fromSlave)
            {
                devEE31.FirmwareVersionSlave = Device.FormatFirmwareVersionForDisplay(majorVersion, minorVersion, buildVersion);
            }
            else
            {
                devEE31.FirmwareVersionCoded = Device.BuildFirmwareVersionCoded(majorVersion, minorVersion, buildVersion);
                devEE31.FirmwareVersion = Device.FormatFirmwareVersionForDisplay(majorVersion, minorVersion, buildVersion);

                cmd = 0x37;
                uint old_CmdTimeoutMSec = CmdTimeoutMSec;
                uint old_CmdTimeoutAutoRetries = CmdTimeoutAutoRetries;
                this.CmdTimeoutMSec = 500;
                this.CmdTimeoutAutoRetries = 1;
                try
                {
                    if ((EE31Result.ACK == SendCmd(devEE31, cmd, null, devEE31.BusAddr, out response)) && (response != null) && (response.Count() >= 2))
                    {
                        // found firmware header
                        UInt16 hwCode = ByteConverter.ToUInt16(response, 0);
                        if (devEE31.FirmwareIDs == null)
                        {
                            devEE31.FirmwareIDs = new List<FirmwareID>();
                        }
                        var fwIdCur = new FirmwareID()
                        {
                            HWCode = hwCode,
                            FWVersionCoded = Device.BuildFirmwareVersionCoded(majorVersion, minorVersion, buildVersion)
                        };
                        devEE31.FirmwareIDs.Add(fwIdCur);

                        if (response.Count() > 5)
                        {
                            // further firmware IDs found => add more instances (5 bytes each)
                            int idxFrame = 0x05;
                            while (idxFrame + 5 <= response.Count())
                            {
                                hwCode = ByteConverter.ToUInt16(response, idxFrame);

                                majorVersion = (uint)response[idxFrame + 2];
                                minorVersion = (uint)response[idxFrame + 3];
                                buildVersion = (uint)response[idxFrame + 4];

                                idxFrame += 5;

                                var fwId = new FirmwareID()
                                {
                                    HWCode = hwCode,
                                    FWVersionCoded = Device.BuildFirmwareVersionCoded(majorVersion, minorVersion, buildVersion)
                                };
                                devEE31.FirmwareIDs.Add(fwId);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (DiagnosticOutputsLevel > 0) { DiagnosticMsg("ReadFirmwareVersion", $"Exception: {ex.Message}"); }
                }
                finally
                {
                    this.CmdTimeoutMSec = old_CmdTimeoutMSec;
                    this.CmdTimeoutAutoRetries = old_CmdTimeoutAutoRetries;
                }
            }

            return true;
        }
        #endregion own: TryDecodeEE31Frame
    }
}
