/*
 * Handles the calibration side of the EE31 protocol. It writes sorption isotherm coefficients, and
 * it detects, reads, writes and resets customer calibration for each measurand class. It also
 * starts and polls auto adjustment and reads measurement intervals. Each device exchange goes
 * through SendCmd to the device's bus address, and a reply is only evaluated when the result is
 * EE31Result.ACK. Most paths first map an MVClass to a single MVCode: dew point and mixing ratio
 * both use MR when the device measures it, otherwise TD. That MVCode is then mapped to a one-byte
 * device index by MVCodeToEE31MVIndex. Calibration detection tries command 0xE1 first, then
 * configured 0x6B memory addresses, then configured per-class commands, and stops at the first
 * source that recognizes the class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.Ports;
using QuaviTra.DataTypeConverter;
using QuaviTra.Measurement;

namespace QuaviTra.CommProt
{
    public partial class CommProtEE31 : ACommProtBase
    {
        #region ICommProt member

        #region sorption isotherm
        /// <summary>
        /// Sends a0 to a4 and then the temperature as six floats, in that fixed order, in a single
        /// 0xAD frame. Each double is narrowed to float before it is appended. If the device is not
        /// a DeviceEE31 or does not support 0xAD, the method returns without sending anything and
        /// without signalling.
        /// </summary>
        protected override void setSorptionIsotherm(Device device, double a0, double a1, double a2, double a3, double a4, MeasValue temp)
        {
            // The temperature code check runs before the device type test, so it applies even to
            // devices that are skipped afterwards.
            temp.EnsureMVCode(MVCode.TMP);
            byte bzCmd = (byte)0xAD;    // Q(p)=a0+a1*phi+a2*phi²+a3*phi³+a4*phi^4
            var device31 = device as DeviceEE31;
            if (null == device31)
                return;
            if (device31.IsCmdSupported(bzCmd))
            {
                byte[] aDataIn = null;
                IList<byte> dataOut = new List<byte>();
                ByteConverter.AppendToList((float)a0, dataOut);
                ByteConverter.AppendToList((float)a1, dataOut);
                ByteConverter.AppendToList((float)a2, dataOut);
                ByteConverter.AppendToList((float)a3, dataOut);
                ByteConverter.AppendToList((float)a4, dataOut);
                ByteConverter.AppendToList((float)temp.Value, dataOut);
                EE31Result result = EE31Result.Invalid;
                try
                {
                    result = SendCmd(device, bzCmd, dataOut.ToArray(), device.BusAddr, out aDataIn);
                }
                catch (Exception ex)
                {
                    if (0 < DiagnosticOutputsLevel)
                        DiagnosticMsg("setSorptionIsotherm", "Exception: " + ex.Message);
                    // Because the exception is rethrown after logging,
                    // CheckForUnsupportedCmdResponse below only runs when SendCmd returned
                    // normally.
                    throw;
                }
                // aDataIn is still null here only if SendCmd left it unset; the reply check sees
                // whatever result SendCmd produced.
                CheckForUnsupportedCmdResponse(device, bzCmd, result, aDataIn);
            }
        }
        #endregion sorption isotherm

        #region customer calibration
        /// <summary>
        /// Calls the full overload and discards its calibrated flag and date, keeping only whether
        /// calibration is supported for the class.
        /// </summary>
        protected override bool isCustomerCalibrationSupported(Device device, MVClass mvClass, bool hideGlobalIfAnyOtherAvailable = true)
        {
            bool customerCalibrated;
            DateTime? dateOfCalibration;
            return this.isCustomerCalibrationSupported(device, mvClass, out customerCalibrated, out dateOfCalibration, hideGlobalIfAnyOtherAvailable);
        }
        /// <summary>
        /// Returns whether customer calibration applies to mvClass. Through the out parameters it
        /// also reports whether a non-default calibration is in effect and, when readable, its
        /// date. Each source returns as soon as it handles the class, so later sources are only
        /// consulted when earlier ones are skipped, fail, or do not list the class. If all three
        /// sources fall through, the result is false and both out parameters keep their defaults.
        /// </summary>
        protected bool isCustomerCalibrationSupported(Device device, MVClass mvClass, out bool customerCalibrated, out DateTime? dateOfCalibration, bool hideGlobalIfAnyOtherAvailable = true)
        {
            customerCalibrated = false;
            dateOfCalibration = null;
            var device31 = device as DeviceEE31;
            if (null == device31)
                return false;
            byte bzCmd = 0x00;
            byte[] dataOut = null;
            // 0xFF marks that no device index was chosen. GLOBAL, POWER, ANALOG and any unlisted
            // class leave it unchanged, which skips the 0xE1 query below. An index mapping that
            // itself yields 0xFF skips it too.
            byte[] ba = new byte[] { 0xFF };
            EE31Result result = EE31Result.Invalid;
            MVCode measMVCode = MVCode.INVALID;
            // Only battery voltage switches the origin, and the origin only matters for the
            // IsMeasValueSupported check made after a 0xE1 acknowledgement.
            MVOrigin measMVOrigin = MVOrigin.MEASURED;
            switch (mvClass)
            {
                case MVClass.HUMIDITY:
                    measMVCode = MVCode.RH;
                    ba[0] = this.MVCodeToEE31MVIndex(device, measMVCode);
                    break;
                case MVClass.TEMPERATURE:
                    measMVCode = MVCode.T1;
                    ba[0] = this.MVCodeToEE31MVIndex(device, measMVCode);
                    break;
                case MVClass.DEWPOINT_TEMPERATURE:
                case MVClass.MIXRATIO:
                    // Dew point and mixing ratio share one slot: MR is preferred when the device
                    // measures it, otherwise TD. Both classes therefore query the same index.
                    if (device.SupportsMeasuredMVCode(MVCode.MR))
                        measMVCode = MVCode.MR;
                    else
                        measMVCode = MVCode.TD;
                    ba[0] = this.MVCodeToEE31MVIndex(device, measMVCode);
                    break;
                case MVClass.CO2:
                    measMVCode = MVCode.CO2;
                    ba[0] = this.MVCodeToEE31MVIndex(device, measMVCode);
                    break;
                case MVClass.PRESSURE:
                    measMVCode = MVCode.P;
                    ba[0] = this.MVCodeToEE31MVIndex(device, measMVCode);
                    break;
                case MVClass.BATT_VOLTAGE:
                    measMVCode = MVCode.VBAT;
                    ba[0] = this.MVCodeToEE31MVIndex(device, measMVCode);
                    measMVOrigin = MVOrigin.BATTERY;
                    break;
                case MVClass.GLOBAL:
                    break;
                case MVClass.POWER:
                    break;
                case MVClass.ANALOG:
                    break;
            }
            bzCmd = 0xE1;
            if (0xFF != ba[0] && device31.IsCmdSupported(bzCmd))
            {
                result = EE31Result.Invalid;
                try
                {
                    // The 0xE1 request carries only the one-byte index; the reply is read as day,
                    // month and year-minus-2000 in bytes 0 to 2.
                    result = SendCmd(device, bzCmd, ba, device.BusAddr, out dataOut);
                    if (EE31Result.ACK == result)
                    {
                        //ensure measValue is supported too!
                        if (!IsMeasValueSupported(device, MVType.Measured, 0, measMVCode, measMVOrigin))
                            return false;
                        // Day must be 1 to 31 and month 1 to 12. A year byte of 0x00, 0x01 or 0xFF
                        // counts as not calibrated, and this includes year byte 1, which the
                        // timestamp written by resetCustomerCalibration produces. Anything else
                        // sets the flag and builds the date as year byte plus 2000.
                        if ((3 <= dataOut.Length) && (0x00 != dataOut[2]) && (0x01 != dataOut[2]) && (0xFF != dataOut[2]) &&
                            (1 <= dataOut[1]) && (12 >= dataOut[1]) && (1 <= dataOut[0]) && (31 >= dataOut[0]))
                        {
                            customerCalibrated = true;
                            dateOfCalibration = new DateTime(dataOut[2] + 2000, dataOut[1], dataOut[0]);
                        }
                        // An ACK ends the search with true even when the date bytes are rejected.
                        // In that case customerCalibrated stays false and the class is reported as
                        // supported but uncalibrated.
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    if (0 < DiagnosticOutputsLevel)
                        DiagnosticMsg("isCustomerCalibrationSupported", "Exception: " + ex.Message);
                }
                // Reached after a non-ACK reply or a caught exception. After this reply check the
                // method falls through to the configuration-based sources instead of returning.
                CheckForUnsupportedCmdResponse(device, bzCmd, result, dataOut, true);
            }
            // obtain parameters from config
            IList<CustomerAdjustmentAccessData0x6b> lcad;
            // Configuration may list per-class memory addresses that are read with command 0x6B.
            // Any non-empty list makes GLOBAL count as supported without a device query.
            this.GetCustomerAdjustmentAccessData0x6b(device, out lcad);
            if ((null != lcad) && (0 < lcad.Count))
            {
                if (MVClass.GLOBAL == mvClass)
                    return true;
                // Only the first configured entry for the class is used; later duplicates are
                // ignored.
                var xcad = lcad.FirstOrDefault(x => x.MVClass == mvClass);
                if (null != xcad)
                {
                    float gain = float.NaN;
                    float offset = float.NaN;
                    //first really get customer calibration offset and gain (but do not fail cause of an exception here!)
                    try
                    {
                        ba = new byte[2];
                        // Addresses are sent low byte first, so an AddrOffset of 0x1234 goes out
                        // as 0x34, 0x12. Offset and gain are two separate 0x6B reads, each needing
                        // at least 4 reply bytes.
                        ba[0] = (byte)(xcad.AddrOffset & 0x00FF);
                        ba[1] = (byte)(xcad.AddrOffset >> 8 & 0x00FF);
                        if ((EE31Result.ACK == SendCmd(device, 0x6B, ba, device.BusAddr, out dataOut)) && (4 <= dataOut.Length))
                            offset = ByteConverter.ToFloat(dataOut, 0, device31.IsReverseByteOrder(0x6B));
                        ba[0] = (byte)(xcad.AddrGain & 0x00FF);
                        ba[1] = (byte)(xcad.AddrGain >> 8 & 0x00FF);
                        if ((EE31Result.ACK == SendCmd(device, 0x6B, ba, device.BusAddr, out dataOut)) && (4 <= dataOut.Length))
                            gain = ByteConverter.ToFloat(dataOut, 0, device31.IsReverseByteOrder(0x6B));
                    }
                    catch (Exception ex)
                    {
                        if (0 < DiagnosticOutputsLevel)
                            DiagnosticMsg("isCustomerCalibrationSupported", "Exception: " + ex.Message);
                    }
                    // A read that failed, threw or returned fewer than 4 bytes leaves its value
                    // NaN. The class is then reported unsupported here and the third source is not
                    // tried.
                    if (float.IsNaN(offset) || float.IsNaN(gain))
                        return false;
                    // Offset 0 with gain 1 is the identity adjustment, so the class is supported
                    // but not customer calibrated. These are exact float comparisons, so for
                    // example a gain of 0.9999 counts as calibrated.
                    if (0 == offset && 1 == gain)
                        return true;
                    customerCalibrated = true;
                    //second look for customer calibration date (just for information -> do not fail if it does not exists or here throws an exception)
                    if (0 != xcad.AddrDate)
                    {
                        // A zero AddrDate means no date is stored. The date read cannot change the
                        // true result; it only fills dateOfCalibration when the same day, month
                        // and year checks as in the 0xE1 path pass.
                        try
                        {
                            ba = new byte[2];
                            ba[0] = (byte)(xcad.AddrDate & 0x00FF);
                            ba[1] = (byte)(xcad.AddrDate >> 8 & 0x00FF);
                            if ((EE31Result.ACK == SendCmd(device, 0x6B, ba, device.BusAddr, out dataOut)) &&
                                (3 <= dataOut.Length) && (0x00 != dataOut[2]) && (0x01 != dataOut[2]) && (0xFF != dataOut[2]) &&
                                (1 <= dataOut[1]) && (12 >= dataOut[1]) && (1 <= dataOut[0]) && (31 >= dataOut[0]))
                                dateOfCalibration = new DateTime(dataOut[2] + 2000, dataOut[1], dataOut[0]);
                        }
                        catch (Exception ex)
                        {
                            if (0 < DiagnosticOutputsLevel)
                                DiagnosticMsg("isCustomerCalibrationSupported", "Exception: " + ex.Message);
                        }
                    }
                    return true;
                }
            }
            // obtain parameters from config
            IList<CustomerAdjustmentAccessData> lca;
            // Last source: a per-class command pair from configuration. The CmdOffsetGain reply
            // holds gain at bytes 0 to 3 and offset at 4 to 7, the opposite order from the 0x6B
            // reads above and the 0xCD reply read further below.
            this.GetCustomerAdjustmentAccessData(device, out lca);
            if ((null != lca) && (0 < lca.Count))
            {
                if (MVClass.GLOBAL == mvClass)
                    return true;
                var xa = lca.FirstOrDefault(x => x.MVClass == mvClass);
                if (null != xa)
                {
                    float gain = float.NaN;
                    float offset = float.NaN;
                    //first really get customer calibration offset and gain (but do not fail cause of an exception here!)
                    try
                    {
                        //set sensor data set to read
                        ba = new byte[1];
                        // The index comes from the first MVCode of the configured class, not from
                        // the switch at the top. For the shared dew point and mixing ratio slot it
                        // can therefore differ from measMVCode.
                        ba[0] = this.MVCodeToEE31MVIndex(device, Measurement.MVEnumerator.GetFirstCodeOfClass(xa.MVClass));
                        //read customer calibration data
                        if (EE31Result.ACK == SendCmd(device, xa.CmdOffsetGain, ba, device.BusAddr, out dataOut))
                        {
                            // A reply of 4 to 7 bytes sets only gain, which leaves offset NaN and
                            // makes the result false.
                            if (4 <= dataOut.Length)
                                gain = ByteConverter.ToFloat(dataOut, 0, device31.IsReverseByteOrder(xa.CmdOffsetGain));
                            if (8 <= dataOut.Length)
                                offset = ByteConverter.ToFloat(dataOut, 4, device31.IsReverseByteOrder(xa.CmdOffsetGain));
                        }
                    }
                    catch (Exception ex)
                    {
                        if (0 < DiagnosticOutputsLevel)
                            DiagnosticMsg("isCustomerCalibrationSupported", "Exception: " + ex.Message);
                    }
                    if (float.IsNaN(offset) || float.IsNaN(gain))
                        return false;
                    if (0 == offset && 1 == gain)
                        return true;
                    customerCalibrated = true;
                    //second look for customer calibration date (just for information -> do not fail if it does not exists or here throws an exception)
                    if (0 != xa.CmdDate)
                    {
                        try
                        {
                            // The date command is sent without a payload, unlike 0xE1, which
                            // carries the index byte. A failed or rejected date read still returns
                            // true below.
                            if ((EE31Result.ACK == SendCmd(device, xa.CmdDate, null, device.BusAddr, out dataOut)) &&
                                (3 <= dataOut.Length) && (0x00 != dataOut[2]) && (0x01 != dataOut[2]) && (0xFF != dataOut[2]) &&
                                (1 <= dataOut[1]) && (12 >= dataOut[1]) && (1 <= dataOut[0]) && (31 >= dataOut[0]))
                                dateOfCalibration = new DateTime(dataOut[2] + 2000, dataOut[1], dataOut[0]);
                        }
                        catch (Exception ex)
                        {
                            if (0 < DiagnosticOutputsLevel)
                                DiagnosticMsg("isCustomerCalibrationSupported", "Exception: " + ex.Message);
                        }
                    }
                    return true;
                }
            }
            // None of the three sources recognized the class.
            return false;
        }
        /// <summary>
        /// True only when the class is supported and the full overload flagged it as calibrated. A
        /// supported class with identity offset and gain, or with an ACKed 0xE1 whose date bytes
        /// were rejected, gives false.
        /// </summary>
        protected override bool isCustomerCalibrated(Device device, MVClass mvClass, out DateTime? dateOfCalibration, bool hideGlobalIfAnyOtherAvailable = true)
        {
            dateOfCalibration = null;
            bool customerCalibrated;
            if (!this.isCustomerCalibrationSupported(device, mvClass, out customerCalibrated, out dateOfCalibration, hideGlobalIfAnyOtherAvailable))
                return false;
            if (customerCalibrated)
                return true;
            return false;
        }
        /// <summary>
        /// Reads the reset command byte from the device configuration. With 0x63 the device is told
        /// to reset its own adjustment. Otherwise the calibration is overwritten with offset 0 and
        /// gain 1 through writeCustomerCalData. GLOBAL either sends one 0x63 frame for all
        /// measurands or recurses over six classes, and each recursive call reads the configuration
        /// again.
        /// </summary>
        protected override void resetCustomerCalibration(Device device, MVClass mvClass)
        {
            var mvCode = MVCode.INVALID;
            byte bzResetCalibrationCmd = 0x00;
            // A missing or empty attribute leaves the command at 0, which selects the overwrite
            // path for every class.
            string attr = device.XmlDataDeviceCfg.GetAttributeAsString("Cmd", "//CommProt/EE31Protocol/ResetCustomerAdjustments", string.Empty);
            if (!string.IsNullOrEmpty(attr))
                bzResetCalibrationCmd = ByteConverter.Parse(attr);
            switch (mvClass)
            {
                case MVClass.GLOBAL:
                    //reset all device calibration
                    if (0x63 == bzResetCalibrationCmd)
                    {
                        try
                        {
                            // Subcommand 0x02 followed by index 0xFF addresses every measurand in
                            // one frame. The reply is not inspected and exceptions are only
                            // logged.
                            byte[] ba = new byte[] { 0x02, 0xFF };
                            byte[] dataOut;
                            EE31Result result = SendCmd(device, 0x63, ba, device.BusAddr, out dataOut);
                        }
                        catch (Exception ex)
                        {
                            if (0 < DiagnosticOutputsLevel)
                                DiagnosticMsg("resetCustomerCalibration", "Exception: " + ex.Message);
                        }
                    }
                    else
                    {
                        // The recursion always ends because each listed class sets an MVCode
                        // rather than GLOBAL. BATT_VOLTAGE is included because this method maps it
                        // to VBAT itself.
                        foreach (MVClass mvCls in new MVClass[] {
                            MVClass.HUMIDITY,
                            MVClass.TEMPERATURE, MVClass.DEWPOINT_TEMPERATURE, MVClass.CO2, MVClass.PRESSURE, MVClass.BATT_VOLTAGE })
                            this.resetCustomerCalibration(device, mvCls); //recursive calls
                    }
                    // mvCode is still INVALID after GLOBAL, so the per-measurand block below is
                    // skipped for it.
                    break;
                case MVClass.HUMIDITY:
                    mvCode = MVCode.RH;
                    break;
                case MVClass.TEMPERATURE:
                    mvCode = MVCode.T1;
                    break;
                case MVClass.DEWPOINT_TEMPERATURE:
                case MVClass.MIXRATIO:
                    if (device.SupportsMeasuredMVCode(MVCode.MR))
                        mvCode = MVCode.MR;
                    else
                        mvCode = MVCode.TD;
                    break;
                case MVClass.CO2:
                    mvCode = MVCode.CO2;
                    break;
                case MVClass.PRESSURE:
                    mvCode = MVCode.P;
                    break;
                case MVClass.BATT_VOLTAGE:
                    mvCode = MVCode.VBAT;
                    break;
                case MVClass.POWER:
                    break;
                case MVClass.ANALOG:
                    break;
            }
            if (MVCode.INVALID != mvCode)
            {
                // Same subcommand 0x02 as the global reset, but with the measurand's own index in
                // place of 0xFF. Errors are again only logged.
                if (0x63 == bzResetCalibrationCmd)
                {
                    try
                    {
                        byte[] ba = new byte[2];
                        ba[0] = 0x02;
                        ba[1] = MVCodeToEE31MVIndex(device, mvCode);
                        byte[] dataOut;
                        EE31Result result = SendCmd(device, 0x63, ba, device.BusAddr, out dataOut);
                    }
                    catch (Exception ex)
                    {
                        if (0 < DiagnosticOutputsLevel)
                            DiagnosticMsg("resetCustomerCalibration", "Exception: " + ex.Message);
                    }
                }
                else
                {
                    MeasValue ptLo = null, ptHi = null;
                    double val1 = 0, val2 = 0;
                    // The reference points are taken from the measurand's REASONABLE range when
                    // one is available.
                    if (this.GetMeasValueRange(device, 0, mvCode, RangeType.REASONABLE, out val1, out val2))
                    {
                        ptLo = new MeasValue(mvCode, MVOrigin.MEASURED, val1);
                        ptHi = new MeasValue(mvCode, MVOrigin.MEASURED, val2);
                    }
                    if ((null == ptLo) || (null == ptHi))
                    {
                        // Fallback: the first physical output whose code belongs to the same class
                        // provides its configured minimum and maximum as the reference points.
                        AnalogOutput oaRH = (AnalogOutput)this.GetPhysicalOutputs(device, false)
                            .FirstOrDefault(o => Measurement.MVEnumerator.GetClass(o.Code).Equals(mvClass));
                        if (oaRH != null)
                        {
                            //oaRH PhysOutput
                            ptLo = new MeasValue(oaRH.Code, MVOrigin.MEASURED, oaRH.MVRange.Min, mvCode);
                            ptHi = new MeasValue(oaRH.Code, MVOrigin.MEASURED, oaRH.MVRange.Max, mvCode);
                        }
                    }
                    // If neither source yields both points, nothing is written and the existing
                    // calibration stays on the device. The timestamp has year 2001, so it is sent
                    // as year byte 1, which the detection checks above treat as no calibration
                    // date.
                    if ((null != ptLo) && (null != ptHi))
                        writeCustomerCalData(device, mvCode, new CalData00()
                        {
                            offset = 0,
                            gain = 1,
                            ptLo = ptLo.Value,
                            ptHi = ptHi.Value,
                            mvCode = mvCode,
                            timestamp = new DateTime(2001, 1, 1)
                        });
                }
            }
        }
        /// <summary>
        /// Write the customer calibration offset und gain of given MVClass.
        /// </summary>
        /// <param name="device">device to write to</param>
        /// <param name="mvClass">mvClass that is related to the MVCode which parameters schould be written to</param>
        /// <param name="calData">calibration data that includes offset und gain</param>
        protected void writeCustomerCalData(Device device, MVClass mvClass, CalData calData)
        {
            // GLOBAL applies the same calData to five classes in turn. Battery voltage and other
            // unlisted classes reach the MVCode overload as INVALID, where nothing is sent but
            // cached measurements are still cleared.
            MVCode mvCode = MVCode.INVALID;
            switch (mvClass)
            {
                case MVClass.GLOBAL:
                    //populate all calibration values with default if supported too
                    writeCustomerCalData(device, MVClass.HUMIDITY, calData);
                    writeCustomerCalData(device, MVClass.TEMPERATURE, calData);

                    writeCustomerCalData(device, MVClass.DEWPOINT_TEMPERATURE, calData);

                    writeCustomerCalData(device, MVClass.CO2, calData);
                    writeCustomerCalData(device, MVClass.PRESSURE, calData);
                    return;
                case MVClass.HUMIDITY:
                    mvCode = MVCode.RH;
                    break;
                case MVClass.TEMPERATURE:
                    mvCode = MVCode.T1;
                    break;
                case MVClass.DEWPOINT_TEMPERATURE:
                case MVClass.MIXRATIO:
                    if (device.SupportsMeasuredMVCode(MVCode.MR))
                        mvCode = MVCode.MR;
                    else
                        mvCode = MVCode.TD;
                    break;
                case MVClass.CO2:
                    mvCode = MVCode.CO2;
                    break;
                case MVClass.PRESSURE:
                    mvCode = MVCode.P;
                    break;
            }
            writeCustomerCalData(device, mvCode, calData);
        }
        /// <summary>
        /// Sends 0x5F with the index byte followed by offset, gain, ptLo and ptHi as floats. Then,
        /// if a timestamp is set, it sends 0xE0 with the index, day, month and year minus 2000.
        /// Neither reply is checked and exceptions propagate to the caller. Clearing LastMeasVals
        /// at the end forces fresh measurements after any call that passes the device type check,
        /// including calls with INVALID.
        /// </summary>
        protected virtual void writeCustomerCalData(Device device, MVCode mvCode, CalData calData)
        {
            var device31 = device as DeviceEE31;
            if (null == device31)
                return;
            byte bzCmd = 0x00;
            byte[] dataOut;
            CalData00 calData00 = null;
            // The offset, gain, reference points and timestamp are read from this CalData00 view
            // of calData.
            if (calData is CalData00)
                calData00 = calData as CalData00;
            //write customer calibration
            if (MVCode.INVALID != mvCode)
            {
                //adjust RH offset and adjust gain
                bzCmd = 0x5F;
                IList<byte> data = new List<byte>();
                data.Add(this.MVCodeToEE31MVIndex(device, mvCode));
                ByteConverter.AppendToList((float)calData00.offset, data);
                ByteConverter.AppendToList((float)calData00.gain, data);
                ByteConverter.AppendToList((float)calData00.ptLo, data);
                ByteConverter.AppendToList((float)calData00.ptHi, data);
                EE31Result result = SendCmd(device, bzCmd, data.ToArray(), device31.BusAddr, out dataOut);
                //write calibration date
                if (calData00.timestamp.HasValue)
                {
                    DateTime calDate = calData00.timestamp.Value;
                    bzCmd = 0xE0;
                    byte[] values = new byte[4];
                    values[0] = this.MVCodeToEE31MVIndex(device, mvCode);
                    values[1] = (byte)calDate.Day;
                    values[2] = (byte)calDate.Month;
                    // The cast keeps only the low 8 bits, so years outside 2000 to 2255 wrap, and
                    // the detection code reads them back as year byte plus 2000.
                    values[3] = (byte)(calDate.Year - 2000);
                    result = SendCmd(device, bzCmd, values, device.BusAddr, out dataOut);
                }
            }
            //refresh given MeasValues!
            device.LastMeasVals = null;
        }
        /// <summary>
        /// Read the customer calibration offset und gain of given MVClass.
        /// </summary>
        /// <param name="device">device to write to</param>
        /// <param name="mvClass">mvClass that is related to the MVCode which parameters schould be written to</param>
        /// <returns>CalData using CalData00 with offset, gain and calibration date</returns>
        protected CalData00 readCustomerCalData00(Device device, MVClass mvClass)
        {
            //first collect MVCode to retrieve calibration data of
            MVCode mvCode = MVCode.INVALID;
            // Same class-to-code mapping as the write path. GLOBAL, battery voltage and any other
            // class return null without a device exchange.
            switch (mvClass)
            {
                case MVClass.HUMIDITY:
                    mvCode = MVCode.RH;
                    break;
                case MVClass.TEMPERATURE:
                    mvCode = MVCode.T1;
                    break;
                case MVClass.DEWPOINT_TEMPERATURE:
                case MVClass.MIXRATIO:
                    if (device.SupportsMeasuredMVCode(MVCode.MR))
                        mvCode = MVCode.MR;
                    else
                        mvCode = MVCode.TD;
                    break;
                case MVClass.CO2:
                    mvCode = MVCode.CO2;
                    break;
                case MVClass.PRESSURE:
                    mvCode = MVCode.P;
                    break;
            }
            if (MVCode.INVALID == mvCode)
                return null;
            //get customer calibration offset and gain of MVCode and return it
            return readCustomerCalData00(device, mvCode);
        }
        /// <summary>
        /// Sends 0xCD with the index byte and reads offset, gain, ptLo and ptHi as floats at reply
        /// offsets 0, 4, 8 and 12. The byte order is the one the device reports for 0xCD. A non-ACK
        /// reply returns null and skips the date query.
        /// </summary>
        protected virtual CalData00 readCustomerCalData00(Device device, MVCode mvCode)
        {
            CalData00 calData = null;
            var device31 = device as DeviceEE31;
            if (null == device31)
                return null;
            byte[] dataOut;
            // The same one-byte index payload is reused for the 0xE1 date query below.
            byte[] dataIn = new byte[] { this.MVCodeToEE31MVIndex(device, mvCode) };
            if (EE31Result.ACK == SendCmd(device, 0xCD, dataIn, device.BusAddr, out dataOut))
            {
                calData = new CalData00();
                calData.offset = ByteConverter.ToFloat(dataOut, 0, device31.IsReverseByteOrder(0xCD));
                calData.gain = ByteConverter.ToFloat(dataOut, 4, device31.IsReverseByteOrder(0xCD));
                calData.ptLo = ByteConverter.ToFloat(dataOut, 8, device31.IsReverseByteOrder(0xCD));
                calData.ptHi = ByteConverter.ToFloat(dataOut, 12, device31.IsReverseByteOrder(0xCD));
                calData.mvCode = mvCode;
            }
            //get customer calibration date (just for information -> do not fail if it does not exists or here throws an exception)
            if ((null != calData) && device31.IsCmdSupported(0xE1) &&
                (EE31Result.ACK == SendCmd(device, 0xE1, dataIn, device.BusAddr, out dataOut) &&
                (3 <= dataOut.Length) && (1 <= dataOut[1]) && (12 >= dataOut[1]) && (1 <= dataOut[0]) && (31 >= dataOut[0])))
                calData.timestamp = new DateTime(dataOut[2] + 2000, dataOut[1], dataOut[0]);
            // Unlike isCustomerCalibrationSupported, the year byte is not filtered here. Year byte
            // 1 from a reset therefore comes back as a 2001 timestamp rather than no timestamp.
            return calData;
        }
        #endregion customer calibration

        #region auto adjustment
        /// <summary>
        ///  Returns a list of MVClasses that supports the use of the auto adjustment functionality.
        /// </summary>
        /// <param name="device">device to get the list from</param>
        /// <returns>List with all supported MVCclasses</returns>
        protected override IList<MVClass> getAutoAdjustmentSupportedMVClasses(Device device)
        {
            // The classes come only from configuration, with no device exchange. A class listed
            // twice in the configuration appears twice in the result.
            List<MVClass> lstAutoAdjClasses = new List<MVClass>();
            IList<AutoAdjustmentData> aadList;
            this.GetAutoAdjustmentsData(device, out aadList);
            if (null == aadList || 0 == aadList.Count)
                return lstAutoAdjClasses;
            foreach (AutoAdjustmentData aad in aadList)
            {
                lstAutoAdjClasses.Add(aad.MVClass);
            }
            return lstAutoAdjClasses;
        }
        /// <summary>
        /// Returns if auto adjustment by MVClass is available for the device.
        /// </summary>
        /// <param name="device">InsBus device to check with...</param>
        /// <param name="mvClass">...for auto adjustment availability for this MVClass</param>
        /// <returns></returns>
        protected override bool isAutoAdjustmentSupported(Device device, MVClass mvClass)
        {
            // The full list is rebuilt from configuration on every check.
            IList<MVClass> autoAdjSuppMVClsList = this.getAutoAdjustmentSupportedMVClasses(device);
            return autoAdjSuppMVClsList.Contains(mvClass);
        }
        /// <summary>
        /// asking the device if auto adjusting is still running
        /// </summary>
        /// <param name="device">target device</param>
        /// <param name="mvClass">MVClass to get current auto adjustment state from</param>
        /// <returns>true if target device is still auto adjusting</returns>
        protected override bool isAutoAdjusting(Device device, MVClass mvClass)
        {
            // Sends 0x89 with the single data byte shown and reads the first reply byte: zero
            // gives false, any other value gives true. mvClass is not part of the frame, so the
            // answer is the same for every class.
            this.EnsureConnection(device.Port);
            byte cmd = 0x89;
            byte[] aData;
            byte[] dataOut = null;
            EE31Result bRes = EE31Result.Invalid;
            try
            {
                dataOut = new byte[1];
                dataOut[0] = 0x00; //Stop: 0x00; Start: 0x01
                bRes = SendCmd(device, cmd, dataOut, device.BusAddr, out aData);
            }
            catch (Exception ex)
            {
                if (0 < DiagnosticOutputsLevel)
                    DiagnosticMsg("isAutoAdjusting", "Exception: " + ex.Message);
                throw;
            }
            if (EE31Result.ACK == bRes)
            {
                // An ACK with an empty reply is a protocol error rather than a false result. A
                // non-ACK result falls through to false.
                if (1 > aData.Length)
                    throw new CommProtException(this, "exception.invalid.data.received", cmd, aData);
                if (0 == aData[0])
                    return false;
                else
                    return true;
            }
            return false;
        }
        /// <summary>
        /// for auto adjustment 
        /// </summary>
        /// <param name="device">target device</param>
        /// <param name="mvClass">MVClass to start auto adjustment</param>
        /// <returns>true if target device has been requested to start auto adjusting successfully</returns>
        protected override bool startAutoAdjustment(Device device, MVClass mvClass)
        {
            // Same 0x89 exchange as isAutoAdjusting, but with data byte 0x01. A nonzero first
            // reply byte is returned as true, and an empty ACK reply throws CommProtException.
            this.EnsureConnection(device.Port);
            byte cmd = 0x89;
            byte[] aData;
            byte[] dataOut = null;
            EE31Result bRes = EE31Result.Invalid;
            try
            {
                dataOut = new byte[1];
                dataOut[0] = 0x01; //Stop: 0x00; Start: 0x01
                bRes = SendCmd(device, cmd, dataOut, device.BusAddr, out aData);
            }
            catch (Exception ex)
            {
                if (0 < DiagnosticOutputsLevel)
                    DiagnosticMsg("startAutoAdjustment", "Exception: " + ex.Message);
                throw;
            }
            if (EE31Result.ACK == bRes)
            {
                if (1 > aData.Length)
                    throw new CommProtException(this, "exception.invalid.data.received", cmd, aData);
                if (0 == aData[0])
                    return false;
                else
                    return true;
            }
            return false;
        }
        #endregion auto adjustment

        #region measurement interval
        /// <summary>
        /// The range comes from configuration only. An entry whose minimum and maximum are both
        /// zero counts as having no range, so null is returned, the same as for a class with no
        /// entry.
        /// </summary>
        protected override MinMax<double> getMeasurementIntervalRange(Device device, MVClass mvClass)
        {
            IList<MeasurementIntervalData> lmid;
            this.GetMeasurementIntervalsData(device, out lmid);
            var xmid = lmid.FirstOrDefault(e => e.MVClass.Equals(mvClass));
            if (null != xmid)
                if ((0 != xmid.MinValue) || (0 != xmid.MaxValue))
                    return new MinMax<double>(xmid.MinValue, xmid.MaxValue);
            return null;
        }
        /// <summary>
        /// For each configured EE31 interval entry, reads the interval with 0xD6 and returns it
        /// scaled by the entry's factor. Entries that fail their checks are left out of the result
        /// rather than reported.
        /// </summary>
        protected override IList<KeyValuePair<MVClass, double>> getMeasurementIntervals(Device device)
        {
            // "listing" syntax
            IList<KeyValuePair<MVClass, double>> returnvalue = new List<KeyValuePair<MVClass, double>>();

            // define "listing" elements, filter them and add to return value
            IList<MeasurementIntervalData> lmid;
            this.GetMeasurementIntervalsData(device, out lmid);
            if ((null == lmid) || (0 >= lmid.Count))
                return returnvalue;
            // The connection is only ensured when at least one entry is configured.
            this.EnsureConnection(device.Port);
            foreach (var item in lmid)
                if ((0x00 != (byte)item.MVClass) && (item is EE31MeasurementIntervalData))
                {
                    // Entries whose MVClass casts to byte zero, or that are not
                    // EE31MeasurementIntervalData, are skipped before any exchange.
                    var eeitem = item as EE31MeasurementIntervalData;
                    double? rv = null;
                    byte cmd = 0xD6;
                    byte[] aData;
                    byte[] dataOut = null;
                    EE31Result bRes = EE31Result.Invalid;
                    try
                    {
                        dataOut = new byte[2];
                        // The request is subindex then index, so EE31Index 3 is sent as 0x00,
                        // 0x03.
                        dataOut[0] = 0x00;  //subindex (0)
                        dataOut[1] = (byte)eeitem.EE31Index; //index (eeitem.EE31Index)
                        bRes = this.SendCmd(device, cmd, dataOut, device.BusAddr, out aData);
                    }
                    catch (Exception ex)
                    {
                        if (0 < DiagnosticOutputsLevel)
                            DiagnosticMsg("getMeasurementIntervals", "Exception: " + ex.Message);
                        // A transport exception aborts the whole listing and discards the values
                        // already collected.
                        throw;
                    }
                    if (EE31Result.ACK == bRes)
                    {
                        // Fewer than 3 reply bytes throws. Byte 0 must be zero and byte 2 must
                        // equal the entry's data type, otherwise the entry is silently skipped.
                        // The value is decoded from byte 3 onward.
                        if (3 > aData.Length)
                            throw new CommProtException(this, "exception.invalid.data.received", cmd, aData);
                        if ((0x00 != aData[0]) || ((byte)eeitem.DataType != aData[2]))
                            continue;
                        double temp;
                        if (ByteArray2CodedDataType(eeitem.DataType, aData, 3, out temp)) rv = temp;
                    }
                    if (rv.HasValue)
                    {
                        // Converts device units with FromEE31Factor; for example, a raw value of
                        // 30 with a factor of 0.1 gives 3. An entry is only added when decoding
                        // succeeded.
                        rv *= eeitem.FromEE31Factor;
                        returnvalue.Add(new KeyValuePair<MVClass, double>(item.MVClass, rv.Value));
                    }
                }
            return returnvalue;
        }
        #endregion measurement interval

        #endregion ICommProt member
    }
}
