/*
 * Sends configuration commands for a device's physical outputs and for several device-wide
 * settings using the EE31 command set. Each command is built by packing parameter bytes and
 * calling SendCmd with the device's bus address. Most methods first narrow the Device to
 * DeviceEE31 and check IsCmdSupported, then skip the command, return null or throw when it is not
 * supported. setPhysicalOutput_Internal tries the combined output command 44 first and falls back
 * to older per-field commands, using local flags that each successful step clears. The two timing
 * getters read their values once from the device's XML configuration and cache them in fields
 * where UInt32.MaxValue means "not read yet".
 */
using System;
using System.Collections.Generic;
using QuaviTra.Measurement;

namespace QuaviTra.CommProt
{
    public partial class CommProtEE31 : ACommProtBase
    {
        /// <summary>
        /// Writes one output's configuration to the device, choosing a block by the output's
        /// runtime type: analog, relais or pulse. Other types send nothing. The five flags start
        /// true and record which legacy commands still have to be sent. A successful command 44
        /// clears the flags it covers, so each later block runs only for settings that are still
        /// unwritten.
        /// </summary>
        protected virtual void setPhysicalOutput_Internal(Device device, PhysOutput output, PhysOutput oldPhysOutput)
        {
            // A device that is not a DeviceEE31, or a null output, returns silently without
            // sending anything.
            var deviceEE31 = device as DeviceEE31;
            if (null == deviceEE31)
                return;
            if (null == output)
                return;
            // Whether command 44 is available decides between one combined command per output and
            // the sequence of older commands below.
            bool isPhysOutputCommandSupported = deviceEE31.IsCmdSupported(44);
            // Each flag name lists the parameter fields its legacy command carries. The first flag
            // is used only for relais outputs; the other four are used only for analog outputs.
            bool isSet_OP_Mode_OP_PH_PH_MV_C1_C3 = true;
            bool isSet_OP_AS_AE_OE = true;
            bool isSet_OP_PH_PL = true;
            bool isSet_OP_ML_MU = true;
            bool isSet_OP_AM_OA = true;
            #region <Analog Outputs>
            if (output is AnalogOutput)
            {
                var analogOutput = (AnalogOutput)output;

                if (isPhysOutputCommandSupported)
                {
                    byte CmdId = 44;
                    byte[] responseData;
                    var cmdParams = new List<byte>();
                    cmdParams.Add((byte)analogOutput.HWPortId); // OP
                    // The mode byte is 0 for current outputs and 1 for every other type, such as
                    // voltage.
                    cmdParams.Add(((PhysOutputType.AnalogCurrent == analogOutput.Type) ? (byte)0 : (byte)1)); // Mode
                    cmdParams.Add(0); // Phys
                    cmdParams.Add(MVCodeToEE31MVIndex(device, analogOutput.Code)); // MV
                    // Ranges go out as floats in this order: measurand min and max, then physical
                    // min and max.
                    DataTypeConverter.ByteConverter.AppendToList((float)analogOutput.MVRange.Min, cmdParams);
                    DataTypeConverter.ByteConverter.AppendToList((float)analogOutput.MVRange.Max, cmdParams);
                    DataTypeConverter.ByteConverter.AppendToList((float)analogOutput.PhysRange.Min, cmdParams);
                    DataTypeConverter.ByteConverter.AppendToList((float)analogOutput.PhysRange.Max, cmdParams);
                    // The variant byte is appended when either the variant or the error indication
                    // is set, that is, not -1 and -2. The error mode, if present, follows it, so
                    // the variant byte must be there first. A negative variant is then sent as 0.
                    // Example: Variant -1 with error mode Off gives a variant byte of 0 followed
                    // by the mode byte.
                    if (-1 != (int)analogOutput.Variant || -2 != (int)analogOutput.ErrorIndicationMode)
                    {
                        if ((int)analogOutput.Variant < 0)
                            cmdParams.Add((byte)0); // off
                        else
                            cmdParams.Add((byte)analogOutput.Variant);
                    }
                    if (-2 != (int)analogOutput.ErrorIndicationMode)
                    {
                        ErrorIndicationMode eim = analogOutput.ErrorIndicationMode;
                        double errorval = analogOutput.ErrorIndicationValue;
                        // When ErrorIndicationOffIsMinValue is set, Off is rewritten as a fixed
                        // Value indication at the bottom of the physical range. Example: Off with
                        // PhysRange 4..20 is sent as mode Value followed by the float 4.
                        if (analogOutput.ErrorIndicationOffIsMinValue && analogOutput.ErrorIndicationMode == ErrorIndicationMode.Off)
                        {
                            eim = ErrorIndicationMode.Value;
                            errorval = analogOutput.PhysRange.Min;
                        }
                        cmdParams.Add((byte)eim);
                        // Only the Value mode carries a float payload; any other mode ends the
                        // list with its mode byte.
                        if (ErrorIndicationMode.Value == eim)
                            DataTypeConverter.ByteConverter.AppendToList((float)errorval, cmdParams);
                    }
                    // A reply other than ACK aborts the whole update with an exception, so no
                    // legacy command is tried after command 44 fails.
                    var res = SendCmd(device, CmdId, cmdParams.ToArray(), device.BusAddr, out responseData);
                    if (EE31Result.ACK != res)
                        throw new CommProtException(this, "exception.NAK.received", CmdId, responseData);

                    // Command 44 carried the ranges, the measurand and everything the two-output
                    // commands would send, so every analog legacy block below is skipped.
                    isSet_OP_AM_OA = false;
                    isSet_OP_PH_PL = false;
                    isSet_OP_ML_MU = false;
                    isSet_OP_AS_AE_OE = false;
                }

                // Legacy write of the physical range for a single output. A NAK does not throw
                // here. It drops both single-output commands, so the code falls through to the
                // two-output commands 84 and 86. Success removes only the need for command 84.
                if (isSet_OP_PH_PL)
                {
                    byte[] responseData;
                    // Ten bytes: port, physical type and two 4-byte floats. count tracks the write
                    // offset.
                    var cmdParams = new byte[10];
                    int count = 0;
                    cmdParams[count++] = (byte)analogOutput.HWPortId; // OP
                    cmdParams[count++] = PhysTypeToEE31PhysType(analogOutput.Type); // PH
                    Float2ByteArray((float)analogOutput.PhysRange.Min, cmdParams, count); count += 4; // PL
                    Float2ByteArray((float)analogOutput.PhysRange.Max, cmdParams, count); count += 4; // PH
                    var res = SendCmd(device, (byte)160, cmdParams, device.BusAddr, out responseData);
                    if (EE31Result.ACK != res)
                    {
                        isSet_OP_PH_PL = false;
                        isSet_OP_ML_MU = false;
                    }
                    else
                    {
                        isSet_OP_AS_AE_OE = false;
                    }
                }

                // Legacy write of the measurand range, skipped when command 160 failed. Success
                // makes command 86 unnecessary; a NAK leaves command 86 to be sent without
                // throwing.
                if (isSet_OP_ML_MU)
                {
                    byte[] responseData;
                    var cmdParams = new byte[10];
                    int count = 0;
                    cmdParams[count++] = (byte)analogOutput.HWPortId; // OP
                    cmdParams[count++] = (byte)MVCodeToEE31MVIndex(device, analogOutput.Code); // MV
                    Float2ByteArray((float)analogOutput.MVRange.Min, cmdParams, count); count += 4; // ML
                    Float2ByteArray((float)analogOutput.MVRange.Max, cmdParams, count); count += 4; // MH
                    var res = SendCmd(device, (byte)162, cmdParams, device.BusAddr, out responseData);
                    if (EE31Result.ACK != res)
                    {
                        isSet_OP_ML_MU = false;
                    }
                    else
                    {
                        isSet_OP_AM_OA = false;
                    }
                }

                // Commands 84 and 86 write both analog outputs at once, so the other output's
                // present settings are sent along with the changed one. Only ports 1 and 2 are
                // accepted; any other port throws.
                if (isSet_OP_AS_AE_OE || isSet_OP_AM_OA)
                {
                    if (1 != analogOutput.HWPortId && 2 != analogOutput.HWPortId)
                        throw new CommProtException(this, "Can't change analog output settings: Unsupported output number!");

                    AnalogOutput output1;
                    AnalogOutput output2;
                    // The changed output fills its own slot. The other slot comes from
                    // PhysicalOutputs[1] or [0]. With fewer than two known outputs, it comes from
                    // the first output's DummyOutputForTwoOutputCommand, or else the changed
                    // output fills both slots.
                    if (1 == analogOutput.HWPortId)
                    {
                        output1 = analogOutput;
                        if (device.PhysicalOutputs.Count < 2)
                        {
                            if (null != ((AnalogOutput)device.PhysicalOutputs[0]).DummyOutputForTwoOutputCommand)
                                output2 = ((AnalogOutput)device.PhysicalOutputs[0]).DummyOutputForTwoOutputCommand;
                            else
                                output2 = analogOutput;
                        }
                        else
                            output2 = (AnalogOutput)device.PhysicalOutputs[1];
                    }
                    else
                    {
                        if (device.PhysicalOutputs.Count < 2)
                        {
                            if (null != ((AnalogOutput)device.PhysicalOutputs[0]).DummyOutputForTwoOutputCommand)
                                output1 = ((AnalogOutput)device.PhysicalOutputs[0]).DummyOutputForTwoOutputCommand;
                            else
                                output1 = analogOutput;
                        }
                        else
                            output1 = (AnalogOutput)device.PhysicalOutputs[0];
                        output2 = analogOutput;
                    }

                    if (isSet_OP_AS_AE_OE)
                    {
                        byte CmdId = 84;
                        byte[] responseData;
                        // Eighteen bytes: two type bytes, then output 1's physical range, then
                        // output 2's, each as a pair of floats.
                        var cmdParams = new byte[18];
                        int count = 0;

                        cmdParams[count++] = PhysTypeToEE31PhysType(output1.Type); // PH AMA
                        cmdParams[count++] = PhysTypeToEE31PhysType(output2.Type); // PH (AMB)
                        Float2ByteArray((float)output1.PhysRange.Min, cmdParams, count); count += 4; // PL AMA
                        Float2ByteArray((float)output1.PhysRange.Max, cmdParams, count); count += 4; // PH AMA
                        Float2ByteArray((float)output2.PhysRange.Min, cmdParams, count); count += 4; // PL AMB
                        Float2ByteArray((float)output2.PhysRange.Max, cmdParams, count); count += 4; // PH AMB
                        // Unlike the single-output commands, a NAK here throws, because no further
                        // command is left to try.
                        if (EE31Result.ACK != SendCmd(device, CmdId, cmdParams, device.BusAddr, out responseData))
                            throw new CommProtException(this, "exception.NAK.received", CmdId, responseData);
                    }
                    if (isSet_OP_AM_OA)
                    {
                        byte CmdId = 86;
                        byte[] responseData;
                        var cmdParams = new byte[18];
                        int count = 0;
                        // Same layout as command 84, but with measurand indices and measurand
                        // ranges instead of physical types and ranges.
                        cmdParams[count++] = MVCodeToEE31MVIndex(device, output1.Code); // MV OPAMA
                        cmdParams[count++] = MVCodeToEE31MVIndex(device, output2.Code); // MV OPAMB
                        Float2ByteArray((float)output1.MVRange.Min, cmdParams, count); count += 4; // ML OPAMA
                        Float2ByteArray((float)output1.MVRange.Max, cmdParams, count); count += 4; // MH OPAMA
                        Float2ByteArray((float)output2.MVRange.Min, cmdParams, count); count += 4; // ML OPAMB
                        Float2ByteArray((float)output2.MVRange.Max, cmdParams, count); count += 4; // MH OPAMB
                        if (EE31Result.ACK != SendCmd(device, CmdId, cmdParams, device.BusAddr, out responseData))
                            throw new CommProtException(this, "exception.NAK.received", CmdId, responseData);
                    }
                }
                // The constant-output setting is sent apart from the configuration above. It runs
                // whether or not command 44 was used, and its reply result is not checked.
                if (analogOutput.HasConstantPhysOutput || analogOutput.HasConstantMeasValOutput)
                {
                    if (deviceEE31.IsCmdSupported(231))
                    {
                        byte CmdId = 231;
                        byte[] responseData;
                        var cmdParams = new byte[7];

                        cmdParams[0] = (byte)analogOutput.HWPortId;

                        cmdParams[1] = 0x01;                                                    // aonumber_bitmask

                        double val = 0;
                        // An active constant physical value takes precedence over an active
                        // constant measured value. With neither active, the inactive code is sent
                        // with the value 0. An output type that is not listed falls to the current
                        // code through the default label.
                        if (analogOutput.IsConstantPhysOutputActive)
                        {
                            switch (analogOutput.Type)
                            {
                                default:
                                case PhysOutputType.AnalogCurrent:
                                    cmdParams[2] = 0xAD; // AOM_ACTIVE_WITH_CURRENT
                                    break;
                                case PhysOutputType.AnalogVoltage:
                                    cmdParams[2] = 0x9A; // AOM_ACTIVE_WITH_VOLTAGE
                                    break;
                            }
                            val = analogOutput.ConstantPhysOutputValue;
                        }
                        else if (analogOutput.IsConstantMeasValOutputActive)
                        {
                            cmdParams[2] = 0xFF; // AOM_ACTIVE_WITH_MESSWERT
                            val = analogOutput.ConstantMeasValOutputValue;
                        }
                        else
                            cmdParams[2] = 0x00; // AOM_INAKTIV

                        // The float fills bytes 3 to 6, the end of the seven-byte buffer.
                        DataTypeConverter.ByteConverter.CopyToArray((float)val, cmdParams, 3);

                        var res = SendCmd(device, CmdId, cmdParams, device.BusAddr, out responseData);
                    }
                }
            }
            #endregion
            #region <Relais Outputs>
            // Relais outputs use command 44 when supported. Otherwise they use the legacy command
            // 0x68, which carries only the first switch point.
            if (output is RelaisOutput)
            {
                RelaisOutput relaisOutput = (RelaisOutput)output;
                if (isPhysOutputCommandSupported)
                {
                    byte CmdId = 44;
                    byte[] response;
                    var parameters = new List<byte>();
                    parameters.Add((byte)relaisOutput.HWPortId); // OP
                    // A mode other than the three listed appends no byte here, and the
                    // normal-state byte is added next.
                    switch (relaisOutput.Mode)
                    {
                        case RelaisMode.RelaisLimit1_2: // Grenzwert1
                            parameters.Add(0x10);
                            break;
                        case RelaisMode.RelaisLimit2_2: // Grenzwert2
                            parameters.Add(0x11);
                            break;
                        case RelaisMode.Alarm: // Alarm
                            parameters.Add(0x12);
                            break;
                    }
                    // The normal-state byte is 1 for normally open and 2 for any other state.
                    parameters.Add((byte)((RelaisNormalState.open == relaisOutput.NormalState) ? 1 : 2)); // Mode
                    // Limit modes add the measurand, its range, and the first switch point with
                    // its hysteresis. The two-limit mode appends a second pair. Alarm mode sends
                    // none of these.
                    if (RelaisMode.RelaisLimit1_2 == relaisOutput.Mode || RelaisMode.RelaisLimit2_2 == relaisOutput.Mode)
                    {
                        parameters.Add(MVCodeToEE31MVIndex(device, relaisOutput.Code)); // MV
                        DataTypeConverter.ByteConverter.AppendToList((float)relaisOutput.MVRange.Min, parameters);
                        DataTypeConverter.ByteConverter.AppendToList((float)relaisOutput.MVRange.Max, parameters);
                        DataTypeConverter.ByteConverter.AppendToList((float)relaisOutput.SwitchPoint1, parameters);
                        DataTypeConverter.ByteConverter.AppendToList((float)relaisOutput.Hysteresis1, parameters);
                        if (RelaisMode.RelaisLimit2_2 == relaisOutput.Mode)
                        {
                            DataTypeConverter.ByteConverter.AppendToList((float)relaisOutput.SwitchPoint2, parameters);
                            DataTypeConverter.ByteConverter.AppendToList((float)relaisOutput.Hysteresis2, parameters);
                        }
                    }
                    if (RelaisMode.Alarm != relaisOutput.Mode) // implicit: AL==MO, so don't append variant bits, because MO-Parameter is already appended
                    {
                        // For non-alarm relais, a variant of 0 or below is sent as 1, whereas
                        // analog and pulse outputs send 0 for a negative variant.
                        if (-1 != (int)relaisOutput.Variant || -2 != (int)relaisOutput.ErrorIndicationMode)
                        {
                            if ((int)relaisOutput.Variant <= 0)
                                parameters.Add(1); // Variant 0 -> optimum variant -1 is The only valid value for EE180-9018 and EE31RS422 (RS485)
                            else
                                parameters.Add((byte)relaisOutput.Variant);
                        }
                    }
                    // The error value is cast to a single byte here, not sent as a float as it is
                    // for analog outputs.
                    if (-2 != (int)relaisOutput.ErrorIndicationMode)
                    {
                        parameters.Add((byte)relaisOutput.ErrorIndicationMode);
                        if (ErrorIndicationMode.Value == relaisOutput.ErrorIndicationMode)
                            parameters.Add((byte)relaisOutput.ErrorIndicationValue);
                    }
                    var res = SendCmd(device, CmdId, parameters.ToArray(), device.BusAddr, out response);
                    if (EE31Result.ACK != res)
                        throw new CommProtException(this, "exception.NAK.received", CmdId, response);
                    // Only the legacy relais command is skipped here; a NAK has already ended the
                    // call through the exception above.
                    isSet_OP_Mode_OP_PH_PH_MV_C1_C3 = false;
                }

                // Legacy relais write with a zero-based port. C1 is SwitchPoint1 minus
                // Hysteresis1, and C3 is SwitchPoint1. Example: a switch point of 60 with a
                // hysteresis of 5 sends 55 and 60.
                if (isSet_OP_Mode_OP_PH_PH_MV_C1_C3)
                {
                    byte CmdId = 0x68;
                    byte[] response;
                    // Ten bytes: port, measurand and two floats. Mode, normal state and the second
                    // switch point are not part of this command.
                    var parameters = new byte[2 * 4 + 2];
                    int count = 0;
                    parameters[count++] = (byte)(relaisOutput.HWPortId - 1); // <-- (bug in ee31srv)
                    parameters[count++] = MVCodeToEE31MVIndex(device, relaisOutput.Code); // MV
                    Float2ByteArray((float)(relaisOutput.SwitchPoint1 - relaisOutput.Hysteresis1), parameters, count); count += 4; // C1
                    Float2ByteArray((float)relaisOutput.SwitchPoint1, parameters, count); count += 4; // C3
                    var res = SendCmd(device, CmdId, parameters, device.BusAddr, out response);
                    if (EE31Result.ACK != res)
                        throw new CommProtException(this, "exception.NAK.received", CmdId, response);
                }
            }
            #endregion
            #region <Pulse Outputs>
            // Pulse outputs are written only through command 44; without it, nothing is sent for
            // them.
            if (output is PulseOutput)
            {
                PulseOutput pulseOutput = (PulseOutput)output;

                if (isPhysOutputCommandSupported)
                {
                    byte CmdId = 44;
                    byte[] response;
                    var parameters = new List<byte>();
                    parameters.Add((byte)pulseOutput.HWPortId); // OP
                    // A fixed mode byte selects pulse mode. The normal-state byte that follows is
                    // coded the same way as for relais.
                    parameters.Add(32); // Mode Puls
                    parameters.Add((byte)((RelaisNormalState.open == pulseOutput.NormalState) ? 1 : 2)); // Mode
                    parameters.Add(MVCodeToEE31MVIndex(device, pulseOutput.Code)); // MV

                    DataTypeConverter.ByteConverter.AppendToList((float)pulseOutput.MVRange.Min, parameters);
                    DataTypeConverter.ByteConverter.AppendToList((float)pulseOutput.MVRange.Max, parameters);
                    // Pulse width and weight follow the measurand range, each sent as a float.
                    DataTypeConverter.ByteConverter.AppendToList((float)pulseOutput.PulseWidth, parameters);
                    DataTypeConverter.ByteConverter.AppendToList((float)pulseOutput.PulseWeight, parameters);

                    // The variant and error tail follows the analog rule for variants (a negative
                    // variant is sent as 0). The error value, however, is cast to one byte, as for
                    // relais.
                    if (-1 != (int)pulseOutput.Variant || -2 != (int)pulseOutput.ErrorIndicationMode)
                    {
                        if ((int)pulseOutput.Variant < 0)
                            parameters.Add((byte)0); // off
                        else
                            parameters.Add((byte)pulseOutput.Variant);
                    }
                    if (-2 != (int)pulseOutput.ErrorIndicationMode)
                    {
                        parameters.Add((byte)pulseOutput.ErrorIndicationMode);
                        if (ErrorIndicationMode.Value == pulseOutput.ErrorIndicationMode)
                            parameters.Add((byte)pulseOutput.ErrorIndicationValue);
                    }
                    var res = SendCmd(device, CmdId, parameters.ToArray(), device.BusAddr, out response);
                    if (EE31Result.ACK != res)
                        throw new CommProtException(this, "exception.NAK.received", CmdId, response);
                }
            }
            #endregion
        }

