/*
 * Implements EE31-specific device operations: writing measurement intervals, backing up and
 * restoring customer calibration data, running a multi-point customer calibration, and reading
 * display settings. The calibration runs as init, then one set-point call per point, then
 * finalize, and the MultiPtCalData object carries state between these calls: the backup taken at
 * init, Pt1 values, LastCompletedPoint and DoNotSendCondition. Finalize uses LastCompletedPoint to
 * decide whether to roll back to the init backup, and it mirrors the calibration-environment
 * command that init sent. Every device exchange goes through SendCmd and is checked against
 * EE31Result, usually ACK. The command timeout and retry count are instance state, and
 * hasDisplayModule changes them only for the length of one probe.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.Ports;
using QuaviTra.Measurement;
using QuaviTra.CRC;
using NLog;

namespace QuaviTra.CommProt
{
    public partial class CommProtEE31 : ACommProtBase
    {
        /// <summary>
        /// Reads the device's interval descriptors, then encodes and sends command 214 for each
        /// requested pair whose MVClass matches an EE31MeasurementIntervalData descriptor. Returns
        /// false when the device has no descriptors, or when any sent command is not ACKed.
        /// Requested classes without a matching descriptor are skipped and do not change the
        /// result. An exception is logged and rethrown, so later entries are not sent.
        /// </summary>
        protected override Boolean setMeasurementIntervals(Device device, IList<KeyValuePair<MVClass, Double>> measIntv)
        {
            IList<MeasurementIntervalData> intervalDatas = null;
            // The descriptors supply the EE31 index, the data type and the conversion factor used
            // below.
            GetMeasurementIntervalsData(device, out intervalDatas);
            if (null == intervalDatas || 0 == intervalDatas.Count) { return false; }

            EnsureConnection(device.Port);
            Boolean result = true;
            foreach (KeyValuePair<MVClass, Double> kvp in measIntv)
            {
                // Takes the first descriptor of the same class. Duplicate keys in measIntv each
                // cause their own command.
                MeasurementIntervalData intervalData = intervalDatas.FirstOrDefault(e => e.MVClass.Equals(kvp.Key));
                if ((null != intervalData) && (intervalData is EE31MeasurementIntervalData))
                {
                    EE31MeasurementIntervalData eeInterval = (EE31MeasurementIntervalData)intervalData;
                    Double dbVal = kvp.Value;
                    // Example: a requested 30 with FromEE31Factor 0.5 becomes 60 before encoding.
                    dbVal = dbVal / eeInterval.FromEE31Factor; // incoming intervals are converted to seconds       
                    int dbLen = 4;
                    // Types 4 and 5 are 16-bit integers. Every other type, including unknown ones,
                    // reserves 4 payload bytes.
                    if ((4 == eeInterval.DataType) || (5 == eeInterval.DataType)) { dbLen = 2; }

                    byte[] rspDataComplete; // received response data
                    byte[] cmdData = null; // Measurement Interval Cmd Data
                    EE31Result result_SetMeasurementIntervals = EE31Result.Invalid; // product response
                    try
                    {
                        // Layout is a constant 1, the EE31 index, the data type, then 2 or 4 value
                        // bytes. For an unknown type the value bytes stay zero.
                        cmdData = new byte[1 + 1 + 1 + dbLen]; // index \ type \ data
                        cmdData[0] = 1;  // always byte 0
                        cmdData[1] = (byte)(eeInterval.EE31Index); // always byte 1
                        cmdData[2] = (byte)(eeInterval.DataType); // always byte 2
                        switch(eeInterval.DataType)
                        {
                            case 1: 
                                // BitConverter writes in host byte order, which is least
                                // significant byte first on little-endian machines.
                                Array.Copy(BitConverter.GetBytes((Single)(dbVal)),0, cmdData,3,4);
                                break;
                            case 2:
                                // Adding 0.5 before a cast that truncates toward zero rounds
                                // positive values to nearest. Example: 2.6 becomes 3.1 and then 3,
                                // while -2.6 becomes -2.1 and then -2.
                                Array.Copy(BitConverter.GetBytes((Int32)(dbVal + 0.5)), 0, cmdData, 3, 4);
                                break;
                            case 3:
                                Array.Copy(BitConverter.GetBytes((UInt32)(dbVal + 0.5)), 0, cmdData, 3, 4);
                                break;
                            case 4:
                                Array.Copy(BitConverter.GetBytes((Int16)(dbVal + 0.5)), 0, cmdData, 3, 2);
                                break;
                            case 5:
                                Array.Copy(BitConverter.GetBytes((UInt16)(dbVal + 0.5)), 0, cmdData, 3, 2);
                                break;
                        }

                        // Send Cmd
                        result_SetMeasurementIntervals = SendCmd(device, 214, cmdData, device.BusAddr, out rspDataComplete);
                    }
                    catch (Exception ex)
                    {
                        if (DiagnosticOutputsLevel > 0)
                        {
                            DiagnosticMsg("setMeasurementIntervals", "Exception: " + ex.Message);
                        }
                        throw;
                    }

                    // A failed entry only clears the overall result. The loop still sends the
                    // remaining intervals.
                    if (EE31Result.ACK != result_SetMeasurementIntervals) { result = false; }
                }
            }

            return result;
        }

        /// <summary>
        /// Only the two adjustment modes fill CalDatas. Any other mode returns a BackupRestoreData
        /// holding only the device.
        /// </summary>
        protected override BackupRestoreData backup(Device device, BackupRestoreMode mode)
        {
            BackupRestoreData bkup = new BackupRestoreData(device);

            if (BackupRestoreMode.AdjustmentData == mode || BackupRestoreMode.AdjustmentAndControlData == mode)
            {
                IDictionary<MVClass, CalData> calDatas = new Dictionary<MVClass, CalData>();

                // Pressure2 and Dimensionless are not in this fixed list, so they are never backed
                // up here. Classes whose read returns null are left out of the dictionary.
                foreach(MVClass mvClass in new MVClass[] { MVClass.Humidity, MVClass.Temperature, MVClass.Pressure, MVClass.CO2, MVClass.Radiation })
                {
                    CalData cd = readCustomerCalData00(device, mvClass);
                    if (null != cd)
                    {
                        calDatas.Add(mvClass, cd);
                    }
                }
                bkup.CalDatas = calDatas;
            }

            return bkup;
        }

        /// <summary>
        /// Writes every stored class/CalData pair back to the device. Other modes do nothing, and
        /// CalDatas must be non-null for the adjustment modes.
        /// </summary>
        protected override void restore(Device device, BackupRestoreData data, BackupRestoreMode mode)
        {
            if (BackupRestoreMode.AdjustmentData == mode || BackupRestoreMode.AdjustmentAndControlData == mode)
            {
                foreach (KeyValuePair<MVClass, CalData> kvp in data.CalDatas)
                {
                    MVClass mvClass = kvp.Key;
                    CalData cd = kvp.Value;
                    writeCustomerCalData(device, mvClass, cd);
                }
            }
        }

        /// <summary>
        /// Creates the EE31-specific data object and returns it even when the internal step returns
        /// early or swallows an exception.
        /// </summary>
        protected override MultiPtCalData multiPointCalibrationInit(
            Device device,
            MVClass mvClass,
            MultiPtCalData.CalibrationTypeEnum calibrationType,
            Int32 numberOfPoints,
            Boolean doNotSendCondition
            )
        {
            MultiPtCalData mpcd = new MultiPtCalDataEE31(device, mvClass, calibrationType, numberOfPoints);
            multiPointCalibrationInit_internal(mpcd, device, mvClass, calibrationType, numberOfPoints, doNotSendCondition);
            return mpcd;
        }

        /// <summary>
        /// Returns silently for a null mpcd, a null device or a non-EE31 device. Otherwise it
        /// records DoNotSendCondition, may send the calibration-environment command, takes the
        /// backup, resets customer calibration for CorrectionFactor and TwoPoint, and reads a
        /// config flag. Any exception is only logged, so the caller can get a partly prepared mpcd.
        /// </summary>
        protected virtual void multiPointCalibrationInit_internal(
            MultiPtCalData mpcd,
            Device device,
            MVClass mvClass,
            MultiPtCalData.CalibrationTypeEnum calibrationType,
            Int32 numberOfPoints,
            Boolean doNotSendCondition
            )
        {
            if ((null == mpcd) || (null == device)) { return; }

            try
            {
                byte cmd = EE31Commands.code_SetCalEnv_CAL213;

                DeviceEE31 devEE31 = device as DeviceEE31;
                if (null == devEE31) { return; }

                // Finalize reads this flag to decide whether to send the matching end-calibration
                // command.
                mpcd.DoNotSendCondition = doNotSendCondition;// prevents writing the last calfunction again at the end[it will destroy the factory calibration]
                if (devEE31.IsCmdSupported(cmd))
                {
                    if (false == doNotSendCondition)
                    {
                        byte[] data;
                        IList<byte> requestData = new List<byte>();
                        requestData.Add(1);             // changing of environment
                        requestData.Add(0x8D);          // to the same state as factory 141
                        requestData.Add(7);             // valid until next restart
                        requestData.Add(2);             // calibration level
                        try
                        {
                            // The response and any exception are ignored. Calibration setup
                            // continues either way.
                            SendCmd(devEE31, cmd, requestData.ToArray(), devEE31.BusAddr, out data);
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                // The backup is taken before any reset, so it holds the customer calibration as it
                // was. Finalize restores it if not all points complete, and SetPoint uses it as
                // the previous calibration for point 1. ActiveData starts as the same object.
                mpcd.BackupData = backup(device, BackupRestoreMode.AdjustmentAndControlData);
                mpcd.ActiveData = mpcd.BackupData;

                // for correction factor and two point calibration : reset all customer calibrations so we only get raw values
                if (MultiPtCalData.CalibrationTypeEnum.CorrectionFactor == calibrationType || MultiPtCalData.CalibrationTypeEnum.TwoPoint == calibrationType)
                {
                    // The CorrectionFactor and TwoPoint formulas in CalType00_01 use measured
                    // values directly, without undoing an earlier gain or offset.
                    ResetCustomerCalibration(mpcd.Device, mvClass);
                }

                if (null != device.XmlDataDeviceCfg)
                {
                    // Defaults to false when the attribute is missing.
                    mpcd.MayShowRawAdjustmentData = device.XmlDataDeviceCfg.GetAttributeAsBool("MayShowRawAdjustmentData", "//CommProt/Product", false);
                }
            }
            catch (Exception ex)
            {
                if (DiagnosticOutputsLevel > 0)
                {
                    DiagnosticMsg("multiPointCalibrationInit", "Exception: " + ex.Message);
                }
            }
        }
        
         /// <summary>
         /// Takes one of two paths. If the device reports customer adjustment sets, it sends that
         /// set's command with the reference value and the date. Otherwise it maps the class to an
         /// internal code, computes a CalData00 (gain, offset, points) and writes it. Both paths
         /// record pointNumber as LastCompletedPoint.
         /// </summary>
         protected override void multiPointCalibrationSetPoint(MultiPtCalData mpcd, Int32 pointNumber, MeasValue reference, MeasValue measured, CalibrationPointType ptType)
        {
            DeviceEE31 device = (DeviceEE31)mpcd.Device;
            MultiPtCalDataEE31 mpcdEE31 = (MultiPtCalDataEE31)mpcd;

            // Customer Adjustment Sets
            IList<CustomerAdjustmentSetData> customerAdjustmentSetDatas = null;
            // A non-empty list selects the adjustment-set path.
            GetCustomerAdjustmentSetData(device, out customerAdjustmentSetDatas);

            if (null != customerAdjustmentSetDatas && 0 < customerAdjustmentSetDatas.Count)
            {
                // On the adjustment-set path only CalibrationType None is accepted.
                if (MultiPtCalData.CalibrationTypeEnum.None != mpcd.CalibrationType)
                {
                    throw new ArgumentException("Unsupported type of calibration!");
                }
                // If no set matches the class, nothing is sent, but the point is still recorded as
                // completed.
                CustomerAdjustmentSetData customerAdjustmentSetData = customerAdjustmentSetDatas.FirstOrDefault(x => x.MVClass == mpcd.MVClass);

                if (null != customerAdjustmentSetData)
                {
                    byte[] requestData = null;
                    byte[] rspData;
                    EE31Result eeRslt = EE31Result.Invalid;
                    try
                    {
                        // The code depends on whether the device is set to US units. The reference
                        // goes through EnsureMVCode with it before its value is packed.
                        MVCode code = QuaviTra.Measurement.SIUSUnit.US == device.SIUS ? customerAdjustmentSetData.MVCodeUS : customerAdjustmentSetData.MVCode;
                        reference.EnsureMVCode(code);
                        DateTime dt = DateTime.Now;
                        // Seven bytes: a 4-byte float reference, then day, month and the year
                        // minus 2000, one byte each.
                        requestData = new byte[7];
                        Float2ByteArray((Single)reference.Value, requestData, 0);    // Reference low
                        requestData[4] = (byte)dt.Day;
                        requestData[5] = (byte)dt.Month;
                        requestData[6] = (byte)(dt.Year - 2000);
                        eeRslt = SendCmd(device, customerAdjustmentSetData.Cmd, requestData, device.BusAddr, out rspData);
                    }
                    catch (Exception ex)
                    {
                        if (DiagnosticOutputsLevel > 0)
                        {
                            DiagnosticMsg("multiPointCalibrationSetPoint", "Exception: " + ex.Message);
                        }
                        throw;
                    }
                    // A NAK whose first byte is 252 raises the out-of-range exception, and any
                    // other NAK with data raises a generic one. Non-NAK failures and an empty NAK
                    // response raise nothing.
                    if (EE31Result.NAK == eeRslt && 1 <= rspData.Length)
                    {
                        if (252 == rspData[0])
                        {
                            throw new CommProtException(this, "exception.customer.adjustment.values.out.of.range");
                        }
                        throw new CommProtException(this, "exception.NAK.received", customerAdjustmentSetData.Cmd, rspData);
                    }
                }

                mpcd.LastCompletedPoint = pointNumber;
            }
            else
            {
                // Pressure uses hPaa when the device measures it and hPag otherwise. Unknown
                // classes throw before anything is written.
                switch (mpcd.MVClass)
                {
                    case MVClass.Humidity: mpcd.codeInternal = MVCode.RH; break;
                    case MVClass.Temperature: mpcd.codeInternal = MVCode.T; break;
                    case MVClass.Pressure:
                    case MVClass.Pressure2:
                        if (device.SupportsMeasuredMVCode(MVCode.hPaa)) { mpcd.codeInternal = MVCode.hPaa; }
                        else { mpcd.codeInternal = MVCode.hPag; }
                        break;
                    case MVClass.CO2: mpcd.codeInternal = MVCode.CO2; break;
                    case MVClass.Radiation: mpcd.codeInternal = MVCode.Rad; break;
                    case MVClass.Dimensionless: mpcd.codeInternal = MVCode.Input1; break;
                    default:
                        throw new ArgumentException("Unknown measurand for calibration!");
                }

                if (!isCustomerCalibrationSupported(device, mpcd.MVClass, true))
                {
                    throw new NotSupportedException("Unsupported measurand for calibration!");
                }

                // Stored on the EE31 data object for use by other calibration code.
                mpcdEE31.EE31Index = MVCodeToEE31MVIndex(device, mpcd.codeInternal);

                // With no measured value given, the current measured value of the internal code is
                // read from the device.
                if (null == measured)
                {
                    measured = GetMeasValue(device, MVType.Measured, 1, mpcd.codeInternal, Measurement.MVOrigin.InvalidOrg);
                }
                switch (mpcd.CalibrationType)
                {
                    case MultiPtCalData.CalibrationTypeEnum.None:
                    case MultiPtCalData.CalibrationTypeEnum.OnePoint:
                    case MultiPtCalData.CalibrationTypeEnum.TwoPoint:
                    case MultiPtCalData.CalibrationTypeEnum.CorrectionFactor:
                        // This switch loads the previous CalData00. At point 1 it prefers the init
                        // backup; later points read the device, so they see what the preceding
                        // point wrote. It throws if neither source yields data.
                        MultiPtCalData.CalType00 cal00MPC = (MultiPtCalData.CalType00)mpcd.CalTypeData;
                        cal00MPC.lastCalData = null;
                        if ((1 == pointNumber) && (null != mpcd.BackupData) && (null != mpcd.BackupData.CalDatas))
                        {
                            KeyValuePair<MVClass, CalData> kvp = mpcd.BackupData.CalDatas.FirstOrDefault(x => x.Key == mpcd.MVClass);
                            if (kvp.Value is CalData00)
                            {
                                cal00MPC.lastCalData = kvp.Value as CalData00;
                            }
                        }
                        if (null == cal00MPC.lastCalData)
                        {
                            cal00MPC.lastCalData = readCustomerCalData00(device, mpcd.codeInternal);
                        }
                        if (null == cal00MPC.lastCalData)
                        {
                            throw new CommProtException(this, "exception.readcustomercaldata.failed");
                        }
                        break;
                }

                // At point 1 of a TwoPoint calibration only the pair is stored and nothing is
                // written. Every other point computes and writes a new CalData00.
                switch (mpcd.CalibrationType)
                {
                    case MultiPtCalData.CalibrationTypeEnum.None:
                    case MultiPtCalData.CalibrationTypeEnum.OnePoint:
                    case MultiPtCalData.CalibrationTypeEnum.TwoPoint:
                    case MultiPtCalData.CalibrationTypeEnum.CorrectionFactor:
                        if ((1 == pointNumber) && (MultiPtCalData.CalibrationTypeEnum.TwoPoint == mpcd.CalibrationType))
                        {
                            measured.EnsureMVCode(mpcd.codeInternal);
                            reference.EnsureMVCode(mpcd.codeInternal);
                            mpcd.Pt1Measured = measured;
                            mpcd.Pt1Reference = reference;
                            break;
                        }

                        Double offsetOfPointAtPtLo;
                        Double gainOfPointAtPtLo;
                        Double previousLowPoint;
                        Double previousHighPoint;
                        multiPointCalibrationSetPoint__CalType00_01(mpcd, pointNumber, reference, measured, ptType, out offsetOfPointAtPtLo, out gainOfPointAtPtLo, out previousLowPoint, out previousHighPoint);

                        CalData00 cal00 = new CalData00();
                        cal00.offset = offsetOfPointAtPtLo;
                        cal00.gain = gainOfPointAtPtLo;
                        cal00.ptLo = previousLowPoint;
                        cal00.ptHi = previousHighPoint;
                        cal00.mvCode = mpcd.codeInternal;
                        cal00.timestamp = DateTime.Now;
                        writeCustomerCalData(device, mpcd.codeInternal, cal00);
                        break;
                }
                mpcd.LastCompletedPoint = pointNumber;

                // Read back after the write, so ActiveData reflects what the device now holds,
                // unlike BackupData.
                mpcd.ActiveData = backup(device, BackupRestoreMode.AdjustmentAndControlData);
            }
        }

        /// <summary>
        /// Computes a linear correction of the form corrected = gain * raw + offset, together with
        /// the raw low and high points it is anchored to. The outputs start as the identity (gain
        /// 1, offset 0) with points copied from lastCalData. Only None and OnePoint change a single
        /// point; TwoPoint and CorrectionFactor replace both.
        /// </summary>
        protected virtual void multiPointCalibrationSetPoint__CalType00_01(MultiPtCalData mpcd, Int32 pointNumber, MeasValue reference, MeasValue measured, CalibrationPointType ptType, out Double offset, out Double gain, out Double newPtLo, out Double newPtHi)
        {
            Int32 diagPtLvl = DiagnosticOutputsLevel;
            if (2 < diagPtLvl) { DiagnosticMsg("MPCSetPoint", "--------------------------------------------------"); };
            Device device = mpcd.Device;
            MultiPtCalData.CalType00 cal00MPC = (MultiPtCalData.CalType00)mpcd.CalTypeData;

            offset = 0.0;
            gain = 1.0;
            newPtLo = cal00MPC.lastCalData.ptLo;
            newPtHi = cal00MPC.lastCalData.ptHi;

            // Rejects a reference whose code does not belong to the calibrated class, before any
            // conversion.
            if (!MVEnumerator.IsMemberOf(reference.Code, mpcd.MVClass))
            {
                throw new ArgumentException("Reference value does not match expected measurand class!");
            }
            if (null == measured)
            {
                measured = GetMeasValue(device, MVType.Measured, 1, mpcd.codeInternal, Measurement.MVOrigin.InvalidOrg);
            }
            // Both values are converted to the internal code so the formulas compare like units.
            measured.EnsureMVCode(mpcd.codeInternal);
            reference.EnsureMVCode(mpcd.codeInternal);

            if (MultiPtCalData.CalibrationTypeEnum.None == mpcd.CalibrationType
                || MultiPtCalData.CalibrationTypeEnum.OnePoint == mpcd.CalibrationType)
            {
                // The factory range comes from the first analog output of the same class,
                // otherwise from the device's factory range. Only its midpoint is used, to
                // classify the point.
                AnalogOutput aOutForPointLoHiHalf = (AnalogOutput)GetPhysicalOutputs(device, false)
                    .FirstOrDefault(o => o is AnalogOutput && MVEnumerator.GetClass(o.Code).Equals(mpcd.MVClass));

                MeasValue measValueFactoryMin = null;
                MeasValue measValueFactoryMax = null;
                MeasValue measValueFactoryHalf = null;
                if (null != aOutForPointLoHiHalf)
                {
                    measValueFactoryMin = new MeasValue(aOutForPointLoHiHalf.Code, Measurement.MVOrigin.InvalidOrg, aOutForPointLoHiHalf.MVRange.Min, mpcd.codeInternal, false);
                    measValueFactoryMax = new MeasValue(aOutForPointLoHiHalf.Code, Measurement.MVOrigin.InvalidOrg, aOutForPointLoHiHalf.MVRange.Max, mpcd.codeInternal, false);
                    measValueFactoryHalf = new MeasValue(aOutForPointLoHiHalf.Code, Measurement.MVOrigin.InvalidOrg, aOutForPointLoHiHalf.MVRange.Min + ((aOutForPointLoHiHalf.MVRange.Max - aOutForPointLoHiHalf.MVRange.Min) / 2.0), mpcd.codeInternal, false);
                }
                else
                {
                    Double minFctDfl;
                    Double maxFctDfl;
                    GetMeasValueRange(device, 0, mpcd.codeInternal, RangeType.Factory, out minFctDfl, out maxFctDfl);
                    measValueFactoryMin = new MeasValue(mpcd.codeInternal, Measurement.MVOrigin.InvalidOrg, minFctDfl, false);
                    measValueFactoryMax = new MeasValue(mpcd.codeInternal, Measurement.MVOrigin.InvalidOrg, maxFctDfl, false);
                    measValueFactoryHalf = new MeasValue(mpcd.codeInternal, Measurement.MVOrigin.InvalidOrg, minFctDfl + ((maxFctDfl - minFctDfl) / 2.0), false);
                }

                // LastOffset is already applied to measured
                Double valuePtLo = cal00MPC.lastCalData.gain * cal00MPC.lastCalData.ptLo + cal00MPC.lastCalData.offset;
                // These are the corrected values that the previous calibration gives at its stored
                // raw low and high points.
                Double valuePtHi = cal00MPC.lastCalData.gain * cal00MPC.lastCalData.ptHi + cal00MPC.lastCalData.offset;

                // Undoes the previous correction. Example: offset 2, gain 1.1 and measured 24 give
                // a raw value of 20. A stored gain of 0 would divide by zero.
                Double valMeasUncal = (measured.Value - cal00MPC.lastCalData.offset) / cal00MPC.lastCalData.gain;

                if (2 < diagPtLvl)
                {
                    // Each value is also printed with 273.15 subtracted.
                    DiagnosticMsg("MPCSetPoint", "Factory Min: " + measValueFactoryMin + " (" + (measValueFactoryMin.Value - 273.15) + "), Max: " + measValueFactoryMax + " (" + (measValueFactoryMax.Value - 273.15) + "), Half: " + measValueFactoryHalf + " (" + (measValueFactoryHalf.Value - 273.15) + ")");
                    DiagnosticMsg("MPCSetPoint", "Last Offset: " + cal00MPC.lastCalData.offset + " (" + (cal00MPC.lastCalData.offset - 273.15) + "), Gain: " + cal00MPC.lastCalData.gain + ", PtLo: " + cal00MPC.lastCalData.ptLo + " (" + (cal00MPC.lastCalData.ptLo - 273.15) + "), PtHi: " + cal00MPC.lastCalData.ptHi + " (" + (cal00MPC.lastCalData.ptHi - 273.15) + ")");
                    DiagnosticMsg("MPCSetPoint", "LastCorrLo: " + valuePtLo + " (" + (valuePtLo - 273.15) + "), LastCorrHi: " + valuePtHi + " (" + (valuePtHi - 273.15) + ")");
                    DiagnosticMsg("MPCSetPoint", "Reference: " + reference + " (" + (reference.Value - 273.15) + "), MeasVal: " + measured + " (" + (measured.Value - 273.15) + "), MeasVal uncal: " + valMeasUncal + " (" + (valMeasUncal - 273.15) + ")");
                }

                // Without an explicit type, a reference below the factory midpoint counts as Low.
                // Example: with range 0..100 the midpoint is 50, so a reference of 20 is Low.
                if (CalibrationPointType.Undefined == ptType || CalibrationPointType.Dflt == ptType)
                {
                    ptType = (reference.Value < measValueFactoryHalf.Value) ? CalibrationPointType.Low : CalibrationPointType.High;
                }

                if (CalibrationPointType.Low == ptType)
                {
                    if (MultiPtCalData.CalibrationTypeEnum.None == mpcd.CalibrationType)
                    {
                        // None keeps the high point's corrected value fixed and draws a line
                        // through it and (raw, reference). Example: gain 1, offset 0, ptHi 80, raw
                        // 20, reference 22 give gain 58/60 ≈ 0.967 and offset ≈ 2.67, which maps
                        // 20 to 22.
                        gain = (valuePtHi - reference.Value) / (cal00MPC.lastCalData.ptHi - valMeasUncal);
                        offset = valuePtHi - (cal00MPC.lastCalData.ptHi * gain);
                    }
                    else
                    {
                        gain = cal00MPC.lastCalData.gain;
                        // OnePoint keeps the gain and shifts the offset by reference minus
                        // measured. Example: offset 1, measured 25, reference 24 give offset 0.
                        offset = reference.Value - measured.Value + cal00MPC.lastCalData.offset;
                    }
                    // The new low point is stored as the raw value, not the reference.
                    newPtLo = valMeasUncal;
                    if (2 < diagPtLvl) { DiagnosticMsg("MPCSetPoint", "-> LOWER Pt Offset: " + offset + " (" + (offset - 273.15) + "), Gain: " + gain + ", PtLo: " + newPtLo + " (" + (newPtLo - 273.15) + ")"); };
                }
                else
                {
                    if (MultiPtCalData.CalibrationTypeEnum.None == mpcd.CalibrationType)
                    {
                        // Mirrors the low case, keeping the low point's corrected value fixed.
                        // Example: ptLo 20 with corrected value 22, raw 80, reference 83 give gain
                        // 61/60 ≈ 1.0167 and offset ≈ 1.67.
                        gain = (reference.Value - valuePtLo) / (valMeasUncal - cal00MPC.lastCalData.ptLo);
                        offset = reference.Value - (valMeasUncal * gain);
                    }
                    else
                    {
                        gain = cal00MPC.lastCalData.gain;
                        offset = reference.Value - measured.Value + cal00MPC.lastCalData.offset;
                    }
                    newPtHi = valMeasUncal;
                    if (2 < diagPtLvl) { DiagnosticMsg("MPCSetPoint", "-> UPPER Pt Offset: " + offset + " (" + (offset - 273.15) + "), Gain: " + gain + ", PtHi: " + newPtHi + " (" + (newPtHi - 273.15) + ")"); };
                }
            }
            else
            {
                // TwoPoint draws a line through (Pt1Measured, Pt1Reference) and the current
                // (measured, reference). CorrectionFactor draws it through the origin. Example:
                // reference 50, measured 40 give gain 1.25 and offset 0. For TwoPoint, pt1 (10,
                // 12) and point (90, 95) give gain 1.0375 and offset 1.625.
                Double ptLo = double.NaN;
                Double ptHi = double.NaN;
                Double refVal = reference.Value;
                Double measVal = measured.Value;

                if (MultiPtCalData.CalibrationTypeEnum.CorrectionFactor == mpcd.CalibrationType)
                {
                    ptLo = 0.0;
                    ptHi = 0.0;
                }
                else
                {
                    ptLo = mpcd.Pt1Reference.Value;
                    ptHi = mpcd.Pt1Measured.Value;
                }

                gain = (refVal - ptLo) / (measVal - ptHi);
                offset = ptLo - (ptHi * gain);
                // Here the stored points are reference values, unlike the raw values stored by the
                // None and OnePoint branches.
                newPtLo = ptLo;
                newPtHi = refVal;
                if (2 < diagPtLvl) { DiagnosticMsg("MPCSetPoint", "-> LOWER Pt Offset: " + offset + " (" + (offset - 273.15) + "), Gain: " + gain + ", PtLo: " + newPtLo + " (" + (newPtLo - 273.15) + ")"); };
            }
            if (2 < diagPtLvl) { DiagnosticMsg("MPCSetPoint", "--------------------------------------------------"); };
        }

        /// <summary>
        /// A calibration counts as complete only when LastCompletedPoint equals NumberOfPoints.
        /// Otherwise the init backup is restored, and a restore error is logged and ignored.
        /// Afterwards the end-calibration environment command is sent unless DoNotSendCondition was
        /// set at init. A null mpcd does nothing.
        /// </summary>
        protected override void multiPointCalibrationFinalize(MultiPtCalData mpcd)
        {
            Boolean completed = false;
            if ((null != mpcd) && (mpcd.LastCompletedPoint == mpcd.NumberOfPoints))
            {
                completed = true;
            }
            if (!completed && (null != mpcd) && (null != mpcd.BackupData))
            {
                try
                {
                    // Restores every class in the backup, not only the calibrated one.
                    restore(mpcd.Device, mpcd.BackupData, BackupRestoreMode.AdjustmentAndControlData);
                }
                catch (Exception ex)
                {
                    if (DiagnosticOutputsLevel > 0)
                    {
                        DiagnosticMsg("multiPointCalibrationFinalize", "Exception: " + ex.Message);
                    }
                }
            }

            // Resetting control settings after a calibration
            if (null != mpcd)
            {
                byte cmd = EE31Commands.code_SetCalEnv_CAL213;

                DeviceEE31 devEE31 = mpcd.Device as DeviceEE31;
                if (null == devEE31) { return; }

                if (devEE31.IsCmdSupported(cmd))
                {
                    if (!mpcd.DoNotSendCondition)
                    {
                        byte[] data;
                        IList<byte> requestData = new List<byte>();
                        requestData.Add(1);             // changing of environment
                        requestData.Add(0x8D);          // to the same state as factory setting
                        requestData.Add(7);             // valid until next restart
                        requestData.Add(0);             // end calibration
                        try
                        {
                            // The response and any exception are ignored.
                            SendCmd(devEE31, cmd, requestData.ToArray(), devEE31.BusAddr, out data);
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Reports no response-time jumpers for any device.
        /// </summary>
        protected override IList<Jumper> getResponseTimeJumper(Device device)
        {
            return new List<Jumper>();
        }

        /// <summary>
        /// Probes for a display by sending command 186 with a 750 ms timeout and one retry. Only an
        /// ACK returns true; a NAK, an exception or an unsupported command returns false.
        /// </summary>
        protected override Boolean hasDisplayModule(Device device)
        {
            byte cmd = EE31Commands.code_GetDisplaySettings; // 186
            DeviceEE31 devEE31 = device as DeviceEE31;
            if (null == devEE31) { return false; }
            if (devEE31.IsCmdSupported(cmd))
            {
                // The timeout and retry count are shared by every SendCmd on this instance. The
                // finally block puts them back even after the early return or an exception.
                UInt32 temp0TimeoutMSec = CmdTimeoutMSec;
                UInt32 temp0TimeoutAutoRetries = CmdTimeoutAutoRetries;
                CmdTimeoutMSec = 750;
                CmdTimeoutAutoRetries = 1;
                try
                {
                    if (EE31Result.ACK == SendCmd(device, cmd, null, device.BusAddr))
                    {
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    if (DiagnosticOutputsLevel > 0)
                    {
                        DiagnosticMsg("hasDisplayModule", "Exception: " + ex.Message);
                    }
                }
                finally
                {
                    CmdTimeoutMSec = temp0TimeoutMSec;
                    CmdTimeoutAutoRetries = temp0TimeoutAutoRetries;
                }
            }
            return false;
        }
        
        /// <summary>
        /// Combines two optional reads. Returns null for a non-EE31 device, or when command 186 is
        /// supported but not ACKed. Otherwise it returns a DisplaySettings holding whatever the
        /// supported commands provided.
        /// </summary>
        protected override DisplaySettings getDisplaySettings(Device device)
        {
            DeviceEE31 devEE31 = device as DeviceEE31;
            if (null == devEE31) { return null; }

            byte cmd;
            byte[] requestData = null;
            byte[] responseData = null;
            EE31Result result = EE31Result.Invalid;
            DisplaySettings displaySettings = new DisplaySettings();

            cmd = EE31Commands.code_GetDisplaySettings; // 186
            if (devEE31.IsCmdSupported(cmd))
            {
                try { result = SendCmd(device, cmd, null, device.BusAddr, out responseData); }
                catch (Exception ex)
                {
                    if (DiagnosticOutputsLevel > 0)
                    {
                        DiagnosticMsg("getDisplaySetting", "Exception: " + ex.Message);
                    }
                }

                // After an exception the result stays Invalid, so this returns before responseData
                // is used.
                if (EE31Result.ACK != result) { return null; } // NACK of older products

                const int respSize = 2;
                // At least the settings byte and one measurand byte are required.
                if (respSize > responseData.Length)
                {
                    throw new CommProtException(this, "exception.invalid.data.received", cmd, responseData);
                }

                byte settings = responseData[0];
                // Example: a settings byte of 0xA2 has bit 7 set, so no translation is needed; bit
                // 5 set, so the backlight is on; and low bits 2, so the mode is MultiValue.
                displaySettings.MVCodesNumberTranslationNeeded = !(128 == (settings & 128)); // not set -> new EE31 MV Indexes used, but the values have a size of 1 byte => first 256 MV Codes become translated, rest keeps the same
                displaySettings.BacklightActive = (32 == (settings & 32));
                int dispMode = settings & 0b111; // bit 0 + 1 + 2 (3 bits)
                switch (dispMode)
                {
                    case 0: displaySettings.DisplayMode = DisplayMode.Default; break;
                    case 1: displaySettings.DisplayMode = DisplayMode.SingleValue; break;
                    case 2: displaySettings.DisplayMode = DisplayMode.MultiValue; break;
                    case 3: displaySettings.DisplayMode = DisplayMode.AutoMultiValueSegDefByUser; break;
                    case 4: displaySettings.DisplayMode = DisplayMode.AutoMultiValueSegDefByDevice; break;
                    // Modes 5 to 7 leave DisplayMode at its constructor value.
                    case 5: break;
                    case 6: break;
                    case 7: break;
                }

                displaySettings.AssignedMeasurands = new List<MVCode>();
                // Each byte after the first is one measurand slot. In untranslated mode, 255
                // becomes code 0.
                for (int i = 1; i < responseData.Count(); i++) // start at 1 because 0 is for device settings
                {
                    MVCode mvCode = 0;
                    if (displaySettings.MVCodesNumberTranslationNeeded) { mvCode = EE31MVIndexToMVCode(device, responseData[i]); }
                    else if (255 == responseData[i]) { mvCode = 0; }
                    else { mvCode = (MVCode)responseData[i]; }

                    displaySettings.AssignedMeasurands.Add(mvCode);
                }
            }

            cmd = EE31Commands.code_ReadExtendedData; // 223
            if (devEE31.IsCmdSupported(cmd))
            {
                // Reset so a failure of this command is not mistaken for the earlier ACK.
                result = EE31Result.Invalid;
                requestData = new byte[1];
                requestData[0] = 0; // Index
                try { result = SendCmd(device, cmd, requestData, device.BusAddr, out responseData); }
                catch (Exception ex)
                {
                    if (DiagnosticOutputsLevel > 0)
                    {
                        DiagnosticMsg("getDisplaySetting", "Exception: " + ex.Message);
                    }
                }

                if (EE31Result.ACK == result)
                {
                    // A byte of 255 leaves the field unset. The switch interval is the byte times
                    // 100, for example 5 becomes 500. A non-ACK leaves all these fields untouched.
                    if (1 < responseData.Length && 255 != responseData[1]) { displaySettings.SwitchInterval = responseData[1] * 100; }
                    if (2 < responseData.Length && 255 != responseData[2]) { displaySettings.BacklightBrightness = responseData[2]; }
                    if (3 < responseData.Length && 255 != responseData[3]) { displaySettings.Contrast = responseData[3]; }
                    if (4 < responseData.Length && 255 != responseData[4])
                    {
                        switch (responseData[4])
                        {
                            // Values other than 1 to 3 map to Undefined.
                            case 1: displaySettings.DisplayOrientation = DisplayOrientation.Portrait; break;
                            case 2: displaySettings.DisplayOrientation = DisplayOrientation.Landscape_SwitchesConnectorSide; break;
                            case 3: displaySettings.DisplayOrientation = DisplayOrientation.Landscape; break;
                            default: displaySettings.DisplayOrientation = DisplayOrientation.Undefined; break;
                        }
                    }
                }
            }
            return displaySettings;
        }
    }
}
