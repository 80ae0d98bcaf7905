/*
 * Holds the calibration state of a device and the lookups for EE31 configuration indices. A
 * MultiPtCalData instance carries one adjustment run for one MVClass. Its constructor gives every
 * progress field a starting value and attaches a CalType00, whose lastCalData can hold a CalData00
 * with gain, offset, point values and a timestamp. BackupRestoreData groups CalData by MVClass for
 * a device. EE31ModeConfig maps configuration indices to a data-type byte and to product-specific
 * variants.
 */
using System;
using System.Collections.Generic;

using QuaviTra.Measurement;

namespace QuaviTra.CommProt
{
    public class CalData
    {
    }

    /// <summary>
    /// (e.g. EE210 Rev.13, EE260 Rev.9, EE30 Rev.9, EE26 Rev.1, MMi31)
    /// </summary>
    /// <remarks>Formerly named as StateOfCalibration_00.</remarks>
    public class CalData00 : CalData
    {
        public double gain = 1;
        public double offset = 0;
        public double ptLo = 0;
        public double ptHi = 0;
        public MVCode mvCode = 0;
        /// <summary>
        /// Nullable, so a record without a recorded time stays distinguishable from one that has a
        /// time.
        /// </summary>
        public DateTime? timestamp = null;
    }


    /// <summary>
    /// multi-point calibration supports input checking/ re-entering...
    /// </summary>
    /// <remarks>Formerly named as CalibrationFor01.</remarks>
    public class MultiPtCalData
    {
        internal MVCode codeInternal;


        /// <summary>
        /// Identifies the calibration protocol/ algorithm.
        /// </summary>
        public enum CalibrationTypeEnum
        {
            Default50PctOfRange_1_or_2_points,
            DefaultOffset,
            FixedZero_1_point,
            FreeRange_2_point,
            /// <summary>
            /// The names after FreeRange_2_point are aliases that share the values of the first
            /// four, so the enum has only four distinct values, 0 to 3. For example, None, Trim and
            /// Default50PctOfRange_1_or_2_points all equal 0.
            /// </summary>
            None = Default50PctOfRange_1_or_2_points,
            OnePoint = DefaultOffset,
            CorrectionFactor = FixedZero_1_point,
            TwoPoint = FreeRange_2_point,
            Trim = Default50PctOfRange_1_or_2_points,
            New = FreeRange_2_point,
        }


        internal Device Device { get; private set; }
        public MVClass MVClass { get; private set; }
        internal CalibrationTypeEnum CalibrationType { get; private set; }
        internal int NumberOfPoints { get; private set; }
        /// <summary>
        /// Starts at 0 in the constructor. Unlike NumberOfPoints, which is fixed at construction,
        /// it has an internal setter, so code outside the class can advance it.
        /// </summary>
        internal int LastCompletedPoint { get; set; }


        internal CalType CalTypeData { get; set; }

        internal BackupRestoreData BackupData { get; set; }
        internal BackupRestoreData ActiveData { get; set; }
        internal bool MayShowRawAdjustmentData { get; set; }


        internal MeasValue Pt1Measured { get; set; }
        internal MeasValue Pt1Reference { get; set; }


        internal bool DoNotSendCondition { get; set; }


        public MultiPtCalData(Device device,
                              MVClass mvClass,
                              CalibrationTypeEnum calibrationType,
                              int numberOfPoints)
        {
            Device = device;
            MVClass = mvClass;
            CalibrationType = calibrationType;
            NumberOfPoints = numberOfPoints;
            LastCompletedPoint = 0;

            codeInternal = 0;
            CalTypeData = null;
            // Every named value falls into one of the four cases, so any defined calibration type
            // gets a fresh CalType00. A value cast from an integer outside 0 to 3 leaves
            // CalTypeData null.
            switch (calibrationType)
            {
                case CalibrationTypeEnum.Default50PctOfRange_1_or_2_points:
                case CalibrationTypeEnum.DefaultOffset:
                case CalibrationTypeEnum.FixedZero_1_point:
                case CalibrationTypeEnum.FreeRange_2_point:
                    CalTypeData = new CalType00();
                    break;
            }

            // Backup and active data and the first point's measured and reference values start as
            // null; callers assign them through the internal setters.
            BackupData = null;
            ActiveData = null;
            MayShowRawAdjustmentData = false;

            Pt1Measured = null;
            Pt1Reference = null;

            DoNotSendCondition = false;
        }