        /// <summary>
        /// Clears the cached measurand code lists and the output list. It then reloads calculated
        /// capabilities and the outputs from the device, and only after both reloads raises the
        /// device-info update request.
        /// </summary>
        protected override void invalidatePhysOutputCaches(Device device)
        {
            device.MVCodesMeasured = null;
            device.MVCodesCalculated = null;
            device.MVCodesTotal = null;
            device.PhysicalOutputs = null;
            this.GetMeasCapabilities(device, MVOrigin.Calculated);
            this.GetPhysicalOutputs(device);
            OnRequestUpdateDeviceInfo(device);
        }

        /// <summary>
        /// UInt32.MaxValue in _minimumMeasInterval means "not read yet". The first call reads
        /// MinIntervalMSec from the XML configuration, falling back to 600, and stores the result.
        /// Without an XML configuration, 600 is returned and nothing is cached, so later calls
        /// check again.
        /// </summary>
        protected override uint getMinimumMeasInterval(Device device)
        {
            uint minimumMeasInterval = 600;
            if (UInt32.MaxValue == device._minimumMeasInterval)
            {
                if (null != device.XmlDataDeviceCfg)
                    device._minimumMeasInterval = device.XmlDataDeviceCfg.GetAttributeAsUInt32(
                    "MinIntervalMSec", "//CommProt/Measurement", minimumMeasInterval);
                else
                    return minimumMeasInterval;
            }
            return device._minimumMeasInterval;
        }

