/*
 * Reads and writes sensor calibration and configuration values on EE31 devices: humidity and
 * temperature sensor properties, offset and gain, auto-recovery durations and triggers,
 * water-content parameters, the oil name and the sorption isotherm. Each method casts the device
 * to DeviceEE31, checks IsCmdSupported, builds a byte payload with ByteConverter, and calls
 * SendCmd at the device's bus address. Responses are decoded at fixed byte offsets, using the byte
 * order the device declares for that command. Getters report failure through a false or null
 * return and only log exceptions. The auto-recovery methods make a second AutomaticModes exchange
 * for an on/off activation flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.Ports;

using NLog;
using QuaviTra.DataTypeConverter;
using QuaviTra.Measurement;
using QuaviTra.CRC;
using Meas = QuaviTra.Measurement;

/*##############################################################################
 * CommProtEE31
 * 
 * Project     : CommProtEE31
 * Module      : CommProtEE31 (ee31_dl.cs)
 * Description : Implementation of EE31 class for EE31 protocol functionality,
 *               especially native EE31 protocol driver methods.
 * ****************************************************************************/
namespace QuaviTra
{
    namespace CommProt
    {

        /***************************************************************************
         *##########################################################################
         * Implementation section
         *##########################################################################
         * ************************************************************************/

        /**
         * <summary>
         *  Implements methods of the basic EE31 protocol as derived 
         *  class of <see cref="ACommProtBase"/>.
         *  => Provides only protocol driver X functions which might be a subset of
         *     product dependent functions.
         * </summary>
         */
        public partial class CommProtEE31 : ACommProtBase
        {
            #region protected methods