        public class CalType
        {
        }

        public class CalType00 : CalType
        {
            /// <summary>
            /// Left null when MultiPtCalData creates the CalType00.
            /// </summary>
            public CalData00 lastCalData;
        }
    }


    /// <summary>
    /// Higher numbers supersede lower ones, if set.
    /// </summary>
    public enum CalibrationPointType
    {
        INVALID = 0,
        Auto = 1,
        Lower = 2, // -2 --> only deserialized old files
        Upper = 3, // -3 --> only deserialized old files
        /// <summary>
        /// Undefined, Dflt, Low and High are aliases, so Undefined equals INVALID (0) and High
        /// equals Upper (3).
        /// </summary>
        Undefined = INVALID,
        Dflt = Auto,
        Low = Lower,
        High = Upper,
    }


    public class BackupRestoreData
    {
        public Device Device { get; set; }
        /// <summary>
        /// Keyed by MVClass, so a device holds at most one CalData per class. The constructor
        /// leaves this null until it is assigned.
        /// </summary>
        public IDictionary<MVClass, CalData> CalDatas { get; set; }


        public BackupRestoreData(Device device)
        {
            Device = device;
        }
    }

    public class EE31ModeConfig
    {
        public enum Index : byte
        {
            UserApplication_EE6x0D = 1,
            PressureCompensation_EE8915 = 4,
            SensorHeating_EE260 = 33,
            ProbeHeating_EE260 = 30,

            DigitalAnalogSwitch = 130,
            HeatOutputLevel = 131,
            SensorHeating = 132,
            ProbeHeating = 137,
            PressureCompensation = 143,
            /// <summary>
            /// ModeHeatOutput shares value 131 with HeatOutputLevel, and APPLICATION shares 1 with
            /// UserApplication_EE6x0D.
            /// </summary>
            ModeHeatOutput = HeatOutputLevel,
            /// <summary>
            /// The application mode byte, one bit per application: 0x01 differential pressure,
            /// 0x02 volume flow, 0x04 flow rate, 0x08 filter monitoring, 0x10 fill level.
            /// </summary>
            APPLICATION = UserApplication_EE6x0D,
        }


        /// <summary>
        /// Each distinct Index value maps to data type 7, and aliases reach it through their shared
        /// values.
        /// </summary>
        private static Dictionary<Index, byte> _dictConfDataType = new Dictionary<Index, byte>()
        {
            { Index.UserApplication_EE6x0D        , 7},
            { Index.PressureCompensation_EE8915   , 7},
            { Index.SensorHeating_EE260           , 7},
            { Index.ProbeHeating_EE260            , 7},
            { Index.DigitalAnalogSwitch           , 7},
            { Index.HeatOutputLevel               , 7},
            { Index.SensorHeating                 , 7},
            { Index.ProbeHeating                  , 7},
            { Index.PressureCompensation          , 7},
        };

        public static byte GetDataType(Index idx)
        {
            // An index value missing from the table, such as one cast from an unlisted byte,
            // throws KeyNotFoundException.
            return _dictConfDataType[idx];
        }

        public static EE31ModeConfig.Index GetDeviceSpecificFromString(string prodId, EE31ModeConfig.Index idxStandardized)
        {
            // Device specific configuration columns are stored with Id plus prodId as suffix
            EE31ModeConfig.Index idxSpecific;
            // Example: SensorHeating with prodId "EE260" builds "SensorHeating_EE260", which
            // parses to 33. With "EE30" no such name exists, so SensorHeating (132) is returned
            // unchanged. The name match is case-sensitive.
            if (Enum.TryParse($"{idxStandardized}_{prodId}", out idxSpecific))
            {
                return idxSpecific;
            }
            return idxStandardized;
        }
    }
}