        /// <summary>
        /// Uses the same lazy pattern for the measured-value cache time. The default is 1.5 times
        /// the minimum interval, truncated to uint. Example: with the 600 default, the fallback is
        /// 900. Without an XML configuration, the default is returned uncached.
        /// </summary>
        protected override uint getCacheMeasValsMSec(Device device)
        {
            if (UInt32.MaxValue == device._cacheMeasValsMSec)
            {
                uint dfltCacheMeasValsMSec = (uint)(this.getMinimumMeasInterval(device) * 1.5);
                if (null != device.XmlDataDeviceCfg)
                    device._cacheMeasValsMSec = device.XmlDataDeviceCfg.GetAttributeAsUInt32(
                        "CacheMeasValsMSec", "//CommProt/Measurement", dfltCacheMeasValsMSec);
                else
                    return dfltCacheMeasValsMSec;
            }
            return device._cacheMeasValsMSec;
        }

        /// <summary>
        /// Probes slots 1 to probesToScan and returns those that report a non-blank serial number.
        /// It returns null for a device that is not a DeviceEE31, and an empty list when no slot
        /// answers. Each slot tries command 240 first and uses the older command 97 only when that
        /// result is NAK or command 240 is unsupported.
        /// </summary>
        protected override IList<Probe> scanForIntelligentProbes(Device device, int probesToScan, bool factorySerialNumber = false)
        {
            var deviceEE31 = device as DeviceEE31;
            if (null == deviceEE31)
                return null;

            IList<Probe> result = new List<Probe>();

            for (int probeNum = 1; probeNum <= probesToScan; probeNum++)
            {
                byte cmdId = 240;
                byte[] responseData;
                byte[] cmdParameters = new byte[3];
                cmdParameters[0] = (byte)probeNum; // ID
                cmdParameters[1] = 0;   // SDA
                cmdParameters[2] = 97; // actualizeMV

                // Setting bit 7 of the ID byte selects the factory serial number instead of the
                // regular one.
                if (factorySerialNumber)
                {
                    // flag the ID parameter to read out the factory serial number
                    // see spreadsheet Data Logger commands V1.37b
                    cmdParameters[0] |= 0x80;
                }

                // For each slot, the timeout and retry settings are changed to 1000 ms and 2. The
                // finally block restores the previous values, even when SendCmd throws.
                var timeoutBefore = this.CmdTimeoutMSec;
                var retriesBefore = this.CmdTimeoutAutoRetries;
                this.CmdTimeoutMSec = 1000;
                this.CmdTimeoutAutoRetries = 2;
                try
                {
                    // Starting at NAK lets an unsupported command 240 fall through to the
                    // old-style command below.
                    var res = EE31Result.NAK;
                    if (deviceEE31.IsCmdSupported(cmdId))
                    {
                        res = this.SendCmd(device, cmdId, cmdParameters, device.BusAddr, out responseData);
                        if (EE31Result.ACK == res)
                        {
                            Probe probe = new Probe(probeNum);
                            probe.SerialNumber = StringHelper.ExtractStringContent(responseData); // empty string if the first value-parameter error -> new-style serial number is not available

                            // An empty factory serial number triggers a second send with the flag
                            // cleared, to read the regular serial number instead.
                            if (String.IsNullOrEmpty(probe.SerialNumber) && factorySerialNumber)
                            {
                                // retry with old-style serial number

                                cmdParameters[0] &= 0x7F;   // clear the factorySerialNumber flag
                                if (EE31Result.ACK == this.SendCmd(device, cmdId, cmdParameters, device.BusAddr, out responseData))
                                {
                                    // serialnumber is available, should at least be an empty string
                                    probe.SerialNumber = StringHelper.ExtractStringContent(responseData);
                                }
                            }

                            // A blank serial number drops the probe, so an ACK with no content
                            // does not add an entry.
                            if (!String.IsNullOrWhiteSpace(probe.SerialNumber))
                                result.Add(probe);
                        }
                    }

                    if (EE31Result.NAK == res) // newer style serialnumber not supported?
                    {
                        // Reached only on NAK; an ACK from command 240 with an empty serial number
                        // never leads to command 97.
                        cmdId = 97;
                        if (deviceEE31.IsCmdSupported(cmdId)) // old style serialnumber supported?
                        {
                            cmdParameters = new byte[1];
                            cmdParameters[0] = (byte)probeNum; // SDA

                            if (factorySerialNumber)
                            {
                                // flag the ID parameter to read out the factory serial number
                                // see spreadsheet Data Logger commands V1.37b
                                cmdParameters[0] |= 0x80;
                            }

                            res = this.SendCmd(device, cmdId, cmdParameters, device.BusAddr, out responseData);
                            if (EE31Result.ACK == res)
                            {
                                Probe probe = new Probe(probeNum);
                                probe.SerialNumber = StringHelper.ExtractStringContent(responseData);

                                // The comparison ignores case. Clearing the serial number lets the
                                // blank check below drop the entry.
                                if (!string.IsNullOrEmpty(probe.SerialNumber) && StringHelper.EqualsSafeIgnoreCase(probe.SerialNumber, deviceEE31.SerialNumber))
                                {
                                    // new -style scan-doesn't work -> old-style scan found a probe,
                                    // but it is the data logger (doesn't have a serial number), so remove the serial number from this probe
                                    probe.SerialNumber = null;
                                }

                                if (!string.IsNullOrWhiteSpace(probe.SerialNumber))
                                    result.Add(probe);
                            }
                        }
                    }
                }
                #region catch exceptions
                catch (Exception exc)
                {
                    // An exception is logged and ends only the current slot; the loop moves on to
                    // the next one.
                    if (this.DiagnosticOutputsLevel > 0)
                        this.DiagnosticMsg("scanForIntelligentProbes", "Exception: " + exc.Message);
                }
                #endregion
                #region finally
                finally
                {
                    this.CmdTimeoutMSec = timeoutBefore;
                    this.CmdTimeoutAutoRetries = retriesBefore;
                }
                #endregion
            }
            return result;
        }

