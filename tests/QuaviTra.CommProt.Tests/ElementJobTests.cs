/*
 * Each test scans one device from a StandIn configuration with StandIn.ScanOne and calls the
 * protocol methods that the form elements use. Results are checked either through the protocol's
 * own reads or through the StandIn's dump and set commands. The output test reuses
 * OutputJobTests.ThreeOutputs as its configuration.
 */
using QuaviTra.Measurement;
using Xunit;

namespace QuaviTra.CommProt.Tests
{
    /// <summary>
    /// Library calls the application's form elements make besides the device jobs: the identity
    /// check before each write, revitalizing, ranges and visibility, partial factory resets and the
    /// relay and pulse output writes, against the stand-in device.
    /// </summary>
    public class ElementJobTests
    {
        [Fact]
        public void DeviceIdentityIsVerifiedAndAReplacedDeviceIsReported()
        {
            var (standIn, prot, device) = StandIn.ScanOne("[device]\nserial = SN-1");
            using (standIn)
            {
                prot.VerifyDeviceAliveAndSameId(device);
                Assert.True(prot.RevitalizeDevice(device));

                // Changing the serial on the StandIn side makes the same device object look
                // replaced, so the next identity check must throw CommProtExceptionDeviceReplaced.
                standIn.Command("set 1 serial SN-2");

                Assert.ThrowsAny<CommProtExceptionDeviceReplaced>(() => prot.VerifyDeviceAliveAndSameId(device));
            }
        }

        [Fact]
        public void RangesAndVisibilityComeFromTheDeviceAndItsDescription()
        {
            // Ranges are configured per value index as a min and a max: -25 to 85 for temperature
            // and 5 to 95 for humidity.
            var (standIn, prot, device) = StandIn.ScanOne("[device]\nvalue.0 = 21\nrange.0 = -25 85\nvalue.2 = 40\nrange.2 = 5 95");
            using (standIn)
            {
                // the range type Port.GetMeasureValueRange passes
                Assert.True(prot.GetMeasValueRange(device, 0, MVCode.TEMP__DEG_C, RangeType.ANY, out double min, out double max));
                Assert.True(prot.GetMeasValueRange(device, 0, MVCode.RH__PCT, RangeType.ANY, out double rhMin, out double rhMax));
                Assert.Equal((-25.0, 85.0, 5.0, 95.0), (min, max, rhMin, rhMax));

                MinMax<double> interval = prot.GetMeasurementIntervalRange(device, MVClass.GLOBAL);
                // The interval range is not in the configuration and is expected to be 1 to 65535.
                Assert.Equal((1.0, 65535.0), (interval.Min, interval.Max));

                // Visibility depends on the control key: for this device reboot is shown and
                // ethernetsettings is not.
                Assert.True(prot.MayShowUIControl(device, "reboot", null));
                Assert.False(prot.MayShowUIControl(device, "ethernetsettings", null));
                Assert.Equal(new[] { MVClass.RH }, prot.GetAutoAdjustmentSupportedMVClasses(device));
            }
        }

        [Fact]
        public void PartialFactoryResetsRestoreTheirGroup()
        {
            var (standIn, prot, device) = StandIn.ScanOne("[device]\nname = Lab\ninterval.0 = 5:15");
            using (standIn)
            {
                prot.SetDeviceName(device, "Changed");
                prot.SetMeasurementIntervals(device, new[] { new KeyValuePair<MVClass, double>(MVClass.GLOBAL, 30.0) });

                prot.FactoryReset(device, 1, 0xFFFF);

                string state = standIn.Command("dump")[0];
                Assert.Contains("name=Lab;", state);
                // The name is back to Lab, yet the interval holds 0x1E, the 30 written above. This
                // reset therefore leaves the interval as it was.
                Assert.Contains("interval.0=05 1E 00", state);

                // The options reset the register table and the parameter data: 0x38 with group 1.
                prot.SetDeviceName(device, "Changed again");
                prot.FactoryResetWithOptions(device, 1, FactoryResetOption.System | FactoryResetOption.Partial);
                Assert.Contains("name=Lab;", standIn.Command("dump")[0]);
            }
        }

        [Fact]
        public void RelayAndPulseOutputsAreWrittenAndReadBack()
        {
            var (standIn, prot, device) = StandIn.ScanOne(OutputJobTests.ThreeOutputs);
            using (standIn)
            {
                var outputs = prot.GetPhysicalOutputs(device);
                var relay = (RelaisOutput)outputs[1];
                var pulse = (PulseOutput)outputs[2];

                // Each new output reuses the Type, PortId and Variant of the output read at the
                // same index. The write thus targets that output while its settings change.
                prot.SetPhysicalOutput(device, new RelaisOutput(device, relay.Type, relay.PortId, MVCode.rH, relay.Variant, 1,
                    RelaisNormalState.NormallyClosed, RelaisMode.Hysteresis) { MVRange = new MinMax<double>(0, 100), SwitchPoint1 = 55, Hysteresis1 = 3 });
                prot.SetPhysicalOutput(device, new PulseOutput(device, pulse.Type, pulse.PortId, MVCode.rH, pulse.Variant, 1,
                    RelaisNormalState.NormallyOpen) { MVRange = new MinMax<double>(0, 100), PulseWidth = 1.5, PulseWeight = 20 });

                // A fresh read shows that switch point, hysteresis, pulse width, pulse weight and
                // normal state all reached the device.
                var readBack = prot.GetPhysicalOutputs(device);
                var relay2 = (RelaisOutput)readBack[1];
                var pulse2 = (PulseOutput)readBack[2];
                Assert.Equal((55.0, 3.0, RelaisNormalState.NormallyClosed), (relay2.SwitchPoint1, relay2.Hysteresis1, relay2.NormalState));
                Assert.Equal((1.5, 20.0, RelaisNormalState.NormallyOpen), (pulse2.PulseWidth, pulse2.PulseWeight, pulse2.NormalState));
            }
        }
    }
}
