/*
 * Reads and writes EE31 device settings by sending numbered commands to the device's bus address.
 * These settings are the minimum flow switch point, the media correction slots and E/F parameter
 * sets, and the data logger sampling rate and statistics. Each method that talks to the device
 * returns quietly for devices that are not DeviceEE31 and checks IsCmdSupported before each
 * command. It then builds a parameter byte list, calls SendCmd and decodes dataIn at fixed
 * offsets, using the byte order IsReverseByteOrder gives for that command. Exceptions from SendCmd
 * are only logged, and only when DiagnosticOutputsLevel is above 0. Setters then throw
 * CommProtException on any non-ACK result, while getters keep their default out values, and
 * acknowledged replies shorter than their layout throw.
 */
#region Using Directives

using System;
using System.Linq;
using System.Collections.Generic;

using NLog;

using QuaviTra;
using QuaviTra.DataTypeConverter;

#endregion Using Directives

/*
* \mainpage
* EE31 Communication Protocol
*/

#pragma warning disable 1591

namespace QuaviTra.CommProt
{
    /// <summary>
    /// The communication protocol class for EE31
    /// </summary>
    public partial class CommProtEE31 : ACommProtBase
    {
        #region protected methods

        #region MinFlux
        /// <inheritdoc/>
        protected override void setMinFlux(Device device, int probeId, MinFlux minFlow, Measurement.MVCode mVCode)
        {
            // Devices that are not DeviceEE31 are ignored without error, and nothing is sent.
            var d = device as DeviceEE31;
            if (null == d) return;

            byte dn;
            byte[] dataIn = null;
            EE31Result res = EE31Result.Invalid;

            // Command 202 is only sent when the device reports it as supported; otherwise the
            // method returns without writing and without error.
            dn = 202;
            if (d.IsCmdSupported(dn))
            {
                // Both values are brought to mVCode before their Value is read, and the same code
                // goes out as byte 1, so the two floats are sent together with the code they were
                // taken in.
                minFlow.SwitchValue.EnsureMVCode(mVCode);
                minFlow.Hysteresis.EnsureMVCode(mVCode);

                // Payload layout: a leading 0 byte, the mVCode byte, the switch value, then the
                // hysteresis; both doubles are narrowed to float here.
                IList<byte> para = new List<byte>();
                para.Add((byte)0);
                para.Add((byte)mVCode);
                ByteConverter.AppendToList((float)minFlow.SwitchValue.Value, para);
                ByteConverter.AppendToList((float)minFlow.Hysteresis.Value, para);

                try
                {
                    res = SendCmd(device, dn, para.ToArray(), device.BusAddr, out dataIn);
                }
                catch (Exception ex)
                {
                    // The exception is swallowed after optional logging; res then stays Invalid,
                    // so the check below still reports the failure.
                    if (DiagnosticOutputsLevel > 0)
                        DiagnosticMsg("setMinFlux", "Exception: " + ex.Message);
                }
                // Any result other than ACK, including a send that threw, ends in a
                // CommProtException carrying the command number and whatever reply bytes were
                // received.
                if (EE31Result.ACK != res)
                    throw new CommProtException(this, "exception.NAK.received", dn, dataIn);
            }
        }
        #endregion MinFlux

        /// <inheritdoc/>
        protected override double getCrossSection(Device device)
        {
            // Nothing EE31-specific is done here; the base implementation decides the result.
            return base.getCrossSection(device);
        }
        /// <inheritdoc/>
        protected override void setCrossSection(Device device, double crossSection)
        {
            // The value is passed on unchanged to the base implementation.
            base.setCrossSection(device, crossSection);
        }