        /// <summary>
        /// Restores defaults. When either argument is 0, command 99 restores defaults for all
        /// device data. When both are set, command 56 restores one group and element. Any path that
        /// does not end in ACK throws the unsupported exception, including an unsupported command
        /// or a logged exception. A device that is not a DeviceEE31 returns silently.
        /// </summary>
        protected override void factoryReset(Device device, UInt16 resetGroup = 0, UInt16 resetElement = 0)
        {
            var deviceEE31 = device as DeviceEE31;
            if (null == deviceEE31)
                return;

            if (0 == resetGroup || 0 == resetElement)
            {
                // without specific group and element, default parameters for the current LowPower-mode are restored
                var CmdId = (byte)99;
                if (deviceEE31.IsCmdSupported(CmdId))
                {
                    try
                    {
                        byte[] CmdParameters = new byte[2];
                        CmdParameters[0] = 0x00; // Values for element-defaults should be restored;
                        CmdParameters[1] = 0xFF; // for all Device-Data
                        byte[] ResponseData;
                        var res = this.SendCmd(device, CmdId, CmdParameters, device.BusAddr, out ResponseData);
                        if (EE31Result.ACK == res)
                            return; // we're done
                    }
                    #region catch
                    catch (Exception exc)
                    {
                        if (this.DiagnosticOutputsLevel > 0)
                            this.DiagnosticMsg("factoryreset", "Exception: " + exc.Message);
                    }
                    #endregion
                }
            }
            else // use SetDefaultValues to only restore values of a single parameter/group
            {
                var CmdId = (byte)56;
                if (deviceEE31.IsCmdSupported(CmdId))
                {
                    try
                    {
                        byte[] ResponseData;
                        byte[] CmdParameters = new byte[2 * sizeof(UInt16)];
                        // Group and element are sent low byte first. Example: group 0x0102 becomes
                        // bytes 0x02 and 0x01.
                        CmdParameters[0] = (byte)(resetGroup & 0xFF);
                        CmdParameters[1] = (byte)((resetGroup >> 8) & 0xFF);
                        CmdParameters[2] = (byte)(resetElement & 0xFF);
                        CmdParameters[3] = (byte)((resetElement >> 8) & 0xFF);
                        var res = this.SendCmd(device, CmdId, CmdParameters, device.BusAddr, out ResponseData);
                        if (EE31Result.ACK == res)
                            return; // we're done
                    }
                    #region catch
                    catch (Exception exc)
                    {
                        if (this.DiagnosticOutputsLevel > 0)
                            this.DiagnosticMsg("factoryreset", "Exception: " + exc.Message);
                    }
                    #endregion
                }
            }
            throw new CommProtException(this, "exception.factoryreset.unsupported");
        }

