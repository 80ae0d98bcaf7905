using System.IO.Ports;

namespace QuaviTra.CommProt {
    /// <summary>
    /// Serial line settings of a port or a device. Two settings are equal when all values are.
    /// </summary>
    public class ComPortSettings
    {
        public int Baudrate { get; set; } = 9600;
        public int Databits { get; set; } = 8;
        public Parity Parity { get; set; } = Parity.None;
        public StopBits Stopbits { get; set; } = StopBits.One;
        public Handshake Handshake { get; set; } = Handshake.None;
        /// <summary>Read timeout of the port; 0 keeps the port's default.</summary>
        public uint RxTimeoutMSec { get; set; }
        /// <summary>Write timeout of the port; 0 keeps the port's default.</summary>
        public uint TxTimeoutMSec { get; set; }

        public ComPortSettings() { }

        public ComPortSettings(ComPortSettings cps)
        {
            Baudrate = cps.Baudrate;
            Databits = cps.Databits;
            Parity = cps.Parity;
            Stopbits = cps.Stopbits;
            Handshake = cps.Handshake;
            RxTimeoutMSec = cps.RxTimeoutMSec;
            TxTimeoutMSec = cps.TxTimeoutMSec;
        }

        public override bool Equals(object obj)
        {
            ComPortSettings other = obj as ComPortSettings;
            return other != null && Baudrate == other.Baudrate && Databits == other.Databits && Parity == other.Parity
                && Stopbits == other.Stopbits && Handshake == other.Handshake
                && RxTimeoutMSec == other.RxTimeoutMSec && TxTimeoutMSec == other.TxTimeoutMSec;
        }

        public override int GetHashCode()
        {
            return System.HashCode.Combine(Baudrate, Databits, Parity, Stopbits, Handshake, RxTimeoutMSec, TxTimeoutMSec);
        }
    }

    /// <summary>
    /// Tells which customer adjustments may be reset on a device. Values start at 1, so 0 never
    /// names a valid limitation.
    /// </summary>
    public enum ResetCustomerAdjustmentsLimitation
    {
        /// <summary>
        /// Customer adjustments are not supported at all.
        /// </summary>
        Unsupported = 1,
        /// <summary>
        /// Only adjustments for specific mv codes may be deleted, not the global ones.
        /// </summary>
        SpecificOnly = 2,
        /// <summary>
        /// Customer adjustments may be deleted for any mv code, but globals only.
        /// </summary>
        GlobalOnly = 3,
        /// <summary>
        /// Customer adjustments may be deleted for any mv code not only globals.
        /// </summary>
        NoLimitation = 4,
        CalibratableMVClassesOnly = 5,
        TemperatureOnly = 6,
        NotSupported = Unsupported,
    }
    /// <summary>
    /// INVALID is 0, so a default-initialised value never reads as a real type.
    /// </summary>
    public enum MVType { INVALID = 0, Any = 1, Raw = 2, Calibrated = 3, Measured = Calibrated, Measurand = Calibrated };
    /// <summary>
    /// Which media the media correction applies to.
    /// </summary>
    public enum MediaCorrectionType { CalibrationMedia, ProcessMedia, MEDIA_CORRECTION_TYPE_OFF = CalibrationMedia, MEDIA_CORRECTION_TYPE_USER = ProcessMedia, Calibration = CalibrationMedia, Process = ProcessMedia };

    /// <summary>
    /// NO_VALUE is -1 and INVALID is 0, so real variants start at 1.
    /// </summary>
    public enum MVVariant
    {
        NO_VALUE = -1,
        INVALID = 0,
        MeasVal,
        MinValue,
        MaxValue,
        AvgValue,
        MeasValRaw,
        RawCalibratedData = MeasValRaw,
    }

    /// <summary>
    /// Numbering starts at 1. Later members follow on in order, so inserting a member shifts their
    /// numbers.
    /// </summary>
    public enum PhysOutputType { U = 1, I, f, Relais, Pulse, None = 0, Voltage = U, AnalogVoltage = U, Current = I, AnalogCurrent = I, Current_mA = I, Current_4_20mA = I, mA = I, Relais_SimpleLimitSwitch = Relais };

    /// <summary>
    /// Specifies the ranges that are assigned to probes.
    /// In case of is PT806 custom may be extended but left for compatibility.
    /// </summary>
    public enum RangeType
    {
        /// <summary>
        /// Factory ranges or those defined by a nested calibration (e.g. 40bars for our air pressure sensor).
        /// </summary>
        Factory = 1,
        /// <summary>
        /// Customer limitations or, if not defined, Factory ranges.
        /// </summary>
        Custom,
        MinValue = Factory,
        Max = Factory,
        REASONABLE = Factory,
        ANY = Factory,
        MaxValue = Custom,
        Range = Custom,
    }

    /// <summary>
    /// Explicit values are kept so the numbers stay stable.
    /// </summary>
    public enum RelaisActivity
    {
        Idle = 0,
        Active = 1
    }

    /// <summary>
    /// ErrorIndication makes the relay signal a device error instead of a measurement threshold.
    /// </summary>
    public enum RelaisMode
    {
        Hysteresis = 0,
        Window = 1,
        ErrorIndication = 2,
        SimpleLimitSwitch = Hysteresis,
        RelaisLimit1_2 = Hysteresis,
        InWindow = Window,
        RelaisLimit2_2 = Window,
        ErrorIndicationOutput = ErrorIndication,
        Alarm = ErrorIndication,
    }

    /// <summary>
    /// The underlying values 0 and 1 are set explicitly.
    /// </summary>
    public enum RelaisNormalState
    {
        NormallyClosed = 0,
        NormallyOpen = 1,
        ClosedInNormalState = NormallyClosed,
        OpenInNormalState = NormallyOpen,
        open = NormallyOpen,
    }

    /// <summary>
    /// Shares its numbering with MVVariant for the first members, but has no raw variant.
    /// </summary>
    public enum LogVariant
    {
        NO_VALUE = -1,
        INVALID = 0,
        MeasVal, // 1
        MinValue,// 2
        MaxValue, // 3
        AvgValue// 4
    }
}
