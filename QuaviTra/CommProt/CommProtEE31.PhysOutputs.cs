/*
 * Reads the physical outputs (analog, relay and pulse) of EE31-protocol devices and writes changed
 * outputs back. Each port is read separately. A 0x2D query returns the full port configuration
 * when the device supports it. Otherwise 0xA1 and 0xA3 supply the hardware and measurement ranges,
 * and relays on early firmware come from 0x69. Post-processing covers devices without 0x2D and
 * 0xA1 by reading two-channel data with 0x55 and 0x57, then reads constant-output overrides with
 * 0xE7. Commands that NAK on port 1 are flagged unsupported on the DeviceEE31, which steers later
 * calls to the fallback commands. setPhysicalOutput spreads unit-system and output-type changes to
 * sharing outputs before it writes the changed output.
 */
namespace QuaviTra.CommProt
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using QuaviTra.DataTypeConverter;
    using QuaviTra.Measurement;

    public partial class CommProtEE31 : ACommProtBase
    {
        /// <summary>
        /// Adds analog outputs for EE31 devices that answer neither 0x2D nor 0xA1, then reads the
        /// constant-output override of every analog output in the list, including outputs that were
        /// already in it. outputCnt is the number of outputs the XML description declares, and
        /// output indices are 1-based. A NAK or too-short reply to 0x55 or 0x57 throws
        /// CommProtException. A NAK to 0xE7 only flags that command unsupported.
        /// </summary>
        protected override void getPhysicalOutputs_PostProcessing(
            Device device,
            int outputCnt,
            IList<PhysOutput> outputs)
        {
            // special handling for EE31 devices which do not support Cmd=0x2d/0xa1
            DeviceEE31 ee31 = device as DeviceEE31;
            // Non-EE31 devices get no post-processing at all, and that includes the 0xE7 read at
            // the end.
            if (ee31 == null)
            {
                return;
            }

            // Both checks must fail for this block to run. Ports of devices supporting either
            // command are read in getPhysicalOutputs_AnalogOutput, which uses these commands.
            if (!ee31.IsCmdSupported(0x2D)
                && !ee31.IsCmdSupported(0xA1))
            {
                // check, if there is at least one analog output, if not, skip this special operation.
                int outIndex = 1;
                // hwPortId keeps the hardware port of the last output looked up. After the loop it
                // therefore belongs to the first analog output found, or to the last output if
                // none is analog. The one-output branch further down relies on this value.
                int hwPortId = 1;
                string settingValue;
                // Scans 1-based output indices for the first one whose XML setting is "Analog".
                // Example: outputCnt 3 with outputs typed relay, analog, analog stops with
                // outIndex 2. With no analog output the loop ends at outIndex outputCnt + 1, and
                // with outputCnt 0 it does not run at all.
                for (; outIndex <= outputCnt; outIndex++)
                {
                    // Fills hwPortId and settingValue for the given 1-based output index.
                    this.getPhysicalOutputTypeFromXml(
                            device,
                            outIndex,
                            out hwPortId,
                            out settingValue);
                    // The comparison ignores case, so "analog" or "ANALOG" also match.
                    if (settingValue.Equals("Analog", StringComparison.InvariantCultureIgnoreCase))
                    {
                        break;
                    }
                }

                // True only when the scan broke on an analog output. Otherwise no command is sent
                // to the device in this block.
                if (outIndex <= outputCnt)
                {
                    // get the hardware combined outputs with Cmd = 0x55
                    byte cmd = 0x55;
                    byte[] recData;
                    // 0x55 is sent with no payload. Its reply describes both hardware channels at
                    // once, so it is read once however many analog outputs exist.
                    if (EE31Result.ACK
                        != this.SendCmd(device, cmd, null, device.BusAddr, out recData))
                    {
                        throw new CommProtException(this, "exception.NAK.received", cmd, recData);
                    }

                    // Reply layout: bytes 0 and 1 are the EE31 physical types of channel 1 and
                    // channel 2. Four 4-byte floats at offsets 2, 6, 10 and 14 follow, giving the
                    // low and high limits of channel 1 and then of channel 2, for 18 bytes in all.
                    if (recData.Length < 18)
                    {
                        throw new CommProtException(this, "exception.invalid.data.received", cmd, recData);
                    }

                    // interpret the hardware combined outputs
                    PhysOutputType physType1 = EE31PhysTypeToPhysType(recData[ 0]);
                    PhysOutputType physType2 = EE31PhysTypeToPhysType(recData[ 1]);
                    // The byte order of each float depends on the device's setting for the command
                    // in cmd. cmd must therefore still hold 0x55 here, and it is reassigned only
                    // after all four floats are read.
                    float physLow1 = ByteConverter.ToFloat(recData, 2, ee31.IsReverseByteOrder(cmd));
                    float physUp1 = ByteConverter.ToFloat(recData, 6, ee31.IsReverseByteOrder(cmd));
                    float physLow2 = ByteConverter.ToFloat(recData, 10, ee31.IsReverseByteOrder(cmd));
                    float physUp2 = ByteConverter.ToFloat(recData, 14, ee31.IsReverseByteOrder(cmd));

                    // get the measurement value outputs
                    cmd = 0x57;
                    // The 0x57 reply uses the same 18-byte layout as 0x55. Here bytes 0 and 1 are
                    // EE31 measurement value indices, and the floats are the measurement value
                    // ranges of channel 1 and channel 2.
                    if (EE31Result.ACK
                        != this.SendCmd(device, cmd, null, device.BusAddr, out recData))
                    {
                        throw new CommProtException(this, "exception.NAK.received", cmd, recData);
                    }

                    if (recData.Length < 18)
                    {
                        throw new CommProtException(this, "exception.invalid.data.received", cmd, recData);
                    }

                    // interpret the measurement value outputs
                    int EE31MVIndex1 = recData[0];
                    int EE31MVIndex2 = recData[1];
                    // These floats use the byte-order setting of 0x57, not 0x55, because cmd was
                    // reassigned above.
                    float mvLow1 = ByteConverter.ToFloat(recData, 2, ee31.IsReverseByteOrder(cmd));
                    float mvUp1 = ByteConverter.ToFloat(recData, 6, ee31.IsReverseByteOrder(cmd));
                    float mvLow2 = ByteConverter.ToFloat(recData, 10, ee31.IsReverseByteOrder(cmd));
                    float mvUp2 = ByteConverter.ToFloat(recData, 14, ee31.IsReverseByteOrder(cmd));

                    // add analog ports
                    AnalogOutput ao;
                    // The first analog output found gets channel 1's type, MV index and ranges,
                    // whatever its output index is.
                    ao = new AnalogOutput(
                            device,
                            physType1,
                            outIndex,
                            EE31MVIndexToMVCode(device, EE31MVIndex1),
                            1,
                            new MinMax<double>(
                                    physLow1,
                                    physUp1),
                            new MinMax<double>(
                                    mvLow1,
                                    mvUp1));
                    // With fewer than two declared outputs, the values of both hardware channels
                    // are still kept on the one output through DummyOutputForTwoOutputCommand. If
                    // that output sits on hardware port 2, ao is rebuilt from channel 2's data and
                    // the channel-1 object built above becomes its dummy. Otherwise ao keeps
                    // channel 1's data and a new channel-2 object becomes its dummy. Both objects
                    // carry outIndex as their port id.
                    if (outputCnt < 2)
                    {
                        // if there is one analog output, add a dummy second output.
                        if (2 == hwPortId)
                        {
                            // device has output 2 as the only analog output:
                            ao = new AnalogOutput(
                                    device,
                                    physType2,
                                    outIndex,
                                    EE31MVIndexToMVCode(device, EE31MVIndex2),
                                    1,
                                    new MinMax<double>(
                                            physLow2,
                                            physUp2),
                                    new MinMax<double>(
                                            mvLow2,
                                            mvUp2))
                            {
                                DummyOutputForTwoOutputCommand = ao
                            };
                        }
                        else
                        {
                            // device has output1 as the only analog output:
                            AnalogOutput ao2 = new AnalogOutput(
                                    device,
                                    physType2,
                                    outIndex,
                                    EE31MVIndexToMVCode(device, EE31MVIndex2),
                                    1,
                                    new MinMax<double>(
                                            physLow2,
                                            physUp2),
                                    new MinMax<double>(
                                            mvLow2,
                                            mvUp2));

                            // Only the dummy link is set here; the channel-2 object itself is
                            // never added to outputs.
                            ao.DummyOutputForTwoOutputCommand = ao2;
                        }
                    }

                    // An MV index that maps to MVCode.unknown yields no output, so such a channel
                    // is left out of the list.
                    if (null != ao && ao.Code != MVCode.unknown)
                    {
                        // special for EE877, hardware is different to command
                        if (ee31.UseMVCodeInsteadOfEE31Index)
                        {
                            // Clearing ShareSIUSSetting keeps this output out of the unit-system
                            // propagation in setPhysicalOutput. A unit change on another output
                            // will not convert it, and a unit change on this output will not be
                            // pushed to the others.
                            ao.ShareSIUSSetting = false;
                        }

                        outputs.Add(ao);
                    }

                    // Only the output right after the first analog one is considered for the
                    // second hardware channel. Example: with outputCnt 2 and output 1 analog,
                    // output 2 is checked. If output 2 is analog on hardware port 2, it gets
                    // channel 2's data. If its hardware port is 1, it is built from channel 1's
                    // data instead.
                    if (outIndex + 1 <= outputCnt)
                    {
                        // Overwrites hwPortId and settingValue with the values of output outIndex
                        // + 1.
                        this.getPhysicalOutputTypeFromXml(
                                device,
                                outIndex + 1,
                                out hwPortId,
                                out settingValue);
                        if (settingValue.Equals("Analog", StringComparison.InvariantCultureIgnoreCase))
                        {
                            ao = new AnalogOutput(
                                    device,
                                    physType2,
                                    outIndex + 1,
                                    EE31MVIndexToMVCode(device, EE31MVIndex2),
                                    1,
                                    new MinMax<double>(
                                            physLow2,
                                            physUp2),
                                    new MinMax<double>(
                                            mvLow2,
                                            mvUp2));
                            // When the XML places this output on hardware port 1, the channel-2
                            // object built just above is discarded.
                            if (1 == hwPortId)
                            {
                                ao = new AnalogOutput(
                                        device,
                                        physType1,
                                        outIndex + 1,
                                        EE31MVIndexToMVCode(device, EE31MVIndex1),
                                        1,
                                        new MinMax<double>(
                                                physLow1,
                                                physUp1),
                                        new MinMax<double>(
                                                mvLow1,
                                                mvUp1));
                            }

                            if (null != ao && ao.Code != MVCode.unknown)
                            {
                                // HWPortId is set from the XML lookup for this second output only;
                                // the 0xE7 request below sends it as its port byte.
                                ao.HWPortId = hwPortId;

                                // special for EE877, hardware is different to command
                                if (ee31.UseMVCodeInsteadOfEE31Index)
                                {
                                    ao.ShareSIUSSetting = false;
                                }

                                // This second output is appended after the first, so the list
                                // keeps output-index order.
                                outputs.Add(ao);
                            }
                        }
                    }
                }
            }

            // Runs for every EE31 device, whichever branch above was taken. It covers every analog
            // output in the list, including outputs added by other methods, and skips non-analog
            // outputs.
            foreach (PhysOutput output in outputs)
            {
                AnalogOutput aout = output as AnalogOutput;
                // IsCmdSupported is checked again for each output, so it sees any
                // SetCmdUnsupported call made in an earlier iteration.
                if (null != aout && ee31.IsCmdSupported(0xE7))
                {
                    // get the configuration (constant mode) from the analog output
                    byte cmd = 0xE7;
                    byte[] recData;
                    // The request payload is the output's hardware port followed by a zero byte.
                    // For example, hardware port 2 sends { 2, 0 }.
                    byte[] sendData =
                            new byte[] { (byte)aout.HWPortId, 0 };
                    // A NAK is not treated as an error here. It flags 0xE7 unsupported on the
                    // device and leaves this output's constant-output fields untouched.
                    if (EE31Result.ACK
                        != this.SendCmd(device, cmd, sendData, device.BusAddr, out recData))
                    {
                        // an error occured, device does not support getting the configuration of the analog outputs:
                        ee31.SetCmdUnsupported(cmd);
                    }
                    else
                    {
                        // The reply needs 6 bytes: byte 1 is the assignment and bytes 2 to 5 hold
                        // the override value as a float. Byte 0 is not read.
                        if (recData.Length < 6)
                        {
                            throw new CommProtException(this, "exception.invalid.data.received", cmd, recData);
                        }

                        byte contrAssignment = recData[ 1];
                        // The float is widened to double before it is stored in the output.
                        double contrOutputValue = ByteConverter.ToFloat(
                                recData,
                                2,
                                ee31.IsReverseByteOrder(cmd));

                        // save the read-back values
                        aout.HasConstantPhysOutput = true;
                        // Both kinds of constant output are marked available once 0xE7 answers,
                        // even when no override is active.
                        aout.HasConstantMeasValOutput = true;
                        // Assignment 0 means no override is active, and contrOutputValue is
                        // ignored. Each stored constant is then set to the middle of its range.
                        // For example, a physical range of 4 to 20 gives 12, and a measurement
                        // range of 0 to 100 gives 50.
                        if (0 == contrAssignment)
                        {
                            // no constant override active
                            aout.IsConstantPhysOutputActive = false;
                            aout.IsConstantMeasValOutputActive = false;

                            // hot fix: original EE31 firmware does not return valid values:
                            aout.ConstantPhysOutputValue = aout.PhysRange.Min
                                + ((aout.PhysRange.Max - aout.PhysRange.Min) / 2.0);

                            // hot fix: original EE31 firmware does not return valid values:
                            aout.ConstantMeasValOutputValue = aout.MVRange.Min
                                + ((aout.MVRange.Max - aout.MVRange.Min) / 2.0);
                        }
                        else
                        {
                            MVCode ass;
                            // The value 255 stands for the output's own measurement value, so the
                            // output's Code is used in its place. Any other byte is cast directly
                            // to an MVCode value.
                            if (byte.MaxValue == contrAssignment)
                            {
                                ass = aout.Code;
                            }
                            else
                            {
                                ass = (MVCode)contrAssignment;
                            }

                            // The three channel physical-value codes select a constant physical
                            // output, and any other assignment selects a constant
                            // measurement-value output. Either way exactly one active flag ends up
                            // true, and only the matching constant value is replaced by
                            // contrOutputValue.
                            switch (ass)
                            {
                                case MVCode.EE31_AnalogOutput_Assignment_CH1_PhysicalValue: // = 0x9a
                                case MVCode.EE31_AnalogOutput_Assignment_CH2_PhysicalValue: // = 0xa0
                                case MVCode.EE31_AnalogOutput_Assignment_CH3_PhysicalValue: // = 0xad
                                    aout.IsConstantPhysOutputActive = true;
                                    aout.IsConstantMeasValOutputActive = false;
                                    aout.ConstantPhysOutputValue = contrOutputValue;
                                    break;

                                default:
                                    aout.IsConstantPhysOutputActive = false;
                                    aout.IsConstantMeasValOutputActive = true;
                                    aout.ConstantMeasValOutputValue = contrOutputValue;
                                    break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads one output port and appends at most one output to the list; portId is 1-based and
        /// hwPortId is the port byte sent to the device. 0x2D is tried first because it reports the
        /// whole port configuration together with its output mode. If 0x2D answers, the method
        /// returns after handling the reply. Otherwise 0xA1 supplies the physical type and hardware
        /// range, and 0xA3 the MV index and measurement range, for one analog output. On port 1 a
        /// NAK flags the commands unsupported; on any later port it throws CommProtException.
        /// </summary>
        protected override void getPhysicalOutputs_AnalogOutput(
            Device device,
            int portId,
            int hwPortId,
            IList<PhysOutput> outputs)
        {
            // Non-EE31 devices add nothing for this port.
            DeviceEE31 ee31 = device as DeviceEE31;
            if (ee31 == null)
            {
                return;
            }

            PhysOutputType physType = PhysOutputType.Current_mA; // arbitrary value, do not use with Cmd 0x2d, 0x2c
            int eeMVIndex = 255;  // arbitrary value outside of EE31MVIndex range for test purpose
            // The start values act as markers. The NaN floats, MV index 255, MVVariant -1 and
            // ErrorIndicationMode -2 stay in place for any field a reply omits. An error mode of
            // -2 means the mode byte was not received, which differs from the -1 assigned when a
            // received byte fails to cast.
            float curHardLow = float.NaN;
            float curHardUp = float.NaN;
            float pvLow = float.NaN;
            float pvUp = float.NaN;
            MVVariant mvVariant = (MVVariant)(-1);
            ErrorIndicationMode errIndMode = (ErrorIndicationMode)(-2);
            float errIndValue = float.NaN;
            if (ee31.IsCmdSupported(0x2D))
            {
                byte cmd = 0x2D;
                byte pos = (byte)0;
                byte[] recData;
                // The request payload is the single hardware-port byte.
                byte[] sendData =
                        new byte[] { (byte)hwPortId };
                // On port 1 a NAK flags both 0x2D and 0x2C unsupported, and execution continues
                // into the 0xA1/0xA3 fallback below. On any other port a NAK throws.
                if (EE31Result.ACK != this.SendCmd(device, cmd, sendData, device.BusAddr, out recData))
                {
                    if (1 == portId)
                    {
                        ee31.SetCmdUnsupported(0x2D);
                        ee31.SetCmdUnsupported(0x2C);
                    }
                    else
                    {
                        // an error occured, device does not support reading all outputs at once
                        throw new CommProtException(this, "exception.NAK.received", cmd, recData);
                    }
                }
                else
                {
                    // Only bytes 0 and 1 are required here. Each mode below checks its own minimum
                    // length before parsing.
                    if (recData.Length < 2)
                    {
                        throw new CommProtException(this, "exception.invalid.data.received", cmd, recData);
                    }

                    Cmd2c2d_OutputMode outputMode;
                    try
                    {
                        // Byte 1 holds the output mode. The catch falls back to Inactive, which
                        // the switch treats like any other unlisted mode.
                        outputMode = (Cmd2c2d_OutputMode)recData[ 1];
                    }
                    catch
                    {
                        outputMode = Cmd2c2d_OutputMode.Inactive;
                    }

                    switch (outputMode)
                    {
                        // Analog layout: byte 3 is the MV index, followed by floats at 4
                        // (measurement low), 8 (measurement high), 12 (hardware low) and 16
                        // (hardware high), so 20 bytes are required. Optional fields follow: byte
                        // 20 the MV variant, byte 21 the error mode, and a float at 22 the error
                        // value. Byte 2 is not read for analog outputs.
                        case Cmd2c2d_OutputMode.AnalogOutput_4_20mA:
                        case Cmd2c2d_OutputMode.AnalogOutput_0_20mA:
                            {
                                // analog output
                                if (recData.Length < 20)
                                {
                                    throw new CommProtException(this, "exception.invalid.data.received", cmd, recData);
                                }

                                // Chooses Current_4_20mA when the mode's underlying value is 0,
                                // and Current_mA otherwise.
                                physType = 0 == outputMode
                                    ? PhysOutputType.Current_4_20mA
                                    : PhysOutputType.Current_mA;
                                pos = 3;
                                eeMVIndex = recData[ (int)pos];
                                pos += 1;
                                pvLow = ByteConverter.ToFloat(
                                        recData, 
                                        (int)pos, 
                                        ee31.IsReverseByteOrder(cmd));
                                pos += 4;
                                pvUp = ByteConverter.ToFloat(
                                        recData,
                                        (int)pos,
                                        ee31.IsReverseByteOrder(cmd));
                                pos += 4;
                                curHardLow = ByteConverter.ToFloat(
                                        recData,
                                        (int)pos,
                                        ee31.IsReverseByteOrder(cmd));
                                pos += 4;
                                curHardUp = ByteConverter.ToFloat(
                                        recData,
                                        (int)pos,
                                        ee31.IsReverseByteOrder(cmd));
                                pos += 4;
                                // Each optional trailing field is read only if enough bytes
                                // remain, so a 20-byte reply keeps the start values for the MV
                                // variant and error mode. Example: a 22-byte reply yields the
                                // variant and the mode but no error value, because the value needs
                                // 26 bytes.
                                if (pos + 1 <= recData.Length)
                                {
                                    try
                                    {
                                        mvVariant = (MVVariant)recData[ (int)pos];
                                    }
                                    catch
                                    {
                                        mvVariant = MVVariant.RawCalibratedData;
                                    }

                                    pos += 1;
                                }

                                if (pos + 1 <= recData.Length)
                                {
                                    try
                                    {
                                        errIndMode = (ErrorIndicationMode)recData[ (int)pos];
                                    }
                                    catch
                                    {
                                        errIndMode = (ErrorIndicationMode)(-1);
                                    }

                                    pos += 1;
                                    // For analog outputs the error value is a 4-byte float, unlike
                                    // the single byte read for relay and pulse outputs.
                                    if (-2 != (int)errIndMode && pos + 4 <= recData.Length)
                                    {
                                        errIndValue = ByteConverter.ToFloat(
                                                recData,
                                                (int)pos,
                                                ee31.IsReverseByteOrder(cmd));
                                        pos += 4;
                                    }
                                }

                                // The hardware current range is passed before the measurement
                                // range, in the same order as the other analog constructors in
                                // this file.
                                AnalogOutput ao = new AnalogOutput(
                                        device,
                                        physType,
                                        portId,
                                        EE31MVIndexToMVCode(device, eeMVIndex),
                                        mvVariant,
                                        1,
                                        new MinMax<double>(
                                                curHardLow.ToDoubleWithFloatResolution(),
                                                curHardUp.ToDoubleWithFloatResolution()),
                                        new MinMax<double>(
                                                pvLow.ToDoubleWithFloatResolution(),
                                                pvUp.ToDoubleWithFloatResolution()),
                                        errIndMode,
                                        errIndValue.ToDoubleWithFloatResolution());

                                if (null != ao && ao.Code != MVCode.unknown)
                                {
                                    // special for EE877, hardware is different to command
                                    if (ee31.UseMVCodeInsteadOfEE31Index)
                                    {
                                        ao.ShareSIUSSetting = false;
                                    }

                                    // an error indication value at the lower hardware limit means "off"
                                    if (errIndMode == ErrorIndicationMode.Value
                                        && ao.ErrorIndicationOffIsMinValue
                                        && ao.ErrorIndicationValue == curHardLow)
                                    {
                                        ao.ErrorIndicationMode = ErrorIndicationMode.Off;
                                    }

                                    outputs.Add(ao);
                                }
                                break;
                            } // end case Cmd2c2d_OutputMode.AnalogOutput_*

                        // Relay hysteresis layout: the low nibble of byte 2 gives the normal state
                        // and byte 3 the MV index. Floats at 4 and 8 give the measurement range,
                        // at 12 the switch point and at 16 the hysteresis, so 20 bytes are
                        // required. Optional fields follow: byte 20 the MV variant, byte 21 the
                        // error mode and byte 22 the error value.
                        case Cmd2c2d_OutputMode.Relais_Hysteresis:
                            {
                                // relais output, simple limit switch
                                if (recData.Length < 20)
                                {
                                    throw new CommProtException(this, "exception.invalid.data.received", cmd, recData);
                                }

                                RelaisMode relaisMode = RelaisMode.SimpleLimitSwitch;
                                pos = 2;
                                // Only the low nibble counts. 0x01 or 0x21 mean open in the normal
                                // state, and any other nibble, such as 0x00 or 0x12, means closed.
                                RelaisNormalState normalState = ((recData[ (int)pos] & 0x0F) == 1)
                                    ? RelaisNormalState.OpenInNormalState
                                    : RelaisNormalState.ClosedInNormalState;
                                pos += 1;
                                eeMVIndex = recData[ (int)pos];
                                pos += 1;
                                pvLow = ByteConverter.ToFloat(
                                        recData, 
                                        (int)pos, 
                                        ee31.IsReverseByteOrder(cmd));
                                pos += 4;
                                pvUp = ByteConverter.ToFloat(
                                        recData, 
                                        (int)pos, 
                                        ee31.IsReverseByteOrder(cmd));
                                pos += 4;
                                float switchPoint1 = ByteConverter.ToFloat(
                                        recData, 
                                        (int)pos, 
                                        ee31.IsReverseByteOrder(cmd));
                                pos += 4;
                                float hysteresis1 = ByteConverter.ToFloat(
                                        recData, 
                                        (int)pos, 
                                        ee31.IsReverseByteOrder(cmd));
                                pos += 4;
                                if (pos + 1 <= recData.Length)
                                {
                                    try
                                    {
                                        mvVariant = (MVVariant)recData[ (int)pos];
                                    }
                                    catch
                                    {
                                        mvVariant = MVVariant.RawCalibratedData;
                                    }
                                    
                                    pos += 1;
                                }

                                if (pos + 1 <= recData.Length)
                                {
                                    try
                                    {
                                        errIndMode = (ErrorIndicationMode)recData[ (int)pos];
                                    }
                                    catch
                                    {
                                        errIndMode = (ErrorIndicationMode)(-1);
                                    }

                                    pos += 1;
                                    if (-2 != (int)errIndMode && (pos + 1 <= recData.Length))
                                    {
                                        // The error value is a single byte widened to float, so it
                                        // ranges from 0 to 255.
                                        errIndValue = recData[ (int)pos];
                                        pos += 1;
                                    }
                                }

                                // The MV range, switch point and hysteresis are set through the
                                // object initializer rather than the constructor.
                                RelaisOutput ro = new RelaisOutput(
                                        device,
                                        PhysOutputType.Relais_SimpleLimitSwitch,
                                        portId,
                                        EE31MVIndexToMVCode(device, eeMVIndex),
                                        mvVariant,
                                        1,
                                        normalState,
                                        relaisMode,
                                        errIndMode,
                                        errIndValue.ToDoubleWithFloatResolution()) 
                                {
                                    MVRange = new MinMax<double>(
                                            pvLow.ToDoubleWithFloatResolution(),
                                            pvUp.ToDoubleWithFloatResolution()),
                                    SwitchPoint1 = switchPoint1.ToDoubleWithFloatResolution(),
                                    Hysteresis1 = hysteresis1.ToDoubleWithFloatResolution()
                                };
                              
                                if (null != ro && ro.Code != MVCode.unknown)
                                {
                                    // special for EE877, hardware is different to command
                                    if (ee31.UseMVCodeInsteadOfEE31Index)
                                    {
                                        ro.ShareSIUSSetting = false;
                                    }

                                    outputs.Add(ro);
                                }
                                break;
                            }

                        // The window layout extends the hysteresis layout with a second switch
                        // point at 20 and a second hysteresis at 24, so 28 bytes are required. The
                        // optional MV variant, error mode and error value move to bytes 28, 29 and
                        // 30.
                        case Cmd2c2d_OutputMode.Relais_Window:
                            {
                                // relais output, limit switch for in-window or out-of-window
                                if (recData.Length < 28)
                                {
                                    throw new CommProtException(this, "exception.invalid.data.received", cmd, recData);
                                }

                                RelaisMode relaisMode = RelaisMode.InWindow;
                                pos = 2;
                                RelaisNormalState normalState = ((recData[ (int)pos] & 0x0F) == 1)
                                    ? RelaisNormalState.OpenInNormalState
                                    : RelaisNormalState.ClosedInNormalState;
                                pos += 1;
                                eeMVIndex = recData[ (int)pos];
                                pos += 1;
                                pvLow = ByteConverter.ToFloat(
                                        recData, 
                                        (int)pos, 
                                        ee31.IsReverseByteOrder(cmd));
                                pos += 4;
                                pvUp = ByteConverter.ToFloat(
                                        recData, 
                                        (int)pos,
                                        ee31.IsReverseByteOrder(cmd));
                                pos += 4;
                                float switchPoint1 = ByteConverter.ToFloat(
                                        recData,
                                        (int)pos,
                                        ee31.IsReverseByteOrder(cmd));
                                pos += 4;
                                float hysteresis1 = ByteConverter.ToFloat(
                                        recData, 
                                        (int)pos, 
                                        ee31.IsReverseByteOrder(cmd));
                                pos += 4;
                                float switchPoint2 = ByteConverter.ToFloat(
                                        recData, 
                                        (int)pos, 
                                        ee31.IsReverseByteOrder(cmd));
                                pos += 4;
                                float hysteresis2 = ByteConverter.ToFloat(
                                        recData, 
                                        (int)pos, 
                                        ee31.IsReverseByteOrder(cmd));
                                pos += 4;
                                if (pos + 1 <= recData.Length)
                                {
                                    try
                                    {
                                        mvVariant = (MVVariant)recData[ (int)pos];
                                    }
                                    catch
                                    {
                                        mvVariant = MVVariant.RawCalibratedData;
                                    }

                                    pos += 1;
                                }

                                if (pos + 1 <= recData.Length)
                                {
                                    try
                                    {
                                        errIndMode = (ErrorIndicationMode)recData[ (int)pos];
                                    }
                                    catch
                                    {
                                        errIndMode = (ErrorIndicationMode)(-1);
                                    }

                                    pos += 1;
                                    if (-2 != (int)errIndMode && pos + 1 <= recData.Length)
                                    {
                                        errIndValue = recData[ (int)pos];
                                        pos += 1;
                                    }
                                }

                                // Built like the hysteresis relay, with the second switch point
                                // and second hysteresis added in the initializer.
                                RelaisOutput ro = new RelaisOutput(
                                        device,
                                        PhysOutputType.Relais_SimpleLimitSwitch,
                                        portId,
                                        EE31MVIndexToMVCode(device, eeMVIndex),
                                        mvVariant,
                                        1,
                                        normalState,
                                        relaisMode,
                                        errIndMode,
                                        errIndValue.ToDoubleWithFloatResolution()) 
                                {
                                    MVRange = new MinMax<double>(
                                            pvLow.ToDoubleWithFloatResolution(),
                                            pvUp.ToDoubleWithFloatResolution()),
                                    SwitchPoint1 = switchPoint1.ToDoubleWithFloatResolution(),
                                    Hysteresis1 = hysteresis1.ToDoubleWithFloatResolution(),
                                    SwitchPoint2 = switchPoint2.ToDoubleWithFloatResolution(),
                                    Hysteresis2 = hysteresis2.ToDoubleWithFloatResolution()
                                };

                                if (null != ro && ro.Code != MVCode.unknown)
                                {
                                    // special for EE877, hardware is different to command
                                    if (ee31.UseMVCodeInsteadOfEE31Index)
                                    {
                                        ro.ShareSIUSSetting = false;
                                    }

                                    outputs.Add(ro);
                                }
                                break;
                            }

                        // An error-indication relay needs only 3 bytes: byte 2 is the normal
                        // state, with an optional error mode at byte 3 and error value at byte 4.
                        // No MV index or ranges are read.
                        case Cmd2c2d_OutputMode.Relais_ErrorIndication:
                            {
                                // relais output, error indication
                                if (recData.Length < 3)
                                {
                                    throw new CommProtException(this, "exception.invalid.data.received", cmd, recData);
                                }

                                RelaisMode relaisMode = RelaisMode.ErrorIndicationOutput;
                                pos = 2;
                                RelaisNormalState normalState = ((recData[ (int)pos] & 0x0F) == 1)
                                    ? RelaisNormalState.OpenInNormalState
                                    : RelaisNormalState.ClosedInNormalState;
                                pos += 1;
                                if (pos + 1 <= recData.Length)
                                {
                                    try
                                    {
                                        errIndMode = (ErrorIndicationMode)recData[ (int)pos];
                                    }
                                    catch
                                    {
                                        errIndMode = (ErrorIndicationMode)(-1);
                                    }

                                    pos += 1;
                                    if (-2 != (int)errIndMode && (pos + 1 <= recData.Length))
                                    {
                                        errIndValue = recData[ (int)pos];
                                        pos += 1;
                                    }
                                }

                                // This relay gets MVCode.unknown and MVVariant -1. Unlike the
                                // other modes, it is added to the list despite the unknown code.
                                RelaisOutput ro = new RelaisOutput(
                                        device,
                                        PhysOutputType.Relais_SimpleLimitSwitch,
                                        portId,
                                        MVCode.unknown,
                                        (MVVariant)(-1),
                                        1,
                                        normalState,
                                        relaisMode,
                                        errIndMode,
                                        errIndValue.ToDoubleWithFloatResolution());

                                if (null != ro)
                                {
                                    // special for EE877, hardware is different to command
                                    if (ee31.UseMVCodeInsteadOfEE31Index)
                                    {
                                        ro.ShareSIUSSetting = false;
                                    }

                                    outputs.Add(ro);
                                }
                                break;
                            }

                        // The pulse layout matches the hysteresis relay, except that the floats at
                        // 12 and 16 are the pulse width and pulse weight. 20 bytes are required,
                        // with the optional MV variant, error mode and error value at bytes 20, 21
                        // and 22.
                        case Cmd2c2d_OutputMode.Pulse:
                            {
                                // pulse output
                                if (recData.Length < 20)
                                {
                                    throw new CommProtException(this, "exception.invalid.data.received", cmd, recData);
                                }

                                pos = 2;
                                RelaisNormalState normalState = ((recData[ (int)pos] & 0x0F) == 1)
                                    ? RelaisNormalState.OpenInNormalState
                                    : RelaisNormalState.ClosedInNormalState;
                                pos += 1;
                                eeMVIndex = recData[ (int)pos];
                                pos += 1;
                                pvLow = ByteConverter.ToFloat(
                                        recData, 
                                        (int)pos, 
                                        ee31.IsReverseByteOrder(cmd));
                                pos += 4;
                                pvUp = ByteConverter.ToFloat(
                                        recData,
                                        (int)pos,
                                        ee31.IsReverseByteOrder(cmd));
                                pos += 4;
                                float pulseWidth = ByteConverter.ToFloat(
                                        recData,
                                        (int)pos,
                                        ee31.IsReverseByteOrder(cmd));
                                pos += 4;
                                float pulseWeight = ByteConverter.ToFloat(
                                        recData,
                                        (int)pos,
                                        ee31.IsReverseByteOrder(cmd));
                                pos += 4;
                                if (pos + 1 <= recData.Length)
                                {
                                    try
                                    {
                                        mvVariant = (MVVariant)recData[ (int)pos];
                                    }
                                    catch
                                    {
                                        mvVariant = MVVariant.RawCalibratedData;
                                    }
                                    
                                    pos += 1;
                                }

                                if (pos + 1 <= recData.Length)
                                {
                                    try
                                    {
                                        errIndMode = (ErrorIndicationMode)recData[ (int)pos];
                                    }
                                    catch
                                    {
                                        errIndMode = (ErrorIndicationMode)(-1);
                                    }
                                    
                                    pos += 1;
                                    if (-2 != (int)errIndMode && (pos + 1 <= recData.Length))
                                    {
                                        errIndValue = recData[ (int)pos];
                                        pos += 1;
                                    }
                                }

                                PulseOutput po = new PulseOutput(
                                        device,
                                        PhysOutputType.Pulse,
                                        portId,
                                        EE31MVIndexToMVCode(device, eeMVIndex),
                                        mvVariant,
                                        1,
                                        normalState,
                                        errIndMode,
                                        errIndValue.ToDoubleWithFloatResolution()) 
                                {
                                    MVRange = new MinMax<double>(
                                            pvLow.ToDoubleWithFloatResolution(),
                                            pvUp.ToDoubleWithFloatResolution()),
                                    PulseWidth = pulseWidth.ToDoubleWithFloatResolution(),
                                    PulseWeight = pulseWeight.ToDoubleWithFloatResolution()
                                };

                                if (null != po && po.Code != MVCode.unknown)
                                {
                                    // special for EE877, hardware is different to command
                                    if (ee31.UseMVCodeInsteadOfEE31Index)
                                    {
                                        po.ShareSIUSSetting = false;
                                    }

                                    outputs.Add(po);
                                }
                                break;
                            }

                        default: // not possible, nothing to do
                            break;
                    }

                    // Any answered 0x2D ends the method here, even when no output was added. 0xA1
                    // and 0xA3 are therefore never tried for a port that 0x2D answered.
                    return;
                }
            } // end use 0x2d, 0x2c

            // Reached only when 0x2D is unsupported or was just flagged unsupported on port 1.
            if (ee31.IsCmdSupported(0xA1))
            {
                // get the mapping from the analog outputs
                byte cmd = 0xA1;
                byte[] recData;
                byte[] sendData =
                        new byte[] { (byte)hwPortId };
                if (EE31Result.ACK != this.SendCmd(device, cmd, sendData, device.BusAddr, out recData))
                {
                    // On port 1 a NAK flags both 0xA1 and 0xA3 unsupported on the device; on other
                    // ports it throws.
                    if (1 == portId)
                    {
                        ee31.SetCmdUnsupported(0xA1);
                        ee31.SetCmdUnsupported(0xA3); // use predecessor as fall back
                    }
                    else
                    {
                        // an error occured, device does not support getting the configuration of the analog outputs:
                        throw new CommProtException(this, "exception.NAK.received", cmd, recData);
                    }
                }
                else
                {
                    // Reply layout: byte 0 is the EE31 physical type, and floats at 1 and 5 are
                    // the hardware low and high limits, so 9 bytes are required.
                    if (recData.Length < 9)
                    {
                        throw new CommProtException(this, "exception.invalid.data.received", cmd, recData);
                    }

                    // overwrite the values with the data from Cmd 0xA1
                    physType = EE31PhysTypeToPhysType(recData[ 0]);
                    curHardLow = ByteConverter.ToFloat(
                            recData,
                            1,
                            ee31.IsReverseByteOrder(cmd));
                    curHardUp = ByteConverter.ToFloat(
                            recData,
                            5,
                            ee31.IsReverseByteOrder(cmd));
                }
            }

            // 0xA3 is tried whether or not 0xA1 answered. If 0xA1 supplied nothing, physType stays
            // Current_mA and the hardware limits stay NaN in the output built below.
            if (ee31.IsCmdSupported(0xA3))
            {
                byte cmd = 0xA3;
                byte[] recData;
                byte[] sendData =
                        new byte[] { (byte)hwPortId };
                if (EE31Result.ACK
                    != this.SendCmd(device, cmd, sendData, device.BusAddr, out recData))
                {
                    // an error occured, device supports none of the special PhysOutputs commands:
                    if (1 == portId)
                    {
                        ee31.SetCmdUnsupported(cmd);
                    }
                    else
                    {
                        // an error occured, device does not support getting the configuration of the analog outputs:
                        throw new CommProtException(this, "exception.NAK.received", cmd, recData);
                    }
                }
                else
                {
                    // Same 9-byte layout as 0xA1, except that byte 0 is the EE31 MV index and the
                    // floats are the measurement range.
                    if (recData.Length < 9)
                    {
                        throw new CommProtException(this, "exception.invalid.data.received", cmd, recData);
                    }

                    // overwrite the values with the data from Cmd 0xA3
                    eeMVIndex = recData[ 0];
                    pvLow = ByteConverter.ToFloat(
                            recData,
                            1,
                            ee31.IsReverseByteOrder(cmd));
                    pvUp = ByteConverter.ToFloat(
                            recData,
                            5,
                            ee31.IsReverseByteOrder(cmd));

                    // add the set outputs:
                    AnalogOutput ao = new AnalogOutput(
                            device,
                            physType,
                            portId,
                            EE31MVIndexToMVCode(device, eeMVIndex),
                            1,
                            new MinMax<double>(
                                    curHardLow,
                                    curHardUp),
                            new MinMax<double>(
                                    pvLow,
                                    pvUp));
                    // Only this branch adds an output in the fallback path. A port that answers
                    // 0xA1 but not 0xA3 therefore gets no output.
                    if (null != ao && ao.Code != MVCode.unknown)
                    {
                        // special for EE877, hardware is different to command
                        if (ee31.UseMVCodeInsteadOfEE31Index)
                        {
                            ao.ShareSIUSSetting = false;
                        }

                        outputs.Add(ao);
                    }
                }
            }
        }

        /// <summary>
        /// Reads one relay port of early EE31 firmware with 0x69 and turns the reply, an MV index
        /// with a lower and an upper limit, into a simple limit switch. A NAK or a reply shorter
        /// than 11 bytes throws CommProtException.
        /// </summary>
        protected override void getPhysicalOutputs_RelaisOutput(
            Device device,
            int portId,
            int hwPortId,
            IList<PhysOutput> outputs)
        {
            // special for very early EE31 devices, implementing relais as 2-step analog outputs
            DeviceEE31 ee31 = device as DeviceEE31;
            if (ee31 == null)
            {
                return;
            }

            byte cmd = (byte)0x69;  //relais limit contacts
            byte[] recData;
            // Example: hardware port 1 sends 0, and hardware port 2 sends 1.
            byte[] sendData =
                    new byte[] { (byte)(hwPortId - 1) };    //for relais, this command returns a Zero-based index
            // 0x2D and 0x2C are flagged unsupported on the device only after 0x69 has answered,
            // because a NAK throws first.
            if (EE31Result.ACK != this.SendCmd(device, cmd, sendData, device.BusAddr, out recData))
            {
                throw new CommProtException(this, "exception.NAK.received", cmd, recData);
            }

            // device does not support reading all outputs at once
            ee31.SetCmdUnsupported(0x2D);
            ee31.SetCmdUnsupported(0x2C);
            // Reply layout: byte 1 is the MV index, and floats at 2 and 6 are the lower and upper
            // limits. Bytes 0 and 10 are not read.
            if (recData.Length < 11)
            {
                throw new CommProtException(this, "exception.invalid.data.received", cmd, recData);
            }

            // interpret the relais outputs
            int eeMVIndex = recData[ 1];
            float lowerLimit = ByteConverter.ToFloat(
                    recData,
                    2,
                    ee31.IsReverseByteOrder(0x69));
            // The upper limit becomes the switch point, and the gap down to the lower limit
            // becomes the hysteresis. For example, limits of 40 and 60 give a switch point of 60
            // and a hysteresis of 20.
            float upperLimit = ByteConverter.ToFloat(
                    recData, 
                    6, 
                    ee31.IsReverseByteOrder(0x69));

            // add the relais outputs
            RelaisOutput ro = new RelaisOutput(
                    device,
                    PhysOutputType.Relais_SimpleLimitSwitch,
                    portId,
                    EE31MVIndexToMVCode(device, eeMVIndex),
                    1,
                    null,
                    null) 
            {
                SwitchPoint1 = upperLimit.ToDoubleWithFloatResolution(),
                Hysteresis1 = (upperLimit - lowerLimit).ToDoubleWithFloatResolution()
            };

            // the early firmware does not support these settings, hide them
            RelaisOutputCapabilities roc
                = ro.Capabilities as RelaisOutputCapabilities;
            // When Capabilities is not a RelaisOutputCapabilities, nothing is hidden.
            // HysteresisInPercent is cleared to match the absolute difference stored as
            // Hysteresis1 above.
            if (null != roc)
            {
                roc.ShowMVRange = false;
                roc.ShowRelaisMode = false;
                roc.ShowRelaisNormalState = false;
                roc.HysteresisInPercent = false;
            }

            // The relay is added even when its MV index maps to MVCode.unknown, unlike the outputs
            // built from 0x2D.
            outputs.Add(ro);
        }

        protected override void getPhysicalOutputs_PulseOutput(
            Device device,
            int portId,
            int hwPortId,
            IList<PhysOutput> outputs)
        {
        }

        /// <summary>
        /// Writes one changed output to the device and returns true only when the change switched
        /// the device's SI/US unit system. The old state is the stored output at index PortId - 1
        /// of device.PhysicalOutputs, so port ids must be 1-based and match list positions. The
        /// steps run in order: first the unit-system change, which converts and rewrites sharing
        /// outputs, then the shared output-type change, then the output itself and its combined
        /// output. Cache invalidation and an error-list refresh come last.
        /// </summary>
        protected override bool setPhysicalOutput(
            Device device,
            PhysOutput output)
        {
            // A missing or empty list returns false before any connection is made.
            if (device.PhysicalOutputs == null
                || device.PhysicalOutputs.Count() == 0)
            {
                return false; // no changes applied
            }

            this.EnsureConnection(device.Port);

            // Example: PortId 1 is compared with device.PhysicalOutputs[0].
            int outIx = output.PortId - 1;
            bool siChange = false;

            // first look for unit change
            // Changes of physical unit apply to all
            // PhysOutputs sharing the same unit!
            PhysOutput poOld = device.PhysicalOutputs[ outIx];
            AnalogOutput analogOut = output as AnalogOutput;
            AnalogOutput analogOutCombined = null;
            // The old and new combined outputs are captured before anything is written, so the
            // combined output can be compared with its stored predecessor at the end.
            AnalogOutput poAnalogOut = poOld as AnalogOutput;
            AnalogOutput poCombinedAnalog = null;
            if (null != analogOut)
            {
                analogOutCombined = analogOut.CombinedOutput as AnalogOutput;
            }

            if (null != poAnalogOut)
            {
                poCombinedAnalog = poAnalogOut.CombinedOutput as AnalogOutput;
            }

            // The unit setting is switched only when the new code belongs to a different unit
            // system than the old code and is not unit-neutral. A change to a neutral code never
            // rewrites the SI/US setting.
            if (MVEnumerator.IsDifferentUnitSystem(output.Code, poOld.Code)
                && !MVEnumerator.IsUnitSystemNeutral(output.Code))
            {
                // Neutral codes are excluded above, so this picks SI for SI codes and US for the
                // rest.
                SIUSUnit unitNew = MVEnumerator.IsUnitSystemSIorNeutral(output.Code)
                    ? SIUSUnit.SI
                    : SIUSUnit.US;

                // change unit
                this.WriteSettingSIUS(
                        device,
                        unitNew);
                siChange = true;
                // Propagation covers every other output with ShareSIUSSetting set. Each one is
                // converted in memory and written with no old state to compare against, and its
                // combined output is written as well. Outputs with ShareSIUSSetting cleared, such
                // as those flagged through UseMVCodeInsteadOfEE31Index, are left unconverted.
                if (output.ShareSIUSSetting)
                {
                    // also the other PhysOutput units need to be changed
                    foreach (PhysOutput poToChg in device.PhysicalOutputs)
                    {
                        if (poToChg.PortId != output.PortId
                            && poToChg.ShareSIUSSetting)
                        {
                            // simulate changing the other menu units
                            poToChg.ConvertTo(unitNew);

                            this.setPhysicalOutput_Internal(device, poToChg, null);

                            PhysOutput poToChgAdd = poToChg as AnalogOutput;
                            if (poToChgAdd != null)
                            {
                                AnalogOutput ao = (AnalogOutput)poToChgAdd;
                                if (ao.CombinedOutput != null)
                                {
                                    this.setPhysicalOutput_Internal(device, ao.CombinedOutput, null);
                                }
                            }
                        }
                    }
                }

                // The SI/US setting is read back from the device only after all dependent outputs
                // have been written.
                this.ReadSettingSIUS(device);

                // updated SI unit context, invalidate all menu cache items
                // dependent on the SIUS context
                this.InvalidatePhysOutputCaches(device);
            }

            // if SharePhysOutputType is enabled for AnalogOutput, apply change to all Output Types
            if (null != analogOut && analogOut.SharePhysOutputType)
            {
                // The type is pushed only when it actually changed. It goes only to the other
                // analog outputs that have SharePhysOutputType set.
                if (null != poAnalogOut && analogOut.Type != poAnalogOut.Type) 
                {
                    // Each target takes output.Type and is written with null as its old state. The
                    // Where filter is evaluated lazily as the foreach runs.
                    var arrAnalogOutput = device.PhysicalOutputs
                                             .Where(x => (x is AnalogOutput) && x.PortId != output.PortId && ((AnalogOutput)x).SharePhysOutputType);
                    foreach (AnalogOutput AnalogOutput in arrAnalogOutput.Cast<AnalogOutput>())
                    {
                        AnalogOutput.Type = output.Type;
                        this.setPhysicalOutput_Internal(device, AnalogOutput, null);
                    }
                }
            }

            // The changed output is written after the shared changes above, with poOld as its
            // previous state. Its combined output follows, compared against its own stored
            // predecessor.
            this.setPhysicalOutput_Internal(
                    device,
                   output,
                    poOld);
            if (null != analogOutCombined)
            {
                this.setPhysicalOutput_Internal(
                        device,
                        analogOutCombined,
                        poCombinedAnalog);
            }

            // updated SI unit context, invalidate all menu cache items
            // dependent on the SIUS context
            this.InvalidatePhysOutputCaches(device);

            // get configuration (error list of device may be changed by this call):
            this.getDeviceErrorList(device);

            // True only when the SI/US setting was written above. Type or range changes return
            // false even though they were sent to the device.
            return siChange;
        }
    }
}
