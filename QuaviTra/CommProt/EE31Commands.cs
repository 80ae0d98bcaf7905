namespace QuaviTra.CommProt
{
    /// <summary>
    /// Command bytes of the EE31 protocol that the parts of CommProtEE31 name instead of writing the number.
    /// </summary>
    public static class EE31Commands
    {
        public const byte code_SetCalEnv_CAL213 = 213;
        public const byte code_GetDisplaySettings = 186;
        public const byte code_ReadExtendedData = 223;
    }

    /// <summary>
    /// Command bytes of the sensor property, auto recovery, water content and oil commands.
    /// </summary>
    public enum EE31Command : byte
    {
        ReadDevWaterCorrParamsC1ToC4 = 0x7A,
        WrDevWaterCorrParamsC1ToC4 = 0x7B,
        ReadDevOilName = 0x7C,
        WriteDevOilName = 0x7D,
        ReadDevWaterCalAAndB = 0x7E,
        WrDevWaterCalAAndB = 0x7F,
        AutomaticModes = 0x90,
        TimeControl = 0x91,
        HumiSensorProp = 0x92,
        SetHumiSensorProp = 0x93,
        ReadRelHumiSensorOffGain = 0x94,
        WrRelHumiSensorOffGain = 0x95,
        TempSensorProp = 0x96,
        SetTempSensorProp = 0x97,
        WaterTempSensorProp = 0x98,
        SetWaterTempSensorProp = 0x99,
        ReadTempSensorOffset = 0x9A,
        WriteTempSensorOffset = 0x9B,
        ReadHumiTrigger = 0x9C,
        WriteHumiTrigger = 0x9D,
        ReadSorptionIsotherm = 0xAC
    }

    /// <summary>
    /// Tasks of the automatic modes command whose activation flag can be read and written.
    /// </summary>
    public enum EE31TaskId : byte
    {
        INVALID_TASK = 0,
        SetConsiderationHumiTempTime = 1,
        SetDevWaterConsiderationTime = 2
    }

    /// <summary>
    /// Sub-command of the automatic modes command; 1 writes the activation state.
    /// </summary>
    public enum TaskListCommand : byte
    {
        ACTIVATION_OF_AND_READ_AUTO_MODE = 0
    }

    /// <summary>
    /// Whether the time control command reads the current or writes a new duration.
    /// </summary>
    public enum DurationTimeValueType : byte
    {
        CURR_VALUE = 0,
        NEW_VALUE = 1
    }

    /// <summary>
    /// Coded data types after the numeric ones (0x01 float to 0x07 boolean) that CodedDataTypeSize knows.
    /// </summary>
    public enum CodedDataType
    {
        BIT_FIELD_8 = 0x08,
        SHORT_TIME = 0x09,
        QUADWORD_TIME = 0x0A
    }

    /// <summary>
    /// The steps of a device identification, as passed to OnIdentifyDevice.
    /// </summary>
    public static class IdentifyActionEnum
    {
        public const int DetectDevice = 1;
        public const int DetectFwVer = 2;
        public const int DetectDeviceDetails = 3;
        public const int DetectMvCodesAndRanges = 4;
        public const int ReadCommParameters = 5;
    }
}
