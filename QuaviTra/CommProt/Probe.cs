/*
 * Describes one probe by id, its measurand codes and an optional serial number, all assignable
 * only within this assembly.
 */
using System;
using System.Collections.Generic;
using QuaviTra.Measurement;

namespace QuaviTra.CommProt
{
    public class Probe
    {
        public int ProbeId { get; internal set; }
        public IList<MVCode> MVCodes { get; internal set; }
        public String SerialNumber { get; internal set; }

        /// <summary>
        /// Starts the probe with an empty code list rather than null.
        /// </summary>
        public Probe(int probeId) : this(probeId, new List<MVCode>()) { }

        public Probe(int probeId, IList<MVCode> mvCodes)
        {
            ProbeId = probeId;
            MVCodes = mvCodes;
            SerialNumber = null;
        }
    }
}