        protected override bool canFactoryReset(Device device)
        {
            return false; // reseting all parameters is very difficult and VERY dangerous (even on devices supporting it), so we prevent it for now In the future might be reactivated.
        }

        /// <summary>
        /// Sends command 98 with no parameters. On ACK, it reads a 16-bit startup delay from
        /// response bytes 1 and 2, in the byte order the device reports for this command, and
        /// blocks the calling thread for that value times 100 ms. Example: 30 waits 3 seconds.
        /// Every other outcome throws the unsupported exception, except for a device that is not a
        /// DeviceEE31, which returns silently.
        /// </summary>
        protected override void reboot(Device device)
        {
            var CmdId = (byte)98;
            var deviceEE31 = device as DeviceEE31;
            if (null == deviceEE31)
                return;

            if (deviceEE31.IsCmdSupported(CmdId))
            {
                try
                {
                    byte[] ResponseData;
                    var res = this.SendCmd(device, CmdId, null, device.BusAddr, out ResponseData);
                    if (EE31Result.ACK == res)
                    {
                        // A reply shorter than three bytes skips the wait and still counts as
                        // success.
                        if (3 <= ResponseData.Length)
                        {
                            UInt16 TE = DataTypeConverter.ByteConverter.ToUInt16(ResponseData, 1, deviceEE31.IsReverseByteOrder(CmdId));
                            if (0 != TE) // Startup delay
                                System.Threading.Thread.Sleep((int)TE * 100); // wait a few seconds, until the device answers again
                        }
                        return;
                    }
                }
                #region catch
                catch (Exception exc)
                {
                    if (this.DiagnosticOutputsLevel > 0)
                        this.DiagnosticMsg("reboot", "Exception: " + exc.Message);
                }
                #endregion
            }
            throw new CommProtException(this, "exception.reboot.unsupported");
        }

