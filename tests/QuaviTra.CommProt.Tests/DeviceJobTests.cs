/*
 * Each test builds a StandIn from a text configuration of [device] or [e2] sections, gets a
 * protocol object from StandIn.Protocol, and drives it only through public calls. Most tests use
 * StandIn.ScanOne, which returns the StandIn, the protocol and one scanned device as a tuple. The
 * StandIn is disposed through using. StandIn.Command sends text commands such as dump, whose first
 * line holds the device state as "; "-separated key=value fields. That lets a test check a write
 * on the device side rather than only through the protocol's own reads.
 */
using QuaviTra.Measurement;
using Xunit;

namespace QuaviTra.CommProt.Tests
{
    /// <summary>
    /// The core device jobs, end to end: the library's public calls on CommProtEE31 / CommProtE2Bus
    /// against the stand-in device on a pty pair.
    /// </summary>
    public class DeviceJobTests
    {
        /// <summary>
        /// Two EE31 devices at addresses 3 and 7. The first carries measured values and an error
        /// list, and only the second sets a product key, so a scan can tell them apart by their
        /// identity fields.
        /// </summary>
        private const string TwoDevices = @"
[device]
addr = 3
serial = SN-0003
fw = 1.4
value.0 = 21.5
value.2 = 40.25
errors = 5:0x02:0x0102, 9:0x03:0
[device]
addr = 7
product = EE31B
serial = SN-0007
fw = 2.1
";

        [Fact]
        public void ScanFindsEveryDeviceWithItsIdentity()
        {
            using var standIn = new StandIn(TwoDevices);
            var prot = StandIn.Protocol<CommProtEE31>();

            // Sorting by bus address keeps the assertions independent of the order in which Scan
            // yields devices.
            var found = prot.Scan(standIn.Port).OrderBy(d => d.BusAddr).ToList();

            Assert.Equal(new[] { 3, 7 }, found.Select(d => d.BusAddr));
            // Device 3 sets no product key and is expected to report EE31DEV.
            Assert.Equal(new[] { "EE31DEV", "EE31B" }, found.Select(d => d.ProductId));
            Assert.Equal(new[] { "SN-0003", "SN-0007" }, found.Select(d => d.SerialNumber));
            // Firmware 1.4 in the configuration is expected back as " 1.04", and 2.1 as " 2.01",
            // with a leading space and a two-digit minor part.
            Assert.Equal(new[] { " 1.04", " 2.01" }, found.Select(d => d.FirmwareVersion));
        }

        [Fact]
        public void BusScanAndQueryFindTheDeviceAtItsAddress()
        {
            using var standIn = new StandIn(TwoDevices);
            var prot = StandIn.Protocol<CommProtEE31>();

            var portInfo = new ComPortInfoBase();

            // Scanning addresses 6 to 8 must find only device 7, while QueryDevice still reaches
            // address 3 directly, outside that range.
            var found = prot.BusScan(standIn.Port, 6, 8, out FirmwareUpdateProcessInfo fwNeeded, 0, portInfo);
            Device queried = prot.QueryDevice(standIn.Port, 3, null, null, new ComPortSettings());

            Assert.Equal("SN-0007", Assert.Single(found).SerialNumber);
            // The ComPortInfoBase given to BusScan must be attached to the found device as the
            // same instance.
            Assert.Same(portInfo, found[0].ComPortInfo);
            Assert.Null(fwNeeded);
            Assert.Equal("SN-0003", queried.SerialNumber);
        }

        /// <summary>
        /// The Fahrenheit case is 21.5 °C times 1.8 plus 32, which gives 70.7 °F. The requested
        /// code therefore decides the unit of the value that comes back.
        /// </summary>
        [Theory]
        [InlineData(MVCode.TEMP__DEG_C, 21.5)]
        [InlineData(MVCode.TEMP__DEG_F, 70.7)]
        public void MeasuredValuesComeBackWithTheirCodes(MVCode temperatureCode, double temperature)
        {
            var (standIn, prot, device) = StandIn.ScanOne("[device]\nvalue.0 = 21.5\nvalue.2 = 40.25");
            using (standIn)
            {
                MeasValue t = prot.GetMeasValue(device, MVType.Measured, 1, temperatureCode, MVOrigin.Any);
                MeasValue rh = prot.GetMeasValue(device, MVType.Measured, 1, MVCode.RH__PCT, MVOrigin.Any);

                Assert.Equal(temperatureCode, t.Code);
                Assert.Equal(temperature, t.Value, 3);
                Assert.Equal(MVCode.RH__PCT, rh.Code);
                Assert.Equal(40.25, rh.Value, 3);
            }
        }