        #region MediaCorrection, only DEVICE_TYPE_FSS
        /// <inheritdoc/>
        protected override bool getMediaCorrection(Device device, int probeId,
            out MediaCorrection[] mcs, out MediaCorrectionType mcActiveType, out bool maySwitch, out EFParameterSet efParams)
        {
            // The out values get defaults first, so every return hands back defined values: two
            // empty slots, type OFF, switching allowed and no E/F parameters.
            mcs = new MediaCorrection[2];
            mcActiveType = MediaCorrectionType.MEDIA_CORRECTION_TYPE_OFF;
            maySwitch = true;
            efParams = null;

            var d = device as DeviceEE31;
            // This is the only false result; once the cast succeeds, true is returned even if
            // every command below fails or is unsupported.
            if (null == d) return false;

            byte dn;
            byte[] paraOut = null;
            byte[] dataIn = null;
            EE31Result res = EE31Result.Invalid;

            #region switch between s- and local unit
            // The two special probe ids write command 213 with 1, 3, 7 and a last byte of 1 for
            // -816 or 0 for -817, the layout setMediaCorrection uses for the active type; the
            // result is not checked and probeId is then set to 1.
            if (-816 == probeId || -817 == probeId)
            {
                try
                {
                    res = SendCmd(device, 213, new byte[] { 1, 3, 7, (byte)((-816 == probeId) ? 1 : 0) }, device.BusAddr, out dataIn);
                }
                catch (Exception) { System.Diagnostics.Debugger.Break(); }
                probeId = 1;
            }
            #endregion switch between s- and local unit

            #region media correction 0,1
            #region media correction
            // Command 159 is read once per slot, with the slot number 0 or 1 as the single
            // parameter byte, filling mcs[0] and mcs[1]; a slot whose read fails stays null.
            dn = 159;
            if (d.IsCmdSupported(dn))
            {
                paraOut = new byte[1];
                for (byte b = 0; 2 > b; b++)
                {
                    paraOut[0] = b;
                    res = EE31Result.Invalid;
                    try
                    {
                        res = SendCmd(device, dn, paraOut, device.BusAddr, out dataIn);
                    }
                    catch (Exception ex)
                    {
                        if (DiagnosticOutputsLevel > 0)
                            DiagnosticMsg("getMediaCorrection/" + b, "Exception: " + ex.Message);
                    }

                    // res is reset before each send, so a send that throws leaves it Invalid and
                    // no earlier dataIn is parsed again.
                    if (EE31Result.ACK == res)
                    {
                        // Reply layout: bytes 0-1 media id, 2-3 parameter version, 4-23 a 20-byte
                        // name, then nine 4-byte floats at offsets 24 to 56, so 24 + 9 * 4 = 60
                        // bytes are required.
                        if (60 > dataIn.Length)
                            throw new CommProtException(this, "exception.invalid.data.received", dn, dataIn);
                        mcs[b] = new MediaCorrection();
                        mcs[b].MediaId = ByteConverter.ToUInt16(dataIn, 0, d.IsReverseByteOrder(dn));
                        mcs[b].ParameterVersion = ByteConverter.ToUInt16(dataIn, 2, d.IsReverseByteOrder(dn));
                        IDictionary<string, string> mediaNames = new Dictionary<string, string>();
                        mediaNames[""] = StringHelper.ExtractStringContent(dataIn, 4, 20);
                        mcs[b].MediaNames = mediaNames;
                        IDictionary<byte, double> mediaFactors = new Dictionary<byte, double>();
                        // Factor keys run from 1 to 9, the keys setMediaCorrection reads when
                        // writing a slot; factor k sits at offset 24 + (k - 1) * 4, e.g. factor 9
                        // at 56.
                        mediaFactors[1] = ByteConverter.ToFloat(dataIn, 24, d.IsReverseByteOrder(dn));
                        mediaFactors[2] = ByteConverter.ToFloat(dataIn, 28, d.IsReverseByteOrder(dn));
                        mediaFactors[3] = ByteConverter.ToFloat(dataIn, 32, d.IsReverseByteOrder(dn));
                        mediaFactors[4] = ByteConverter.ToFloat(dataIn, 36, d.IsReverseByteOrder(dn));
                        mediaFactors[5] = ByteConverter.ToFloat(dataIn, 40, d.IsReverseByteOrder(dn));
                        mediaFactors[6] = ByteConverter.ToFloat(dataIn, 44, d.IsReverseByteOrder(dn));
                        mediaFactors[7] = ByteConverter.ToFloat(dataIn, 48, d.IsReverseByteOrder(dn));
                        mediaFactors[8] = ByteConverter.ToFloat(dataIn, 52, d.IsReverseByteOrder(dn));
                        mediaFactors[9] = ByteConverter.ToFloat(dataIn, 56, d.IsReverseByteOrder(dn));
                        mcs[b].MediaFactors = mediaFactors;
                    }
                }
            }
            #endregion media correction
            #region media correction active type, maySwitch
            dn = 213;
            if (d.IsCmdSupported(dn))
            {
                // The read request is 0, 3, while the write paths send 1, 3, 7 and a value; the
                // active type is taken from reply byte 3.
                paraOut = new byte[2];
                paraOut[0] = 0;
                paraOut[1] = 3;
                dn = 213;
                res = EE31Result.Invalid;
                try
                {
                    res = SendCmd(device, dn, paraOut, device.BusAddr, out dataIn);
                }
                catch (Exception ex)
                {
                    if (DiagnosticOutputsLevel > 0)
                        DiagnosticMsg("getMediaCorrection/m", "Exception: " + ex.Message);
                }

                if (EE31Result.ACK == res)
                {
                    if (4 > dataIn.Length)
                        throw new CommProtException(this, "exception.invalid.data.received", dn, dataIn);

                    // Any value above 1 is replaced by 0 before the cast, so a reply byte of 5 is
                    // read as type 0.
                    byte activeType = dataIn[3];
                    if (0 > activeType || 1 < activeType)
                        activeType = 0;

                    mcActiveType = (MediaCorrectionType)activeType;
                    // maySwitch stays true when this command is unsupported or fails, and becomes
                    // false only after a successful read of a type other than USER.
                    maySwitch = MediaCorrectionType.MEDIA_CORRECTION_TYPE_USER == mcActiveType;
                }
            }
            #endregion media correction active type

            #endregion media correction 0,1

            #region F-parameter
            dn = 235;
            // E/F parameters are only read when the device lists MediaCorrectionEFParamsVersions;
            // otherwise efParams stays null.
            if (!string.IsNullOrEmpty(device.MediaCorrectionEFParamsVersions) && d.IsCmdSupported(dn))
            {
                // The set is created before sending, so it is returned non-null with its six DN
                // entries even if both replies fail. Replies fill the entries in this insertion
                // order, ascending DN, the same order the write path gets by sorting.
                efParams = new EFParameterSet();
                efParams.Data.Add(new EFParameterData() { DN = 15 });
                efParams.Data.Add(new EFParameterData() { DN = 20 });
                efParams.Data.Add(new EFParameterData() { DN = 25 });
                efParams.Data.Add(new EFParameterData() { DN = 32 });
                efParams.Data.Add(new EFParameterData() { DN = 40 });
                efParams.Data.Add(new EFParameterData() { DN = 50 });

                // This request and the second one below differ only in byte 6: 0 here fills
                // kE/expE, 1 below fills kF/expF.
                paraOut = new byte[10];
                paraOut[0] = 0; // b0: he; b1: if; b2: ih; b3: off;
                paraOut[1] = 0;
                paraOut[2] = 0;
                paraOut[3] = 2;
                paraOut[4] = 0;
                paraOut[5] = 0;
                paraOut[6] = 0;
                paraOut[7] = 2;
                paraOut[8] = 2; // inhomogeneous flow
                paraOut[9] = 0;
                res = EE31Result.Invalid;
                try
                {
                    res = SendCmd(device, dn, paraOut, device.BusAddr, out dataIn);
                }
                catch (Exception ex)
                {
                    if (DiagnosticOutputsLevel > 0)
                        DiagnosticMsg("getMediaCorrection (f-parameter)", "Exception: " + ex.Message);
                }
                if (EE31Result.ACK == res)
                {
                    // Reply layout: byte 0 is skipped, bytes 1-2 media id, 3-4 parameter version,
                    // then one pair of 4-byte floats per entry; 5 + 6 * 8 = 53 bytes are required.
                    int idx = 1;
                    if (53 > dataIn.Length)
                        throw new CommProtException(this, "exception.invalid.data.received", dn, dataIn);
                    efParams.MediaId = ByteConverter.ToUInt16(dataIn, idx, d.IsReverseByteOrder(dn));
                    idx += 2;
                    efParams.ParameterVersion = ByteConverter.ToUInt16(dataIn, idx, d.IsReverseByteOrder(dn));
                    idx += 2;
                    foreach (var eff in efParams.Data)
                    {
                        eff.kE = ByteConverter.ToFloat(dataIn, idx, d.IsReverseByteOrder(dn));
                        idx += 4;
                        eff.expE = ByteConverter.ToFloat(dataIn, idx, d.IsReverseByteOrder(dn));
                        idx += 4;
                    }
                }

                paraOut = new byte[10];
                paraOut[0] = 0; // b0: he; b1: if; b2: ih; b3: off;
                paraOut[1] = 0;
                paraOut[2] = 0;
                paraOut[3] = 2;
                paraOut[4] = 0;
                paraOut[5] = 0;
                paraOut[6] = 1;
                paraOut[7] = 2;
                paraOut[8] = 2; // inhomogeneous flow
                paraOut[9] = 0;
                res = EE31Result.Invalid;
                try
                {
                    res = SendCmd(device, dn, paraOut, device.BusAddr, out dataIn);
                }
                catch (Exception ex)
                {
                    if (DiagnosticOutputsLevel > 0)
                        DiagnosticMsg("getMediaCorrection (f-parameter)", "Exception: " + ex.Message);
                }
                if (EE31Result.ACK == res)
                {
                    int idx = 1;
                    if (53 > dataIn.Length)
                        throw new CommProtException(this, "exception.invalid.data.received", dn, dataIn);
                    // The F reply must repeat the media id and parameter version stored from the E
                    // reply; a mismatch throws instead of mixing two parameter sets.
                    if (efParams.MediaId != ByteConverter.ToUInt16(dataIn, idx, d.IsReverseByteOrder(dn)))
                        throw new CommProtException(this, "exception.invalid.data.received", dn, dataIn);
                    idx += 2;
                    if (efParams.ParameterVersion != ByteConverter.ToUInt16(dataIn, idx, d.IsReverseByteOrder(dn)))
                        throw new CommProtException(this, "exception.invalid.data.received", dn, dataIn);
                    idx += 2;
                    foreach (var eff in efParams.Data)
                    {
                        eff.kF = ByteConverter.ToFloat(dataIn, idx, d.IsReverseByteOrder(dn));
                        idx += 4;
                        eff.expF = ByteConverter.ToFloat(dataIn, idx, d.IsReverseByteOrder(dn));
                        idx += 4;
                    }
                }
            }
            #endregion F-parameter

            return true;
        }

