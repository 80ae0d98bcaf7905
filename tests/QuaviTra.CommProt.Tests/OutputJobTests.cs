using System.IO.Ports;
using QuaviTra.Measurement;
using Xunit;

namespace QuaviTra.CommProt.Tests
{
    /// <summary>
    /// Device jobs physical outputs, communication parameters, process conditions, customer
    /// calibration, auto adjustment, output freeze time and jumpers, end to end: the library's
    /// public calls on CommProtEE31 against the stand-in device (stubs/EE31Device/OutputJobs.cs).
    /// </summary>
    public class OutputJobTests
    {
        /// <summary>A device with an analog (T), a relay (rH) and a pulse (rH) output.</summary>
        internal const string ThreeOutputs = @"[device]
output.1 = 0x00 0 0 -40 60 4 20 1
output.2 = 0x10 1 2 0 100 70 4 1
output.3 = 0x20 2 2 0 100 0.5 10 1";

        [Fact]
        public void PhysicalOutputsAreReadAndAnAnalogOutputIsChangedAndReadBack()
        {
            var (standIn, prot, device) = StandIn.ScanOne(ThreeOutputs);
            using (standIn)
            {
                // The outputs come back in the device's order, so indexes 0 to 2 match output.1 to
                // output.3 of the configuration.
                var outputs = prot.GetPhysicalOutputs(device);
                var analog = Assert.IsType<AnalogOutput>(outputs[0]);
                var relay = Assert.IsType<RelaisOutput>(outputs[1]);
                var pulse = Assert.IsType<PulseOutput>(outputs[2]);
                // The min and max of the first output line reappear here: -40 and 60 as the
                // measured-value range, 4 and 20 as the physical range.
                Assert.Equal((MVCode.T, -40.0, 60.0, 4.0, 20.0), (analog.Code, analog.MVRange.Min, analog.MVRange.Max, analog.PhysRange.Min, analog.PhysRange.Max));
                Assert.Equal((MVCode.rH, 70.0, 4.0, RelaisNormalState.NormallyOpen), (relay.Code, relay.SwitchPoint1, relay.Hysteresis1, relay.NormalState));
                Assert.Equal((MVCode.rH, 0.5, 10.0, RelaisNormalState.NormallyClosed), (pulse.Code, pulse.PulseWidth, pulse.PulseWeight, pulse.NormalState));

                // The new output keeps the read output's type and variant but switches the
                // measurand from T to rH, with a 10 to 90 range, while the physical range stays 4
                // to 20.
                prot.SetPhysicalOutput(device, new AnalogOutput(device, analog.Type, 1, MVCode.rH, analog.Variant, 1,
                    new MinMax<double>(4, 20), new MinMax<double>(10, 90)));

                // Reading the outputs again, rather than checking the object that was written,
                // proves the change went through the device.
                var changed = Assert.IsType<AnalogOutput>(prot.GetPhysicalOutputs(device)[0]);
                Assert.Equal((MVCode.rH, 10.0, 90.0, 4.0, 20.0), (changed.Code, changed.MVRange.Min, changed.MVRange.Max, changed.PhysRange.Min, changed.PhysRange.Max));
                // The output stays a current output on the device (mode byte 00 after the port byte).
                Assert.Contains("; output.1=01 00 ", standIn.Command("dump")[0]);
            }
        }

        [Fact]
        public void CommParametersAreChangedAndTheDeviceAnswersAtItsNewAddressAndBaudRate()
        {
            // A known serial number lets the device be recognised after it moves to its new
            // address.
            var (standIn, prot, device) = StandIn.ScanOne("[device]\naddr = 1\nserial = SN-COMM\ncomm = 0x09");
            using (standIn)
            {
                prot.ReadCustomerCommParameters(device);
                Assert.Equal(9600, device.ComPortSettingsCustomer.Baudrate);
                // The selectable baud rates come back as objects, so they are cast to int for the
                // lookup.
                Assert.True(prot.MayChangeCommParameters(device, "baudrate", out var baudrates));
                Assert.Contains(19200, baudrates.Cast<int>());

                // Address and baud rate change in one call; afterwards both the Device object and
                // the protocol's own port settings must carry the new values.
                Assert.True(prot.ChangeCommParameters(device, 12, new ComPortSettings { Baudrate = 19200 }));

                Assert.Equal(12, device.BusAddr);
                Assert.Equal(19200, prot.CurrentComPortSettings.Baudrate);
                Assert.Contains("; baud=19200;", standIn.Command("dump")[0]);
                // A fresh query at address 12 and 19200 baud, independent of the existing Device
                // object, shows the device really answers under the new parameters.
                Device there = prot.QueryDevice(standIn.Port, 12, null, null, new ComPortSettings { Baudrate = 19200 });
                Assert.Equal("SN-COMM", there.SerialNumber);
                Assert.Equal(19200, there.ComPortSettingsCustomer.Baudrate);
            }
        }

