using System;

namespace QuaviTra.Measurement
{
    /// <summary>
    /// Represents a measurement value (like room temperature) that comes from a <see cref="MVOrigin"/>
    /// at a certain point of time. E.g. a room temperature (the value) that comes from a Termokon Staefa
    /// (the origin) at a given timestamp.
    /// This value may also exist in several different measuring systems/units (like Celsius or Fahrenheit).
    /// This is why in QuaviTra the values themselves are abstract (<see cref="MVType"/>) but each
    /// measurement system/unit has a code (like <see cref="MVCode.Celsius"/>).
    /// The combination of values (<see cref="MVType"/>) and codes (<see cref="MVCode"/>) makes
    /// the whole naming system unique (like <see cref="MVCode.FahrenheitSetpoint"/> for a setpoint
    /// in Fahrenheit).
    /// </summary>
    public class MeasValue
    {
        #region Properties

        /// <summary>
        /// Unique code of the measuring system and the value like <see cref="MVCode.FahrenheitSetpoint"/>.
        /// </summary>
        public MVCode Code { get; internal set; }

        /// <summary>
        /// Device that this measurement value comes from.
        /// </summary>
        public MVOrigin Origin { get; internal set; }

        /// <summary>
        /// Numeric value of the measurement value.
        /// </summary>
        public double Value { get; set; }

        /// <summary>
        /// Timestamp in UTC that this value is valid for.
        /// </summary>
        public DateTime TimestampUtc { get; internal set; }

        /// <summary>
        /// Indicates if the value is a relative(nisba) or absolute value. This is meaningful for example for felativ humidity value.
        /// </summary>
        public bool IsRelativeValue { get; internal set; }

        #endregion

        #region Public Methods

        /// <summary>
        /// Initializes a new instance of the <see cref="MeasValue"/> class.
        /// </summary>
        /// <param name="source">The source value.</param>
        public MeasValue(MeasValue source)
        {
            // Copies the source timestamp, so the copy keeps the source's age instead of being
            // stamped now. A null source throws NullReferenceException.
            Code = source.Code;
            Origin = source.Origin;
            Value = source.Value;
            TimestampUtc = source.TimestampUtc;
            IsRelativeValue = source.IsRelativeValue;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="MeasValue"/> class.
        /// </summary>
        /// <param name="code">The special code of the measured value/measurement system.</param>
        /// <param name="origin">The origin/device that this value comes from.</param>
        /// <param name="value">The measured value.</param>
        /// <param name="isRelativeValue">Indicates wether the value is relativ/nisba or not. This is meaningful for relativ humidity.</param>
        public MeasValue(MVCode code, MVOrigin origin, double value, bool isRelativeValue = false)
        {
            Code = code;
            Origin = origin;
            Value = value;
            // The timestamp is the moment of construction, not a time reported by the device.
            TimestampUtc = DateTime.UtcNow;
            IsRelativeValue = isRelativeValue;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="MeasValue"/> class.
        /// And converst the value to the given <see cref="MVCode"/> directly.
        /// </summary>
        /// <param name="code">The special code of the measured value/measurement system.</param>
        /// <param name="origin">The origin/device that this value comes from.</param>
        /// <param name="value">The measured value.</param>
        /// <param name="convertTo">the code to convert to</param>
        /// <param name="isRelativeValue">Indicates wether the value is relativ/nisba or not. This is meaningful for relativ humidity.</param>
        public MeasValue(MVCode code, MVOrigin origin, double value, MVCode convertTo, bool isRelativeValue = false)
        {
            Code = code;
            Origin = origin;
            Value = value;
            TimestampUtc = DateTime.UtcNow;
            IsRelativeValue = isRelativeValue;
            // This runs last because conversion reads Code and the other fields set above. If the
            // conversion is not possible, the ArgumentException escapes the constructor and no
            // instance is created.
            EnsureMVCode(convertTo);
        }

        /// <summary>
        /// Returns the age of the measurement value in milliseconds.
        /// </summary>
        /// <returns>
        /// Age of measurement value in milliseconds
        /// </returns>
        public Int64 Age()
        {
            // The cast truncates toward zero, so 1.9 ms gives 1. A timestamp in the future gives a
            // negative age.
            return (Int64)(DateTime.UtcNow.Subtract(TimestampUtc).TotalMilliseconds);
        }

        /// <summary>
        /// Makes sure that the MV has the given code, converts it otherwise.
        /// </summary>
        /// <param name="code">The code.</param>
        public void EnsureMVCode(MVCode code)
        {
            // When the code already matches, no conversion is attempted, so this never throws.
            if (Code == code)
            {
                return;
            }

            MeasValue convertedMV;
            // Fields are assigned only after a successful conversion, so on failure this instance
            // keeps its code, origin and value.
            if (!Conversions.Instance.ConvertMeasValueIfNeeded(code, this, out convertedMV))
            {
                throw new ArgumentException("Can't convert to requested MVCode!");
            }

            // Only code, origin and value are taken over. TimestampUtc and IsRelativeValue stay as
            // they were.
            Code = convertedMV.Code;
            Origin = convertedMV.Origin;
            Value = convertedMV.Value;
        }

        /// <summary>
        /// Makes sure that the MV is in system of measurement: 
        /// the International System of Units(SI) (Système international d'unités), 
        /// converts it otherwise.
        /// </summary>
        public void EnsureUnitSystemSI()
        {
            // If the derived code equals Code, EnsureMVCode returns without converting.
            var code = MVEnumerator.EnsureUnitSystemSI(Code);
            EnsureMVCode(code);
        }

        /// <summary>
        ///  Makes sure that the MV is in system of measurement: United States customary units, converts it otherwise.
        /// </summary>
        public void EnsureUnitSystemUS()
        {
            // If the derived code equals Code, EnsureMVCode returns without converting.
            var code = MVEnumerator.EnsureUnitSystemUS(Code);
            EnsureMVCode(code);
        }

        /// <summary>
        /// Returns a <see cref="System.String"/> that represents this instance.
        /// </summary>
        /// <returns>
        /// A <see cref="System.String"/> that represents this instance.
        /// </returns>
        public override string ToString()
        {
            // Only the number is returned, without a unit, and it is formatted with the current
            // culture. For example, 21.5 becomes "21,5" under a culture that uses a comma as the
            // decimal separator.
            return Value.ToString();
        }

        #endregion
    }
}