        /// <inheritdoc/>
        protected override void setMediaCorrection(Device device, int probeId,
            MediaCorrection[] mcs, MediaCorrectionType mcActiveType, EFParameterSet efParams = null)
        {
            // A non-EE31 device is ignored without error, as is each part below whose command the
            // device does not support.
            var d = device as DeviceEE31;
            if (null == d) return;

            byte dn;
            byte[] paraOut = null;
            byte[] dataIn = null;
            EE31Result res = EE31Result.Invalid;

            #region media correction 0,1
            // Slot contents are only written when the active type is USER; for any other type only
            // the active type and the E/F parameters are written.
            if (MediaCorrectionType.MEDIA_CORRECTION_TYPE_USER == mcActiveType)
            {
                dn = 158;
                if (d.IsCmdSupported(dn))
                {
                    // The loop runs once, with b = 1, so only mcs[1] is written; mcs needs at
                    // least two entries, and MediaFactors needs keys 1 to 9.
                    for (byte b = 1; 2 > b; b++)
                    {
                        // Payload follows the 60-byte layout of the command 159 reply with the
                        // slot number in front: slot, media id, parameter version, the
                        // application-locale name with 20 given as its length, then the nine
                        // factors narrowed to float.
                        IList<byte> para = new List<byte>();
                        para.Add(b);
                        ByteConverter.AppendToList(mcs[b].MediaId, para);
                        ByteConverter.AppendToList(mcs[b].ParameterVersion, para);
                        StringHelper.AddStringToByteList(mcs[b].MediaNameOfAppLocale, para, 20);
                        ByteConverter.AppendToList((float)mcs[b].MediaFactors[1], para);
                        ByteConverter.AppendToList((float)mcs[b].MediaFactors[2], para);
                        ByteConverter.AppendToList((float)mcs[b].MediaFactors[3], para);
                        ByteConverter.AppendToList((float)mcs[b].MediaFactors[4], para);
                        ByteConverter.AppendToList((float)mcs[b].MediaFactors[5], para);
                        ByteConverter.AppendToList((float)mcs[b].MediaFactors[6], para);
                        ByteConverter.AppendToList((float)mcs[b].MediaFactors[7], para);
                        ByteConverter.AppendToList((float)mcs[b].MediaFactors[8], para);
                        ByteConverter.AppendToList((float)mcs[b].MediaFactors[9], para);
                        try
                        {
                            res = SendCmd(device, dn, para.ToArray(), device.BusAddr, out dataIn);
                        }
                        catch (Exception ex)
                        {
                            if (DiagnosticOutputsLevel > 0)
                                DiagnosticMsg("setMediaCorrection/" + b, "Exception: " + ex.Message);
                        }
                        // A failed slot write throws at once, so neither the active type nor the
                        // E/F parameters are written afterwards.
                        if (EE31Result.ACK != res)
                            throw new CommProtException(this, "exception.NAK.received", dn, dataIn);
                    }
                }
            }
            #endregion media correction 0,1

            #region media correction active type
            dn = 213;
            if (d.IsCmdSupported(dn))
            {
                paraOut = new byte[4];
                paraOut[0] = 1;
                paraOut[1] = 3;
                paraOut[2] = 7;
                // Byte 3 is 1 for USER and 0 for every other type; getMediaCorrection reads this
                // value back from reply byte 3.
                paraOut[3] = (byte)(MediaCorrectionType.MEDIA_CORRECTION_TYPE_USER == mcActiveType ? 1 : 0);
                res = EE31Result.Invalid;
                try
                {
                    res = SendCmd(device, dn, paraOut, device.BusAddr, out dataIn);
                }
                catch (Exception ex)
                {
                    if (DiagnosticOutputsLevel > 0)
                        DiagnosticMsg("setMediaCorrection/m", "Exception: " + ex.Message);
                }
                if (EE31Result.ACK != res)
                    throw new CommProtException(this, "exception.NAK.received", dn, dataIn);
            }
            #endregion media correction active type

            #region F-parameter
            // Both a non-empty MediaCorrectionEFParamsVersions and a non-null efParams are needed;
            // with a null efParams nothing is sent for E/F parameters.
            if (!string.IsNullOrEmpty(device.MediaCorrectionEFParamsVersions) && (null != efParams))
            {
                dn = 235;
                if (d.IsCmdSupported(dn))
                {
                    IList<byte> para = null;

                    // The ten header bytes match the read request except byte 0, which is 1 here
                    // instead of 0; byte 6 is 0 for the E values and 1 for the F values in the
                    // second block.
                    para = new List<byte>();
                    para.Add(1);
                    para.Add(0);
                    para.Add(0);
                    para.Add(2);
                    para.Add(0);
                    para.Add(0);
                    para.Add(0);
                    para.Add(2);
                    para.Add(2);
                    para.Add(0);
                    ByteConverter.AppendToList(efParams.MediaId, para);
                    ByteConverter.AppendToList(efParams.ParameterVersion, para);
                    // Entries are sent sorted by DN whatever order efParams.Data holds, which is
                    // the order getMediaCorrection decodes.
                    foreach (var eff in efParams.Data.OrderBy(data => data.DN))
                    {
                        ByteConverter.AppendToList(eff.kE, para);
                        ByteConverter.AppendToList(eff.expE, para);
                    }
                    res = EE31Result.Invalid;
                    try
                    {
                        res = SendCmd(device, dn, para.ToArray(), device.BusAddr, out dataIn);
                    }
                    catch (Exception ex)
                    {
                        if (DiagnosticOutputsLevel > 0)
                            DiagnosticMsg("setMediaCorrection (e-parameter)", "Exception: " + ex.Message);
                    }
                    // A failed E write throws before the F values are sent.
                    if (EE31Result.ACK != res)
                        throw new CommProtException(this, "exception.NAK.received", dn, dataIn);

                    para = null;

                    para = new List<byte>();
                    para.Add(1);
                    para.Add(0);
                    para.Add(0);
                    para.Add(2);
                    para.Add(0);
                    para.Add(0);
                    para.Add(1);
                    para.Add(2);
                    para.Add(2);
                    para.Add(0);
                    ByteConverter.AppendToList(efParams.MediaId, para);
                    ByteConverter.AppendToList(efParams.ParameterVersion, para);
                    foreach (var eff in efParams.Data.OrderBy(data => data.DN))
                    {
                        ByteConverter.AppendToList(eff.kF, para);
                        ByteConverter.AppendToList(eff.expF, para);
                    }
                    res = EE31Result.Invalid;
                    try
                    {
                        res = SendCmd(device, dn, para.ToArray(), device.BusAddr, out dataIn);
                    }
                    catch (Exception ex)
                    {
                        if (DiagnosticOutputsLevel > 0)
                            DiagnosticMsg("setMediaCorrection (f-parameter)", "Exception: " + ex.Message);
                    }
                    if (EE31Result.ACK != res)
                        throw new CommProtException(this, "exception.NAK.received", dn, dataIn);
                }
            }
            #endregion F-parameter
        }
        #endregion MediaCorrection, only DEVICE_TYPE_FSS