        [Fact]
        public void EnvSettingsAndPipeDiametersAreReadAndWrittenBack()
        {
            var (standIn, prot, device) = StandIn.ScanOne("[device]\nnormtemp = 20\nnormpres = 101.5\nprocpres = 2.5\npipedia = 25\npipedia.factory = 40");
            using (standIn)
            {
                Assert.True(prot.GetEnvSettings(device, 1, out var normTemp, out var normPres, out var procPres, out var pipeDia, false, false));
                // The four values match normtemp, normpres, procpres and pipedia of the
                // configuration, in that order.
                Assert.Equal(new[] { 20, 101.5, 2.5, 25 }, new[] { normTemp.Value, normPres.Value, procPres.Value, pipeDia.Value });
                // pipedia.factory surfaces as the factory diameter 40, separately from the list of
                // diameters offered.
                Assert.True(prot.GetPossiblePipeDiameters(device, 1, out var diameters, out var factoryDia));
                Assert.Equal(40, factoryDia.Value);
                Assert.Equal(new[] { "DN32", "DN40", "DN50" }, diameters.Select(d => d.FriendlyName));

                prot.SetEnvSettings(device, 1, new MeasValue(MVCode.NormTemperature, MVOrigin.Customer, 0),
                    new MeasValue(MVCode.Pressure, MVOrigin.Customer, 100), new MeasValue(MVCode.Pressure, MVOrigin.Customer, 4.5),
                    new MeasValue(MVCode.PipeDiameter, MVOrigin.Customer, 50));

                // The success flag is not checked again, since the first read already proved it.
                prot.GetEnvSettings(device, 1, out normTemp, out normPres, out procPres, out pipeDia, false, false);
                Assert.Equal(new[] { 0, 100, 4.5, 50 }, new[] { normTemp.Value, normPres.Value, procPres.Value, pipeDia.Value });
            }
        }

        [Fact]
        public void AirPressureMinFluxAndAveragingAreWrittenAndReadBack()
        {
            var (standIn, prot, device) = StandIn.ScanOne("[device]\nairpressure = 1013.25");
            using (standIn)
            {
                // Comparisons use three decimals, so small rounding in the stored value does not
                // fail the test.
                Assert.Equal(1013.25, prot.GetAirPressure(device).Value, 3);

                prot.SetAirPressure(device, new MeasValue(MVCode.Airpressure, MVOrigin.Customer, 955.5));
                // MinFlux pairs a switch value with a hysteresis, both in code v; the same code
                // must be passed to GetMinFlux when reading back.
                prot.SetMinFlux(device, 1, new MinFlux(new MeasValue(MVCode.v, MVOrigin.Customer, 0.25), new MeasValue(MVCode.v, MVOrigin.Customer, 0.125)), MVCode.v);
                prot.SetAveragingValues(device, 1, 3);

                // All three settings are written before any is read, so a write that overwrote
                // another setting would show up here.
                Assert.Equal(955.5, prot.GetAirPressure(device).Value, 3);
                MinFlux minFlux = prot.GetMinFlux(device, 1, MVCode.v);
                Assert.Equal((0.25, 0.125), (minFlux.SwitchValue.Value, minFlux.Hysteresis.Value));
                Assert.True(prot.GetAveragingValues(device, 1, out byte averaging));
                Assert.Equal(3, averaging);
            }
        }