        [Fact]
        public void UsDeviceReportsItsValuesUnderTheUsCodes()
        {
            // With units = us the temperature is given in °F, and value.1 is expected to appear as
            // the Tdp measurand in the device's code list.
            var (standIn, prot, device) = StandIn.ScanOne("[device]\nunits = us\nvalue.0 = 70.7\nvalue.1 = 50\nvalue.2 = 40.25");
            using (standIn)
            {
                Assert.Contains(MVCode.Tdp, device.MVCodesTotal);
                Assert.Equal(70.7, prot.GetMeasValue(device, MVType.Measured, 1, MVCode.TEMP__DEG_F, MVOrigin.Any).Value, 3);
                Assert.Equal(50.0, prot.GetMeasValue(device, MVType.Measured, 1, MVCode.Tdp, MVOrigin.Any).Value, 3);
            }
        }

        [Fact]
        public void DeviceNameIsWrittenAndReadBackAndTooLongIsRefused()
        {
            // namemax = 16 caps the name length. "Cold store 2" has 12 characters and is accepted,
            // while "A name of twenty one" has 20 and must throw.
            var (standIn, prot, device) = StandIn.ScanOne("[device]\nname = Lab\nnamemax = 16");
            using (standIn)
            {
                Assert.Equal("Lab", prot.GetDeviceName(device));

                prot.SetDeviceName(device, "Cold store 2");
                var tooLong = Assert.ThrowsAny<Exception>(() => prot.SetDeviceName(device, "A name of twenty one"));

                // The refused write must leave the previously accepted name on the device, as the
                // dump shows.
                Assert.Contains("name=Cold store 2;", standIn.Command("dump")[0]);
                // The exception message is expected to contain the resource key for a name that is
                // too long.
                Assert.Contains("exception.name.invalid.too.long", tooLong.Message);
            }
        }

        [Fact]
        public void MeasurementIntervalIsWrittenAndReadBack()
        {
            // interval.0 = 5:15 yields a single interval, which is read back as 15.
            var (standIn, prot, device) = StandIn.ScanOne("[device]\ninterval.0 = 5:15");
            using (standIn)
            {
                Assert.Equal(15.0, prot.GetMeasurementIntervals(device).Single().Value);

                Assert.True(prot.SetMeasurementIntervals(device, new[] { new KeyValuePair<MVClass, double>(MVClass.GLOBAL, 30.0) }));

                Assert.Equal(30.0, prot.GetMeasurementIntervals(device).Single().Value);
            }
        }

        [Fact]
        public void AcknowledgedErrorLeavesTheList()
        {
            // There are two errors, with codes 5 and 9. The assertions below fix how their
            // remaining fields are expected to come back.
            var (standIn, prot, device) = StandIn.ScanOne("[device]\nerrors = 5:0x02:0x0102, 9:0x83:0");
            using (standIn)
            {
                var errors = prot.GetDeviceErrorList(device);
                Assert.Equal(new[] { 5, 9 }, errors.Select(e => e.ErrorCode));
                Assert.Equal(DeviceErrorSeverity.ServiceRecommended, errors[0].Severity);
                Assert.Equal(0x0102, errors[0].InfoCode);
                Assert.True(errors[1].IsHistoric);

                // Acknowledging error 5 must remove it on the device, so a fresh read returns only
                // error 9.
                prot.AcknowledgeDeviceError(device, errors[0]);

                Assert.Equal(new[] { 9 }, prot.GetDeviceErrorList(device).Select(e => e.ErrorCode));
            }
        }

        [Fact]
        public void FactoryResetRestoresTheDefaultsAndRebootKeepsTheDeviceSilentForItsWait()
        {
            var (standIn, prot, device) = StandIn.ScanOne("[device]\nname = Lab\nrebootwait = 10");
            using (standIn)
            {
                prot.SetDeviceName(device, "Changed");
                // FactoryReset must bring back the configured name Lab, overwriting the name
                // written just before.
                prot.FactoryReset(device);
                Assert.Contains("name=Lab;", standIn.Command("dump")[0]);

                // Reboot must block while the device stays silent for rebootwait = 10. The
                // assertion only demands at least one second, and the read that follows shows the
                // device answers again.
                var watch = System.Diagnostics.Stopwatch.StartNew();
                prot.Reboot(device);

                Assert.True(watch.ElapsedMilliseconds >= 1000, $"reboot returned after {watch.ElapsedMilliseconds} ms");
                Assert.NotNull(prot.GetDisplaySettings(device));
            }
        }