        #region LogSettings
        /// <inheritdoc/>
        protected override bool getLogSettings(Device device, out LogSettings logSettings)
        {
            // logSettings is always non-null, even when false is returned.
            logSettings = new LogSettings();

            var d = device as DeviceEE31;
            if (null == d) return false;

            byte dn;
            byte[] paraOut = null;
            byte[] dataIn = null;
            EE31Result res = EE31Result.Invalid;

            dn = 37;
            if (d.IsCmdSupported(dn))
            {
                // Subcommand 0 of command 37 reads the sampling rate; getLogStatistic sends 10 and
                // setLogSettings writes with 1.
                paraOut = new byte[1];
                paraOut[0] = 0;

                try
                {
                    res = SendCmd(device, dn, paraOut, device.BusAddr, out dataIn);
                }
                catch (Exception ex)
                {
                    if (DiagnosticOutputsLevel > 0)
                        DiagnosticMsg("getLogSettings/1", "Exception: " + ex.Message);
                }

                if (EE31Result.ACK == res)
                {
                    if (6 > dataIn.Length)
                        throw new CommProtException(this, "exception.invalid.data.received", dn, dataIn);

                    // Reply byte 1 must echo the subcommand; a reply for another subcommand gives
                    // false, not an exception.
                    if (paraOut[0] != dataIn[1])
                        return false;

                    // Bytes 2-5 hold the sampling rate, which is why 6 bytes are required.
                    logSettings.SamplingRate = ByteConverter.ToUInt32(dataIn, 2, d.IsReverseByteOrder(dn));

                    return true;
                }
            }

            // False covers an unsupported command, a failed send and a NAK alike.
            return false;
        }