        [Fact]
        public void TwoPointHumidityAdjustmentIsWrittenDatedAndReset()
        {
            // value.2 is the humidity reading the calibration uses, so 12.5 becomes the device
            // side of the low point.
            var (standIn, prot, device) = StandIn.ScanOne("[device]\nvalue.0 = 21.5\nvalue.2 = 12.5");
            using (standIn)
            {
                Assert.True(prot.IsCustomerCalibrationSupported(device, MVClass.Humidity));
                Assert.False(prot.IsCustomerCalibrated(device, MVClass.Humidity, out _));

                // As Port.CalibrationSetPoint calls it: the reference only, the device's value is read.
                var cal = prot.MultiPointCalibrationInit(device, MVClass.Humidity, MultiPtCalData.CalibrationTypeEnum.TwoPoint, 2, false);
                // The low point pairs reference 10 with the device's current 12.5.
                prot.MultiPointCalibrationSetPoint(cal, 1, new MeasValue(MVCode.RH, MVOrigin.REFERENCE, 10, false), null, CalibrationPointType.Low);
                // Changing the device's value between the two points gives the high point its own
                // reading, 78.
                standIn.Command("set 1 value.2 78");
                Thread.Sleep(1500);   // past the measured values' cache age
                prot.MultiPointCalibrationSetPoint(cal, 2, new MeasValue(MVCode.RH, MVOrigin.REFERENCE, 80, false), null, CalibrationPointType.High);
                // With points (12.5 → 10) and (78 → 80), the gain is 70 / 65.5 = 1.0687 and the
                // offset is 10 − 1.0687 × 12.5 = −3.3588, as asserted below.
                prot.MultiPointCalibrationFinalize(cal);

                Assert.True(prot.IsCustomerCalibrated(device, MVClass.Humidity, out DateTime? date));
                Assert.Equal(DateTime.Today, date);
                // A backup of the adjustment data exposes the stored gain and offset for the
                // humidity class.
                var adjusted = (CalData00)prot.Backup(device, BackupRestoreMode.AdjustmentData).CalDatas[MVClass.Humidity];
                Assert.Equal(1.0687, adjusted.gain, 4);
                Assert.Equal(-3.3588, adjusted.offset, 4);

                prot.ResetCustomerCalibration(device, MVClass.Humidity);

                Assert.False(prot.IsCustomerCalibrated(device, MVClass.Humidity, out _));
                var reset = (CalData00)prot.Backup(device, BackupRestoreMode.AdjustmentData).CalDatas[MVClass.Humidity];
                // After the reset the stored pair is neutral: offset 0 and gain 1.
                Assert.Equal((0.0, 1.0), (reset.offset, reset.gain));
            }
        }

        [Fact]
        public void AutoAdjustmentSettingsAreWrittenAndAStartedAdjustmentRunsUntilTheDeviceIsDone()
        {
            var (standIn, prot, device) = StandIn.ScanOne("[device]\nautoadjustms = 1500");
            using (standIn)
            {
                Assert.True(prot.IsAutoAdjustmentSupported(device, MVClass.Humidity));
                prot.SetAutoAdjustmentBehavior(device, 3);
                // Here TimeSpanObj takes hours, minutes and seconds, so (0, 90, 0) reads back as
                // 90 minutes.
                prot.SetAutoAdjustmentCycleTime(device, new TimeSpanObj(0, 90, 0));

                Assert.True(prot.GetAutoAdjustmentBehavior(device, out byte behavior));
                Assert.Equal(3, behavior);
                Assert.Equal(TimeSpan.FromMinutes(90), prot.GetAutoAdjustmentCycleTime(device).Value);

                Assert.False(prot.IsAutoAdjusting(device, MVClass.Humidity));
                Assert.True(prot.StartAutoAdjustment(device, MVClass.Humidity));
                Assert.True(prot.IsAutoAdjusting(device, MVClass.Humidity));
                // Poll every 200 ms until the device stops adjusting or 10 s have passed; the
                // range check fails if the adjustment never ended or ended in under 0.5 s.
                var watch = System.Diagnostics.Stopwatch.StartNew();
                while (prot.IsAutoAdjusting(device, MVClass.Humidity) && watch.ElapsedMilliseconds < 10000)
                    Thread.Sleep(200);
                Assert.InRange(watch.ElapsedMilliseconds, 500, 9999);
            }
        }

        [Fact]
        public void OutputFreezeTimeAndJumpersAreWrittenAndReadBack()
        {
            var (standIn, prot, device) = StandIn.ScanOne("[device]\nfreeze = 30\njumpers = 0x81");
            using (standIn)
            {
                Assert.Equal(TimeSpan.FromSeconds(30), prot.GetOutputFreezeTime(device).Value);
                // 0x81 sets the first and last of the eight positions.
                Assert.Equal(new[] { true, false, false, false, false, false, false, true }, prot.GetJumperPositions(device));

                // (0, 2, 5) is 2 minutes 5 seconds, which reads back as 125 s.
                prot.SetOutputFreezeTime(device, new TimeSpanObj(0, 2, 5));
                // Positions map from the highest bit down, so positions 1 and 2 become bits 6 and
                // 5, which is 0x60 in the dump.
                prot.SetJumperPositions(device, new[] { false, true, true, false, false, false, false, false });

                Assert.Equal(TimeSpan.FromSeconds(125), prot.GetOutputFreezeTime(device).Value);
                Assert.Equal(new[] { false, true, true, false, false, false, false, false }, prot.GetJumperPositions(device));
                Assert.Contains("jumpers=60;", standIn.Command("dump")[0]);
            }
        }

    }
}