        protected override bool canReboot(Device device)
        {
            return false; // rebooting the device from software is not supported by EE31, because device becomes unrecoverable
        }

        /// <summary>
        /// Reads a float from the first four response bytes and wraps it as a measured air-pressure
        /// value. It returns null for a device that is not a DeviceEE31, an unsupported command, a
        /// NAK, a short reply or a logged exception.
        /// </summary>
        protected override MeasValue getAirPressure(Device device)
        {
            var CmdId = (byte)94;
            var deviceEE31 = device as DeviceEE31;
            if (null == deviceEE31)
                return null;

            if (deviceEE31.IsCmdSupported(CmdId))
            {
                try
                {
                    byte[] responseData;
                    if (EE31Result.ACK == this.SendCmd(device, CmdId, null, device.BusAddr, out responseData)
                        && 4 <= responseData.Length)
                    {
                        float Value = DataTypeConverter.ByteConverter.ToFloat(responseData, 0, deviceEE31.IsReverseByteOrder(CmdId));
                        return new MeasValue(MVCode.Airpressure, MVOrigin.Measured, Value);
                    }
                }
                #region catch
                catch (Exception exc)
                {
                    if (this.DiagnosticOutputsLevel > 0)
                        this.DiagnosticMsg("getAirPressure", "Exception: " + exc.Message);
                }
                #endregion
            }
            return null;
        }

