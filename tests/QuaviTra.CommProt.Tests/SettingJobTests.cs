/*
 * End-to-end tests that drive the public calls of CommProtEE31 against a simulated device and
 * check that values written through Set calls come back through Get calls. Most tests build the
 * device from an INI-style text with StandIn.ScanOne, which returns the device handle, the
 * protocol object and the scanned Device. They dispose the handle in a using block and sometimes
 * inspect device-side state through Command("dump"). The firmware test instead writes its own
 * packages, built by FirmwareFile and Efx, into a temporary folder, scans the device itself and
 * deletes the folder in finally.
 */
using System.Text;
using ICSharpCode.SharpZipLib.Zip;
using QuaviTra.CRC;
using QuaviTra.Measurement;
using Xunit;

namespace QuaviTra.CommProt.Tests
{
    /// <summary>
    /// Device jobs sensor parameters, logged data, Ethernet, modes and process parameters,
    /// backup/restore, firmware update, counters and limits, end to end: the library's public calls on
    /// CommProtEE31 against the stand-in device (stubs/EE31Device/SettingJobs.cs) on a pty pair.
    /// </summary>
    public class SettingJobTests
    {
        [Fact]
        public void SensorParametersAreWrittenAndReadBack()
        {
            var (standIn, prot, device) = StandIn.ScanOne(@"
[device]
humisensor = 75.5 230
humioffsetgain = 0.5 1
tempsensor = 1000 3850
tempsensor2 = 100 3850
tempoffset = 0.25
humitrigger = 85 0 0 0
waterab = 1.5 -2.25
waterc = 1 2 3 4
sorption = 0.5 1 1.5 2 2.5 20
recovery.1 = 9:600
recovery.3 = 10:3600
automode.1 = 0
automode.2 = 0
oilname = Oil A
media.0 = 1 22 1 1 1 1 1 1 1 1 1
medianame.0 = Air
media.1 = 2000 3 1 1 1 1 1 1 1 1 1
medianame.1 = User
mode.3 = 1");
            using (standIn)
            {
                // Reading the oil name before any write confirms that the config's oilname key is
                // what the device serves, so the later read-back proves the write replaced it.
                Assert.Equal("Oil A", prot.GetOilName(device));

                prot.SetHumiditySensorProperties(device, 80.25, 231);
                prot.SetHumiditySensorOffsetGain(device, -1.5, 0.75);
                prot.SetTemperatureSensorProperties(device, 1, 1001.5, 3851);
                prot.SetTemperatureSensorProperties(device, 2, 100.25, 3900);
                prot.SetTemperatureSensorResistanceOffset(device, 0.125);
                // The humidity duration of 30 minutes is checked later against
                // TimeSpan.FromMinutes(30), and the water duration against two days with the
                // enable flag true.
                prot.SetAutoRecoveryDuration(device, DurationType.Humi, new TimeSpanObj(0, 30, 0), false);
                prot.SetAutoRecoveryDuration(device, DurationType.Water, new TimeSpanObj(2, 0, 0, 0), true);
                prot.SetAutoRecoveryHumidityTriggerValue(device, new MeasValue(MVCode.humi, MVOrigin.Device, 92.5), true);
                prot.SetWaterContentParametersAB(device, 2.5, -3.75);
                prot.SetWaterContentParametersC1ToC4(device, 0.5, 1.5, 2.5, 3.5);
                prot.SetOilName(device, "Transformer oil");
                prot.SetSorptionIsotherm(device, 1, 2, 3, 4, 5, new MeasValue(MVCode.TMP, MVOrigin.Device, 25));
                // A true result alone proves little, since getMediaCorrection also returns true
                // when its commands are unsupported. Slot 1 must be non-null here, because a slot
                // whose reply was not ACK stays null and the next line would then throw.
                Assert.True(prot.GetMediaCorrection(device, 1, out MediaCorrection[] mcs, out _, out _, out _));
                mcs[1].MediaId = 2001;
                mcs[1].MediaNames[""] = "Biogas";
                mcs[1].MediaFactors[9] = 1.25;
                // The user type matters, because setMediaCorrection writes the correction record
                // only for that type. With any other type only the active type would be sent and
                // the edited slot would not reach the device.
                prot.SetMediaCorrection(device, 1, mcs, MediaCorrectionType.MEDIA_CORRECTION_TYPE_USER);

                Assert.True(prot.GetHumiditySensorProperties(device, out double cap, out double humiCoeff));
                Assert.Equal((80.25, 231.0), (cap, humiCoeff));
                Assert.True(prot.GetHumiditySensorOffsetGain(device, out double offset, out double gain));
                Assert.Equal((-1.5, 0.75), (offset, gain));
                Assert.True(prot.GetTemperatureSensorProperties(device, 1, out double r0, out double tempCoeff));
                Assert.Equal((1001.5, 3851.0), (r0, tempCoeff));
                Assert.True(prot.GetTemperatureSensorProperties(device, 2, out r0, out tempCoeff));
                Assert.Equal((100.25, 3900.0), (r0, tempCoeff));
                Assert.True(prot.GetTemperatureSensorResistanceOffset(device, out offset));
                Assert.Equal(0.125, offset);
                Assert.True(prot.GetAutoRecoveryDuration(device, DurationType.Humi, out TimeSpanObj humiTime, out _));
                Assert.Equal(TimeSpan.FromMinutes(30), humiTime.Value);
                Assert.True(prot.GetAutoRecoveryDuration(device, DurationType.Water, out TimeSpanObj waterTime, out bool waterOn));
                // Both the two-day duration and the enable flag written with true are compared in
                // one tuple.
                Assert.Equal((TimeSpan.FromDays(2), true), (waterTime.Value.Value, waterOn));
                Assert.True(prot.GetAutoRecoveryHumidityTriggerValue(device, out MeasValue trigger, out bool triggerOn));
                Assert.Equal((92.5, true), (trigger.Value, triggerOn));
                Assert.True(prot.GetWaterContentParametersAB(device, out double a, out double b));
                Assert.Equal((2.5, -3.75), (a, b));
                Assert.True(prot.GetWaterContentParametersC1ToC4(device, out double c1, out double c2, out double c3, out double c4));
                Assert.Equal(new[] { 0.5, 1.5, 2.5, 3.5 }, new[] { c1, c2, c3, c4 });
                Assert.Equal("Transformer oil", prot.GetOilName(device));
                Assert.True(prot.GetSorptionIsotherm(device, out double a0, out _, out _, out _, out double a4, out MeasValue temp));
                // The isotherm was written as 1 to 5 with 25 °C, so a0 reads 1, a4 reads 5 and the
                // temperature 25.
                Assert.Equal((1.0, 5.0, 25.0), (a0, a4, temp.Value));
                Assert.True(prot.GetMediaCorrection(device, 1, out mcs, out _, out _, out _));
                Assert.Equal((2001, "Biogas", 1.25), (mcs[1].MediaId, mcs[1].MediaNameOfAppLocale, mcs[1].MediaFactors[9]));
                // Slot 0 was not edited, so it keeps the name given by medianame.0 in the config.
                Assert.Equal("Air", mcs[0].MediaNameOfAppLocale);
            }
        }

        /// <summary>
        /// The log keys in the configs are Unix seconds, so each record sits at a fixed offset from
        /// T0. For example 1700000600 is T0 + 600.
        /// </summary>
        private static readonly DateTime T0 = new DateTime(2023, 11, 14, 22, 13, 20, DateTimeKind.Utc);   // unix 1700000000

        [Fact]
        public void LoggedDataIsDownloadedBlockByBlockAndCleared()
        {
            var (standIn, prot, device) = StandIn.ScanOne(@"
[device]
lograte = 60
logmax = 1000
logcodes = 1 10
logblock = 2
log.1700000000 = 21.5 40
log.1700000600 = 22 41
log.1700001200 = 22.5 42
log.1700001800 = 23 43
log.1700002400 = 23.5 44");
            using (standIn)
            {
                // The rate is changed from the config's 60 to 120 and read back. getLogSettings
                // returns true only when the reply echoes the sub-command.
                prot.SetLogSettings(device, new LogSettings { SamplingRate = 120 });
                Assert.True(prot.GetLogSettings(device, out LogSettings settings));
                Assert.Equal(120u, settings.SamplingRate);
                Assert.True(prot.GetLogStatistic(device, out LogStatistic stat));
                // Five records are configured, logmax gives 1000, and the newest key 1700002400
                // minus 1700000000 gives T0 + 2400.
                Assert.Equal((5u, 1000u, T0, T0.AddSeconds(2400)), (stat.SamplesAvailable, stat.SamplesMax, stat.OldestSampleTime, stat.NewestSampleTime));

                // As the application asks: with a raised baud rate; four records come in two blocks.
                Assert.True(prot.GetLogData(device, T0.AddSeconds(600), T0.AddSeconds(2400), 0,
                    new[] { MVCode.T, MVCode.rH }, out IList<LogEntry> entries, raiseBaudrate: true));

                // The window T0+600 to T0+2400 keeps both ends and drops only the record at T0,
                // leaving four entries. With logblock 2 these arrive in two blocks.
                Assert.Equal(new[] { 600, 1200, 1800, 2400 }, entries.Select(e => (int)(e.TimestampUtc - T0).TotalSeconds));
                // The first entry is the record at key 1700000600, whose values are 22 and 41, in
                // the order the codes were requested.
                Assert.Equal(new[] { 22.0, 41.0 }, entries[0].Measvals.Select(v => v.Value));
                Assert.Equal(new[] { MVCode.T, MVCode.rH }, entries[3].Measvals.Select(v => v.Code));
                // The last entry is the record at key 1700002400.
                Assert.Equal(new[] { 23.5, 44.0 }, entries[3].Measvals.Select(v => v.Value));

                prot.ClearLogData(device);
                Assert.True(prot.GetLogStatistic(device, out stat));
                // After clearing, the statistic reports no samples, while the earlier call
                // reported five.
                Assert.Equal(0u, stat.SamplesAvailable);
            }
        }

        [Fact]
        public void EthernetSettingsAreWrittenAndReadBack()
        {
            var (standIn, prot, device) = StandIn.ScanOne(@"
[device]
ethernet = 0x05
ethernet.ip = 192.168.0.10
ethernet.mask = 255.255.255.0
ethernet.gateway = 192.168.0.1
ethernet.dns = 192.168.0.2");
            using (standIn)
            {
                Assert.True(prot.HasEthernetModule(device));
                // The first read returns the address given by ethernet.ip in the config, which
                // shows the static configuration is being read before it is overwritten.
                Assert.True(prot.GetEthernetSettings(device, EthernetConfigurationKind.Static, out EthernetConfiguration ec));
                Assert.Equal(EthernetConfigurationKind.Static, ec.Kind);
                Assert.Equal(new byte[] { 192, 168, 0, 10 }, ec.IPv4);

                prot.SetEthernetSettings(device, new EthernetConfiguration
                {
                    Kind = EthernetConfigurationKind.Static, IPv4 = new byte[] { 10, 1, 2, 3 },
                    SubnetMask = new byte[] { 255, 255, 0, 0 }, Gateway = new byte[] { 10, 1, 0, 1 }, DNSServer = new byte[] { 10, 1, 0, 2 }
                });

                // All four fields are compared separately so that a field mixed up with another in
                // the write shows up.
                Assert.True(prot.GetEthernetSettings(device, EthernetConfigurationKind.Static, out ec));
                Assert.Equal(new byte[] { 10, 1, 2, 3 }, ec.IPv4);
                Assert.Equal(new byte[] { 255, 255, 0, 0 }, ec.SubnetMask);
                Assert.Equal(new byte[] { 10, 1, 0, 1 }, ec.Gateway);
                Assert.Equal(new byte[] { 10, 1, 0, 2 }, ec.DNSServer);
            }
        }

        [Fact]
        public void ModesProcessParametersAndProductionStepAreWritten()
        {
            // process parameter class 0x0B, category 1, number 0, id 0x400
            var (standIn, prot, device) = StandIn.ScanOne("[device]\nmode.131 = 3\nparam.11.1.0.1024 = 0x05\nproductionstep = 3");
            using (standIn)
            {
                // The mode value comes from mode.131 in the config and reads 3.
                Assert.True(prot.GetModeConfiguration(device, EE31ModeConfig.Index.ModeHeatOutput, out byte heat));
                Assert.Equal(3, heat);
                // The four selector values match the param key in the config, and its value 0x05
                // comes back as a single byte.
                Assert.True(prot.GetProcessParameter(device, 0x0B, 1, 0, 0x400, out byte[] data));
                Assert.Equal(new byte[] { 5 }, data);
                // the display's limit bar parameter, which this device lacks
                Assert.False(prot.GetProcessParameter(device, 0x7, 0x4, 0x00, 0x400, out data));
                // a sampling rate write that this device, without a data logger, refuses
                Assert.Throws<CommProtException>(() => prot.SetLogSettings(device, new LogSettings { SamplingRate = 120 }));

                // These writes run after the refused log write, so they also show that the
                // connection stays usable after a CommProtException.
                Assert.True(prot.SetModeConfiguration(device, EE31ModeConfig.Index.ModeHeatOutput, 1));
                Assert.True(prot.SetModeConfiguration(device, EE31ModeConfig.Index.UserApplication_EE6x0D, 2));
                prot.SetProcessParameter(device, 0x0B, 1, 0, 0x400, new byte[] { 7 });
                Assert.True(prot.SetProductionStep(device, 4));

                Assert.True(prot.GetModeConfiguration(device, EE31ModeConfig.Index.ModeHeatOutput, out heat));
                Assert.Equal(1, heat);
                Assert.True(prot.GetModeConfiguration(device, EE31ModeConfig.Index.UserApplication_EE6x0D, out byte application));
                Assert.Equal(2, application);
                Assert.True(prot.GetProcessParameter(device, 0x0B, 1, 0, 0x400, out data));
                Assert.Equal(new byte[] { 7 }, data);
                // No Get call for the production step is used here, so the value is checked in the
                // device dump instead.
                Assert.Contains("productionstep=4", standIn.Command("dump")[0]);
            }
        }

        [Fact]
        public void RestoreBringsBackTheBackedUpCustomerCalibration()
        {
            var (standIn, prot, device) = StandIn.ScanOne(@"
[device]
value.0 = 21.5
value.2 = 40.25
customercal.0 = 0.5 1.25 -20 60
customercaldate.0 = 2024-05-17
customercal.2 = -1.5 0.75 10 90");
            using (standIn)
            {
                BackupRestoreData backup = prot.Backup(device, BackupRestoreMode.AdjustmentData);
                // The temperature entry holds the four values of customercal.0, read in the order
                // offset, gain, ptLo, ptHi, and the date from customercaldate.0.
                var t = Assert.IsType<CalData00>(backup.CalDatas[MVClass.Temperature]);
                Assert.Equal((0.5, 1.25, -20.0, 60.0, new DateTime(2024, 5, 17)), (t.offset, t.gain, t.ptLo, t.ptHi, t.timestamp.Value));

                prot.ResetCustomerCalibration(device, MVClass.Temperature);
                // After the reset, the dump's calibration entry for index 0 starts with offset 0
                // and gain 1.
                Assert.Contains("cal.0=0 1 ", standIn.Command("dump")[0]);

                prot.Restore(device, backup);

                // A fresh backup reads the device again, so the comparison reflects what Restore
                // actually wrote.
                var again = prot.Backup(device, BackupRestoreMode.AdjustmentData);
                var t2 = (CalData00)again.CalDatas[MVClass.Temperature];
                var rh = (CalData00)again.CalDatas[MVClass.Humidity];
                Assert.Equal((0.5, 1.25, -20.0, 60.0, new DateTime(2024, 5, 17)), (t2.offset, t2.gain, t2.ptLo, t2.ptHi, t2.timestamp.Value));
                // Humidity has no date in the config, so only its four numbers are compared.
                Assert.Equal((-1.5, 0.75, 10.0, 90.0), (rh.offset, rh.gain, rh.ptLo, rh.ptHi));
            }
        }

        [Fact]
        public void FirmwarePackageIsTransferredAndTheDeviceReportsTheNewVersion()
        {
            using var standIn = new StandIn("[device]\nfw = 1.4\nhwcode = 0x0100\nfwmaxlen = 32");
            // The folder is removed in finally, so the packages do not outlive a failing
            // assertion.
            string dir = Directory.CreateTempSubdirectory("fw").FullName;
            try
            {
                File.WriteAllBytes(Path.Combine(dir, "EE31DEV_1.5.0.efx"), Efx(FirmwareFile(hwCode: 0x0100, major: 1, minor: 5, build: 0)));
                // This package differs in hardware code and version, and the device is expected to
                // offer only the first one.
                File.WriteAllBytes(Path.Combine(dir, "OTHER_2.0.0.efx"), Efx(FirmwareFile(hwCode: 0x0200, major: 2, minor: 0, build: 0)));
                var prot = StandIn.Protocol<CommProtEE31>();
                prot.LoadAvailableFirmwares(dir);   // as Engine loads <base folder>\firmware
                Device device = prot.Scan(standIn.Port).First();
                FirmwareID fwId = device.FirmwareIDs[0];
                FirmwareUpdateDefinition package = Assert.Single(fwId.FirmwareUpdatePossibleTo);
                Assert.Equal("1.5.0", package.FirmwareVersionToDisplay);

                // With fwmaxlen 32 the 80-byte image is sent as 32 + 32 + 16, three frames.
                // Together with the progress and bootloader blocks that gives the five frames
                // checked in the dump.
                prot.FirmwareUpdate(package, fwId, device, multipleDevicesFound: false);

                // A new query is needed because the Device scanned before the update keeps its old
                // version string, as the next assertion shows.
                Device after = prot.QueryDevice(standIn.Port, device.BusAddr, null, null, new ComPortSettings());
                Assert.Equal(" 1.04", device.FirmwareVersion);
                Assert.Equal(" 1.05", after.FirmwareVersion);
                // progress block, bootloader command block and 80 memory bytes in frames of 32
                Assert.Contains("fwframes=5;", standIn.Command("dump")[0]);
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        /// <summary>
        /// A firmware file as FirmwareUpdateDefinition reads it: "EEFW", format 1, hardware codes,
        /// version, empty header, a progress block, a bootloader command block and a memory block
        /// (memory 0x20 from address 0; its first bytes hold the version, where the stand-in looks
        /// for it), end mark and CRC-16/MODBUS.
        /// </summary>
        private static byte[] FirmwareFile(ushort hwCode, byte major, byte minor, byte build)
        {
            // The hardware code is written low byte first, so 0x0100 becomes 0x00 then 0x01,
            // followed by major, minor and build.
            var f = new List<byte>(Encoding.ASCII.GetBytes("EEFW")) { 1, 1, (byte)hwCode, (byte)(hwCode >> 8), major, minor, build, 0, 0 };
            f.AddRange(new byte[] { 100, 0, 0 });                      // progress information: initial value 0
            f.AddRange(new byte[] { 40, 2, 0, 0xA5, 0x5A });           // bootloader command, 2 bytes
            var image = new byte[80];
            // The fill is 3i + 7, at most 3 × 79 + 7 = 244 for i = 79, so no value wraps past a
            // byte.
            for (int i = 0; i < image.Length; i++) image[i] = (byte)(3 * i + 7);
            // The version is written after the fill so that it overwrites the first three pattern
            // bytes, giving 1, 5, 0 for this package.
            image[0] = major; image[1] = minor; image[2] = build;
            f.AddRange(new byte[] { 50, 0x20 });                       // memory content, memory 0x20
            // BitConverter uses the machine byte order, which is little-endian on the usual
            // platforms, for the start address 0 and the length 80.
            f.AddRange(BitConverter.GetBytes(0u));                     // start address
            f.AddRange(BitConverter.GetBytes((uint)image.Length));
            f.AddRange(image);
            f.Add(0);                                                  // end
            // The CRC covers every byte so far, including the end mark, and is appended low byte
            // first.
            ushort crc = CRC16_Modbus.GetCRC16(f.ToArray(), f.Count);
            f.Add((byte)crc);
            f.Add((byte)(crc >> 8));
            return f.ToArray();
        }

        /// <summary>The .efx package: the firmware file in a zip with the password the library opens it with.</summary>
        private static byte[] Efx(byte[] firmwareFile)
        {
            using var ms = new MemoryStream();
            // IsStreamOwner false leaves the MemoryStream open when the zip stream is disposed.
            // Closing the inner using block finishes the archive before ToArray reads it. Setting
            // Password makes the entry encrypted.
            using (var zip = new ZipOutputStream(ms) { IsStreamOwner = false, Password = "<EFX_ARCHIVE_PASSWORD>" })
            {
                zip.PutNextEntry(new ZipEntry("firmware.eefw"));
                zip.Write(firmwareFile, 0, firmwareFile.Length);
                zip.CloseEntry();
            }
            return ms.ToArray();
        }

        [Fact]
        public void CountersAndLimitsAreReadAndReset()
        {
            var (standIn, prot, device) = StandIn.ScanOne("[device]\nvalue.0 = 21.5\nvalue.2 = 40.25\nminmax.1 = 10.5 30.25\nconsumption = 1234.5");
            using (standIn)
            {
                Assert.True(prot.GetConsumptionCounter(device, 1, out MeasValue counter));
                // The counter is reported with the forward consumption code and the configured
                // 1234.5.
                Assert.Equal((MVCode.ConsCntFwd, 1234.5), (counter.Code, counter.Value));
                // Only minmax.1 is configured, so exactly one pair is expected, for temperature.
                Assert.True(prot.GetMinMaxValues(device, 1, out IList<MeasValueMinMax> minMax));
                var t = Assert.Single(minMax);
                Assert.Equal((MVCode.T, 10.5, 30.25), (t.Min.Code, t.Min.Value, t.Max.Value));

                prot.SetConsumptionCounter(device, 1);
                // The list that was just read is passed back to reset the stored minimum and
                // maximum.
                prot.SetMinMaxValues(device, 1, minMax);

                Assert.True(prot.GetConsumptionCounter(device, 1, out counter));
                Assert.Equal(0.0, counter.Value);
                Assert.True(prot.GetMinMaxValues(device, 1, out minMax));
                // After the reset, both minimum and maximum equal the current temperature 21.5
                // from value.0.
                Assert.Equal((21.5, 21.5), (minMax[0].Min.Value, minMax[0].Max.Value));
            }
        }
    }
}
