/*
 * Registers four named parameters on a CompileableProperty, so its expression can use
 * FactoryMVRangeMin, FactoryMVRangeMax, FactoryMVRangeWidth and Str_MVUnit. Each parameter is
 * backed by a closure over the given probe id, measurement code and device. The three range
 * closures read device.MeasureCapabilities each time they run, so their values follow the device's
 * state at evaluation time, not at registration. Every closure catches all exceptions and returns
 * null, so a failing parameter never throws out of the property's evaluation.
 */
using System;
using System.Linq;
using milador.evvodor.connection;
using milador.evvodor.connection.model;

namespace milador.evvodor.viewTypes
{
    public static class CompileablePropertyFunctionGenerator
    {
        /// <summary>
        /// All four names go onto the same property. Calling this again replaces the earlier
        /// functions, because SetParameter overwrites by name.
        /// </summary>
        public static void AddAllKnownProperties(CompileableProperty compilableProperty, int probeId, milador.evvodor.wrapper.MVCode mvCode, Device device)
        {
            AddFactoryMvRangeMin(compilableProperty, probeId, mvCode, device);
            AddFactoryMvRangeMax(compilableProperty, probeId, mvCode, device);
            AddFactoryMvRangeWidth(compilableProperty, probeId, mvCode, device);
            AddStringMeasValueUnit(compilableProperty, probeId, mvCode, device);
        }

        private static void AddFactoryMvRangeMin(CompileableProperty compilableProperty, int probeId, milador.evvodor.wrapper.MVCode mvCode, Device device)
        {
            compilableProperty.SetParameter("FactoryMVRangeMin", GenerateFactoryMvRangeMin(probeId, mvCode, device));
        }

        private static void AddFactoryMvRangeMax(CompileableProperty compilableProperty, int probeId, milador.evvodor.wrapper.MVCode mvCode, Device device)
        {
            compilableProperty.SetParameter("FactoryMVRangeMax", GenerateFactoryMvRangeMax(probeId, mvCode, device));
        }

        private static void AddFactoryMvRangeWidth(CompileableProperty compilableProperty, int probeId, milador.evvodor.wrapper.MVCode mvCode, Device device)
        {
            compilableProperty.SetParameter("FactoryMVRangeWidth", GenerateFactoryMvRangeWidth(probeId, mvCode, device));
        }

        private static void AddStringMeasValueUnit(CompileableProperty compilableProperty, int probeId, milador.evvodor.wrapper.MVCode mvCode, Device device)
        {
            compilableProperty.SetParameter("Str_MVUnit", GenerateMeasValueUnit(probeId, mvCode, device));
        }


        /// <summary>
        /// The returned closure captures probeId, mvCode and device by value of the arguments, so
        /// later changes to the caller's variables have no effect.
        /// </summary>
        private static Func<object> GenerateFactoryMvRangeMin(int probeId, milador.evvodor.wrapper.MVCode mvCode, Device device)
        {
            return () =>
            {
                try
                {
                    var cp1 = device.MeasureCapabilities;
                    MeasureCapability capability;
                    // A probeId of 0 matches on the code alone and takes the first capability with
                    // that code. Any other probeId must also match ProbeId; for example, probeId 2
                    // finds nothing if the code is listed only for probe 1.
                    if (probeId == 0)
                    {
                        capability = cp1.FirstOrDefault(cp => cp.Code == mvCode);
                    }
                    else
                    {
                        capability = cp1.FirstOrDefault(cp => cp.Code == mvCode && cp.ProbeId == probeId);
                    }

                    // Thrown only to reach the catch below, so a missing capability makes the
                    // parameter value null. A null device or capability list ends the same way.
                    if (capability == null)
                    {
                        throw new NotSupportedException(string.Format("MvCode {0} and probeId {1} not found.", mvCode, probeId));
                    }

                    // The value is returned as object, so its numeric type is whatever
                    // MeasureCapability.MinValue holds.
                    return capability.MinValue;
                }
                catch
                {
                    return null;
                }
            };
        }

        /// <summary>
        /// Uses the same lookup rules as the minimum closure; only the returned field differs.
        /// </summary>
        private static Func<object> GenerateFactoryMvRangeMax(int probeId, milador.evvodor.wrapper.MVCode mvCode, Device device)
        {
            return () =>
            {
                try
                {
                    var cps2 = device.MeasureCapabilities;
                    MeasureCapability capability;
                    if (probeId == 0)
                    {
                        // The same probeId 0 rule applies: the first capability with the code
                        // wins, whatever its probe.
                        capability = cps2.FirstOrDefault(cp => cp.Code == mvCode);
                    }
                    else
                    {
                        capability = cps2.FirstOrDefault(cp => cp.Code == mvCode && cp.ProbeId == probeId);
                    }

                    if (capability == null)
                    {
                        throw new NotSupportedException(string.Format("MvCode {0} and probeId {1} not found.", mvCode, probeId));
                    }
                    return capability.MaxValue;
                }
                catch
                {
                    return null;
                }
            };
        }

        /// <summary>
        /// Uses the same capability lookup; the result is the span between the two limits.
        /// </summary>
        private static Func<object> GenerateFactoryMvRangeWidth(int probeId, milador.evvodor.wrapper.MVCode mvCode, Device device)
        {
            return () =>
            {
                try
                {
                    var cps3 = device.MeasureCapabilities;
                    MeasureCapability capability;
                    if (probeId == 0)
                    {
                        capability = cps3.FirstOrDefault(cp => cp.Code == mvCode);
                    }
                    else
                    {
                        capability = cps3.FirstOrDefault(cp => cp.Code == mvCode && cp.ProbeId == probeId);
                    }

                    if (capability == null)
                    {
                        throw new NotSupportedException(string.Format("MvCode {0} and probeId {1} not found.", mvCode, probeId));
                    }
                    // For example, MinValue 0 and MaxValue 14 give 14.
                    return capability.MaxValue - capability.MinValue;
                }
                catch
                {
                    return null;
                }
            };
        }

        /// <summary>
        /// The unit text is taken from the code wrapper itself rather than from the device's
        /// capabilities.
        /// </summary>
        private static Func<object> GenerateMeasValueUnit(int probeId, milador.evvodor.wrapper.MVCode mvCode, Device device)
        {
            return () =>
            {
                try
                {
                    // Reads the unit's current display text at evaluation time, so after a culture
                    // change the next evaluation shows the new text. A null mvCode or unit ends in
                    // the catch and gives null.
                    return mvCode.MvUnit.StringRepresentation;
                }
                catch
                {
                    return null;
                }
            };
        }
    }
}