        /// <inheritdoc/>
        protected override void setLogSettings(Device device, LogSettings logSettings)
        {
            var d = device as DeviceEE31;
            if (null == d) return;

            byte dn;
            byte[] dataIn = null;
            EE31Result res = EE31Result.Invalid;

            dn = 37;
            if (d.IsCmdSupported(dn))
            {
                // Payload is subcommand 1 followed by the sampling rate; beyond its length, the
                // reply content is not checked.
                IList<byte> para = new List<byte>();
                para.Add(1);
                ByteConverter.AppendToList(logSettings.SamplingRate, para);

                try
                {
                    res = SendCmd(device, dn, para.ToArray(), device.BusAddr, out dataIn);
                }
                catch (Exception ex)
                {
                    if (DiagnosticOutputsLevel > 0)
                        DiagnosticMsg("setLogSettings/1", "Exception: " + ex.Message);
                }

                // A NAK or a failed send is reported, as is an acknowledged reply shorter than 2 bytes.
                if (EE31Result.ACK != res)
                    throw new CommProtException(this, "exception.NAK.received", dn, dataIn);
                if (2 > dataIn.Length)
                    throw new CommProtException(this, "exception.invalid.data.received", dn, dataIn);
            }
        }
        #endregion LogSettings

        #region LogStatistic
        /// <inheritdoc/>
        protected override bool getLogStatistic(Device device, out LogStatistic logStatistic)
        {
            logStatistic = new LogStatistic();

            var d = device as DeviceEE31;
            if (null == d) return false;

            byte dn;
            byte[] paraOut = null;
            byte[] dataIn = null;
            EE31Result res = EE31Result.Invalid;

            dn = 37;
            if (d.IsCmdSupported(dn))
            {
                paraOut = new byte[1];
                // Subcommand 10 of command 37 returns the log statistics.
                paraOut[0] = 10;
                try
                {
                    res = SendCmd(device, dn, paraOut, device.BusAddr, out dataIn);
                }
                catch (Exception ex)
                {
                    if (DiagnosticOutputsLevel > 0)
                        DiagnosticMsg("getLogStatistic/1", "Exception: " + ex.Message);
                }

                if (EE31Result.ACK == res)
                {
                    // After the echoed subcommand in byte 1 come four unsigned 32-bit values at
                    // offsets 2, 6, 10 and 14, so 14 + 4 = 18 bytes are required.
                    if (18 > dataIn.Length)
                        throw new CommProtException(this, "exception.invalid.data.received", dn, dataIn);

                    if (paraOut[0] != dataIn[1])
                        return false;

                    logStatistic.SamplesAvailable = ByteConverter.ToUInt32(dataIn, 2, d.IsReverseByteOrder(dn));
                    logStatistic.SamplesMax = ByteConverter.ToUInt32(dataIn, 6, d.IsReverseByteOrder(dn));
                    uint u = ByteConverter.ToUInt32(dataIn, 10, d.IsReverseByteOrder(dn));
                    // Both timestamps are read as seconds since the Unix epoch; a raw value of
                    // 86400, for example, gives one day after the epoch.
                    logStatistic.OldestSampleTime = DateTimeHelper.FromUnixTimeInSeconds(u);
                    u = ByteConverter.ToUInt32(dataIn, 14, d.IsReverseByteOrder(dn));
                    logStatistic.NewestSampleTime = DateTimeHelper.FromUnixTimeInSeconds(u);

                    return true;
                }
            }

            // logStatistic keeps its default values whenever false is returned.
            return false;
        }
        #endregion LogStatistic
        #endregion protected methods
    }
}