        [Fact]
        public void DisplaySettingsAreChangedAndReadBack()
        {
            var (standIn, prot, device) = StandIn.ScanOne("[device]\ndisplay = 0x80 0x01 0x03\ndisplayext = 30 80 50 0");
            using (standIn)
            {
                DisplaySettings settings = prot.GetDisplaySettings(device);
                Assert.Equal(3000, settings.SwitchInterval);
                // This expects exactly two assigned measurands. The array only supplies the count,
                // not the codes.
                Assert.Equal(new[] { MVCode.RH__PCT, MVCode.Aw__1 }.Length, settings.AssignedMeasurands.Count);

                settings.DisplayMode = DisplayMode.MultiValue;
                settings.Contrast = 60;
                settings.DisplayOrientation = DisplayOrientation.Landscape;
                // Mode, contrast and orientation are changed on the object read from the device
                // and then written back as a whole.
                prot.SetDisplaySettings(device, settings);

                DisplaySettings readBack = prot.GetDisplaySettings(device);
                Assert.Equal(DisplayMode.MultiValue, readBack.DisplayMode);
                Assert.Equal(60, readBack.Contrast);
                Assert.Equal(DisplayOrientation.Landscape, readBack.DisplayOrientation);
            }
        }

        [Fact]
        public void E2BusProbeIsFoundThroughTheAdapterAndMeasures()
        {
            using var standIn = new StandIn("[e2]\nserial = P-77\nvalue1 = 55.5\nvalue2 = 295.9");
            var prot = StandIn.Protocol<CommProtE2Bus>(package: "EE016");

            Device probe = Assert.Single(prot.Scan(standIn.Port));
            // as Port.ReadMeasureValue reads them for the package's measurement page
            MeasValue t = prot.GetMeasValue(probe, MVType.Measured, 1, MVCode.TEMP__DEG_C, MVOrigin.MEASVALUE, 0);
            MeasValue rh = prot.GetMeasValue(probe, MVType.Measured, 1, MVCode.RH__PCT, MVOrigin.MEASVALUE, 0);

            Assert.Equal("EE16", probe.ProductId);
            Assert.Equal("P-77", probe.SerialNumber);
            // value1 comes back as humidity 55.5, and value2 as temperature 22.75, which is 273.15
            // below the configured 295.9. Rounding to two places removes floating-point noise.
            Assert.Equal((22.75, 55.5), (Math.Round(t.Value, 2), Math.Round(rh.Value, 2)));
        }

        [Fact]
        public void NoDeviceAtTheAddressTimesOut()
        {
            using var standIn = new StandIn(TwoDevices);
            // A 300 ms timeout keeps the failing query short. The 10 s bound only catches a hang.
            var prot = StandIn.Protocol<CommProtEE31>(timeoutMSec: 300);

            var watch = System.Diagnostics.Stopwatch.StartNew();
            // Address 42 is not configured, so QueryDevice must return null rather than throw.
            Device none = prot.QueryDevice(standIn.Port, 42, null, null, new ComPortSettings());

            Assert.Null(none);
            Assert.True(watch.ElapsedMilliseconds < 10000);
        }

        [Fact]
        public void UnknownCommandIsMarkedUnsupportedAndNotSentAgain()
        {
            var (standIn, prot, device) = StandIn.ScanOne("[device]");
            using (standIn)
            {
                string before = standIn.Command("dump")[0];

                // Both calls must fail, yet the device's unknown counter rises by exactly one. The
                // second call is therefore answered from the device object's unsupported-command
                // mark without being sent.
                Assert.False(prot.GetAutoRecoveryDuration(device, DurationType.Humi, out _, out _));
                Assert.False(prot.GetAutoRecoveryDuration(device, DurationType.Humi, out _, out _));

                Assert.True(((CommProtEE31.DeviceEE31)device).IsCmdUnsupported((byte)EE31Command.TimeControl));
                Assert.Equal(Unknown(before) + 1, Unknown(standIn.Command("dump")[0]));
            }
        }

        /// <summary>
        /// Reads the unknown counter from a dump line. The line is split on "; ", the single field
        /// starting with "unknown=" is taken, and Substring(8) skips that 8-character prefix.
        /// Single throws if the field is absent or repeated.
        /// </summary>
        private static int Unknown(string dump)
        {
            return int.Parse(dump.Split("; ").Single(f => f.StartsWith("unknown=")).Substring(8));
        }
    }
}