        /// <summary>
        /// EnsureMVCode runs before any bytes are built. The value is sent as a float. Exceptions
        /// from SendCmd are logged and rethrown, and the reply is judged by
        /// CheckForUnsupportedCmdResponse. An unsupported command sends nothing.
        /// </summary>
        protected override void setAirPressure(Device device, MeasValue value)
        {
            var CmdId = (byte)93;
            var deviceEE31 = device as DeviceEE31;
            if (null == deviceEE31)
                return;

            if (deviceEE31.IsCmdSupported(CmdId))
            {
                value.EnsureMVCode(MVCode.Airpressure);
                byte[] responseData;
                var CmdParameters = new List<byte>();
                DataTypeConverter.ByteConverter.AppendToList((float)value.Value, CmdParameters);
                EE31Result res = EE31Result.Invalid;

                try
                {
                    res = this.SendCmd(device, CmdId, CmdParameters.ToArray(), device.BusAddr, out responseData);
                }
                catch (Exception exc)
                {
                    if (this.DiagnosticOutputsLevel > 0)
                        this.DiagnosticMsg("setAirPressure", "Exception: " + exc.Message);
                    throw;
                }
                this.CheckForUnsupportedCmdResponse(device, CmdId, res, responseData);
            }
        }

        /// <summary>
        /// Sends command 235 with a fixed ten-byte block whose first byte is 0 and reads the
        /// behavior byte from response byte 1. The setter sends the same block with first byte 1,
        /// followed by the value. Returns false only for a device that is not a DeviceEE31.
        /// Otherwise it returns true, with behavior left at 0 unless an ACK arrives.
        /// </summary>
        protected override bool getAutoAdjustmentBehavior(Device device, out byte behavior)
        {
            behavior = 0;
            var deviceEE31 = device as DeviceEE31;
            if (null == deviceEE31)
                return false;

            byte CmdId;
            byte[] CmdParameters = null;
            byte[] responseData = null;
            var res = EE31Result.Invalid;

            CmdId = 235;
            if (deviceEE31.IsCmdSupported(CmdId))
            {
                #region parameters
                CmdParameters = new byte[10];
                CmdParameters[0] = (byte)0; // OP
                CmdParameters[1] = (byte)5; // PH
                CmdParameters[2] = 0x00;
                CmdParameters[3] = (byte)11; // MV
                CmdParameters[4] = 0x00;
                CmdParameters[5] = 0x00;
                CmdParameters[6] = 0x00;
                CmdParameters[7] = (byte)5; // PH1
                CmdParameters[8] = 0x00;
                CmdParameters[9] = 0x00;
                #endregion
                #region send command
                try
                {
                    res = this.SendCmd(device, CmdId, CmdParameters, device.BusAddr, out responseData);
                }
                catch (Exception exc)
                {
                    if (this.DiagnosticOutputsLevel > 0)
                        this.DiagnosticMsg("getAutoAdjustmentBehavior", "Exception: " + exc.Message);
                }
                #endregion
                if (EE31Result.ACK == res)
                {
                    // An ACK shorter than two bytes is reported as invalid data instead of being
                    // indexed.
                    if (2 > responseData.Length)
                        throw new CommProtException(this, "exception.invalid.data.received", CmdId, responseData);
                    behavior = responseData[1]; // oh well, calling this 'shutDownPoint' in Java gui
                }
            }
            return true;
        }

        /// <summary>
        /// Sends command 235 with the getter's block, but with first byte 1, and appends the
        /// behavior byte as an eleventh parameter. A SendCmd exception is logged but not rethrown;
        /// res then stays Invalid, so the NAK exception below is raised with null response data.
        /// </summary>
        protected override void setAutoAdjustmentBehavior(Device device, byte behavior)
        {
            var deviceEE31 = device as DeviceEE31;
            if (null == deviceEE31)
                return;

            byte CmdId;
            byte[] CmdParameters = null;
            byte[] responseData = null;
            EE31Result res = EE31Result.Invalid;

            CmdId = 235;
            if (deviceEE31.IsCmdSupported(CmdId))
            {
                #region parameters
                IList<byte> cmdparams = null;
                cmdparams = new List<byte>();
                cmdparams.Add((byte)0x01); // OP
                cmdparams.Add((byte)0x05); // PH
                cmdparams.Add((byte)0x00);
                cmdparams.Add((byte)0x0B); // MV
                cmdparams.Add((byte)0x00);
                cmdparams.Add((byte)0x00);
                cmdparams.Add((byte)0x00);
                cmdparams.Add((byte)0x05); // PH1
                cmdparams.Add((byte)0x00);
                cmdparams.Add((byte)0x00);
                cmdparams.Add(behavior);
                CmdParameters = ((List<byte>)cmdparams).ToArray();
                #endregion
                #region send command
                try
                {
                    res = this.SendCmd(device, CmdId, CmdParameters, device.BusAddr, out responseData);
                }
                catch (Exception exc)
                {
                    if (this.DiagnosticOutputsLevel > 0)
                        this.DiagnosticMsg("setAutoAdjustmentBehavior", "Exception: " + exc.Message);
                }
                #endregion
                if (EE31Result.ACK != res)
                {
                    throw new CommProtException(this, "exception.NAK.received", CmdId, responseData);
                }
            }
        }

