/*
 * Checks that Conversions.ApplyUnitConversionStrategy moves a measured value into the strategy's
 * unit system, changing both its code and its value. A unitless percentage comes back unchanged.
 */
using QuaviTra.Measurement;
using Xunit;

namespace QuaviTra.CommProt.Tests
{
    public class ConversionsTests
    {
        [Theory]
        [InlineData(MVCode.TEMP__DEG_C, 20.0, UnitConversionStrategy.FixedUS, MVCode.TEMP__DEG_F, 68.0)]
        [InlineData(MVCode.RH__PCT, 45.5, UnitConversionStrategy.FixedUS, MVCode.RH__PCT, 45.5)]
        [InlineData(MVCode.TEMP__DEG_F, 68.0, UnitConversionStrategy.ConvertToSIU, MVCode.TEMP__DEG_C, 20.0)]
        public void StrategyConvertsToItsUnitSystem(MVCode code, double value, UnitConversionStrategy strategy, MVCode expectedCode, double expectedValue)
        {
            MeasValue converted = Conversions.Instance.ApplyUnitConversionStrategy(strategy, SIUSUnit.SI, new MeasValue(code, MVOrigin.Measured, value));

            Assert.Equal(expectedCode, converted.Code);
            // Example: 20 °C times 1.8 plus 32 gives 68 °F. Comparing to six decimal places
            // absorbs floating-point rounding.
            Assert.Equal(expectedValue, converted.Value, 6);
        }
    }
}
