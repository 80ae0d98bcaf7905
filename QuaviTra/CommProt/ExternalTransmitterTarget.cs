/*
 * Pairs a measured value type with an optional lower and upper range, and gives the pair value
 * equality: two targets are equal when both type and range match.
 */
using System;
using QuaviTra.Measurement;

namespace QuaviTra.CommProt
{
    /// <summary>
    /// Target for external transmitter
    /// </summary>
    public class ExternalTransmitterTarget
    {
        /// <summary>
        /// Measured value type
        /// </summary>
        public MVCode Type { get; private set; }
        /// <summary>
        /// Target range
        /// </summary>
        public Limit<double> Limit { get; private set; }

        /// <summary>
        /// Leaves Limit null, so this target equals only others built without a range.
        /// </summary>
        public ExternalTransmitterTarget(MVCode type)
        {
            Type = type;
        }

        public ExternalTransmitterTarget(MVCode type, double lowerLimit, double upperLimit)
        {
            Type = type;
            Limit = new Limit<double>(lowerLimit, upperLimit);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                int hash = 13;
                // A null Limit adds 0. Otherwise equal targets get equal hashes only if
                // Limit<double> hashes consistently with its Equals.
                hash = (hash * 7 + Type.GetHashCode()) * 7 + (Limit == null ? 0 : Limit.GetHashCode());
                return hash;
            }
        }

        public override bool Equals(object obj)
        {
            if (obj is ExternalTransmitterTarget)
            {
                var two = (ExternalTransmitterTarget)obj;
                // The static object.Equals accepts a null Limit on either side.
                return Equals(two.Type, Type) && Equals(two.Limit, Limit);
            }
            return false;
        }

    }
}
