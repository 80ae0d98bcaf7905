/*
 * Handles the EE31 protocol side of device-level operations. It renames a device, reads and
 * acknowledges its error list, finds which measurement codes it measures or can calculate, reads
 * measured values into a per-device cache, reads value ranges, and resets command-support marks
 * before outputs are read. Exchanges go through SendCmd with the device's bus address. Each result
 * is judged as ACK or NAK together with the response bytes. Several methods mark a failing command
 * unsupported on the DeviceEE31 object, and later IsCmdSupported checks skip it, so these marks
 * are state shared between calls. Capability discovery fills the MVCodes lists on the Device,
 * which isMeasValueSupported and getMeasValue rely on; getMeasValue then stores every read value
 * in LastMeasVals and picks the requested one from there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using QuaviTra.CommProt;
using QuaviTra.DataTypeConverter;
using QuaviTra.Measurement;

namespace QuaviTra.CommProt
{
    public partial class CommProtEE31 : ACommProtBase
    {
        #region ACommProtBase - implemented abstract methods
        /// <summary>
        /// Sets the name of the device.
        /// </summary>
        /// <param name="device">The device to be configured.</param>
        /// <param name="name">The new name of the device.</param>
        /// -------------------------------------------------------------------
        protected override void setDeviceName(Device device, String name)
        {
            // A null or empty name is replaced by a single space before anything is sent, so the
            // request always carries at least one character plus the terminator.
            if (String.IsNullOrEmpty(name))
            {
                name = " "; // 16.03.2012: not empty, because setting an empty name seems not to work
            }

            EnsureConnection(device.Port);

            byte cmd = 0x3B;
            byte[] response;
            byte[] request = null;
            EE31Result result = EE31Result.Invalid;

            try
            {
                // The request is the name's bytes followed by one zero byte; for "AB" it is three
                // bytes: 'A', 'B', 0. The copy takes name.Length bytes from the converted string,
                // so the conversion is expected to yield at least one byte per character.
                request = new byte[name.Length + 1];
                Array.Copy(name.StringToByteArray(), request, name.Length);
                request[name.Length] = 0;

                result = SendCmd(device, cmd, request, device.BusAddr, out response);

                // A NAK whose first response byte is 0xFC becomes the exception below. The catch
                // block logs it and rethrows, so the caller sees it and the cached name is not
                // touched.
                if (EE31Result.NAK == result
                    && response != null
                    && response.Length > 0
                    && response[0] == 0xFC)
                {
                    throw new Exception("#CAW:exception.name.invalid.too.long");
                }
            }
            catch (Exception exp)
            {
                if (this.DiagnosticOutputsLevel > 0)
                {
                    DiagnosticMsg("setDeviceName", "Exception: " + exp.Message);
                }
                // Rethrowing skips both the cached-name update and the device-info notification
                // below.
                throw;
            }

            // The cached name changes only on ACK, and any other result leaves DeviceName as it
            // was. The update notification below is still raised for every result that did not
            // throw.
            if (EE31Result.ACK == result)
            {
                device.DeviceName = name;
            }
            OnRequestUpdateDeviceInfo(device);
        }

        /// <summary>
        /// Gets the device error list. Reads data from the device and updates device.DeviceErrors and returns it.
        /// </summary>
        /// <param name="device">The device.</param>
        /// <returns>list of device errors</returns>
        /// -------------------------------------------------------------------
        protected override IList<DeviceErrorItem> getDeviceErrorList(Device device)
        {
            // Non-EE31 devices get null, the same value used below for unsupported or malformed
            // replies; an empty list is returned only when the device reports no errors.
            DeviceEE31 devEE31 = device as DeviceEE31;
            if (devEE31 == null)
            {
                return null;
            }

            EnsureConnection(device.Port);

            byte cmd = 0x72;
            byte[] response = null;
            byte[] request = null;

            // Once this command is marked unsupported on the device, the whole read is skipped and
            // the method returns null.
            if (devEE31.IsCmdSupported(cmd))
            {
                // try to avoid long timeout issues on not supporting devices
                uint tmpTimeout = this.CmdTimeoutMSec;
                // Timeout and retry count are instance-wide settings that SendCmd uses. They are
                // lowered to 1000 ms and one retry for this call only, and the finally block
                // restores them even when SendCmd throws.
                uint tmpRetries = this.CmdTimeoutAutoRetries;
                this.CmdTimeoutMSec = 1000;
                this.CmdTimeoutAutoRetries = 1;

                EE31Result result = EE31Result.Invalid;
                try
                {
                    // request is null here, so the command is sent without data.
                    result = SendCmd(device, cmd, request, device.BusAddr, out response);
                }
                catch (Exception exp)
                {
                    // Exceptions are logged and swallowed. result then stays Invalid, and the
                    // check below marks the command unsupported.
                    if (this.DiagnosticOutputsLevel > 0)
                    {
                        DiagnosticMsg("getDeviceErrorList", "Exception: " + exp.Message);
                    }
                }
                finally
                {
                    this.CmdTimeoutMSec = tmpTimeout;
                    this.CmdTimeoutAutoRetries = tmpRetries;
                }

                // Any non-ACK result, including a swallowed exception, marks the command
                // unsupported for this device, so later calls skip it without waiting for a
                // timeout.
                if (EE31Result.ACK != result)
                {
                    devEE31.SetCmdUnsupported(cmd);
                    return null;
                }

                // An ACK with an empty reply is thrown to the caller as invalid data, unlike the
                // malformed cases further down, which return null.
                if (response.Length < 1)
                {
                    throw new CommProtException(this, "exception.invalid.data.received", cmd, response, null);
                }

                IList<DeviceErrorItem> errors = new List<DeviceErrorItem>();

                // no system error -> no entries -> response = 0
                if (1 == response.Length && response[0] == 0)
                {
                    device.DeviceErrors = errors;
                    OnRequestUpdateDeviceInfo(device);
                    return errors;
                }

                // Replies of 2 to 4 bytes cannot hold even one four-byte entry, so they also mark
                // the command unsupported.
                if (response.Length < 5)
                {
                    devEE31.SetCmdUnsupported(cmd);
                    return null;
                }

                // Reply layout: byte 0 is the entry count, followed by four bytes per entry. With
                // count 2 the reply must be 1 + 2*4 = 9 bytes; any other length returns null
                // without marking the command unsupported.
                int errCnt = response[0];
                if (response.Length - 1 != errCnt * 4)
                {
                    return null;
                }

                // The length check above guarantees that every entry read in this loop lies inside
                // the reply.
                for (int u = 0; u < errCnt; ++u)
                {
                    // Entry u starts at offset 1 + 4u and holds the error number, a flag byte,
                    // then a 16-bit info code whose byte order comes from the device's per-command
                    // setting.
                    byte errNo = response[u * 4 + 1];
                    byte flags = response[u * 4 + 2];
                    ushort infoCode = ByteConverter.ToUInt16(response, u * 4 + 3, devEE31.IsReverseByteOrder(cmd));

                    // Bit 7 of the flag byte marks a historic entry and is then cleared, so only
                    // the low seven bits become the severity. For flags 0x82 this gives historic =
                    // true and severity value 2.
                    bool isHistoric = (0x80 == (flags & 0x80));
                    flags &= 0x7F;
                    DeviceErrorSeverity severity = DeviceErrorSeverity.DEVICE_SEVERITY_INFO;
                    try
                    {
                        severity = (DeviceErrorSeverity)flags;
                    }
                    catch { }

                    errors.Add(new DeviceErrorItem()
                    {
                        ErrorCode = errNo,
                        Severity = severity,
                        InfoCode = infoCode,
                        IsHistoric = isHistoric
                    });
                }

                // The new list replaces DeviceErrors on the device, and an update notification is
                // raised before the same list is returned.
                device.DeviceErrors = errors;
                OnRequestUpdateDeviceInfo(device);

                return errors;
            }

            return null;
        }

        /// <summary>
        /// Acknowledges a device error. Uninformps device and removes it from device.DeviceErrors, if successful.
        /// </summary>
        /// <param name="device">The device.</param>
        /// <param name="errorItem">The error item to be acknowledged. Must be from the list device.DeviceErrors</param>
        /// -------------------------------------------------------------------
        protected override void acknowledgeDeviceError(Device device, DeviceErrorItem errorItem)
        {
            // Without an EE31 device or an error item, nothing is sent.
            DeviceEE31 devEE31 = device as DeviceEE31;
            if (devEE31 == null || errorItem == null)
            {
                return;
            }

            EnsureConnection(device.Port);

            byte cmd = 0x72;
            byte[] response = null;
            byte[] request = null;

            // Uses the same command number as getDeviceErrorList but sends request data. Nothing
            // happens once that command has been marked unsupported.
            if (devEE31.IsCmdSupported(cmd))
            {
                // Request-Data: 1 Byte Anzahl der Elemente n (m + 1), m Byte Fehlernummern
                request = new byte[2];
                // The request is a count byte of 1 followed by the single error number. The cast
                // keeps only the low byte of ErrorCode, so 0x0105 would be sent as 0x05.
                request[0] = 0x01;
                request[1] = (byte)errorItem.ErrorCode;

                // try to avoid long timeout issues on not supporting devices
                uint tmpTimeout = this.CmdTimeoutMSec;
                // The same temporary 1000 ms, one-retry setting as in getDeviceErrorList applies,
                // and finally restores the previous values.
                uint tmpRetries = this.CmdTimeoutAutoRetries;
                this.CmdTimeoutMSec = 1000;
                this.CmdTimeoutAutoRetries = 1;

                EE31Result result = EE31Result.Invalid;
                try
                {
                    result = SendCmd(device, cmd, request, device.BusAddr, out response);
                }
                catch (Exception exp)
                {
                    // Exceptions are logged and swallowed; result stays Invalid and the method
                    // returns below without touching the list. A failure here does not mark the
                    // command unsupported.
                    if (this.DiagnosticOutputsLevel > 0)
                    {
                        DiagnosticMsg("acknowledgeDeviceError", "Exception: " + exp.Message);
                    }
                }
                finally
                {
                    this.CmdTimeoutMSec = tmpTimeout;
                    this.CmdTimeoutAutoRetries = tmpRetries;
                }

                if (EE31Result.ACK != result)
                {
                    return;
                }

                try
                {
                    // The item leaves the cached list only after an ACK. An item that is not in
                    // the list leaves it unchanged, and any exception here, such as one from a
                    // null DeviceErrors, is ignored.
                    device.DeviceErrors.Remove(errorItem);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Retrieves the measurement value capabilities of the device.
        /// </summary>
        /// <param name="device">The device.</param>
        /// <param name="mvOrigin">The mv origin.</param>
        /// <returns>
        /// list of all measurement values the device supports.
        /// </returns>
        /// -------------------------------------------------------------------
        protected override IList<Probe> getMeasCapabilities(Device device, MVOrigin mvOrigin)
        {
            // Once MVCodesMeasured holds codes, the cached lists answer the call with no device
            // traffic. A single Probe with id 1 wraps the list chosen by mvOrigin; the total list
            // is used for every other origin.
            if (device.MVCodesMeasured != null &&
                device.MVCodesMeasured.Count() > 0)
            {
                // OBSOLETE: probe object has no use in EE31, because measValues are mixed up and returned as list (only) for all existing MVCodes
                Probe probe = null;
                switch (mvOrigin)
                {
                    case MVOrigin.MV_ORIGIN_CALCULATED:
                        probe = new Probe(1, device.MVCodesCalculated);
                        break;

                    case MVOrigin.MV_ORIGIN_MEASURED:
                        probe = new Probe(1, device.MVCodesMeasured);
                        break;

                    case MVOrigin.MV_ORIGIN_TOTAL:
                    case MVOrigin.MV_ORIGIN_NONDEFINED:
                    default:
                        probe = new Probe(1, device.MVCodesTotal);
                        break;
                }

                return new List<Probe>() { probe };
            }

            // From here on the device is queried. Non-EE31 devices return null and nothing is
            // cached.
            DeviceEE31 devEE31 = device as DeviceEE31;
            if (devEE31 == null)
            {
                return null;
            }

            EnsureConnection(device.Port);
            IList<MVCode> mvList = new List<MVCode>();
            IDictionary<MVCode, MVDataType> mvDataTypes = new Dictionary<MVCode, MVDataType>();

            EE31Result result = EE31Result.Invalid;
            byte cmd = 0x33;
            byte[] response = null;
            
            byte[] emuData = null;
            // Emulation data for the command is fetched first. It replaces the device reply when
            // the command is marked unsupported or did not return ACK; when it is null, whatever
            // the device returned is kept.
            GetCmdEmulationData(device, cmd, out emuData);

            if (devEE31.IsCmdSupported(cmd))
            {
                try
                {
                    result = SendCmd(device, cmd, null, device.BusAddr, out response);
                    // A NAK whose first byte is 0xFC triggers one more attempt, this time with a
                    // one-byte request of 0x01.
                    if (EE31Result.NAK == result
                        && response != null
                        && response.Length > 0
                        && response[0] == 0xFC)
                    {
                        // try with bus address insert
                        result = SendCmd(device, cmd, new byte[] { 0x01 }, device.BusAddr, out response);
                    }
                }
                catch (Exception exp)
                {
                    // Exceptions are logged and swallowed. response may then be null, and the
                    // finally block still swaps in emulation data when the result is not ACK.
                    if (this.DiagnosticOutputsLevel > 0)
                    {
                        DiagnosticMsg("getMeasCapabilities", "Exception: " + exp.Message);
                    }
                }
                finally
                {
                    // Doing this in finally means emulation data is used even after an exception
                    // from SendCmd.
                    if (EE31Result.ACK != result && emuData != null)
                    {
                        response = emuData;
                    }
                }
            }
            else if (emuData != null)
            {
                response = emuData;
            }

            // An accepted reply is one leading byte followed by pairs of (EE31 index, data type),
            // so its length must be odd and greater than 1. A five-byte reply holds two pairs at
            // offsets 1-2 and 3-4. An even-length or too-short reply falls through to the
            // translation table instead.
            if (response != null && response.Length > 1 && response.Length % 2 != 0)
            {
                // streamIdx is advanced twice inside the body, once per byte of the pair, so the
                // loop header has no increment.
                for (int streamIdx = 1; streamIdx < response.Length; /*nop*/ )
                {
                    byte mvIndex = response[streamIdx];
                    ++streamIdx;
                    byte streamDataType = response[streamIdx];
                    ++streamIdx;

                    // Indexes that map to MV_NONE are dropped together with their data type.
                    MVCode mvCode = EE31MVIndexToMVCode(device, mvIndex);
                    if (mvCode != MVCode.MV_NONE)
                    {
                        // When UseMVCodeInsteadOfEE31Index is off, the code goes through the
                        // converter's unit strategy on a zero dummy value. The code that comes
                        // back, which may be a different unit, is the one listed.
                        if (devEE31.UseMVCodeInsteadOfEE31Index)
                        {
                            mvList.Add(mvCode);
                        }
                        else
                        {
                            MeasValue measValue = this.conv.ApplyUnitConversionStrategy(device, new MeasValue(mvCode, MVOrigin.MV_ORIGIN_TOTAL, 0.0, false));
                            mvList.Add(measValue.Code);
                        }
                        // Data types are keyed by the mapped code, not the converted one. This
                        // path is the only one that fills MVDataTypes; the fallback below leaves
                        // the dictionary empty.
                        mvDataTypes[mvCode] = (MVDataType)streamDataType;
                    }
                }
            }
            else
            {
                // Fallback: the supported codes come from the translation data registered under
                // command 0x67. When no such entries exist there is no other source, and an
                // exception is thrown.
                IDictionary<byte, IList<MVCodeTranslationData>> mvTranslMap;
                GetMVCodeTranslationData(device, out mvTranslMap);

                cmd = 0x67;
                if (mvTranslMap == null ||
                    !mvTranslMap.ContainsKey(cmd) ||
                    mvTranslMap[cmd].Count == 0)
                {
                    throw new CommProtException(this, "EE31 protocol: No way to get supported measurement values!", null);
                }

                // The same MV_NONE filtering and unit conversion as above apply, but no data types
                // are known on this path.
                foreach (MVCodeTranslationData tdata in mvTranslMap[cmd])
                {
                    if (tdata.MVCode != MVCode.MV_NONE)
                    {
                        if (devEE31.UseMVCodeInsteadOfEE31Index)
                        {
                            mvList.Add(tdata.MVCode);
                        }
                        else
                        {
                            MeasValue measValue = this.conv.ApplyUnitConversionStrategy(device, new MeasValue(tdata.MVCode, MVOrigin.MV_ORIGIN_TOTAL, 0.0, false));
                            mvList.Add(measValue.Code);
                        }
                    }
                }
            }

            // Calculated codes are found by passing plausible dummy values for the measured codes
            // to FindPossibleCalculatedValues.
            IList<MeasValue> dummyMeasVals = GetPlausibleDummyMeasVals(device, mvList);
            IList<MVCode> calcList = FindPossibleCalculatedValues(device, dummyMeasVals, mvList);

            IList<MVCode> totalList = new List<MVCode>();
            // Union keeps each code once, measured codes first, so a code that is both measured
            // and calculated appears a single time in the total list.
            totalList = mvList.Union(calcList).ToList();

            // save to cached Device object
            device.MVCodesMeasured = mvList;
            device.MVCodesCalculated = calcList;
            device.MVCodesTotal = totalList;
            device.MVDataTypes = mvDataTypes;

            // With no measured codes, the recursive call below would find an empty cache and query
            // the device again without end. An empty probe is therefore returned directly.
            if (mvList.Count() == 0)
            {
                Probe probe = new Probe(1, new List<MVCode>());
                return new List<Probe>() { probe };
            }

            // Ranges are updated only when measured codes exist. The recursive call that follows
            // then meets a non-empty MVCodesMeasured and returns through the cached branch at the
            // top, wrapping the list for the requested origin.
            UpdateDefaultMVCodeRanges(device);

            // OBSOLETE: probe object has no use in EE31, because measValues are mixed up and returned as list (only)
            // -------------------------------------------------------------------------------------------------------
            return getMeasCapabilities(device, mvOrigin);
        }

        /// <summary>
        /// Sets the measurement value capabilities. Enables all measurement values in lists.
        /// Enables all MVCodes given by the list and disables all others.
        /// </summary>
        /// <param name="device">The device to be configured.</param>
        /// <param name="mvCodesToEnable">a list of MVCodes to be enabled</param>
        /// -------------------------------------------------------------------
        protected override void setMeasCapabilities(
            Device device,
            IList<MVCode> mvCodesToEnable)
        {
            // Each requested code is mapped to its EE31 index. Codes that map to an index already
            // collected are skipped, so each index is sent once.
            IList<int> tgtEe31IdxList = new List<int>();
            foreach (MVCode mvc in mvCodesToEnable)
            {
                int tgtEe31Idx = MVCodeToEE31MVIndex(device, mvc);
                if (!tgtEe31IdxList.Contains(tgtEe31Idx))
                {    // avoid duplicates
                    tgtEe31IdxList.Add(tgtEe31Idx);
                }
            }

            byte[] request;
            byte[] response;
            EE31Result result;

            try
            {
                // at first, disable all measurement values
                request = new byte[] { 0x00, 0xFF };
                // This first request, [0x00, 0xFF], goes out before the enable list, and the
                // second request below names only the wanted indexes. Neither result is checked;
                // only exceptions, which are logged and rethrown, stop the method.
                result = SendCmd(device, 0xE4, request, device.BusAddr, out response);
            }
            catch (Exception exp)
            {
                if (this.DiagnosticOutputsLevel > 0)
                {
                    DiagnosticMsg("setMeasCapabilities", "Exception: " + exp.Message);
                }
                throw;
            }

            try
            {
                // finally enable wanted channels
                request = new byte[tgtEe31IdxList.Count + 1];
                request[0] = 0x01;
                int idx = 1;
                foreach (int tgtEe31Idx in tgtEe31IdxList)
                {
                    request[idx] = (byte)tgtEe31Idx;
                    ++idx;
                }

                result = SendCmd(device, 0xE4, request, device.BusAddr, out response);
            }
            catch (Exception exp)
            {
                if (this.DiagnosticOutputsLevel > 0)
                {
                    DiagnosticMsg("setMeasCapabilities", "Exception: " + exp.Message);
                }
                throw;
            }

            // force reload of device caches
            device.MVCodesMeasured = null;
            // Clearing the cached lists makes the following getMeasCapabilities call query the
            // device again instead of returning the old lists. MVDataTypes is not cleared here,
            // but that call reassigns it.
            device.MVCodesCalculated = null;
            device.MVCodesTotal = null;
            // in case, getMeasCapabilities(); is called afterwards ...
            getMeasCapabilities(device, MVOrigin.MV_ORIGIN_TOTAL);
        }

        /// <summary>
        /// Determines whether measurement value is supported by the device.
        /// </summary>
        /// <param name="device">The device to be queried.</param>
        /// <param name="mvType">type of measurement object</param>
        /// <param name="probeId">probe id</param>
        /// <param name="mvCode">The MVCode to be queried.</param>
        /// <param name="mvOrigin">The mv origin.</param>
        /// <returns>
        ///   <c>true</c> if [is mv supported] [the specified mv]; otherwise, <c>false</c>.
        /// </returns>
        /// -------------------------------------------------------------------
        protected override bool isMeasValueSupported(
            Device device,
            MVType mvType,
            int probeId,
            MVCode mvCode,
            MVOrigin mvOrigin)
        {
            // A null measured list triggers capability discovery first, which fills all three
            // lists used below.
            if (device.MVCodesMeasured == null)
            {
                getMeasCapabilities(device, MVOrigin.MV_ORIGIN_TOTAL);
            }

            // Only the three listed origins get an answer; any other origin, including
            // MV_ORIGIN_NONDEFINED, gives false, although getMeasCapabilities treats that origin
            // as total.
            if (MVOrigin.MV_ORIGIN_TOTAL == mvOrigin)
            {
                return device.MVCodesTotal.Contains(mvCode);
            }
            else if (MVOrigin.MV_ORIGIN_MEASURED == mvOrigin)
            {
                return device.MVCodesMeasured.Contains(mvCode);
            }
            else if (MVOrigin.MV_ORIGIN_CALCULATED == mvOrigin)
            {
                return device.MVCodesCalculated.Contains(mvCode);
            }

            return false;
        }

        /// <summary>
        /// Gets single value from byte stream.
        /// </summary>
        /// <param name="devEE31">The device implementation.</param>
        /// <param name="curCmd">The current EE31 cmd code (for e.g. byte order information).</param>
        /// <param name="response">The measure values response from device.</param>
        /// <param name="respIdx">Index of the response.</param>
        /// <param name="mvCode">The MV code.</param>
        /// <param name="mvDatatype">The mv datatype.</param>
        /// <returns></returns>
        public double GetValueFromByteArray(
            DeviceEE31 devEE31,
            byte curCmd,
            byte[] response,
            ref int respIdx,
            MVCode mvCode,
            MVDataType mvDatatype = MVDataType.MV_FORMAT_INVALID)
        {
            // When no type is passed, the type cached for the code on the device is used. If that
            // is unknown too, NaN is returned and respIdx is left unchanged.
            if (mvDatatype == MVDataType.MV_FORMAT_INVALID)
            {
                mvDatatype = devEE31.GetMVDataType(mvCode);
            }

            if (mvDatatype == MVDataType.MV_FORMAT_INVALID)
            {
                return double.NaN;
            }

            double mv = double.NaN;
            // Single reads four bytes and double eight, in the byte order configured for curCmd.
            // Any other type returns NaN without moving respIdx.
            switch (mvDatatype)
            {
                case MVDataType.MV_FORMAT_SINGLE:
                    if (respIdx + 4 <= response.Length)
                    {
                        mv = ByteConverter.ToFloat(response, respIdx, devEE31.IsReverseByteOrder(curCmd));
                    }
                    // respIdx advances even when the buffer is too short, so a caller's loop over
                    // the reply still ends, and the value stays NaN. Example: respIdx 9 in a
                    // 12-byte buffer gives NaN and respIdx 13.
                    respIdx += 4;
                    break;
                case MVDataType.MV_FORMAT_DOUBLE:
                    if (respIdx + 8 <= response.Length)
                    {
                        mv = ByteConverter.ToDouble(response, respIdx, devEE31.IsReverseByteOrder(curCmd));
                    }
                    respIdx += 8;
                    break;
            }

            return mv;
        }

        /// <summary>
        /// Gets the measurement value.
        /// </summary>
        /// <param name="device">The device to be queried. </param>
        /// <param name="mvType">type of measurement object</param>
        /// <param name="probeId">probe id</param>
        /// <param name="mvCode">The MVCode of the measurement value to be read.</param>
        /// <param name="mvOrigin">The mv origin.</param>
        /// <param name="allowAge">maximum age of values in milliseconds (to read values from cache)</param>
        /// <returns>
        /// the requested measurement value. Null, if not successful
        /// </returns>
        /// --------------------------------------------------------
        protected override MeasValue getMeasValue(
            Device device, 
            MVType mvType, 
            int probeId, 
            MVCode mvCode,
            MVOrigin mvOrigin,
            uint allowAge)
        {
            // Unsupported requests return null before any device traffic. The check itself may run
            // capability discovery.
            if (!this.IsMeasValueSupported(device, mvType, probeId, mvCode, mvOrigin))
            {
                return null;
            }

            int replyCount;
            MeasValue mv;

            // An age limit of 0 means the device's configured cache time is used.
            if (allowAge == 0)
            {
                allowAge = getCacheMeasValsMSec(device);
            }

            // Freshness is judged only by the age of the first cached value. When that age is
            // within allowAge, the requested value comes from the cache without contacting the
            // device.
            if (device.LastMeasVals == null ||
                device.LastMeasVals.Count() == 0 ||
                device.LastMeasVals.First().Age() > allowAge)
            {
                // MeasVals in device cache are too old or empty -> refill all values in device cache

                // reset alternating reload tracking flag
                bool reloadFlagResetted = false;

                // The loop runs at most twice: one pass, and a second only if the stored
                // unsupported marks could be cleared at the bottom.
                for (; /*nop*/;)
                {
                    // A non-EE31 device returns null here, after the support check above.
                    DeviceEE31 devEE31 = device as DeviceEE31;
                    if (devEE31 == null)
                    {
                        return null;
                    }

                    int respIdx = 0;
                    byte cmd = 0;
                    byte[] request = null;
                    byte[] response = null;

                    // The three read commands are tried in the order 0x30, 0x34, 0x67. The first
                    // one that reads every batch sets success, and the later ones are then
                    // skipped.
                    bool success = false; // success marker over multiple cases

                    // Tyr cmd 0x30 Read MVs, Decimal separator
                    cmd = 0x30;
                    if (!success && devEE31.IsCmdSupported(cmd))
                    {
                        // For this command the request lists, per measured code, its EE31 index
                        // followed by the single-float data type byte, so two codes give four
                        // bytes.
                        IList<byte> tgtEe31IdxList = new List<byte>();
                        foreach (MVCode mvc in device.MVCodesMeasured)
                        {
                            if (mvc != MVCode.MV_NONE)
                            {
                                tgtEe31IdxList.Add(MVCodeToEE31MVIndex(device, mvc));
                                tgtEe31IdxList.Add((byte)MVDataType.MV_FORMAT_SINGLE);
                            }
                        }

                        IList<MeasValue> tmpMeasValList = new List<MeasValue>();
                        while (tgtEe31IdxList.Count > 0)
                        {
                            // Idee war, diese Cmds mehrfach verwenden zu können.. ist aber schwierig, die Maximalanzahl in den Abfragen zu berücksichtigen...
                            int maxParams = Math.Min(devEE31.LookupOrCreateCmdSpecialTreatment(cmd).MaxParams, tgtEe31IdxList.Count / 2);
                            request = new byte[maxParams * 2];
                            Array.Copy(tgtEe31IdxList.ToArray(), request, maxParams * 2);

                            EE31Result result = EE31Result.Invalid;
                            try
                            {
                                result = SendCmd(device, cmd, request, device.BusAddr, out response);
                            }
                            catch (Exception exp)
                            {
                                if (this.DiagnosticOutputsLevel > 0)
                                {
                                    DiagnosticMsg("getMeasValue", "Exception: " + exp.Message);
                                }
                                throw;
                            }

                            // The result and reply are passed to CheckForUnsupportedCmdResponse
                            // before this method judges them.
                            CheckForUnsupportedCmdResponse(device, cmd, result, response);

                            // A non-ACK or missing reply ends this command's attempt. Values
                            // gathered in earlier batches are discarded, and the next command is
                            // tried.
                            if (EE31Result.ACK != result || response == null)
                            {
                                break;
                            }

                            // An ACK with an empty reply is thrown as invalid data, because byte 0
                            // must exist: it chooses the unit system for the index mapping.
                            if (response.Length < 1)
                            {
                                throw new CommProtException(this, "exception.invalid.data.received", cmd, response, null);
                            }

                            replyCount = 0;
                            respIdx = 1;
                            double measVal = double.NaN;
                            // Reply byte 0 equal to 1 maps indexes to US-unit codes; any other
                            // value maps them to the default codes.
                            bool useMVCodeUS = (1 == response[0]);
                            // Each entry is a data type byte followed by the value, and entry n
                            // takes its code from request byte 2n, so the reply order must match
                            // the request order. Example: request [i1, t, i2, t] and reply [0, t,
                            // 4 bytes, t, 4 bytes] yield values for i1 and i2.
                            while (respIdx < response.Length)
                            {
                                MVCode readMVCode = EE31MVIndexToMVCode(device, request[replyCount * 2], useMVCodeUS);
                                MVDataType mvt = (MVDataType)response[respIdx++];

                                measVal = GetValueFromByteArray(devEE31, cmd, response, ref respIdx, readMVCode, mvt);

                                // Entries with no code, or with a NaN value from an unknown type
                                // or a short buffer, are skipped. replyCount still advances, so
                                // later entries keep their pairing with the request.
                                if (readMVCode != MVCode.MV_NONE && !double.IsNaN(measVal))
                                {
                                    if (devEE31.UseMVCodeInsteadOfEE31Index)
                                    {
                                        tmpMeasValList.Add(
                                            new MeasValue(
                                                readMVCode,
                                                MVOrigin.MV_ORIGIN_MEASURED,
                                                measVal,
                                                false));
                                    }
                                    else
                                    {
                                        // The value goes through the converter's unit strategy, as
                                        // in getMeasCapabilities.
                                        tmpMeasValList.Add(
                                            this.conv.ApplyUnitConversionStrategy(
                                                device,
                                                new MeasValue(
                                                    readMVCode,
                                                    MVOrigin.MV_ORIGIN_MEASURED,
                                                    measVal,
                                                    false)));
                                    }
                                }

                                ++replyCount;
                            }

                            // remove completely resolved requests in accordance
                            for (int n = 0; n < maxParams; ++n)
                            {
                                // The batch just sent is removed from the front of the list, two
                                // bytes per pair, so the next pass starts with the following
                                // batch.
                                tgtEe31IdxList.RemoveAt(0); // MVCode
                                tgtEe31IdxList.RemoveAt(0); // MVDataType
                            }

                            if (0 == tgtEe31IdxList.Count())
                            {
                                // The cache is replaced only when all batches succeeded, so a
                                // command that fails partway never leaves a partial list in
                                // LastMeasVals.
                                device.LastMeasVals = tmpMeasValList;

                                success = true;
                                break;
                            }
                        }
                    }

                    // Try cmd 0x34 Read MVs, Decimal separator (Single)
                    cmd = 0x34;
                    if (!success && devEE31.IsCmdSupported(cmd))
                    {
                        // This command takes only indexes, one byte per code, and its reply
                        // carries no type bytes.
                        IList<byte> tgtEe31IdxList = new List<byte>();
                        foreach (MVCode mvc in device.MVCodesMeasured)
                        {
                            if (mvc != MVCode.MV_NONE)
                            {
                                tgtEe31IdxList.Add(MVCodeToEE31MVIndex(device, mvc));
                            }
                        }

                        IList<MeasValue> tmpMeasValList = new List<MeasValue>();
                        while (tgtEe31IdxList.Count > 0)
                        {
                            // Batches here count single bytes: five codes with MaxParams 2 go out
                            // as batches of 2, 2 and 1.
                            int maxParams = Math.Min(devEE31.LookupOrCreateCmdSpecialTreatment(cmd).MaxParams, tgtEe31IdxList.Count);
                            request = new byte[maxParams];
                            Array.Copy(tgtEe31IdxList.ToArray(), request, maxParams);

                            EE31Result result = EE31Result.Invalid;
                            try
                            {
                                result = SendCmd(device, cmd, request, device.BusAddr, out response);
                            }
                            catch (Exception exp)
                            {
                                if (this.DiagnosticOutputsLevel > 0)
                                {
                                    DiagnosticMsg("getMeasValue", "Exception: " + exp.Message);
                                }
                                throw;
                            }

                            CheckForUnsupportedCmdResponse(device, cmd, result, response);

                            if (EE31Result.ACK != result || response == null)
                            {
                                break;
                            }

                            if (response.Length < 1)
                            {
                                throw new CommProtException(this, "exception.invalid.data.received", cmd, response, null);
                            }

                            replyCount = 0;
                            respIdx = 1;
                            double measVal = double.NaN;
                            bool useMVCodeUS = (1 == response[0]);
                            while (respIdx < response.Length)
                            {
                                // Entry n pairs with request byte n, and every value is read as a
                                // four-byte float.
                                MVCode readMVCode = EE31MVIndexToMVCode(device, request[replyCount], useMVCodeUS);

                                measVal = GetValueFromByteArray(devEE31, cmd, response, ref respIdx, readMVCode, MVDataType.MV_FORMAT_SINGLE);

                                if (readMVCode != MVCode.MV_NONE && !double.IsNaN(measVal))
                                {
                                    if (devEE31.UseMVCodeInsteadOfEE31Index)
                                    {
                                        tmpMeasValList.Add(
                                            new MeasValue(
                                                readMVCode,
                                                MVOrigin.MV_ORIGIN_MEASURED,
                                                measVal,
                                                false));
                                    }
                                    else
                                    {
                                        tmpMeasValList.Add(
                                            this.conv.ApplyUnitConversionStrategy(
                                                device,
                                                new MeasValue(
                                                    readMVCode,
                                                    MVOrigin.MV_ORIGIN_MEASURED,
                                                    measVal,
                                                    false)));
                                    }
                                }

                                ++replyCount;
                            }

                            // remove completely resolved requests in accordance
                            for (int n = 0; n < maxParams; ++n)
                            {
                                tgtEe31IdxList.RemoveAt(0);
                            }

                            if (0 == tgtEe31IdxList.Count())
                            {
                                device.LastMeasVals = tmpMeasValList;

                                success = true;
                                break;
                            }
                        }
                    }

                    // Try cmd 0x67 Read manufacturer specific MV codes
                    cmd = 0x67;
                    // This command does not use MVCodesMeasured; it takes the translation entries
                    // registered under 0x67. Without such entries it is skipped, and success stays
                    // false.
                    if (!success && devEE31.IsCmdSupported(cmd))
                    {
                        IDictionary<byte, IList<MVCodeTranslationData>> mvTranslMap;
                        GetMVCodeTranslationData(device, out mvTranslMap);

                        if (mvTranslMap != null &&
                            mvTranslMap.ContainsKey(cmd) &&
                            mvTranslMap[cmd].Count > 0)
                        {
                            IList<byte> tgtEe31IdxList = new List<byte>();
                            // The two lists stay in step: entry i holds the index sent and its
                            // pair of default and US-unit codes.
                            IList<KeyValuePair<MVCode, MVCode>> tgtMvcList = new List<KeyValuePair<MVCode, MVCode>>();
                            foreach (MVCodeTranslationData tdata in mvTranslMap[cmd])
                            {
                                if (tdata.MVCode != MVCode.MV_NONE)
                                {
                                    tgtEe31IdxList.Add((byte)tdata.EE31Index);
                                    tgtMvcList.Add(new KeyValuePair<MVCode, MVCode>(tdata.MVCode, tdata.MVCodeUS));
                                }
                            }

                            IList<MeasValue> tmpMeasValList = new List<MeasValue>();
                            while (tgtEe31IdxList.Count > 0)
                            {
                                int maxParams = Math.Min(devEE31.LookupOrCreateCmdSpecialTreatment(cmd).MaxParams, tgtEe31IdxList.Count);
                                request = new byte[maxParams];
                                Array.Copy(tgtEe31IdxList.ToArray(), request, maxParams);

                                EE31Result result = EE31Result.Invalid;
                                try
                                {
                                    result = SendCmd(device, cmd, request, device.BusAddr, out response);
                                }
                                catch (Exception exp)
                                {
                                    if (this.DiagnosticOutputsLevel > 0)
                                    {
                                        DiagnosticMsg("getMeasValue", "Exception: " + exp.Message);
                                    }
                                    throw;
                                }

                                CheckForUnsupportedCmdResponse(device, cmd, result, response);

                                if (EE31Result.ACK != result || response == null)
                                {
                                    break;
                                }

                                if (response.Length < 1)
                                {
                                    throw new CommProtException(this, "exception.invalid.data.received", cmd, response, null);
                                }

                                replyCount = 0;
                                respIdx = 1;
                                float measVal;
                                bool useMVCodeUS = (1 == response[0]);
                                while (respIdx < response.Length)
                                {
                                    // Every value is a four-byte float stored without a NaN check.
                                    // The reply's first byte chooses the US-unit code (Value) or
                                    // the default code (Key) for entry n.
                                    measVal = ByteConverter.ToFloat(response, respIdx, devEE31.IsReverseByteOrder(cmd));
                                    respIdx += 4;

                                    MVCode readMVCode = useMVCodeUS ? tgtMvcList[replyCount].Value : tgtMvcList[replyCount].Key;
                                    if (readMVCode != MVCode.MV_NONE)
                                    {
                                        if (devEE31.UseMVCodeInsteadOfEE31Index)
                                        {
                                            tmpMeasValList.Add(
                                                new MeasValue(
                                                    readMVCode,
                                                    MVOrigin.MV_ORIGIN_MEASURED,
                                                    measVal,
                                                    false));
                                        }
                                        else
                                        {
                                            tmpMeasValList.Add(
                                                this.conv.ApplyUnitConversionStrategy(
                                                    device,
                                                    new MeasValue(
                                                        readMVCode,
                                                        MVOrigin.MV_ORIGIN_MEASURED,
                                                        measVal,
                                                        false)));
                                        }
                                    }

                                    ++replyCount;
                                }

                                // remove completely resolved requests in accordance
                                for (int n = 0; n < maxParams; ++n)
                                {
                                    // Both lists lose the same front entries, so their positions
                                    // stay aligned for the next batch.
                                    tgtEe31IdxList.RemoveAt(0);
                                    tgtMvcList.RemoveAt(0);
                                }

                                if (0 == tgtEe31IdxList.Count())
                                {
                                    device.LastMeasVals = tmpMeasValList;
                                    success = true;
                                    break;
                                }
                            }
                        }
                    }

                    // After a failed pass, the stored unsupported marks of all three commands are
                    // cleared once. The single | evaluates all three calls, so each mark is
                    // cleared even when an earlier call already returned true. A retry follows
                    // only if at least one mark was cleared; otherwise, or after a second failed
                    // pass, null is returned.
                    if (success)
                    {
                        // break out of alternating reload tracking loop
                        break;
                    }
                    else
                    {
                        // try in alternating order to recover any unsupport settings bys improved communication
                        if (!reloadFlagResetted                   // we reset only once
                            && (devEE31.UnsetCmdUnsupported(0x30, SettingSource.USED_SETTING_STORED)
                                | devEE31.UnsetCmdUnsupported(0x34, SettingSource.USED_SETTING_STORED)
                                | devEE31.UnsetCmdUnsupported(0x67, SettingSource.USED_SETTING_STORED)))
                        {
                            // give device some time to recover and retry outside ...
                            Thread.Sleep(500);
                            // Setting this flag makes a second failed pass return null instead of
                            // looping again.
                            reloadFlagResetted = true;
                        }
                        else
                        {
                            // reload tracking did not help -> return null
                            return null;
                        }
                    }
                }
            }

            // The requested code is looked up by the converter in the cached list. If nothing is
            // found, null is returned.
            if (conv.TryGetMeasValue(mvCode, device.LastMeasVals.ToArray(), out mv))
            {
                return mv;
            }

            return null;
        }

        /// <summary>
        /// Gets the measurement value range.
        /// Some devices allow MVCodes to be preset with a certain range.
        /// </summary>
        /// <param name="device">The device to be queried. </param>
        /// <param name="probeId">The probe id to be queried. </param>
        /// <param name="mvCode">The MVCode to be queried.</param>
        /// <param name="rangeType">The range type, min or max.</param>
        /// <param name="min">The min value of the range.</param>
        /// <param name="max">The max value of the range.</param>
        /// <returns>
        ///   <c>true</c> if valid MV range [min / max] could be read, otherwise <c>false</c>
        /// </returns>
        /// -------------------------------------------------------------------
        protected override bool getMeasValueRange(
            Device device,
            int probeId,
            MVCode mvCode,
            RangeType rangeType,
            out double min,
            out double max)
        {
            // Both outputs start at 0.0 and keep that value on every false return.
            min = 0.0;
            max = 0.0;

            byte cmd = 0;
            // Only MinValue does any work, because one reply carries both bounds and fills min and
            // max together. MaxValue returns false at once.
            switch (rangeType)
            {
                case RangeType.MinValue:
                    DeviceEE31 devEE31 = device as DeviceEE31;
                    if (devEE31 == null)
                    {
                        return false;
                    }

                    cmd = 0xCF;
                    // Once the command is marked unsupported, the request is skipped and false is
                    // returned.
                    if (devEE31.IsCmdSupported(cmd))
                    {
                        // NOTE: measurement units does not fit completely to device MV code
                        MVCode mvrTest = mvCode.EnsureUnitSystemSI();
                        byte[] request = new byte[2];
                        request[0] = 0x00; // 0x00 = min range; 0x01 = max range
                        request[1] = MVCodeToEE31MVIndex(device, mvrTest);

                        byte[] response;

                        try
                        {
                            // When the index lookup yields 0xFF nothing is sent, and the method
                            // falls through to mark the command unsupported.
                            if (0xFF != request[1])
                            {
                                EE31Result result = SendCmd(device, cmd, request, device.BusAddr, out response);

                                // Only temperature codes get this second attempt after a 0xFC NAK.
                                // mvrTest then holds the Kelvin code used to build the results.
                                if (EE31Result.NAK == result
                                    && response.Length != 0
                                    && response[0] == 0xFC
                                    && mvCode.IsMemberOf(MVClass.MV_CLASS_TEMPERATURE))
                                {
                                    // try again - with Kelvin instead of Celsius
                                    mvrTest = MVCode.MV_TEMPERATURE_K;
                                    request[1] = MVCodeToEE31MVIndex(device, mvrTest);
                                    result = SendCmd(device, cmd, request, device.BusAddr, out response);
                                }

                                // The reply must be ACK, at least ten bytes long, and echo the
                                // selector and index in bytes 0 and 1. Bytes 2-5 then hold the
                                // lower bound and bytes 6-9 the upper bound as floats.
                                if (result == EE31Result.ACK && response.Length >= 10 && request[0] == response[0] && request[1] == response[1])
                                {
                                    // min and max are taken from MeasValue objects built from the
                                    // sent code, the raw float and the requested mvCode, not from
                                    // the raw floats directly.
                                    MeasValue rangeMin = new MeasValue(mvrTest, MVOrigin.MV_ORIGIN_TOTAL,
                                              ByteConverter.ToFloat(response, 2, devEE31.IsReverseByteOrder(cmd)), mvCode, false);
                                    MeasValue rangeMax = new MeasValue(mvrTest, MVOrigin.MV_ORIGIN_TOTAL,
                                              ByteConverter.ToFloat(response, 6, devEE31.IsReverseByteOrder(cmd)), mvCode, false);
                                    min = rangeMin.Value;
                                    max = rangeMax.Value;

                                    return true;
                                }
                            }
                        }
                        catch (Exception exp)
                        {
                            if (this.DiagnosticOutputsLevel > 0)
                            {
                                DiagnosticMsg("getMeasValueRange", "Exception: " + exp.Message);
                            }
                        }

                        // Every path that does not return true ends here and marks the command
                        // unsupported for this device: no index mapping, a bad reply, a NAK or an
                        // exception.
                        devEE31.SetCmdUnsupported(cmd);
                    }
                    break;

                case RangeType.MaxValue:
                    break;
            }

            return false;
        }

        /// <summary>
        /// Triggers a measurement. If not supported, this method has no effect.
        /// For asynchronous triggering the implementation of this method should return immediately,
        /// also after the device operation is complete or during ongoing operation.
        /// </summary>
        /// <param name="device">The device to be triggered.</param>
        /// <exception cref=" SdcCommProtException">exceptions thrown by called methods</exception>
        /// -------------------------------------------------------------------
        protected override void triggerMeasurement(Device device)
        {
            // this methods is not supported by EE31
        }

        /// <summary>
        /// Get device specific output configurations.
        /// </summary>
        /// <param name="device">The device providing the values.</param>
        /// <param name="outputCnt">Count of expected outputs.</param>
        /// ------------------------------------------------------------
        protected override void getPhysicalOutputs_PreProcessing(Device device, int outputCnt)
        {
            // Non-EE31 devices return unchanged. For EE31 devices the unsupported marks of 0x2D,
            // 0xA1 and 0xA3 are cleared, so the following output read sends those commands again
            // instead of skipping them.
            DeviceEE31 devEE31 = device as DeviceEE31;
            if (devEE31 == null)
            {
                return;
            }

            // in case a former analog output does not support (fw updated on the fly) anymore, the new setup must be readable
            devEE31.UnsetCmdUnsupported(0x2D);

            // in case a temperature module is plugged or removed after the device discovery, 
            // the new module or no module must be recognized
            devEE31.UnsetCmdUnsupported(0xA1);
            devEE31.UnsetCmdUnsupported(0xA3);
        }
        #endregion // ACommProtBase - implemented abstract methods
    }
}