            /*******************************************************************//**
             *
             * \copydoc ACommProtBase::GetHumiditySensorProperties
             */
            protected  override
            bool
            getHumiditySensorProperties(Device device,
                                        out double capacity76,
                                        out double coefficient)
            {
                // Both outputs are set before any check because C# requires out parameters to be
                // assigned on every path. Every false return below leaves them at 0.0.
                capacity76 = 0.0;
                coefficient = 0.0;

                // The command code is computed once and reused for the support check, the send and
                // both byte-order lookups, so all of them refer to the same command.
                byte cmd = (byte)EE31Command.HumiSensorProp;
                // The as-cast gives null both for a null device and for a device of any other
                // type. Both cases end in the quiet false below rather than an exception.
                DeviceEE31 devEE31 = device as DeviceEE31;

                if (null == devEE31)
                {
                    return false;
                }

                // If the device does not list the command as supported, nothing is sent on the bus
                // and the method returns false with the default outputs.
                if (devEE31.IsCmdSupported(cmd))
                {
                    try
                    {
                        byte[] cmd_data;

                        // The read request carries no parameters. The stored values come back in
                        // cmd_data, and the frame is addressed with the device's own BusAddr.
                        EE31Result result = SendCmd(device: device,
                                                    cmd: cmd, param: null,
                                                    busAddr: device.BusAddr,
                                                    response: out cmd_data);
                        // The response needs at least 6 bytes: a 4-byte float at offset 0 and a
                        // 2-byte unsigned integer at offset 4. Extra trailing bytes are ignored. A
                        // NAK or a shorter response falls through to the false return at the end.
                        if ((EE31Result.ACK == result) &&
                            (cmd_data.Length >= 6))
                        {
                            // The byte order is looked up for this specific command, so the same
                            // payload bytes can be read big- or little-endian depending on what
                            // the device declares.
                            float cap76 = ByteConverter.ToFloat(cmd_data,
                                                            0,
                                                            devEE31.IsReverseByteOrder(cmd));
                            // On the wire the coefficient is an unsigned 16-bit integer, and it
                            // widens to double without loss. For example, 3850 arrives as 3850.0.
                            UInt16 coeff = ByteConverter.ToUInt16(cmd_data,
                                                            4,
                                                            devEE31.IsReverseByteOrder(cmd));

                            // The outputs are assigned only after both fields have decoded. A
                            // conversion exception therefore leaves them at their zero defaults,
                            // and the catch below turns it into false.
                            capacity76 = cap76;
                            coefficient = coeff;

                            return true;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Exceptions from sending or decoding are logged only when the diagnostic
                        // level is above zero. The caller sees nothing but the false return.
                        if (DiagnosticOutputsLevel > 0)
                        {
                            DiagnosticMsg("getHumiditySensorProperties", "Exception: " + ex.Message);
                        }
                    }
                }

                return false;
            }

            /*******************************************************************//**
             *
             * \copydoc ACommProtBase::SetHumiditySensorProperties
             */
            protected
            override void setHumiditySensorProperties(Device device,
                                                      double capacity76,
                                                      double coefficient)
            {
                // This setter returns nothing. A non-EE31 device or an unsupported command ends it
                // silently, while exceptions from SendCmd are rethrown to the caller.
                byte cmd = (byte)EE31Command.SetHumiSensorProp;
                DeviceEE31 devEE31 = device as DeviceEE31;

                if (null == devEE31)
                {
                    return;
                }

                if (devEE31.IsCmdSupported(cmd))
                {
                    byte[] cmdRet;
                    // The 6-byte payload mirrors the read layout: a float, then a UInt16.
                    // AppendToList is given no byte-order argument here, unlike the per-command
                    // lookup used on reads.
                    IList<byte> cmdData = new List<byte>();
                    // Narrowing the double to float keeps only single precision, so values with
                    // more significant digits are rounded before they reach the device.
                    ByteConverter.AppendToList((float)capacity76, cmdData);
                    // The cast to ushort drops the fractional part. For example, 3850.7 is sent as
                    // 3850, so a later read returns 3850.0.
                    ByteConverter.AppendToList((ushort)coefficient, cmdData);

                    EE31Result result = EE31Result.Invalid;
                    try
                    {
                        // The response bytes are not decoded here. Apart from the exception path,
                        // the outcome is handed to CheckForUnsupportedCmdResponse together with
                        // the command and result.
                        result = SendCmd(device: device,
                                         cmd: cmd, param: cmdData.ToArray(),
                                         busAddr: device.BusAddr,
                                         response: out cmdRet);
                    }
                    catch (Exception ex)
                    {
                        // Unlike the getters, this setter logs and then rethrows, so a failed
                        // write reaches the caller as an exception instead of being lost.
                        if (DiagnosticOutputsLevel > 0)
                        {
                            DiagnosticMsg("setHumiditySensorProperties", "Exception: " + ex.Message);
                        }
                        // The bare throw keeps the original exception and its stack trace. The
                        // unsupported-response check below then never runs for this call.
                        throw;
                    }

                    //  Check for unsupported command response
                    CheckForUnsupportedCmdResponse(device: device,
                                                   curCmd: cmd, result: result,
                                                   response: cmdRet);
                }
            }

            /*******************************************************************//**
             *
             * \copydoc ACommProtBase::GetHumiditySensorOffsetGain
             */
            protected
            override bool getHumiditySensorOffsetGain(Device device,
                                                      out double offset,
                                                      out double gain)
            {
                // Gain starts at 1.0 rather than the 0.0 used for the other outputs, and it keeps
                // that value on every false return. Offset stays 0.0.
                offset = 0.0;
                gain = 1.0;

                // Reading and writing offset and gain use two separate command codes,
                // ReadRelHumiSensorOffGain here and WrRelHumiSensorOffGain in the setter below.
                byte cmd = (byte)EE31Command.ReadRelHumiSensorOffGain;
                DeviceEE31 devEE31 = device as DeviceEE31;

                if (null == devEE31)
                {
                    return false;
                }

                if (devEE31.IsCmdSupported(cmd))
                {
                    try
                    {
                        byte[] cmd_data;

                        EE31Result result = SendCmd(device: device,
                                                    cmd: cmd, param: null,
                                                    busAddr: device.BusAddr,
                                                    response: out cmd_data);
                        // Two 4-byte floats are expected, offset at byte 0 and gain at byte 4, so
                        // any ACK shorter than 8 bytes is treated as a failed read.
                        if ((EE31Result.ACK == result) &&
                            (cmd_data.Length >= 8))
                        {
                            float offs = ByteConverter.ToFloat(cmd_data,
                                                            0,
                                                            devEE31.IsReverseByteOrder(cmd));
                            float g = ByteConverter.ToFloat(cmd_data,
                                                            4,
                                                            devEE31.IsReverseByteOrder(cmd));

                            // Both outputs are written together only after both floats decode, so
                            // a caller never gets a new offset paired with the default gain.
                            offset = offs;
                            gain = g;

                            return true;
                        }
                    }
                    catch (Exception ex)
                    {
                        if (DiagnosticOutputsLevel > 0)
                        {
                            DiagnosticMsg("getHumiditySensorOffsetGain", "Exception: " + ex.Message);
                        }
                    }
                }

                return false;
            }

            /*******************************************************************//**
             *
             * \copydoc ACommProtBase::SetHumiditySensorOffsetGain
             */
            protected
            override void setHumiditySensorOffsetGain(Device device,
                                                      double offset,
                                                      double gain)
            {
                // A wrong device type or an unsupported command returns without sending anything
                // and without raising.
                byte cmd = (byte)EE31Command.WrRelHumiSensorOffGain;
                DeviceEE31 devEE31 = device as DeviceEE31;

                if (null == devEE31)
                {
                    return;
                }

                if (devEE31.IsCmdSupported(cmd))
                {
                    byte[] cmdRet;
                    // The payload is offset (float), gain (float), then one flag byte: 9 bytes in
                    // all, with the flag at index 8.
                    IList<byte> cmdData = new List<byte>();
                    ByteConverter.AppendToList((float)offset, cmdData);
                    // Both values are narrowed from double to single precision, matching the two
                    // 4-byte floats the read returns.
                    ByteConverter.AppendToList((float)gain, cmdData);

                    cmdData.Add(1); // used as flag -> write to device storage

                    EE31Result result = EE31Result.Invalid;
                    try
                    {
                        // SendCmd failures are logged and rethrown below, as in the other simple
                        // setters.
                        result = SendCmd(device: device,
                                         cmd: cmd, param: cmdData.ToArray(),
                                         busAddr: device.BusAddr,
                                         response: out cmdRet);
                    }
                    catch (Exception ex)
                    {
                        if (DiagnosticOutputsLevel > 0)
                        {
                            DiagnosticMsg("setHumiditySensorOffsetGain", "Exception: " + ex.Message);
                        }
                        throw;
                    }

                    //  Check for unsupported command response
                    CheckForUnsupportedCmdResponse(device: device,
                                                   curCmd: cmd, result: result,
                                                   response: cmdRet);
                }
            }

            /*******************************************************************//**
             *
             * \copydoc ACommProtBase::GetTemperatureSensorProperties
             */
            protected
            override bool getTemperatureSensorProperties(Device device,
                                                      byte index,
                                                      out double r0,
                                                      out double coefficient)
            {
                r0 = 0.0;
                coefficient = 0.0;

                // The initial 0 is overwritten by the switch on every path that continues. An
                // unmapped index returns before cmd is used.
                byte cmd = 0;
                // For index 1 the buffer stays null, so that read is sent without parameters. Only
                // index 2 sends a parameter.
                byte[] ins_data = null;
                DeviceEE31 devEE31 = device as DeviceEE31;

                if (null == devEE31)
                {
                    return false;
                }

                // Only indices 1 and 2 are mapped, and each uses a different read command. Any
                // other index returns false without contacting the device, for example index 0 or
                // 3.
                switch (index)
                {
                    case 1:
                        cmd = (byte)EE31Command.TempSensorProp;
                        break;

                    // Index 2 differs in two ways: it uses the water-temperature command code, and
                    // it sends a one-byte request parameter.
                    case 2:
                        cmd = (byte)EE31Command.WaterTempSensorProp;
                        ins_data = new byte[1] { (byte)2 }; // => 2 indicates temperature "measurement channel 2"
                        break;

                    default:
                        return false; // not supported
                }

                // The support check uses the command chosen by the index, so a device can support
                // index 1 but not index 2, or the reverse.
                if (devEE31.IsCmdSupported(cmd))
                {
                    try
                    {
                        byte[] cmd_data;

                        // ins_data is passed as the request parameter: null for index 1, and the
                        // single channel byte for index 2.
                        EE31Result result = SendCmd(device: device,
                                                    cmd: cmd, param: ins_data,
                                                    busAddr: device.BusAddr,
                                                    response: out cmd_data);
                        // The layout is the same as for the humidity properties: float r0 at byte
                        // 0 and UInt16 coefficient at byte 4, so at least 6 bytes are required.
                        if ((EE31Result.ACK == result) &&
                            (cmd_data.Length >= 6))
                        {
                            float r_0 = ByteConverter.ToFloat(cmd_data,
                                                            0,
                                                            devEE31.IsReverseByteOrder(cmd));
                            // The coefficient is read as an unsigned 16-bit value, using the byte
                            // order of whichever command the index selected.
                            UInt16 coeff = ByteConverter.ToUInt16(cmd_data,
                                                            4,
                                                            devEE31.IsReverseByteOrder(cmd));

                            r0 = r_0;
                            coefficient = coeff;

                            return true;
                        }
                    }
                    catch (Exception ex)
                    {
                        if (DiagnosticOutputsLevel > 0)
                        {
                            DiagnosticMsg("getTemperatureSensorProperties", "Exception: " + ex.Message);
                        }
                    }
                }

                return false;
            }

            /*******************************************************************//**
             *
             * \copydoc ACommProtBase::SetTemperatureSensorProperties
             */
            protected
            override void setTemperatureSensorProperties(Device device,
                                                      byte index,
                                                      double r0,
                                                      double coefficient)
            {
                byte cmd = 0;
                byte[] ins_data = null;
                DeviceEE31 devEE31 = device as DeviceEE31;

                if (null == devEE31)
                {
                    return;
                }

                // Same index mapping as the read. An unknown index returns without sending
                // anything or raising.
                switch (index)
                {
                    case 1:
                        cmd = (byte)EE31Command.SetTempSensorProp;
                        break;

                    case 2:
                        cmd = (byte)EE31Command.SetWaterTempSensorProp;
                        ins_data = new byte[1] { (byte)2 }; // => 2 indicates temperature "measurement channel 2"
                        break;

                    default:
                        return; // not supported
                }

                if (devEE31.IsCmdSupported(cmd))
                {
                    byte[] cmd_ret;
                    // The payload starts with the 6-byte block: r0 as a float, then the
                    // coefficient as a ushort. A fractional coefficient is truncated, for example
                    // 385.9 becomes 385.
                    IList<byte> cmd_data = new List<byte>();
                    ByteConverter.AppendToList((float)r0, cmd_data);
                    ByteConverter.AppendToList((ushort)coefficient, cmd_data);

                    // For index 2 the channel byte is appended after the 6 value bytes, giving 7
                    // bytes in all. The read sends that byte as its only parameter instead.
                    if (null != ins_data)
                    {
                        foreach (byte data in ins_data)
                        {
                            cmd_data.Add(data);
                        }
                    }

                    EE31Result result = EE31Result.Invalid;
                    try
                    {
                        // Any exception is logged and rethrown. A completed send goes on to the
                        // unsupported-response check with the selected command code.
                        result = SendCmd(device: device,
                                         cmd: cmd, param: cmd_data.ToArray(),
                                         busAddr: device.BusAddr,
                                         response: out cmd_ret);
                    }
                    catch (Exception ex)
                    {
                        if (DiagnosticOutputsLevel > 0)
                        {
                            DiagnosticMsg("setTemperatureSensorProperties", "Exception: " + ex.Message);
                        }
                        throw;
                    }

                    //  Check for unsupported command response
                    CheckForUnsupportedCmdResponse(device: device,
                                                   curCmd: cmd, result: result,
                                                   response: cmd_ret);
                }
            }

            /*******************************************************************//**
             *
             * \copydoc ACommProtBase::GetTemperatureSensorResistanceOffset
             */
            protected
            override bool getTemperatureSensorResistanceOffset(Device device,
                                                               out double offset)
            {
                // The single output starts at 0.0 and stays there on every false return.
                offset = 0.0;

                byte cmd = (byte)EE31Command.ReadTempSensorOffset;
                DeviceEE31 devEE31 = device as DeviceEE31;

                if (null == devEE31)
                {
                    return false;
                }

                if (devEE31.IsCmdSupported(cmd))
                {
                    try
                    {
                        byte[] cmd_data;

                        EE31Result result = SendCmd(device: device,
                                                    cmd: cmd, param: null,
                                                    busAddr: device.BusAddr,
                                                    response: out cmd_data);
                        // The response carries a single 4-byte float at offset 0. Shorter ACK
                        // responses and NAKs are reported as false.
                        if ((EE31Result.ACK == result) &&
                            (cmd_data.Length >= 4))
                        {
                            // Decoded with the byte order declared for ReadTempSensorOffset.
                            float offs = ByteConverter.ToFloat(cmd_data,
                                                            0,
                                                            devEE31.IsReverseByteOrder(cmd));

                            offset = offs;

                            return true;
                        }
                    }
                    catch (Exception ex)
                    {
                        if (DiagnosticOutputsLevel > 0)
                        {
                            DiagnosticMsg("getTemperatureSensorResistanceOffset", "Exception: " + ex.Message);
                        }
                    }
                }

                return false;
            }

            /*******************************************************************//**
             *
             * \copydoc ACommProtBase::SetTemperatureSensorResistanceOffset
             */
            protected
            override void setTemperatureSensorResistanceOffset(Device device,
                                                               double offset)
            {
                byte cmd = (byte)EE31Command.WriteTempSensorOffset;
                DeviceEE31 devEE31 = device as DeviceEE31;

                if (null == devEE31)
                {
                    return;
                }

                if (devEE31.IsCmdSupported(cmd))
                {
                    byte[] cmd_ret;
                    IList<byte> cmd_data = new List<byte>();
                    // The payload is a single 4-byte float, the offset narrowed from double.
                    ByteConverter.AppendToList((float)offset, cmd_data);

                    EE31Result result = EE31Result.Invalid;
                    try
                    {
                        // As in the other simple setters, the response bytes are not inspected
                        // beyond the unsupported-response check.
                        result = SendCmd(device: device,
                                         cmd: cmd, param: cmd_data.ToArray(),
                                         busAddr: device.BusAddr,
                                         response: out cmd_ret);
                    }
                    catch (Exception ex)
                    {
                        if (DiagnosticOutputsLevel > 0)
                        {
                            DiagnosticMsg("setTemperatureSensorResistanceOffset", "Exception: " + ex.Message);
                        }
                        throw;
                    }

                    //  Check for unsupported command response
                    CheckForUnsupportedCmdResponse(device: device,
                                                   curCmd: cmd, result: result,
                                                   response: cmd_ret);
                }
            }

            /*******************************************************************//**
             *
             * \copydoc ACommProtBase::GetAutoRecoveryDuration
             */
            protected
            override bool getAutoRecoveryDuration(Device device,
                                                  DurationType type,
                                                  out TimeSpanObj value,
                                                  out bool enabled)
            {
                // value stays null on every path that fails before a duration is decoded, so
                // callers must test the return value before using it.
                value = null;
                enabled = false;

                // 255 marks "no mapping yet". Every accepted duration type overwrites it before
                // the request is built.
                byte mv_code = 255; // invalid
                // Only the water case sets a real task id. For humidity and temperature it stays
                // INVALID_TASK, so the activation read is skipped and enabled stays false.
                byte task_id_flag = (byte)EE31TaskId.INVALID_TASK; // Flag is used to indicate that there
                                                                   // is an acivation flag (on/off) for this
                                                                   // task id -> true (on) or false (off).
                switch (type)
                {
                    // The measurand code sent to the device is 1, 2 or 3 according to the duration
                    // type.
                    case DurationType.Humi:
                        mv_code = 1; // humidity
                        break;

                    case DurationType.Temp:
                        mv_code = 2; // temperature
                        break;

                    case DurationType.Water:
                        mv_code = 3; // water
                        task_id_flag = (byte)EE31TaskId.SetDevWaterConsiderationTime;
                        break;

                    // An unknown duration type returns false before the device cast, so no command
                    // is sent.
                    default:
                        return false; // invalid
                }

                // TimeControl serves both reading and writing durations. The first request byte,
                // the value type, decides which.
                byte cmd = (byte)EE31Command.TimeControl;
                DeviceEE31 devEE31 = device as DeviceEE31;

                if (null == devEE31)
                {
                    return false;
                }

                if (devEE31.IsCmdSupported(cmd))
                {
                    // Everything inside this block, including the CommProtException thrown for
                    // short responses and the inner rethrows, ends in the outer catch at the end.
                    // The getter therefore never propagates an exception.
                    try
                    {
                        byte[] cmd_ret;
                        IList<byte> cmd_data = new List<byte>();
                        // The request is two bytes, [CURR_VALUE, mv_code]. For example, a water
                        // query sends CURR_VALUE followed by 3.
                        cmd_data.Add((byte)DurationTimeValueType.CURR_VALUE); // duration time value type
                        cmd_data.Add(mv_code);

                        EE31Result result = EE31Result.Invalid;
                        try
                        {
                            result = SendCmd(device: device,
                                             cmd: cmd,
                                             param: cmd_data.ToArray(),
                                             busAddr: device.BusAddr,
                                             response: out cmd_ret);
                        }
                        catch (Exception ex)
                        {
                            // This inner catch logs and rethrows. The outer catch then logs the
                            // same exception a second time and the method returns false.
                            if (DiagnosticOutputsLevel > 0)
                            {
                                DiagnosticMsg("getAutoRecoveryDuration", "Exception: " + ex.Message);
                            }
                            throw;
                        }

                        //  Check for unsupported command response
                        CheckForUnsupportedCmdResponse(device: device,
                                                       curCmd: cmd, result: result,
                                                       response: cmd_ret);
                        // A NAK or any other non-ACK result returns false. An ACK with fewer than
                        // 3 bytes cannot even hold the two echoes and the type byte, so it is
                        // treated as malformed.
                        if (EE31Result.ACK != result)
                        {
                            return false;
                        }
                        else if (cmd_ret.Length < 3)
                        {
                            // The exception raised here is caught by this method's own outer
                            // catch, so it becomes a logged false and does not reach the caller.
                            throw new CommProtException(this,
                                                        "exception.invalid.data.received",
                                                        cmd,
                                                        cmd_ret); // for what ever reason
                        }

                        // Byte 0 must echo the value type and byte 1 the measurand code that were
                        // requested. If either differs, control skips past this block to the false
                        // at the end.
                        if (((byte)DurationTimeValueType.CURR_VALUE == cmd_ret[0]) &&
                            (mv_code == cmd_ret[1]))
                        {
                            double duration;
                            // Byte 2 names the coded data type, and the encoded value starts at
                            // index 3. A false result from the decoder ends the method with false
                            // and value still null.
                            if (!ByteArray2CodedDataType(dataType: cmd_ret[2],
                                                         buffer: cmd_ret,
                                                         startIdx: 3,
                                                         value: out duration))
                            {
                                return false; // invalid
                            }
                            // The decoded number is taken as seconds, and the int cast truncates
                            // toward zero, for example 90.8 becomes 90. value is set here, before
                            // the activation read, so a later false return still leaves it
                            // assigned.
                            value = new TimeSpanObj(hours: 0,
                                                    minutes: 0,
                                                    seconds: (int)duration);
                            // Only the water case passes this test and goes on to the second
                            // exchange.
                            if ((byte)EE31TaskId.INVALID_TASK != task_id_flag)
                            {
                                // second acivation settings
                                cmd = (byte)EE31Command.AutomaticModes;
                                // cmd now holds AutomaticModes, so the support check, the
                                // exception data and the unsupported-response check below all
                                // refer to that command. If it is unsupported, the method returns
                                // true with the duration set and enabled false.
                                if (devEE31.IsCmdSupported(cmd))
                                {
                                    // The list still holds the TimeControl request. Clearing it is
                                    // required, or those bytes would lead the new request.
                                    cmd_data.Clear();
                                    // The activation request is two bytes: the read sub-command,
                                    // then the task id whose on/off state is wanted.
                                    cmd_data.Add((byte)TaskListCommand.ACTIVATION_OF_AND_READ_AUTO_MODE);
                                    cmd_data.Add(task_id_flag);

                                    result = EE31Result.Invalid;
                                    try
                                    {
                                        // The earlier response is overwritten by this call. From
                                        // here on, cmd_ret holds only the AutomaticModes answer.
                                        result = SendCmd(device: device,
                                                         cmd: cmd,
                                                         param: cmd_data.ToArray(),
                                                         busAddr: device.BusAddr,
                                                         response: out cmd_ret);
                                    }
                                    catch (Exception ex)
                                    {
                                        if (DiagnosticOutputsLevel > 0)
                                        {
                                            DiagnosticMsg("getAutoRecoveryDuration", "Exception: " + ex.Message);
                                        }
                                        throw;
                                    }

                                    //  Check for unsupported command response
                                    CheckForUnsupportedCmdResponse(device: device,
                                                                   curCmd: cmd, result: result,
                                                                   response: cmd_ret);
                                    // A non-ACK here is not treated as an error. Control falls to
                                    // the true return below with the duration set and enabled left
                                    // false.
                                    if (EE31Result.ACK == result) // it's ok if there is no response
                                    {
                                        // The response echoes the sub-command at byte 0 and the
                                        // task id at byte 1, and names the coded type at byte 2.
                                        // Fewer than 3 bytes raises an exception that the outer
                                        // catch converts to false.
                                        if (cmd_ret.Length < 3)
                                        {
                                            throw new CommProtException(this,
                                                                        "exception.invalid.data.received",
                                                                        cmd,
                                                                        cmd_ret); // for what ever reason
                                        }
                                        // A mismatched echo returns false even though value was
                                        // already filled in above.
                                        if ((byte)TaskListCommand.ACTIVATION_OF_AND_READ_AUTO_MODE != cmd_ret[0])
                                        {
                                            return false;
                                        }
                                        if (task_id_flag != cmd_ret[1])
                                        {
                                            return false;
                                        }
                                        double state;
                                        // The state is decoded with the type named in byte 2,
                                        // starting at index 3, just like the duration value.
                                        if (!ByteArray2CodedDataType(dataType: cmd_ret[2],
                                                                     buffer: cmd_ret,
                                                                     startIdx: 3,
                                                                     value: out state))
                                        {
                                            return false; // invalid
                                        }

                                        // Any non-zero decoded state counts as enabled, for
                                        // example 1.0 or 2.0. Only 0.0 gives false.
                                        enabled = (0.0 != state);
                                        return true;
                                    }
                                }
                            }

                            // Reached for humidity and temperature, and for water when
                            // AutomaticModes is unsupported or not acknowledged. In these cases
                            // enabled keeps its false default.
                            return true;
                        } // else: Not the respone we expected!
                    }
                    catch (Exception ex)
                    {
                        if (DiagnosticOutputsLevel > 0)
                        {
                            DiagnosticMsg("getAutoRecoveryDuration", "Exception: " + ex.Message);
                        }
                    }
                }

                // Also reached when the echoed value type or measurand code did not match, when
                // the device lacks TimeControl, and after any caught exception.
                return false;
            }

            /*******************************************************************//**
             *
             * \copydoc ACommProtBase::SetAutoRecoveryDuration
             */
            protected
            override void setAutoRecoveryDuration(Device device,
                                                  DurationType type,
                                                  TimeSpanObj value,
                                                  bool enabled)
            {
                // 255 marks an unmapped type. Each accepted case overwrites it, together with the
                // coded data type and, for water, the task id.
                byte mv_code = 255; // invalid
                // 0 is only an initial value. Each accepted case replaces it with the encoding
                // that case uses.
                byte coded_data_type = 0;
                byte task_id_flag = (byte)EE31TaskId.INVALID_TASK; // Flag is used to indicate that there
                                                                   // is an acivation flag (on/off) for this
                                                                   // task id -> true (on) or false (off).
                switch (type)
                {
                    // Humidity and temperature durations are encoded as SHORT_TIME and water as
                    // QUADWORD_TIME. The type byte is sent ahead of the encoded value so the
                    // device knows how to read it.
                    case DurationType.Humi:
                        mv_code = 1; // humidity
                        coded_data_type = (byte)CodedDataType.SHORT_TIME;
                        break;

                    case DurationType.Temp:
                        mv_code = 2; // temperature
                        coded_data_type = (byte)CodedDataType.SHORT_TIME;
                        break;

                    case DurationType.Water:
                        mv_code = 3; // water
                        coded_data_type = (byte)CodedDataType.QUADWORD_TIME;
                        task_id_flag = (byte)EE31TaskId.SetDevWaterConsiderationTime;
                        break;

                    // An unknown type returns silently, with no command and no exception.
                    default:
                        return; // invalid
                }

                byte cmd = (byte)EE31Command.TimeControl;
                DeviceEE31 devEE31 = device as DeviceEE31;

                if (null == devEE31)
                {
                    return;
                }

                if (devEE31.IsCmdSupported(cmd))
                {
                    // Every exception raised inside this block is caught by the outer catch and
                    // only logged: the unsupported-encoding error, the rethrows below, and any
                    // failure while reading the value. Unlike the simple setters, this method
                    // therefore reports no failure to its caller.
                    try
                    {
                        byte[] cmd_ret;
                        IList<byte> cmd_data = new List<byte>();
                        // The payload layout is [NEW_VALUE, mv_code, coded type, encoded
                        // bytes...], the write counterpart of the CURR_VALUE request in the
                        // getter.
                        cmd_data.Add((byte)DurationTimeValueType.NEW_VALUE); // duration time value type
                        cmd_data.Add(mv_code);
        
                        // coded duration time to send
                        cmd_data.Add(coded_data_type);
                        byte[] coded_value;
                        // The total seconds are passed as a double to the encoder selected by
                        // coded_data_type. If encoding fails, the CommProtException below is
                        // absorbed by the outer catch.
                        if (!CodedDataType2ByteArray(dataType: coded_data_type,
                                                     value: value.Value.Value.TotalSeconds,
                                                     buffer: out coded_value))
                        {
                            throw new CommProtException(this,
                                                        "Unsupported EE31 data type!"); // for what ever reason
                        }
                        // The encoded bytes are appended in the order the encoder produced them,
                        // directly after the type byte.
                        foreach (byte b in coded_value)
                        {
                            cmd_data.Add(b);
                        }

                        EE31Result result = EE31Result.Invalid;
                        try
                        {
                            // The inner catch logs and rethrows. The outer catch then logs the
                            // same exception again and swallows it.
                            result = SendCmd(device: device,
                                             cmd: cmd,
                                             param: cmd_data.ToArray(),
                                             busAddr: device.BusAddr,
                                             response: out cmd_ret);
                        }
                        catch (Exception ex)
                        {
                            if (DiagnosticOutputsLevel > 0)
                            {
                                DiagnosticMsg("setAutoRecoveryDuration", "Exception: " + ex.Message);
                            }
                            throw;
                        }

                        //  Check for unsupported command response
                        CheckForUnsupportedCmdResponse(device: device,
                                                       curCmd: cmd, result: result,
                                                       response: cmd_ret);

                        // For water the activation write is sent whatever the TimeControl result
                        // was. That result only goes to the unsupported-response check, unlike the
                        // trigger setter, which stops on a non-ACK.
                        if ((byte)EE31TaskId.INVALID_TASK != task_id_flag)
                        {
                            // second acivation settings
                            cmd = (byte)EE31Command.AutomaticModes;
                            // cmd was switched to AutomaticModes just above, so this support check
                            // is for the second command. If it is unsupported, the enabled flag is
                            // simply not written.
                            if (devEE31.IsCmdSupported(cmd))
                            {
                                // Clearing is needed because the list still holds the duration
                                // payload.
                                cmd_data.Clear();
                                // The four bytes are: write sub-command 1, task id, BIT_FIELD_8
                                // type tag, then 1 for enabled or 0 for disabled.
                                cmd_data.Add(1); // write activation state of auto mode
                                cmd_data.Add(task_id_flag);
                                cmd_data.Add((byte)CodedDataType.BIT_FIELD_8);
                                cmd_data.Add(enabled ? (byte)1 : (byte)0);

                                result = EE31Result.Invalid;
                                try
                                {
                                    result = SendCmd(device: device,
                                                     cmd: cmd,
                                                     param: cmd_data.ToArray(),
                                                     busAddr: device.BusAddr,
                                                     response: out cmd_ret);
                                }
                                catch (Exception ex)
                                {
                                    if (DiagnosticOutputsLevel > 0)
                                    {
                                        DiagnosticMsg("setAutoRecoveryDuration", "Exception: " + ex.Message);
                                    }
                                    throw;
                                }

                                //  Check for unsupported command response
                                CheckForUnsupportedCmdResponse(device: device,
                                                               curCmd: cmd, result: result,
                                                               response: cmd_ret);
                            }
                        }

                    }
                    catch (Exception ex)
                    {
                        if (DiagnosticOutputsLevel > 0)
                        {
                            DiagnosticMsg("setAutoRecoveryDuration", "Exception: " + ex.Message);
                        }
                    }
                }
            }

            /*******************************************************************//**
             *
             * \copydoc ACommProtBase::GetAutoRecoveryHumidityTriggerValue
             */
            protected
            override bool getAutoRecoveryHumidityTriggerValue(Device device,
                                                              out Meas.MeasValue value,
                                                              out bool enabled)
            {
                // value stays null and enabled false on every path that fails before the trigger
                // float is decoded.
                value = null;
                enabled = false;

                // The task id is fixed here, so the activation read is tried whenever the device
                // supports AutomaticModes and this id differs from INVALID_TASK.
                byte task_id_flag = (byte)EE31TaskId.SetConsiderationHumiTempTime; // Flag is used to indicate that there
                                                                                   // is an acivation flag (on/off) for this
                                                                                   // task id -> true (on) or false (off).

                byte cmd = (byte)EE31Command.ReadHumiTrigger;
                DeviceEE31 devEE31 = device as DeviceEE31;

                if (null == devEE31)
                {
                    return false;
                }

                // If ReadHumiTrigger is unsupported, the method returns false without sending
                // anything, and the activation flag is not read either.
                if (devEE31.IsCmdSupported(cmd))
                {
                    try
                    {
                        byte[] cmd_ret;

                        EE31Result result = EE31Result.Invalid;
                        try
                        {
                            // The trigger read carries no parameters.
                            result = SendCmd(device: device,
                                             cmd: cmd,
                                             param: null,
                                             busAddr: device.BusAddr,
                                             response: out cmd_ret);
                        }
                        catch (Exception ex)
                        {
                            // As in the duration getter, the rethrown exception is caught again by
                            // the outer catch and becomes a logged false.
                            if (DiagnosticOutputsLevel > 0)
                            {
                                DiagnosticMsg("getAutoRecoveryHumidityTriggerValue", "Exception: " + ex.Message);
                            }
                            throw;
                        }

                        //  Check for unsupported command response
                        CheckForUnsupportedCmdResponse(device: device,
                                                       curCmd: cmd, result: result,
                                                       response: cmd_ret);
                        // A non-ACK result returns false. An ACK with fewer than 4 bytes cannot
                        // hold the float and raises an exception, which the outer catch turns into
                        // false.
                        if (EE31Result.ACK != result)
                        {
                            return false;
                        }
                        else if (cmd_ret.Length < 4)
                        {
                            throw new CommProtException(this,
                                                        "exception.invalid.data.received",
                                                        cmd,
                                                        cmd_ret); // for what ever reason
                        }

                        // The trigger is a 4-byte float at offset 0, read in the byte order
                        // declared for ReadHumiTrigger.
                        float reading = ByteConverter.ToFloat(cmd_ret,
                                              0,
                                              devEE31.IsReverseByteOrder(cmd));
                        // It is wrapped as a humidity measurement from the device. value is
                        // assigned before the activation read, so a later false return still
                        // leaves it set.
                        value = new Meas.MeasValue(Meas.MVCode.humi,
                                                   Meas.MVOrigin.DEVICE,
                                                   reading);

                        if ((byte)EE31TaskId.INVALID_TASK != task_id_flag)
                        {
                            // second acivation settings
                            cmd = (byte)EE31Command.AutomaticModes;
                            // If AutomaticModes is unsupported, the method returns true with the
                            // trigger value and enabled false.
                            if (devEE31.IsCmdSupported(cmd))
                            {
                                // A new list is built here because the trigger read sent no
                                // payload that could be reused.
                                IList<byte> cmd_data = new List<byte>();
                                cmd_data.Add((byte)TaskListCommand.ACTIVATION_OF_AND_READ_AUTO_MODE);
                                cmd_data.Add(task_id_flag);

                                result = EE31Result.Invalid;
                                try
                                {
                                    result = SendCmd(device: device,
                                                     cmd: cmd,
                                                     param: cmd_data.ToArray(),
                                                     busAddr: device.BusAddr,
                                                     response: out cmd_ret);
                                }
                                catch (Exception ex)
                                {
                                    if (DiagnosticOutputsLevel > 0)
                                    {
                                        DiagnosticMsg("getAutoRecoveryHumidityTriggerValue", "Exception: " + ex.Message);
                                    }
                                    throw;
                                }

                                //  Check for unsupported command response
                                CheckForUnsupportedCmdResponse(device: device,
                                                               curCmd: cmd, result: result,
                                                               response: cmd_ret);
                                // A non-ACK is accepted: control falls to the true return with the
                                // trigger value set and enabled false.
                                if (EE31Result.ACK == result) // else: ok => not supported by device
                                {
                                    // At least 3 bytes are needed: sub-command echo, task id echo
                                    // and coded type. The state bytes follow from index 3.
                                    if (cmd_ret.Length < 3)
                                    {
                                        throw new CommProtException(this,
                                                                    "exception.invalid.data.received",
                                                                    cmd,
                                                                    cmd_ret); // for what ever reason
                                    }
                                    if ((byte)TaskListCommand.ACTIVATION_OF_AND_READ_AUTO_MODE != cmd_ret[0])
                                    {
                                        return false;
                                    }
                                    // The device must answer for the same task id that was asked
                                    // for. Otherwise the result is false even though value is
                                    // already set.
                                    if (task_id_flag != cmd_ret[1])
                                    {
                                        return false;
                                    }
                                    double state;
                                    if (!ByteArray2CodedDataType(dataType: cmd_ret[2],
                                                                 buffer: cmd_ret,
                                                                 startIdx: 3,
                                                                 value: out state))
                                    {
                                        return false; // invalid
                                    }

                                    // Any non-zero state means enabled.
                                    enabled = (0.0 != state);
                                    return true;
                                }
                            }
                        }

                        // Reached when the activation read is skipped, unsupported or not
                        // acknowledged. enabled then keeps its false default.
                        return true;
                    }
                    catch (Exception ex)
                    {
                        if (DiagnosticOutputsLevel > 0)
                        {
                            DiagnosticMsg("getAutoRecoveryHumidityTriggerValue", "Exception: " + ex.Message);
                        }
                    }

                }

                return false;
            }

            /*******************************************************************//**
             *
             * \copydoc ACommProtBase::SetAutoRecoveryHumidityTriggerValue
             */
            protected
            override void setAutoRecoveryHumidityTriggerValue(Device device,
                                                              Meas.MeasValue value,
                                                              bool enabled)
            {
                // EnsureMVCode runs first, outside every try, so whatever it raises reaches the
                // caller before the device is touched. A null value fails here as well.
                value.EnsureMVCode(Meas.MVCode.humi);

                // The task id is fixed, so the activation write follows whenever the trigger write
                // succeeds and AutomaticModes is supported.
                byte task_id_flag = (byte)EE31TaskId.SetConsiderationHumiTempTime; // Flag is used to indicate that there
                                                                                   // is an acivation flag (on/off) for this
                                                                                   // task id -> true (on) or false (off).
                byte cmd = (byte)EE31Command.WriteHumiTrigger;
                DeviceEE31 devEE31 = device as DeviceEE31;

                if (null == devEE31)
                {
                    return;
                }

                // If WriteHumiTrigger is unsupported, nothing is sent, and the activation state is
                // not written either.
                if (devEE31.IsCmdSupported(cmd))
                {
                    // All exceptions inside this block, including the rethrows, end in the outer
                    // catch and are only logged. Callers of this setter see no failure.
                    try
                    {
                        byte[] cmd_ret;
                        IList<byte> cmd_data = new List<byte>();
                        // The payload is 16 bytes: the trigger as a float followed by three 0.0
                        // floats. For example, a trigger of 80 is sent as 80.0, 0.0, 0.0, 0.0.
                        ByteConverter.AppendToList((float)value.Value, cmd_data);
                        ByteConverter.AppendToList((float)0.0, cmd_data);
                        ByteConverter.AppendToList((float)0.0, cmd_data);
                        ByteConverter.AppendToList((float)0.0, cmd_data);

                        EE31Result result = EE31Result.Invalid;
                        try
                        {
                            result = SendCmd(device: device,
                                             cmd: cmd,
                                             param: cmd_data.ToArray(),
                                             busAddr: device.BusAddr,
                                             response: out cmd_ret);
                        }
                        catch (Exception ex)
                        {
                            if (DiagnosticOutputsLevel > 0)
                            {
                                DiagnosticMsg("setAutoRecoveryHumidityTriggerValue", "Exception: " + ex.Message);
                            }
                            throw;
                        }

                        //  Check for unsupported command response
                        CheckForUnsupportedCmdResponse(device: device,
                                                       curCmd: cmd, result: result,
                                                       response: cmd_ret);
                        // The activation write happens only after the trigger write is
                        // acknowledged. Otherwise the method returns with the flag untouched.
                        if (EE31Result.ACK != result)
                        {
                            return;
                        }

                        if ((byte)EE31TaskId.INVALID_TASK != task_id_flag)
                        {
                            // second acivation settings
                            cmd = (byte)EE31Command.AutomaticModes;
                            // If AutomaticModes is unsupported, only the trigger is written.
                            if (devEE31.IsCmdSupported(cmd))
                            {
                                cmd_data.Clear();
                                // The four bytes are: write sub-command 1, the task id, the
                                // BIT_FIELD_8 type tag, then 1 or 0 for the enabled flag.
                                cmd_data.Add(1); // write activation state of auto mode
                                cmd_data.Add(task_id_flag);
                                cmd_data.Add((byte)CodedDataType.BIT_FIELD_8);
                                cmd_data.Add(enabled ? (byte)1 : (byte)0);

                                result = EE31Result.Invalid;
                                try
                                {
                                    // The answer to this write is only passed to the
                                    // unsupported-response check.
                                    result = SendCmd(device: device,
                                                     cmd: cmd,
                                                     param: cmd_data.ToArray(),
                                                     busAddr: device.BusAddr,
                                                     response: out cmd_ret);
                                }
                                catch (Exception ex)
                                {
                                    if (DiagnosticOutputsLevel > 0)
                                    {
                                        DiagnosticMsg("getAutoRecoveryHumidityTriggerValue", "Exception: " + ex.Message);
                                    }
                                    throw;
                                }

                                //  Check for unsupported command response
                                CheckForUnsupportedCmdResponse(device: device,
                                                               curCmd: cmd, result: result,
                                                               response: cmd_ret);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // This final catch swallows everything after logging, including the
                        // rethrown SendCmd exceptions.
                        if (DiagnosticOutputsLevel > 0)
                        {
                            DiagnosticMsg("setAutoRecoveryHumidityTriggerValue", "Exception: " + ex.Message);
                        }
                    }
                }
            }

            /*******************************************************************//**
             *
             * \copydoc ACommProtBase::GetWaterContentParametersAB
             */
            protected
            override bool getWaterContentParametersAB(Device device,
                                                      out double paramA,
                                                      out double paramB)
            {
                // Both parameters stay 0.0 on every false return.
                paramA = 0.0;
                paramB = 0.0;

                byte cmd = (byte)EE31Command.ReadDevWaterCalAAndB;
                DeviceEE31 devEE31 = device as DeviceEE31;

                if (null == devEE31)
                {
                    return false;
                }

                if (devEE31.IsCmdSupported(cmd))
                {
                    try
                    {
                        byte[] cmd_data;

                        EE31Result result = SendCmd(device: device,
                                                    cmd: cmd, param: null,
                                                    busAddr: device.BusAddr,
                                                    response: out cmd_data);
                        // Two 4-byte floats are expected, A at byte 0 and B at byte 4, so at least
                        // 8 bytes are needed.
                        if ((EE31Result.ACK == result) &&
                            (cmd_data.Length >= 8))
                        {
                            float a = ByteConverter.ToFloat(cmd_data,
                                                            0,
                                                            devEE31.IsReverseByteOrder(cmd));
                            float b = ByteConverter.ToFloat(cmd_data,
                                                            4,
                                                            devEE31.IsReverseByteOrder(cmd));

                            // Both are assigned only after both decode, so a failure never leaves
                            // one new value and one default.
                            paramA = a;
                            paramB = b;

                            return true;
                        }
                    }
                    catch (Exception ex)
                    {
                        if (DiagnosticOutputsLevel > 0)
                        {
                            DiagnosticMsg("getWaterContentParametersAB", "Exception: " + ex.Message);
                        }
                    }
                }

                return false;
            }

            /*******************************************************************//**
             *
             * \copydoc ACommProtBase::SetWaterContentParametersAB
             */
            protected
            override void setWaterContentParametersAB(Device device,
                                                      double paramA,
                                                      double paramB)
            {
                byte cmd = (byte)EE31Command.WrDevWaterCalAAndB;
                DeviceEE31 devEE31 = device as DeviceEE31;

                if (null == devEE31)
                {
                    return;
                }

                if (devEE31.IsCmdSupported(cmd))
                {
                    byte[] cmd_ret;
                    IList<byte> cmd_data = new List<byte>();
                    // The payload is 8 bytes: A then B, each narrowed to single precision. This
                    // matches the read layout.
                    ByteConverter.AppendToList((float)paramA, cmd_data);
                    ByteConverter.AppendToList((float)paramB, cmd_data);

                    EE31Result result = EE31Result.Invalid;
                    try
                    {
                        // As in the other simple setters, exceptions are logged and rethrown, and
                        // a completed send goes to the unsupported-response check.
                        result = SendCmd(device: device,
                                         cmd: cmd, param: cmd_data.ToArray(),
                                         busAddr: device.BusAddr,
                                         response: out cmd_ret);
                    }
                    catch (Exception ex)
                    {
                        if (DiagnosticOutputsLevel > 0)
                        {
                            DiagnosticMsg("setWaterContentParametersAB", "Exception: " + ex.Message);
                        }
                        throw;
                    }

                    //  Check for unsupported command response
                    CheckForUnsupportedCmdResponse(device: device,
                                                   curCmd: cmd, result: result,
                                                   response: cmd_ret);
                }
            }

            /*******************************************************************//**
             *
             * \copydoc ACommProtBase::GetWaterContentParametersC1ToC4
             */
            protected
            override bool getWaterContentParametersC1ToC4(Device device,
                                                          out double paramC1,
                                                          out double paramC2,
                                                          out double paramC3,
                                                          out double paramC4)
            {
                // All four outputs stay 0.0 on every false return.
                paramC1 = 0.0;
                paramC2 = 0.0;
                paramC3 = 0.0;
                paramC4 = 0.0;

                byte cmd = (byte)EE31Command.ReadDevWaterCorrParamsC1ToC4;
                DeviceEE31 devEE31 = device as DeviceEE31;

                if (null == devEE31)
                {
                    return false;
                }

                if (devEE31.IsCmdSupported(cmd))
                {
                    try
                    {
                        byte[] cmd_data;

                        EE31Result result = SendCmd(device: device,
                                                    cmd: cmd, param: null,
                                                    busAddr: device.BusAddr,
                                                    response: out cmd_data);
                        // Four 4-byte floats at offsets 0, 4, 8 and 12 require at least 16 bytes.
                        if ((EE31Result.ACK == result) &&
                            (cmd_data.Length >= 16))
                        {
                            // Each coefficient is decoded with the byte order declared for
                            // ReadDevWaterCorrParamsC1ToC4.
                            float c1 = ByteConverter.ToFloat(cmd_data,
                                                            0,
                                                            devEE31.IsReverseByteOrder(cmd));
                            float c2 = ByteConverter.ToFloat(cmd_data,
                                                            4,
                                                            devEE31.IsReverseByteOrder(cmd));
                            float c3 = ByteConverter.ToFloat(cmd_data,
                                                            8,
                                                            devEE31.IsReverseByteOrder(cmd));
                            float c4 = ByteConverter.ToFloat(cmd_data,
                                                            12,
                                                            devEE31.IsReverseByteOrder(cmd));

                            // All four outputs are assigned only after every float has decoded.
                            paramC1 = c1;
                            paramC2 = c2;
                            paramC3 = c3;
                            paramC4 = c4;

                            return true;
                        }
                    }
                    catch (Exception ex)
                    {
                        if (DiagnosticOutputsLevel > 0)
                        {
                            DiagnosticMsg("getWaterContentParametersC1ToC4", "Exception: " + ex.Message);
                        }
                    }
                }

                return false;
            }

            /*******************************************************************//**
             *
             * \copydoc ACommProtBase::SetWaterContentParametersC1ToC4
             */
            protected
            override void setWaterContentParametersC1ToC4(Device device,
                                                          double paramC1,
                                                          double paramC2,
                                                          double paramC3,
                                                          double paramC4)
            {
                byte cmd = (byte)EE31Command.WrDevWaterCorrParamsC1ToC4;
                DeviceEE31 devEE31 = device as DeviceEE31;

                if (null == devEE31)
                {
                    return;
                }

                if (devEE31.IsCmdSupported(cmd))
                {
                    byte[] cmd_ret;
                    // The payload is 16 bytes: C1 to C4 in that order, each a single-precision
                    // float, matching the read offsets.
                    IList<byte> cmd_data = new List<byte>();
                    ByteConverter.AppendToList((float)paramC1, cmd_data);
                    ByteConverter.AppendToList((float)paramC2, cmd_data);
                    ByteConverter.AppendToList((float)paramC3, cmd_data);
                    ByteConverter.AppendToList((float)paramC4, cmd_data);

                    EE31Result result = EE31Result.Invalid;
                    try
                    {
                        result = SendCmd(device: device,
                                         cmd: cmd, param: cmd_data.ToArray(),
                                         busAddr: device.BusAddr,
                                         response: out cmd_ret);
                    }
                    catch (Exception ex)
                    {
                        if (DiagnosticOutputsLevel > 0)
                        {
                            DiagnosticMsg("setWaterContentParametersC1ToC4", "Exception: " + ex.Message);
                        }
                        throw;
                    }

                    //  Check for unsupported command response
                    CheckForUnsupportedCmdResponse(device: device,
                                                   curCmd: cmd, result: result,
                                                   response: cmd_ret);
                }
            }

            /*******************************************************************//**
             *
             * \copydoc ACommProtBase::GetOilName
             */
            protected
            override string getOilName(Device device)
            {
                // This getter signals failure only by returning null: wrong device type,
                // unsupported command, non-ACK result or a caught exception.
                byte cmd = (byte)EE31Command.ReadDevOilName;
                DeviceEE31 devEE31 = device as DeviceEE31;

                if (null == devEE31)
                {
                    return null;
                }

                if (devEE31.IsCmdSupported(cmd))
                {
                    try
                    {
                        byte[] cmd_data;

                        EE31Result result = SendCmd(device: device,
                                                    cmd: cmd, param: null,
                                                    busAddr: device.BusAddr,
                                                    response: out cmd_data);
                        // On ACK there is no minimum-length check. The whole response is handed to
                        // ExtractStringContent, which produces the returned string.
                        if (EE31Result.ACK == result)
                        {
                            return StringHelper.ExtractStringContent(cmd_data);

                        }
                    }
                    catch (Exception ex)
                    {
                        if (DiagnosticOutputsLevel > 0)
                        {
                            DiagnosticMsg("getOilName", "Exception: " + ex.Message);
                        }
                    }
                }

                return null;
            }

            /*******************************************************************//**
             *
             * \copydoc ACommProtBase::SetOilName
             */
            protected
            override void setOilName(Device device,
                                     string name)
            {
                byte cmd = (byte)EE31Command.WriteDevOilName;
                DeviceEE31 devEE31 = device as DeviceEE31;

                if (null == devEE31)
                {
                    return;
                }

                if (devEE31.IsCmdSupported(cmd))
                {
                    byte[] cmd_ret;
                    // The buffer is sized from the character count of name, and exactly that many
                    // bytes are copied from StringToByteArray. A null name fails here, before the
                    // try, and propagates.
                    byte[] cmd_data = new byte[name.Length];
                    Array.Copy(StringHelper.StringToByteArray(name), cmd_data, name.Length);

                    EE31Result result = EE31Result.Invalid;
                    try
                    {
                        result = SendCmd(device: device,
                                         cmd: cmd, param: cmd_data,
                                         busAddr: device.BusAddr,
                                         response: out cmd_ret);

                        // A NAK whose first response byte is 252 is taken to mean the name is too
                        // long. The generic exception thrown here is logged by the catch below and
                        // rethrown to the caller.
                        if ((EE31Result.NAK == result) &&
                            (cmd_ret != null) && (cmd_ret.Length > 0) &&
                            ((byte)252 == cmd_ret[0])) // index 0 is invalid byte -> see more in docu
                        {
                            // Name length might be too long
                            throw new System.Exception("#CAW:exception.name.invalid.too.long");
                        }
                    }
                    catch (Exception ex)
                    {
                        if (DiagnosticOutputsLevel > 0)
                        {
                            DiagnosticMsg("setOilName", "Exception: " + ex.Message);
                        }
                        // Because of this rethrow, the unsupported-response check below runs only
                        // when SendCmd returned and no too-long NAK was detected.
                        throw;
                    }

                    //  Check for unsupported command response
                    CheckForUnsupportedCmdResponse(device: device,
                                                   curCmd: cmd, result: result,
                                                   response: cmd_ret);
                }
            }

            /*******************************************************************//**
             *
             * \copydoc ACommProtBase::GetSorptionIsotherm
             */
            protected
            override bool getSorptionIsotherm(Device device,
                                              out double a0,
                                              out double a1,
                                              out double a2,
                                              out double a3,
                                              out double a4,
                                              out Meas.MeasValue temp)
            {
                // All five coefficients start at 0.0 and temp at null, and they keep those values
                // on every false return.
                a0 = 0.0;
                a1 = 0.0;
                a2 = 0.0;
                a3 = 0.0;
                a4 = 0.0;
                temp = null;

                byte cmd = (byte)EE31Command.ReadSorptionIsotherm;
                DeviceEE31 devEE31 = device as DeviceEE31;

                if (null == devEE31)
                {
                    return false;
                }

                if (devEE31.IsCmdSupported(cmd))
                {
                    try
                    {
                        byte[] cmd_data;

                        EE31Result result = SendCmd(device: device,
                                                    cmd: cmd, param: null,
                                                    busAddr: device.BusAddr,
                                                    response: out cmd_data);
                        // Six 4-byte floats need at least 24 bytes: a0 to a4 at offsets 0, 4, 8,
                        // 12 and 16, then the operating temperature at 20.
                        if ((EE31Result.ACK == result) &&
                            (cmd_data.Length >= 24))
                        {
                            float v0 = ByteConverter.ToFloat(cmd_data,
                                                            0,
                                                            devEE31.IsReverseByteOrder(cmd));
                            float v1 = ByteConverter.ToFloat(cmd_data,
                                                            4,
                                                            devEE31.IsReverseByteOrder(cmd));
                            float v2 = ByteConverter.ToFloat(cmd_data,
                                                            8,
                                                            devEE31.IsReverseByteOrder(cmd));
                            float v3 = ByteConverter.ToFloat(cmd_data,
                                                            12,
                                                            devEE31.IsReverseByteOrder(cmd));
                            float v4 = ByteConverter.ToFloat(cmd_data,
                                                            16,
                                                            devEE31.IsReverseByteOrder(cmd));
                            // The sixth float is the operating temperature. Unlike the
                            // coefficients, it is not returned as a plain double.
                            float op_temp = ByteConverter.ToFloat(cmd_data,
                                                            20,
                                                            devEE31.IsReverseByteOrder(cmd));
                            a0 = v0;
                            a1 = v1;
                            a2 = v2;
                            a3 = v3;
                            a4 = v4;
                            // The temperature is wrapped as a temperature measurement from the
                            // device, while a0 to a4 are returned as plain doubles.
                            temp = new Meas.MeasValue(Meas.MVCode.temp,
                                                      Meas.MVOrigin.DEVICE,
                                                      op_temp);

                            return true;
                        }
                    }
                    catch (Exception ex)
                    {
                        if (DiagnosticOutputsLevel > 0)
                        {
                            DiagnosticMsg("getSorptionIsotherm", "Exception: " + ex.Message);
                        }
                    }
                }

                return false;
            }

            #endregion protected methods

        } // class CommProtEE31 ...

    } // namespace CommProt

} // namespace QuaviTra
