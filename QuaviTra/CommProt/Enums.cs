using System;

using QuaviTra.Measurement;

namespace QuaviTra.CommProt
{
    /// <summary>
    /// Possible bus protocols of a device.
    /// </summary>
    public enum BusProtocolKind
    {
        INVALID = 176,
        EE31Slave = 177,
        EE31Master = 178,
        E2Bus = 180,
        Modbus = 181,
        BACnet = 182,
        Meterbus = 183,
        UMB = 184,
        I2C = 185,
        EEASCII = 186,
        ModbusMaster = 187,
        CANopen = 188,
        IOLink = 189,

        BootloaderMode = 174,
        OnlyReportDoNotSwitch = 175,
        EE31 = EE31Slave,
        iec62056_21 = CANopen,
    }

    /// <summary>
    /// Possible states if a connected device uses multiple ports.
    /// </summary>
    public enum ComPortKind
    {
        CurrentPort = 254,
        CustomerInterfacePort = 255,
    }

    /// <summary>
    /// Possible states if a connected device shall be reconfigured regarding
    /// used COM port:
    /// - permanet: use the new COM port also after de- and reconnecting and
    ///   after a complete application restart.
    /// - temporary: use the new COM port only until closing the connection.
    /// </summary>
    public enum ComPortChangeMode
    {
        Permanent = 0,
        Temporary,
        NextPowerCycle,
        Immediately = Permanent,
        AUTO = Temporary,
    }

    /// <summary>
    /// Possible states if device specific calibration data and/or accuracy
    /// details shall be backup or restored:
    /// - backup/restore all device specific calibration and accuracy data
    /// - backup/restore only device specific calibration data produced by a
    ///   customer via two point adjustment
    /// </summary>
    public enum BackupRestoreMode
    {
        /// <summary>
        /// full backup or restore:
        /// device specific calibration
        /// device specific accuracy
        /// customer calibrations
        /// </summary>
        Full = 1,
        /// <summary>
        /// partial/ customized backup or restore:
        /// customer calibrations and plausibility checks
        /// </summary>
        CustomerCalibrations,
        AdjustmentData = CustomerCalibrations,
        LastCalibrated = CustomerCalibrations,
        AdjustmentAndControlData = Full,
    }

    /// <summary>
    /// Kind of the ethernet address configuration.
    /// </summary>
    public enum EthernetConfigurationKind : byte
    {
        INVALID = 0,
        Static = 1,
        Dynamic = 2,
        DHCP = Dynamic,
    }

    /// <summary>
    /// StartReference In configuration of mode F.
    /// Start Reference Transducer Differential Pressure.
    /// </summary>
    public enum ExternalTransmitterType
    {
        U = 1, // Start/ Stop Reference Transducer Differential Pressure
        I = 2, // SCO-dependent current dependent pressure transmitter
    }

    /// <summary>
    /// Options for device factory reset. May be combined by OR (|) for use.
    /// </summary>
    public enum FactoryResetOption
    {
        /// <summary>
        /// Reset only device specific settings.
        /// </summary>
        ResetNothing = 0,
        /// <summary>
        /// Reset device settings regarding environmental conditions.
        /// </summary>
        ResetStandardConditions = 0x01,
        /// <summary>
        /// Reset device settings regarding process conditions.
        /// </summary>
        ResetProcessPressure = 0x100,
        System = ResetStandardConditions,
        Partial = ResetProcessPressure,
    }

    /// <summary>
    /// Predefined display types.
    /// </summary>
    public enum DisplayMode
    {
        /// <summary>
        /// Switches off the display.
        /// </summary>
        Off = 0x01,
        /// <summary>
        /// Shows no. 1 channel always.
        /// </summary>
        OneLine = 0x02,
        /// <summary>
        /// Shows no. 1 & no. 2 channel alternating.
        /// </summary>
        OneLineAlternating = 0x03,
        /// <summary>
        /// Shows no. 1 & no. 2 channel permanently.
        /// </summary>
        TwoLines = 0x04,
        /// <summary>
        /// Shows no. 1, no. 2 & no. 3 channel permanently.
        /// </summary>
        ThreeLines = 0x05,
        Standard = 0x10,
        History = 0x11,
        Factory = 0x12,
        StandardAndHistory = 0x13,
        Default = Standard,
        SingleValue = History,
        MultiValue = Factory,
        AutoMultiValueSegDefByUser = StandardAndHistory,
        AutoMultiValueSegDefByDevice = Off,
        // The names of the display modes of devices with a limit bar, on the same five EE31 codes
        // (0xBA/0xB9 settings bits 0..2: 0 Standard ... 4 Off).
        Measurand = Standard,
        LimitBar = History,
        Alternating = Factory,
        AlternatingOnlyFirstAndSecondAV = StandardAndHistory,
        AlternatingOnlyFirstClassOfFirstAndSecondAV = Off,
    }

    public enum DisplayOrientation
    {
        INVALID = 0,
        Normal = 1,
        UpsideDown = 2,
        Side270 = 3,
        Side90 = 4,
        Standard = Normal,
        Undefined = Normal,
        Rotated90 = Side90,
        Portrait = Side90,
        Rotated180 = UpsideDown,
        Landscape_SwitchesConnectorSide = UpsideDown,
        Rotated270 = Side270,
        Landscape = Side270,
    }

    /// <summary>
    /// Indicates the level of possible functional issues with the device.
    /// </summary>
    public enum DeviceErrorSeverity
    {
        /// <summary>
        /// The device operates normally. (ERROR_CODE dependant)
        /// </summary>
        NormalOperation = 0,
        /// <summary>
        /// The device operates with restrictions. (ERROR_CODE dependant)
        /// </summary>
        SubNormalOperation,
        /// <summary>
        /// A device service is recommended.
        /// </summary>
        ServiceRecommended,
        /// <summary>
        /// A user management error was detected.
        /// </summary>
        UserManageableError,
        /// <summary>
        /// The device does not guarantee to produce valid meaured values.
        /// </summary>
        SevereError,
        DEVICE_SEVERITY_INFO = NormalOperation,
    }

    /// <summary>
    /// Used to define how an error flag with a numeric value shall be indicated
    /// </summary>
    public enum ErrorIndicationMode
    {
        /// <summary>
        /// No data available regarding this error flag.
        /// </summary>
        NO_VALUE = -2,
        INVALID = -1,
        Off = 0,
        /// <summary>
        /// *1, *2, *4... of parameter, or *1, *10, *100... of parameter
        /// </summary>
        Active,
        Value,
    }

    /// <summary>
    /// Type to distinguish heating and recovery durations for heated
    /// pressure sensors.
    /// </summary>
    public enum DurationType : byte
    {
        INVALID = 0,
        Heating = 1,
        Recovery = 2,
        Interval = 3,
        Humi = 4,
        Temp = 5,
        Water = 6,
    }
}
