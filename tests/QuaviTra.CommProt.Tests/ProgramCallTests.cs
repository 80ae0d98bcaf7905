using QuaviTra.Measurement;
using Xunit;

namespace QuaviTra.CommProt.Tests
{
    /// <summary>
    /// Measured values as the program asks for them: each library call made with the arguments
    /// that 008's connection/Port.cs (or the element's model) passes, against the stand-in device.
    /// </summary>
    public class ProgramCallTests
    {
        /// <summary>Port.ReadMeasureValue: MVType.Measured, the capability's probe, MVOrigin.MEASVALUE.</summary>
        private static MeasValue ReadMeasureValue(CommProtEE31 prot, Device device, MVCode code)
        {
            return prot.GetMeasValue(device, MVType.Measured, 1, code, MVOrigin.MEASVALUE, 0);
        }

        [Fact]
        public void ValuesInOtherUnitsAndCalculatedValuesAreReadAsTheProgramAsks()
        {
            var (standIn, prot, device) = StandIn.ScanOne("[device]\nvalue.0 = -3.5\nvalue.2 = 80");
            using (standIn)
            {
                // The device reads -3.5 °C, so -3.5 × 1.8 + 32 = 25.7 °F and -3.5 + 273.15 =
                // 269.65 K.
                Assert.Equal(25.7, ReadMeasureValue(prot, device, MVCode.TEMP__DEG_F).Value, 3);
                Assert.Equal(269.65, ReadMeasureValue(prot, device, MVCode.TEMP__DEG_K).Value, 3);
                // Dew point is derived from temperature and humidity, so it is marked Calculated
                // and must fall between -7 and -6.
                MeasValue dewPoint = ReadMeasureValue(prot, device, MVCode.Td__DEG_C);
                Assert.Equal(MVOrigin.Calculated, dewPoint.Origin);
                Assert.InRange(dewPoint.Value, -7.0, -6.0);
            }

            (standIn, prot, device) = StandIn.ScanOne("[device]\nunits = us\nvalue.0 = 14\nvalue.2 = 50");
            using (standIn)
            {
                // With units = us, the device's 14 is in °F and converts to (14 − 32) / 1.8 = -10
                // °C.
                Assert.Equal(-10.0, ReadMeasureValue(prot, device, MVCode.TEMP__DEG_C).Value, 3);
            }
        }

        [Fact]
        public void CalculatedCodesStandOnceAndMeasuredOnesAreNotAmongThem()
        {
            var (standIn, prot, device) = StandIn.ScanOne("[device]\nvalue.0 = 21\nvalue.2 = 40");
            using (standIn)
            {
                // Device.MeasureCapabilities asks for the calculated codes apart from the measured ones.
                var calculated = prot.GetMeasCapabilities(device, MVOrigin.Calculated).Single().MVCodes;

                // Equal counts before and after Distinct mean no code appears twice.
                Assert.Equal(calculated.Distinct().Count(), calculated.Count);
                Assert.Contains(MVCode.Td__DEG_C, calculated);
                // Codes the device measures directly must not reappear among the calculated ones.
                Assert.DoesNotContain(MVCode.TEMP__DEG_C, calculated);
                Assert.DoesNotContain(MVCode.RH__PCT, calculated);
            }
        }

        [Fact]
        public void ProcessConditionsAreSavedAndShownInThePagesUnits()
        {
            var (standIn, prot, device) = StandIn.ScanOne("[device]\nnormtemp = 20\nnormpres = 101.325\nprocpres = 250");
            using (standIn)
            {
                // EnvSettingsModel offers TEMP / TEMP_K and P_A / P_PA and saves in the selected unit.
                prot.SetEnvSettings(device, 0, new MeasValue(MVCode.TEMP_K, MVOrigin.MEASURED, 289.15, false),
                    new MeasValue(MVCode.P_PA, MVOrigin.MEASURED, 101500, false), new MeasValue(MVCode.P_A, MVOrigin.MEASURED, 300, false), null);

                Assert.True(prot.GetEnvSettings(device, 0, out var normTemp, out var normPres, out var procPres, out _, false, true));
                // The saved 289.15 K comes back in TEMP as 16, and the saved 101500 in P_PA comes
                // back in P_A as 101.5, a factor of 1000.
                Assert.Equal((MVCode.TEMP, 16.0), (normTemp.Code, Math.Round(normTemp.Value, 3)));
                Assert.Equal((MVCode.P_A, 101.5, 300.0), (normPres.Code, Math.Round(normPres.Value, 3), procPres.Value));
                // the model's unit change
                Assert.Equal(101500, new MeasValue(normPres.Code, MVOrigin.MEASURED, normPres.Value, MVCode.P_PA).Value, 1);
            }
        }
    }
}
