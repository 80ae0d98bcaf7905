/*
 * Reads and writes device settings over the EE31 protocol: display layout and measurands,
 * environment values (norm temperature and pressure, process pressure, pipe diameter), pipe
 * diameter choices, min/max values, the consumption counter, averaging, factory reset options and
 * minimum flux. Every method first casts the device to DeviceEE31 and does nothing for other
 * devices. It then checks IsCmdSupported for each command code before building a byte payload and
 * calling SendCmd with the device's bus address. Exceptions from SendCmd are logged (when
 * DiagnosticOutputsLevel is above zero) and swallowed, leaving the result not acknowledged.
 * Setters then throw CommProtException on any non-ACK result, while getters leave their outputs
 * unset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuaviTra.DataTypeConverter;
using QuaviTra.Measurement;

namespace QuaviTra.CommProt
{
    public partial class CommProtEE31 : ACommProtBase
    {
        /// <summary>
        /// Sends up to two command groups in order: the basic display settings (0xDF), then the
        /// display parameter byte together with the assigned measurand list (0xBA read followed by
        /// 0xB9 write). Each group is skipped silently when the device lacks its command, and any
        /// group that is sent throws CommProtException unless the device acknowledges it.
        /// </summary>
        protected override void setDisplaySetting(Device device, DisplaySettings settings)
        {
            // Any device that is not a DeviceEE31 makes the method return without sending anything
            // or throwing.
            DeviceEE31 devEE31 = device as DeviceEE31;
            if (devEE31 == null)
            {
                return;
            }

            byte cmdCode;
            byte[] txData = null;
            byte[] rxData = null;
            // Starting as Invalid means that if the first SendCmd throws, the ACK check still
            // fails and an exception is raised rather than the failure being treated as success.
            EE31Result txRes = EE31Result.Invalid;

            #region display basic settings

            // The basic settings command is built only when at least one of its four settings is
            // non-null. If all four are null, nothing is sent for this group.
            cmdCode = 0xDF;
            if (devEE31.IsCmdSupported(cmdCode))
            {
                // build new cmd template
                if (settings.SwitchInterval != null
                    || settings.BacklightBrightness != null
                    || settings.Contrast != null
                    || settings.DisplayOrientation != null)
                {
                    // Five-byte payload: byte 0 is the update kind, then page interval, backlight
                    // brightness, contrast and orientation in bytes 1 to 4.
                    txData = new byte[5];

                    // update kind
                    txData[0] = 0x01;

                    // update settings as needed...
                    //
                    // page interval
                    if (settings.SwitchInterval == null)
                    {
                        // Each setting left null is sent as 0xff in its slot instead of a value,
                        // so a partial update still fills all five bytes.
                        txData[1] = 0xff;
                    }
                    else
                    {
                        // The interval is divided by 100 before being cast to a byte, so 2000 is
                        // sent as 20 and 250 as 2, because the remainder is dropped.
                        txData[1] = (byte)(settings.SwitchInterval / 100);
                    }

                    // backlight brightness
                    if (settings.BacklightBrightness == null)
                    {
                        txData[2] = 0xff;
                    }
                    else
                    {
                        // The brightness value is cast straight to a byte with no scaling, and
                        // contrast below is treated the same way.
                        txData[2] = (byte)settings.BacklightBrightness;
                    }

                    // contrast
                    if (settings.Contrast == null)
                    {
                        txData[3] = 0xff;
                    }
                    else
                    {
                        txData[3] = (byte)settings.Contrast;
                    }

                    // orientation
                    if (settings.DisplayOrientation == null)
                    {
                        txData[4] = 0xff;
                    }
                    else
                    {
                        // An orientation value not listed here leaves byte 4 at 0x00 from the
                        // array initialisation, which is the same byte sent for Standard.
                        switch (settings.DisplayOrientation)
                        {
                            case DisplayOrientation.Standard: txData[4] = 0x00; break;
                            case DisplayOrientation.Rotated90: txData[4] = 0x01; break;
                            case DisplayOrientation.Rotated180: txData[4] = 0x02; break;
                            case DisplayOrientation.Rotated270: txData[4] = 0x03; break;
                        }
                    }

                    // stimulate device
                    try
                    {
                        // rxData receives the device's reply. It is read only after an ACK, apart
                        // from being passed into the exception.
                        txRes = SendCmd(device, cmdCode, txData, device.BusAddr, out rxData);
                    }
                    catch (Exception ex)
                    {
                        // The exception is only logged, and txRes keeps its previous value
                        // (Invalid here), so the check below turns a transport failure into a
                        // CommProtException.
                        if (DiagnosticOutputsLevel > 0)
                        {
                            DiagnosticMsg("setDisplaySetting", "Exception: " + ex.Message);
                        }
                    }
                    // Any result other than ACK throws with the command code and whatever reply
                    // bytes were received, which stops the method before the measurand step.
                    if (EE31Result.ACK != txRes)
                    {
                        // unexpected response to command
                        throw new CommProtException(
                            this, "exception.NAK.received", cmdCode,
                            rxData, null);
                    }
                    else
                    {
                        // A reply of at least three bytes carries a 16-bit wait in bytes 1 and 2.
                        // Shorter replies are accepted without waiting.
                        if (rxData.Length >= 3)
                        {
                            // The byte order for this value comes from the device's per-command
                            // setting, not a fixed order.
                            ushort updateIntervall
                                = ByteConverter.ToUInt16(
                                    rxData, 1,
                                    devEE31.IsReverseByteOrder(cmdCode));
                            if (updateIntervall != 0)
                            {
                                // The wait is counted in units of 100 ms, so a reply value of 5
                                // blocks the calling thread for 500 ms before the measurand step
                                // runs. A value of 0 means no wait.
                                System.Threading.Thread.Sleep(
                                    updateIntervall * 100);
                            }
                        }
                    }
                }
            }

            #endregion

            #region display measurands

            // This group runs only if the device supports both 0xB9 (write) and 0xBA (read of the
            // current parameter). Once it runs, a null AssignedMeasurands list throws before
            // anything is sent.
            cmdCode = 0xB9;
            if (devEE31.IsCmdSupported(cmdCode)
                && devEE31.IsCmdSupported(0xBA))
            {
                // check if measurand setting is present
                if (settings.AssignedMeasurands == null)
                {
                    // internal error - measurand setting needed of device!
                    throw new CommProtException(
                        this,
                        "Command 0xB9 needs assigned measurands!", null);
                }

                // build new cmd template
                txData = new byte[1 + settings.AssignedMeasurands.Count];

                // we need the current parameter first...
                byte param = 0x00;
                // The current parameter byte is read first so that bits this method does not touch
                // are sent back unchanged (read-modify-write).
                try
                {
                    // The reset matters because txRes may still hold ACK from the 0xDF send.
                    // Without it, a throwing SendCmd would pass the check below.
                    txRes = EE31Result.Invalid;
                    txRes = SendCmd(
                        device, 0xBA, null, device.BusAddr, out rxData);
                }
                catch (Exception ex)
                {
                    if (DiagnosticOutputsLevel > 0)
                    {
                        DiagnosticMsg(
                            "setDisplaySetting/0xBA",
                            "Exception: " + ex.Message);
                    }
                }
                if (EE31Result.ACK != txRes)
                {
                    // unexpected response to command
                    throw new CommProtException(
                        this,
                        "exception.NAK.received", (byte)0xBA,
                        rxData, null);
                }
                // At least two bytes are required, although only byte 0 (the current parameter) is
                // used afterwards.
                if (rxData.Length < 2)
                {
                    // unexpected result
                    throw new CommProtException(
                        this,
                        "exception.invalid.data.received", (byte)0xBA,
                        rxData, null);
                }

                // start with unchanged parameter settings
                param = rxData[0];
                // first set flag for number translation
                if (!settings.MVCodesNumberTranslationNeeded)
                {
                    // Bit 0x80 is set when measurand codes are sent untranslated and cleared when
                    // they are translated, mirroring the branch used when filling the measurand
                    // bytes.
                    param |= 0x80;
                }
                else
                {
                    param = (byte)(param & 0x7F);
                }
                // now set backlight
                if (settings.BacklightActive == true)
                {
                    // Only an explicit true sets backlight bit 0x20. A null or false value clears
                    // it.
                    param |= 0x20;
                }
                else
                {
                    param = (byte)(param & ~0x20);
                }
                // now set displaymode
                if (settings.DisplayMode != null)
                {
                    // The low three bits hold the display mode and are cleared before the new mode
                    // is set. A null DisplayMode leaves them as read. Example: read 0x21, no
                    // translation, backlight off, mode Factory gives 0x21|0x80=0xA1, then
                    // &~0x20=0x81, then &0xF8=0x80, then |0x02=0x82.
                    param = (byte)(param & 0xF8);
                    switch (settings.DisplayMode)
                    {
                        // Unlisted modes fall through to Standard and leave the mode bits at 000.
                        default:
                        case DisplayMode.Standard:
                            break;
                        case DisplayMode.History:
                            param |= 0x01;
                            break;
                        case DisplayMode.Factory:
                            param |= 0x02;
                            break;
                        case DisplayMode.StandardAndHistory:
                            param |= 0x03;
                            break;
                        case DisplayMode.Off:
                            param |= 0x04;
                            break;
                    }
                }
                // Payload layout is the parameter byte followed by one byte per assigned
                // measurand, for a total length of 1 + Count.
                txData[0] = param;

                // 2. fill template with measurands
                if (settings.AssignedMeasurands != null)
                {
                    // Measurand bytes start at index 1 because index 0 holds the parameter byte.
                    int i = 1;
                    foreach (MVCode mvCode in settings.AssignedMeasurands)
                    {
                        // With translation, each code is mapped through MVCodeToEE31MVIndex for
                        // this device. Without it, the enum value itself is sent as the index.
                        byte mvIndex;

                        // do we need to translate mv codes?
                        if (settings.MVCodesNumberTranslationNeeded)
                        {
                            // mvCode to index
                            mvIndex = MVCodeToEE31MVIndex(device, mvCode);
                        }
                        else
                        {
                            // Undefined is sent as 0xFF in the untranslated case. Every other code
                            // is its enum value cast to a byte.
                            if (MVCode.Undefined == mvCode)
                            {
                                mvIndex = 0xFF;
                            }
                            else
                            {
                                mvIndex = (byte)mvCode;
                            }
                        }
                        // The i++ postfix writes the current slot and then advances, so entries
                        // land at 1, 2, ... Count in list order.
                        txData[i++] = mvIndex;
                    }
                }

                // stimulate device
                try
                {
                    // The reset is needed because txRes holds ACK from the 0xBA read. A throwing
                    // send would otherwise count as acknowledged.
                    txRes = EE31Result.Invalid;
                    txRes = SendCmd(device, cmdCode, txData, device.BusAddr, out rxData);
                }
                catch (Exception ex)
                {
                    if (DiagnosticOutputsLevel > 0)
                    {
                        DiagnosticMsg("setDisplaySetting",
                            "Exception: " + ex.Message);
                    }
                }
                // A NAK or transport failure on the write throws with the reply bytes, in the same
                // way as the 0xDF group.
                if (EE31Result.ACK != txRes)
                {
                    // unexpected response to command
                    throw new CommProtException(
                        this, "exception.NAK.received", cmdCode,
                        rxData, null);
                }
            }

            #endregion
        }

        /// <summary>
        /// Reads up to three table values with command 0xEB by resending one 10-byte request with
        /// different address bytes. The norm temperature and pressure come from one reply, then
        /// process pressure and pipe diameter each come from their own reply unless skipped. A
        /// request that is not acknowledged leaves its outputs null without throwing. An
        /// acknowledged reply that is too short throws.
        /// </summary>
        protected override bool getEnvSettings(
            Device device,
            int probeId,
            out MeasValue mvNormTemp,
            out MeasValue mvNormPres,
            out MeasValue mvProcPres,
            out MeasValue mvPipeDia,
            bool skipProcPres,
            bool skipPipeDia)
        {
            // All outputs are set to null first so every early exit and every failed request
            // leaves them null.
            mvNormTemp = null;
            mvNormPres = null;
            mvProcPres = null;
            mvPipeDia = null;

            DeviceEE31 devEE31 = device as DeviceEE31;
            if (devEE31 == null)
            {
                // False is returned only for a non-EE31 device. Every other path, including when
                // nothing could be read, returns true.
                return false;
            }

            byte cmdCode;
            byte[] txData = null;
            byte[] rxData = null;
            EE31Result txRes = EE31Result.Invalid;

            cmdCode = 0xEB;
            // Byte 0 of the request is 0x00 (read). The later requests reuse this array and
            // overwrite only bytes 1 to 9, so they stay reads.
            if (devEE31.IsCmdSupported(cmdCode))
            {
                // Standardvolumen
                txData = new byte[]
                {
                    0x00,       // Funktions-Nr. 0x00 = ReadTableValue
                    0x00, 0x00, // Factory Kennung (unused)
                    0x02, 0x00, // Tabelle 2
                    0x00, 0x00, // Zeile
                    0x01,       // Spalte (Norm- / Betriebsdaten)
                    0x02,       // Länge (2 Byte)
                    0x00        // Offset / << 3 (bitweise)
                };
                try
                {
                    // No reset is needed before this first send because txRes still holds Invalid
                    // from its declaration.
                    txRes = SendCmd(device, cmdCode, txData, device.BusAddr, out rxData);
                }
                catch (Exception ex)
                {
                    if (DiagnosticOutputsLevel > 0)
                    {
                        DiagnosticMsg("getEnvSettings/1",
                            "Exception: " + ex.Message);
                    }
                }
                // When the result is not ACK, no exception is raised and mvNormTemp and mvNormPres
                // stay null.
                if (EE31Result.ACK == txRes)
                {
                    // Nine bytes are required: byte 0 is skipped, then two 4-byte floats sit at
                    // offsets 1 (temperature) and 5 (pressure).
                    if (rxData.Length < 9)
                    {
                        // unexpected result
                        throw new CommProtException(
                            this, "exception.invalid.data.received", cmdCode,
                            rxData, null);
                    }

                    float temperature
                        = ByteConverter.ToFloat(
                            rxData, 1,
                            devEE31.IsReverseByteOrder(cmdCode));
                    float pressure
                        = ByteConverter.ToFloat(
                            rxData, 5,
                            devEE31.IsReverseByteOrder(cmdCode));

                    // Both norm values come from the same reply, so they are either both set or
                    // both left null.
                    mvNormTemp = new MeasValue(
                        MVCode.NormTemperature,
                        MVOrigin.DeviceEnvironment,
                        temperature);

                    // The norm pressure carries MVCode.Pressure, the same code as the process
                    // pressure, so only the output parameter tells the two apart.
                    mvNormPres = new MeasValue(
                        MVCode.Pressure,
                        MVOrigin.DeviceEnvironment,
                        pressure);
                }

                // The new bytes 1 to 9 are 00 00 02 00 00 00 04 02 00, which equals the norm
                // request except that byte 7 (the column) is 0x04 instead of 0x01. This is the
                // same column setEnvSettings writes for process pressure.
                if (!skipProcPres)
                {
                    // Betriebsüberdruck (@0x18[kPa])
                    txData[1] = 00;
                    txData[2] = 00;
                    txData[3] = 02;
                    txData[4] = 00;
                    txData[5] = 00;
                    txData[6] = 00;
                    txData[7] = 04;
                    txData[8] = 02;
                    txData[9] = 00;
                    try
                    {
                        // The reset keeps an ACK from the norm read from carrying over if this
                        // send throws.
                        txRes = EE31Result.Invalid;
                        txRes = SendCmd(device, cmdCode, txData, device.BusAddr, out rxData);
                    }
                    catch (Exception ex)
                    {
                        if (DiagnosticOutputsLevel > 0)
                        {
                            DiagnosticMsg("getEnvSettings/2",
                                "Exception: " + ex.Message);
                        }
                    }
                    // txRes is set to Invalid before the send, so a throwing SendCmd leaves it
                    // not acknowledged.
                    if (EE31Result.ACK == txRes)
                    {
                        // Five bytes are required: byte 0 plus one float at offset 1.
                        if (rxData.Length < 5)
                        {
                            // unexpected result
                            throw new CommProtException(
                                this, "exception.invalid.data.received", cmdCode,
                                rxData, null);
                        }

                        float pressure
                            = ByteConverter.ToFloat(
                                rxData, 1,
                                devEE31.IsReverseByteOrder(cmdCode));

                        mvProcPres = new MeasValue(
                            MVCode.Pressure,
                            MVOrigin.DeviceEnvironment,
                            pressure);
                    }
                }

                // Bytes 1 to 9 become 03 00 88 00 followed by zeros, which matches the header that
                // setEnvSettings and getPossiblePipeDiameters use for the pipe diameter.
                if (!skipPipeDia)
                {
                    // Leitungsdurchmesser @0x58 [mm]
                    txData[1] = 03;
                    txData[2] = 00;
                    // Decimal 88 is 0x58, the address given in the comment above.
                    txData[3] = 88;
                    txData[4] = 00;
                    txData[5] = 00;
                    txData[6] = 00;
                    txData[7] = 00;
                    txData[8] = 00;
                    txData[9] = 00;
                    try
                    {
                        // The reset keeps an earlier ACK from hiding a send that threw.
                        txRes = EE31Result.Invalid;
                        txRes = SendCmd(device, cmdCode, txData, device.BusAddr, out rxData);
                    }
                    catch (Exception ex)
                    {
                        if (DiagnosticOutputsLevel > 0)
                        {
                            DiagnosticMsg("getEnvSettings/3",
                                "Exception: " + ex.Message);
                        }
                    }
                    if (EE31Result.ACK == txRes)
                    {
                        // Five bytes are required: byte 0 plus the diameter float at offset 1.
                        if (rxData.Length < 5)
                        {
                            // unexpected result
                            throw new CommProtException(
                                this, "exception.invalid.data.received", cmdCode,
                                rxData, null);
                        }

                        float diameter
                            = ByteConverter.ToFloat(
                                rxData, 1,
                                devEE31.IsReverseByteOrder(cmdCode));

                        mvPipeDia = new MeasValue(
                            MVCode.PipeDiameter,
                            MVOrigin.DeviceEnvironment,
                            diameter);
                    }
                }
            }

            // True only says the device was an EE31. Callers must check each output for null to
            // learn what was read.
            return true;
        }

        /// <summary>
        /// Writes the environment values with command 0xEB, one write per group that is provided.
        /// Null arguments are skipped, and any write not acknowledged throws CommProtException and
        /// stops the remaining writes.
        /// </summary>
        protected override void setEnvSettings(
            Device device,
            int probeId,
            MeasValue mvNormTemp,
            MeasValue mvNormPres,
            MeasValue mvProcPres,
            MeasValue mvPipeDia)
        {
            DeviceEE31 devEE31 = device as DeviceEE31;
            if (devEE31 == null)
            {
                // A non-EE31 device is ignored and nothing is sent.
                return;
            }

            // Each non-null value goes through EnsureMVCode with the code that matches its role,
            // before any command is sent.
            if (mvNormTemp != null)
            {
                mvNormTemp.EnsureMVCode(MVCode.NormTemperature);
            }
            if (mvNormPres != null)
            {
                mvNormPres.EnsureMVCode(MVCode.Pressure);
            }
            if (mvProcPres != null)
            {
                mvProcPres.EnsureMVCode(MVCode.Pressure);
            }
            if (mvPipeDia != null)
            {
                mvPipeDia.EnsureMVCode(MVCode.PipeDiameter);
            }

            byte cmdCode;
            byte[] rxData = null;
            EE31Result txRes = EE31Result.Invalid;

            cmdCode = 0xEB;
            if (devEE31.IsCmdSupported(cmdCode))
            {
                // One list variable is rebuilt for each write, so each payload starts empty.
                IList<byte> data = null;
                // The norm values are written only as a pair. If only one of the two is given,
                // neither is sent.
                if (mvNormTemp != null && mvNormPres != null)
                {
                    // Standardvolumen
                    data = new List<byte>();
                    data.Add(0x01); // Funktions-Nr. SetTableValueUI16; writes a value to a table cell of the register table. The visual representation will be changed too by this command.
                        data.Add(0x00); // Factory Kennung (unused)
                        data.Add(0x00);
                    data.Add(0x02); // Tabelle 2
                        data.Add(0x00);
                    data.Add(0x00);   // Zeile
                        data.Add(0x00);
                    data.Add(0x01);   // Spalte (Norm- / Betriebsdaten)
                    data.Add(0x02); // Länge (2 Byte)
                    data.Add(0x00); // Offset / << 3 (bitweise)

                    // The two floats follow the 10 header bytes in the order temperature then
                    // pressure, the same order getEnvSettings reads them back at offsets 1 and 5.
                    ByteConverter.AppendToList((float)mvNormTemp.Value, data);
                    ByteConverter.AppendToList((float)mvNormPres.Value, data);

                    try
                    {
                        // No reset is needed here because txRes has not been assigned since its
                        // declaration as Invalid.
                        txRes = SendCmd(device, cmdCode, data.ToArray<byte>(), device.BusAddr, out rxData);
                    }
                    catch (Exception ex)
                    {
                        if (DiagnosticOutputsLevel > 0)
                        {
                            DiagnosticMsg("setEnvSettings/1", "Exception: " + ex.Message);
                        }
                    }
                    // Unlike the getters, a setter treats any non-ACK result, including a
                    // swallowed exception, as an error and throws.
                    if (EE31Result.ACK != txRes)
                    {
                        // unexpected response to command
                        throw new CommProtException(
                            this, "exception.NAK.received", cmdCode,
                            rxData, null);
                    }
                }

                // Überdruck (@0x18)
                if (mvProcPres != null)
                {
                    // This header differs from the norm header only in the column byte (0x04
                    // instead of 0x01), matching the column getEnvSettings reads for process
                    // pressure.
                    data = new List<byte>();
                    data.Add(0x01); // Funktions-Nr. SetTableValueUI16; writes a value to a table cell of the register table. The visual representation will be changed too by this command.
                        data.Add(0x00); // Factory Kennung (unused)
                        data.Add(0x00);
                    data.Add(0x02); // Tabelle 2
                        data.Add(0x00);
                    data.Add(0x00); // Zeile
                        data.Add(0x00);
                    data.Add(0x04); // Spalte (Norm- / Betriebsdaten)
                    data.Add(0x02); // Länge (2 Byte)
                    data.Add(0x00); // Offset / << 3 (bitweise)
                    ByteConverter.AppendToList((float)mvProcPres.Value, data);
                    try
                    {
                        // The reset prevents the ACK from the norm write from masking a send that
                        // threw.
                        txRes = EE31Result.Invalid;
                        txRes = SendCmd(device, cmdCode, data.ToArray<byte>(), device.BusAddr, out rxData);
                    }
                    catch (Exception ex)
                    {
                        if (DiagnosticOutputsLevel > 0)
                        {
                            DiagnosticMsg("setEnvSettings/2", "Exception: " + ex.Message);
                        }
                    }
                    if (EE31Result.ACK != txRes)
                    {
                        // unexpected response to command
                        throw new CommProtException(
                            this, "exception.NAK.received", cmdCode,
                            rxData, null);
                    }
                }

                // Leitungsdurchmesser (@0x58)
                if (mvPipeDia != null)
                {
                    // The pipe diameter header 0x03, 0x00, 0x58 followed by zeros matches the read
                    // requests for the same value.
                    data = new List<byte>();
                    data.Add(0x01); // Funktions-Nr. SetTableValueUI16; writes a value to a table cell of the register table. The visual representation will be changed too by this command.
                        data.Add(0x03);
                        data.Add(0x00);
                    data.Add(0x58);
                        data.Add(0x00);
                    data.Add(0x00);
                        data.Add(0x00);
                    data.Add(0x00); // Spalte (Norm- / Betriebsdaten)
                    data.Add(0x00); // Länge (0 Byte -> default)
                    data.Add(0x00); // Offset / << 3 (bitweise)
                    // The value is converted from its stored type to a float before its bytes are
                    // appended.
                    ByteConverter.AppendToList((float)mvPipeDia.Value, data);
                    try
                    {
                        // The reset prevents an earlier ACK from masking a send that threw.
                        txRes = EE31Result.Invalid;
                        txRes = SendCmd(device, cmdCode, data.ToArray<byte>(), device.BusAddr, out rxData);
                    }
                    catch (Exception ex)
                    {
                        if (DiagnosticOutputsLevel > 0)
                        {
                            DiagnosticMsg("setEnvSettings/3", "Exception: " + ex.Message);
                        }
                    }
                    if (EE31Result.ACK != txRes)
                    {
                        // unexpected response to command
                        throw new CommProtException(
                            this, "exception.NAK.received", cmdCode,
                            rxData, null);
                    }
                }
            }
        }

        /// <summary>
        /// Reads the device's pipe diameter value at 0x58 with command 0xEB and uses it to pick one
        /// of two fixed three-entry option lists. mvFactoryPipeDia holds the value read, or null
        /// when the read was not possible.
        /// </summary>
        protected override bool getPossiblePipeDiameters(
            Device device,
            int probeId,
            out IList<PipeDiameterOption> possiblePipeDias,
            out MeasValue mvFactoryPipeDia)
        {
            possiblePipeDias = null;
            mvFactoryPipeDia = null;

            DeviceEE31 devEE31 = device as DeviceEE31;
            if (devEE31 == null)
            {
                // False is returned only for a non-EE31 device. Every EE31 path returns true with
                // a non-empty list.
                return false;
            }

            byte cmdCode;
            byte[] txData = null;
            byte[] rxData = null;
            EE31Result txRes = EE31Result.Invalid;

            cmdCode = 0xEB;
            if (devEE31.IsCmdSupported(cmdCode))
            {
                // Pipe Diameter minimum (@0x58)
                txData = new byte[]
                {
                    0x00,       // Funktions-Nr. 0x00 = ReadTableValue
                    0x03, 0x00,
                    0x58, 0x00,
                    0x00, 0x10,
                    0x00, 0x00, 0x00
                };

                try
                {
                    // txRes stays Invalid if this send throws, so the check below treats it as a
                    // failed read.
                    txRes = SendCmd(device, cmdCode, txData, device.BusAddr, out rxData);
                }
                catch (Exception ex)
                {
                    if (DiagnosticOutputsLevel > 0)
                    {
                        DiagnosticMsg("getPossiblePipeDiameters/1",
                            "Exception: " + ex.Message);
                    }
                }
                // No exception is raised on a non-ACK result: mvFactoryPipeDia stays null and the
                // base list is offered.
                if (EE31Result.ACK == txRes)
                {
                    // Five bytes are required: byte 0 plus the diameter float at offset 1.
                    if (rxData.Length < 5)
                    {
                        // unexpected result
                        throw new CommProtException(
                            this, "exception.invalid.data.received", cmdCode,
                            rxData, null);
                    }

                    float diameter
                        = ByteConverter.ToFloat(
                            rxData, 1,
                            devEE31.IsReverseByteOrder(cmdCode));

                    mvFactoryPipeDia = new MeasValue(
                        MVCode.PipeDiameter,
                        MVOrigin.DeviceEnvironment,
                        diameter);
                }
            }

            // An unsupported command or failed read offers DN15, DN20 and DN25.
            if (mvFactoryPipeDia == null)
            {
                possiblePipeDias = new List<PipeDiameterOption>();
                possiblePipeDias.Add(new PipeDiameterOption {
                    FriendlyName = "DN15", Value = 15d });
                possiblePipeDias.Add(new PipeDiameterOption {
                    FriendlyName = "DN20", Value = 20d });
                possiblePipeDias.Add(new PipeDiameterOption {
                    FriendlyName = "DN25", Value = 25d });
                return true;
            }
            // Both bounds are inclusive: a read value of 40 or exactly 50 offers DN32, DN40 and
            // DN50.
            if (mvFactoryPipeDia.Value >= 32 && mvFactoryPipeDia.Value <= 50)
            {
                possiblePipeDias = new List<PipeDiameterOption>();
                possiblePipeDias.Add(new PipeDiameterOption {
                    FriendlyName = "DN32", Value = 32d });
                possiblePipeDias.Add(new PipeDiameterOption {
                    FriendlyName = "DN40", Value = 40d });
                possiblePipeDias.Add(new PipeDiameterOption {
                    FriendlyName = "DN50", Value = 50d });
                return true;
            }

            // none of expected values (DN 32, 40 and DN 50) does fit...
            // we offer the 3 base DN's then
            possiblePipeDias = new List<PipeDiameterOption>();
            // Any other value, for example 25 or 65, offers the same base list as the unread case,
            // while the value read is still returned in mvFactoryPipeDia.
            possiblePipeDias.Add(new PipeDiameterOption {
                FriendlyName = "DN15", Value = 15d });
            possiblePipeDias.Add(new PipeDiameterOption {
                FriendlyName = "DN20", Value = 20d });
            possiblePipeDias.Add(new PipeDiameterOption {
                FriendlyName = "DN25", Value = 25d });
            return true;
        }

        /// <summary>
        /// Queries min and max values with command 0x30, once per measurand class: for each code in
        /// device.MVCodesMeasured only the first code of a class that gets an acknowledged reply
        /// produces an entry. Each reply holds up to two type-and-value pairs, read in order as Min
        /// then Max.
        /// </summary>
        protected override bool getMinMaxValues(
            Device device,
            int probeId,
            out IList<MeasValueMinMax> minMax)
        {
            // minMax is null only for a non-EE31 device. Otherwise it is a list that may stay
            // empty.
            minMax = null;

            DeviceEE31 devEE31 = device as DeviceEE31;
            if (devEE31 == null)
            {
                return false;
            }

            IList<MVCode> mvCodes = device.MVCodesMeasured;

            // The list tracks classes already answered, so later codes of the same class are
            // skipped.
            IList<MVClass> mvClasses
                = new List<MVClass>();

            minMax = new List<MeasValueMinMax>();

            foreach (MVCode mvCode in mvCodes)
            {
                MVClass mvClass
                    = MVEnumerator.GetClass(mvCode);
                // A class is added only after an acknowledged reply (see below), so a failed query
                // lets the next code of that class be tried.
                if (mvClasses.Contains(mvClass))
                {
                    // we have already an entry for this mvClass!
                    continue;
                }

                byte cmdCode;
                byte[] txData = null;
                byte[] rxData = null;
                EE31Result txRes = EE31Result.Invalid;

                cmdCode = 0x30;
                // Support for 0x30 is checked for each code. When it is unsupported every code is
                // skipped and the list stays empty.
                if (devEE31.IsCmdSupported(cmdCode))
                {
                    // Momentanmesswert
                    txData = new byte[]
                    {
                        (byte)mvCode, // Kennung des Wertes
                        0x02,         // Min-Wert
                        (byte)mvCode, // Kennung des Wertes
                        0x03          // Max-Wert
                    };
                    try
                    {
                        // The four-byte request names the same code twice, once with selector 0x02
                        // and once with 0x03, and the reply answers them in that order.
                        txRes = SendCmd(
                            device, cmdCode, txData, device.BusAddr, out rxData);
                    }
                    catch (Exception ex)
                    {
                        if (DiagnosticOutputsLevel > 0)
                        {
                            DiagnosticMsg("getMinMaxValues",
                                "Exception: " + ex.Message);
                        }
                    }
                    // Without ACK, no entry is added and the class is not recorded.
                    if (EE31Result.ACK == txRes)
                    {
                        // Two bytes are required, so the first type byte can be read after
                        // skipping byte 0.
                        if (rxData.Length < 2)
                        {
                            // unexpected result
                            throw new CommProtException(
                                this,
                                "exception.invalid.data.received", cmdCode,
                                rxData, null);
                        }

                        MeasValueMinMax minMaxVal = new MeasValueMinMax();

                        // userDataPos starts past byte 0 and pos counts the pairs parsed.
                        int userDataPos = 1;
                        int pos = 0;
                        // Parsing stops after two pairs or at the end of the reply, whichever
                        // comes first.
                        while (userDataPos < rxData.Length && pos < 2)
                        {
                            ++pos;
                            MVDataType dataType
                                = (MVDataType)
                                    rxData[userDataPos++];
                            // A Void type ends parsing, so Min, or both Min and Max, may stay null
                            // in the entry that is still added.
                            if (MVDataType.Void == dataType)
                            {
                                break;
                            }
                            
                            // GetValueFromByteArray moves userDataPos past the value by reference,
                            // so the next type byte is read from the correct position.
                            double value = GetValueFromByteArray(
                                devEE31, cmdCode, rxData, ref userDataPos,
                                mvCode, dataType);

                            // The first pair becomes Min and the second becomes Max, both tagged
                            // with the queried code and MVOrigin.Device.
                            switch (pos)
                            {
                            case 1:
                                minMaxVal.Min = new MeasValue(
                                    mvCode, MVOrigin.Device, value);
                                break;
                            case 2:
                                minMaxVal.Max = new MeasValue(
                                    mvCode, MVOrigin.Device, value);
                                break;
                            }
                        }

                        // The entry is added whether or not both values were present.
                        minMax.Add(minMaxVal);
                        mvClasses.Add(mvClass);
                    }
                }
            }

            // True is returned even when no entry could be read.
            return true;
        }

        /// <summary>
        /// Sends a single 0x39 command whose payload is built from the measurand class of each
        /// entry: one or two fixed bytes per class, in list order. Only these class bytes form the
        /// payload; the Min and Max values themselves are not included.
        /// </summary>
        protected override void setMinMaxValues(
            Device device,
            int probeId,
            IList<MeasValueMinMax> minMax)
        {
            DeviceEE31 devEE31 = device as DeviceEE31;
            if (devEE31 == null)
            {
                return;
            }
            // A null list returns without sending anything. An empty list still reaches the send
            // with an empty payload.
            if (minMax == null)
            {
                return;
            }

            byte cmdCode;
            byte[] rxData = null;
            EE31Result txRes = EE31Result.Invalid;

            IList<byte> data = new List<byte>();
            foreach (MeasValueMinMax minMax1 in minMax)
            {
                // The class is taken from Min.Code alone, so each entry must have a non-null Min.
                // Max is not examined.
                MVClass mvClass
                    = MVEnumerator.GetClass(minMax1.Min.Code);
                switch (mvClass)
                {
                // Most classes add two bytes, while VelocityOfSound and Pressure add one. For
                // example, entries of class FlowVelocity then Pressure give the payload 0x32,
                // 0x33, 0x1F.
                case MVClass.FlowVelocity:
                    data.Add(0x32);
                    data.Add(0x33);
                    break;
                case MVClass.NormVolume:
                case MVClass.NormEnergy:
                    data.Add(0x34);
                    data.Add(0x35);
                    break;
                case MVClass.NormFlowVelocity:
                    data.Add(0x36);
                    data.Add(0x37);
                    break;
                case MVClass.Temperature:
                case MVClass.NormTemperature:
                    data.Add(0x38);
                    data.Add(0x39);
                    break;
                case MVClass.VelocityOfSound:
                    data.Add(0x1E);
                    break;
                case MVClass.Pressure:
                    data.Add(0x1F);
                    break;
                // Any other class throws while the payload is being built, before anything is
                // sent.
                default:
                    throw new CommProtException(
                        this,
                        "setMinMaxValues: unsupported measurand class!", null);
                }
            }

            // Support is checked only after the payload is built, so an unsupported class throws
            // even on a device without 0x39.
            cmdCode = 0x39;
            if (devEE31.IsCmdSupported(cmdCode))
            {
                try
                {
                    txRes = SendCmd(
                        device, cmdCode, data.ToArray<byte>(), device.BusAddr, out rxData);
                }
                catch (Exception ex)
                {
                    if (DiagnosticOutputsLevel > 0)
                    {
                        DiagnosticMsg("setMinMaxValues",
                            "Exception: " + ex.Message);
                    }
                }
                // A NAK or a swallowed transport exception throws with the reply bytes.
                if (EE31Result.ACK != txRes)
                {
                    // unexpected response to command
                    throw new CommProtException(
                        this, "exception.NAK.received", cmdCode,
                        rxData, null);
                }
            }
        }

        /// <summary>
        /// Reads the current value of the forward consumption counter with command 0x30. Returns
        /// true with consCnt set only when an acknowledged reply holds a non-Void value.
        /// </summary>
        protected override bool getConsumptionCounter(
            Device device, int probeId, out MeasValue consCnt)
        {
            consCnt = null;

            DeviceEE31 devEE31 = device as DeviceEE31;
            if (devEE31 == null)
            {
                return false;
            }

            byte cmdCode;
            byte[] txData = null;
            byte[] rxData = null;
            EE31Result txRes = EE31Result.Invalid;

            cmdCode = 0x30;
            if (devEE31.IsCmdSupported(cmdCode))
            {
                // Momentanmesswert
                MVCode mvCode = MVCode.ConsCntFwd;
                // The two-byte request names the counter code and asks for the current value only.
                txData = new byte[]
                {
                    (byte)mvCode,   // Kennung des Wertes
                    0x01            // nur aktueller Wert
                };
                try
                {
                    txRes = SendCmd(device, cmdCode, txData, device.BusAddr, out rxData);
                }
                catch (Exception ex)
                {
                    if (DiagnosticOutputsLevel > 0)
                    {
                        DiagnosticMsg("getConsumptionCounter",
                            "Exception: " + ex.Message);
                    }
                }
                if (EE31Result.ACK == txRes)
                {
                    // Six bytes are required: byte 0, the type byte and at least four value bytes.
                    if (rxData.Length < 6)
                    {
                        // unexpected result
                        throw new CommProtException(
                            this,
                            "exception.invalid.data.received", cmdCode,
                            rxData, null);
                    }

                    // Byte 0 is skipped, byte 1 gives the data type, and the value starts at byte
                    // 2.
                    int userDataPos = 1;
                    MVDataType dataType
                        = (MVDataType)
                            rxData[userDataPos++];
                    // A Void type returns false with consCnt still null.
                    if (MVDataType.Void == dataType)
                    {
                        // no measurement available?!
                        return false;
                    }
                            
                    double value = GetValueFromByteArray(
                        devEE31, cmdCode, rxData, ref userDataPos,
                        mvCode, dataType);

                    consCnt = new MeasValue(
                        mvCode, MVOrigin.Device, value);

                    return true;
                }
            }

            // False is also returned when the command is unsupported or the reply was not ACK.
            // Neither case throws.
            return false;
        }

        /// <summary>
        /// Sends command 0x39 with the single byte 0x1E, the same command setMinMaxValues uses.
        /// Throws if the device does not acknowledge it.
        /// </summary>
        protected override void setConsumptionCounter(
            Device device, int probeId)
        {
            DeviceEE31 devEE31 = device as DeviceEE31;
            if (devEE31 == null)
            {
                return;
            }

            byte cmdCode;
            byte[] txData = null;
            byte[] rxData = null;
            EE31Result txRes = EE31Result.Invalid;

            cmdCode = 0x39;
            if (devEE31.IsCmdSupported(cmdCode))
            {
                txData = new byte[] {
                    0x1E }; // reset consumption counter

                try
                {
                    txRes = SendCmd(
                        device, cmdCode, txData, device.BusAddr, out rxData);
                }
                catch (Exception ex)
                {
                    if (DiagnosticOutputsLevel > 0)
                    {
                        DiagnosticMsg("setConsumptionCounter",
                            "Exception: " + ex.Message);
                    }
                }
                // The command is skipped silently if unsupported. If it was sent, any non-ACK
                // result throws.
                if (EE31Result.ACK != txRes)
                {
                    // unexpected response to command
                    throw new CommProtException(
                        this, "exception.NAK.received", cmdCode,
                        rxData, null);
                }
            }
        }

        /// <summary>
        /// Reads one byte with command 0xD5 and returns it as avgValues. Returns false for a
        /// non-EE31 device, an unsupported command or a non-ACK reply.
        /// </summary>
        protected override bool getAveragingValues(
            Device device, int probeId, out byte avgValues)
        {
            avgValues = 0x00;

            DeviceEE31 devEE31 = device as DeviceEE31;
            if (devEE31 == null)
            {
                return false;
            }

            byte cmdCode;
            byte[] txData = null;
            byte[] rxData = null;
            EE31Result txRes = EE31Result.Invalid;

            cmdCode = 0xD5;
            if (devEE31.IsCmdSupported(cmdCode))
            {
                // The request is selector 0x00 followed by 0x01.
                txData = new byte[]
                {
 	                0x00, // Linearisierung
                    0x01  // angefragte Fähigkeite(n)
                };
                try
                {
                    txRes = SendCmd(device, cmdCode, txData, device.BusAddr, out rxData);
                }
                catch (Exception ex)
                {
                    if (DiagnosticOutputsLevel > 0)
                    {
                        DiagnosticMsg("getAveragingValues",
                            "Exception: " + ex.Message);
                    }
                }
                if (EE31Result.ACK == txRes)
                {
                    // Four bytes are required because only byte 3 is used. Bytes 0 to 2 are not
                    // examined.
                    if (rxData.Length < 4)
                    {
                        // unexpected result
                        throw new CommProtException(
                            this, "exception.invalid.data.received", cmdCode,
                            rxData, null);
                    }

                    byte avg
                        = rxData[3];

                    avgValues = avg;
                    return true;
                }
            }

            // avgValues stays 0x00 on every false return.
            return false;
        }

        /// <summary>
        /// Writes the averaging byte with command 0xD5, passing avgValues through unchanged as the
        /// last of four bytes, so a value from getAveragingValues can be written back as is.
        /// </summary>
        protected override void setAveragingValues(
            Device device, int probeId, byte avgValues)
        {
            DeviceEE31 devEE31 = device as DeviceEE31;
            if (devEE31 == null)
            {
                return;
            }

            byte cmdCode;
            byte[] txData = null;
            byte[] rxData = null;
            EE31Result txRes = EE31Result.Invalid;

            cmdCode = 0xD5;
            if (devEE31.IsCmdSupported(cmdCode))
            {
                txData = new byte[]
                {
                    0x01, // Einstellungen setzen
                    0x01, // Linearisierung (Flow)
                    0x07, // Setting to configure: Temporal averaging of the measured value
                    avgValues // Averaging type
                };
                try
                {
                    txRes = SendCmd(
                        device, cmdCode, txData, device.BusAddr, out rxData);
                }
                catch (Exception ex)
                {
                    if (DiagnosticOutputsLevel > 0)
                    {
                        DiagnosticMsg("setAveragingValues",
                            "Exception: " + ex.Message);
                    }
                }
                // Any non-ACK result, including a swallowed exception, throws.
                if (EE31Result.ACK != txRes)
                {
                    // unexpected response to command
                    throw new CommProtException(
                        this, "exception.NAK.received", cmdCode,
                        rxData, null);
                }
            }
        }

        /// <summary>
        /// Sends up to two 0x38 commands chosen by the option flags: System first, then Partial.
        /// With neither flag nothing is sent. A failure on the first throws before the second is
        /// tried.
        /// </summary>
        protected override void factoryResetWithOptions(
            Device device, int probeId, FactoryResetOption options)
        {
            DeviceEE31 devEE31 = device as DeviceEE31;
            if (devEE31 == null)
            {
                return;
            }

            byte cmdCode;
            byte[] txData = null;
            byte[] rxData = null;
            EE31Result txRes = EE31Result.Invalid;

            cmdCode = 0x38;
            if (devEE31.IsCmdSupported(cmdCode))
            {
                // HasFlag tests each bit on its own, so options holding both System and Partial
                // send both commands.
                if (options.HasFlag(FactoryResetOption.System))
                {
                    // send extra command: reset only register table
                    ushort func = 0x0000;
                    // Only bit 0x0010 is set in the function word for this command.
                    func |= 0x0010; // velocity of sound

                    // The 16-bit function word is split low byte first without consulting
                    // IsReverseByteOrder: 0x0010 becomes 0x10, 0x00, giving the payload 0x01,
                    // 0x00, 0x10, 0x00.
                    txData = new byte[] {
                        0x01,
                        0x00,
                        (byte)(func & 0xFF),
                        (byte)((func>>8) & 0xFF)
                    };

                    try
                    {
                        txRes = SendCmd(
                            device, cmdCode, txData, device.BusAddr, out rxData);
                    }
                    catch (Exception ex)
                    {
                        if (DiagnosticOutputsLevel > 0)
                        {
                            DiagnosticMsg("factoryResetWithOptions",
                                "Exception: " + ex.Message);
                        }
                    }
                    // This check uses txRes from its declaration value when this is the first
                    // send, so a throwing send still raises.
                    if (EE31Result.ACK != txRes)
                    {
                        // unexpected response to command
                        throw new CommProtException(
                            this,
                            "exception.NAK.received", cmdCode,
                            rxData, null);
                    }
                }

                if (options.HasFlag(FactoryResetOption.Partial))
                {
                    // send extra command: reset parameter data
                    ushort func = 0x0000;
                    func |= 0x0004; // inform that parameter data is invalid
                    // The reset keeps an ACK from the System command from masking a failure of
                    // this one.
                    txRes = EE31Result.Invalid;

                    // With func 0x0004 the payload becomes 0x01, 0x00, 0x04, 0x00.
                    txData = new byte[] {
                        0x01,
                        0x00,
                        (byte)(func & 0xFF),
                        (byte)((func>>8) & 0xFF)
                    };

                    try
                    {
                        txRes = SendCmd(
                            device, cmdCode, txData, device.BusAddr, out rxData);
                    }
                    catch (Exception ex)
                    {
                        if (DiagnosticOutputsLevel > 0)
                        {
                            DiagnosticMsg("factoryResetWithOptions",
                                "Exception: " + ex.Message);
                        }
                    }
                    if (EE31Result.ACK != txRes)
                    {
                        // unexpected response to command
                        throw new CommProtException(
                            this,
                            "exception.NAK.received", cmdCode,
                            rxData, null);
                    }
                }
            }
        }

        /// <summary>
        /// Reads two floats for one measurand with command 0xCB and wraps them in a MinFlux.
        /// Returns null for a non-EE31 device, an unsupported command or a non-ACK reply.
        /// </summary>
        protected override MinFlux getMinFlux(
            Device device, int probeId, MVCode mVCode)
        {
            DeviceEE31 devEE31 = device as DeviceEE31;
            if (devEE31 == null)
            {
                return null;
            }

            byte cmdCode;
            byte[] txData = null;
            byte[] rxData = null;
            EE31Result txRes = EE31Result.Invalid;

            cmdCode = 0xCB;
            if (devEE31.IsCmdSupported(cmdCode))
            {
                // The request is selector 0x00 followed by the measurand code as a byte.
                txData = new byte[]
                {
                    0x00, // get data
                    (byte)mVCode
                };
                try
                {
                    txRes = SendCmd(device, cmdCode, txData, device.BusAddr, out rxData);
                }
                catch (Exception ex)
                {
                    if (DiagnosticOutputsLevel > 0)
                    {
                        DiagnosticMsg("getMinFlux",
                            "Exception: " + ex.Message);
                    }
                }
                if (EE31Result.ACK == txRes)
                {
                    // Ten bytes are required: the floats sit at offsets 2 and 6, and bytes 0 and 1
                    // are not read.
                    if (rxData.Length < 10)
                    {
                        // unexpected result
                        throw new CommProtException(
                            this, "exception.invalid.data.received", cmdCode,
                            rxData, null);
                    }

                    // Both floats use the device's byte order setting for this command.
                    float minImpulse
                        = ByteConverter.ToFloat(
                            rxData, 2,
                            devEE31.IsReverseByteOrder(cmdCode));

                    float backwardImpulse
                        = ByteConverter.ToFloat(
                            rxData, 6,
                            devEE31.IsReverseByteOrder(cmdCode));

                    // Both values carry the requested code and MVOrigin.DeviceEnvironment. The
                    // second is built with an extra true argument that the first does not have.
                    return new MinFlux(
                        new MeasValue(mVCode, MVOrigin.DeviceEnvironment, minImpulse),
                        new MeasValue(mVCode, MVOrigin.DeviceEnvironment, backwardImpulse,
                            true));
                }
            }

            return null;
        }
    }
}