        /// <summary>
        /// Reads a 16-bit cycle time from the first two response bytes in the device's byte order
        /// for this command. The setter fills the same field from TotalMinutes. Returns null when
        /// the command is unsupported, on a NAK or short reply, or after a logged exception.
        /// </summary>
        protected override TimeSpanObj getAutoAdjustmentCycleTime(Device device)
        {
            var CmdId = (byte)139;
            var deviceEE31 = device as DeviceEE31;
            if (null == deviceEE31)
                return null;

            if (deviceEE31.IsCmdSupported(CmdId))
            {
                try
                {
                    byte[] responseData;
                    if (EE31Result.ACK == this.SendCmd(device, CmdId, null, device.BusAddr, out responseData)
                        && 2 <= responseData.Length)
                    {
                        UInt16 CT = DataTypeConverter.ByteConverter.ToUInt16(responseData, 0,
                            deviceEE31.IsReverseByteOrder(CmdId));
                        return new TimeSpanObj(0, 0, CT, 0);
                    }
                }
                #region catch
                catch (Exception exc)
                {
                    if (this.DiagnosticOutputsLevel > 0)
                        this.DiagnosticMsg("getAutoAdjustmentCycleTime", "Exception: " + exc.Message);
                }
                #endregion
            }
            return null;
        }

        /// <summary>
        /// A null TimeSpanObj, or one without a value, sends nothing.
        /// </summary>
        protected override void setAutoAdjustmentCycleTime(Device device, TimeSpanObj value)
        {
            if (null == value || !value.Value.HasValue)
                return;
            var timespan = value.Value.Value;
            var CmdId = (byte)138;
            var deviceEE31 = device as DeviceEE31;
            if (null == deviceEE31)
                return;
            if (deviceEE31.IsCmdSupported(CmdId))
            {
                byte[] responseData;
                var CmdParameters = new List<byte>();
                // Minutes are truncated to a whole number. Example: 90 minutes 30 seconds sends
                // 90.
                UInt16 CT = (UInt16)timespan.TotalMinutes;
                DataTypeConverter.ByteConverter.AppendToList((UInt16)CT, CmdParameters);
                EE31Result res = EE31Result.Invalid;
                try
                {
                    // Exceptions are logged and rethrown, and the reply is checked afterwards by
                    // CheckForUnsupportedCmdResponse.
                    res = this.SendCmd(device, CmdId, CmdParameters.ToArray(), device.BusAddr, out responseData);
                }
                catch (Exception exc)
                {
                    if (this.DiagnosticOutputsLevel > 0)
                        this.DiagnosticMsg("setAutoAdjustmentCycleTime", "Exception: " + exc.Message);
                    throw;
                }
                this.CheckForUnsupportedCmdResponse(device, CmdId, res, responseData);
            }
        }

        /// <summary>
        /// Reads a 16-bit hold time from the first two response bytes. The setter fills the same
        /// field from TotalSeconds. Unavailability and exceptions give null, as in the cycle-time
        /// getter.
        /// </summary>
        protected override TimeSpanObj getOutputFreezeTime(Device device)
        {
            var CmdId = (byte)143;
            var deviceEE31 = device as DeviceEE31;
            if (null == deviceEE31)
                return null;

            if (deviceEE31.IsCmdSupported(CmdId))
            {
                try
                {
                    byte[] responseData;
                    if (EE31Result.ACK == this.SendCmd(device, CmdId, null, device.BusAddr, out responseData)
                        && 2 <= responseData.Length)
                    {
                        UInt16 HT = DataTypeConverter.ByteConverter.ToUInt16(responseData, 0,
                            deviceEE31.IsReverseByteOrder(CmdId));
                        return new TimeSpanObj(0, 0, 0, HT);
                    }
                }
                #region catch
                catch (Exception exc)
                {
                    if (this.DiagnosticOutputsLevel > 0)
                        this.DiagnosticMsg("getOutputFreezeTime", "Exception: " + exc.Message);
                }
                #endregion
            }
            return null;
        }

        /// <summary>
        /// Same null handling and error reporting as setAutoAdjustmentCycleTime, but for the output
        /// freeze time.
        /// </summary>
        protected override void setOutputFreezeTime(Device device, TimeSpanObj value)
        {
            if (null == value || !value.Value.HasValue)
                return;
            var timespan = value.Value.Value;
            var CmdId = (byte)142;
            var deviceEE31 = device as DeviceEE31;
            if (null == deviceEE31)
                return;
            if (deviceEE31.IsCmdSupported(CmdId))
            {
                byte[] responseData;
                var CmdParameters = new List<byte>();
                // Seconds are truncated to a whole number. Example: 2.9 seconds sends 2.
                UInt16 HT = (UInt16)timespan.TotalSeconds;
                DataTypeConverter.ByteConverter.AppendToList((UInt16)HT, CmdParameters);
                EE31Result res = EE31Result.Invalid;
                try
                {
                    res = this.SendCmd(device, CmdId, CmdParameters.ToArray(), device.BusAddr, out responseData);
                }
                catch (Exception exc)
                {
                    if (this.DiagnosticOutputsLevel > 0)
                        this.DiagnosticMsg("setOutputFreezeTime", "Exception: " + exc.Message);
                    throw;
                }
                this.CheckForUnsupportedCmdResponse(device, CmdId, res, responseData);
            }
        }
    }
}
