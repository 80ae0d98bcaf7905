namespace QuaviTra.CommProt
{
    /// <summary>
    /// Records where a setting's value came from. It starts at 1, so a default 0 is not a named
    /// source.
    /// </summary>
    public enum SettingSource
    {
        Unknown = 1, // A setting which was not set yet (no validity).
        DeviceConfigFile, // Setting was extracted from the EE31Config.xml.
        ReportedByDevice, // Setting was queried from the device.
        AppDecision, // Setting not (yet) queried from the device,
        // an application decision was made base on some knowledge or observation.
        Default = Unknown,
        HostConfig = DeviceConfigFile,
        DeviceResponse = ReportedByDevice,
        AutoDetect = ReportedByDevice,
        USED_SETTING_STORED = ReportedByDevice,
    }
}
