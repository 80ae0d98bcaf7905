using System;
using System.Collections.Generic;
using QuaviTra.CommProt;

namespace milador.evvodor.loaddata.topology
{
    /// <summary>
    /// A saved port/location/device layout, as TopologyWriter writes it. Plain data: public
    /// settable properties and parameterless constructors.
    /// </summary>
    public class Topology
    {
        /// <summary>
        /// The user who created the topology.
        /// </summary>
        public string User { get; set; }

        public DateTime CreateDt { get; set; }

        public List<Port> Ports { get; set; } = new List<Port>();
    }

    /// <summary>
    /// One serial port of a topology and the protocol its devices were found with.
    /// </summary>
    public class Port
    {
        public int ProtocolId { get; set; }

        /// <summary>
        /// The port id, e.g. "COM3".
        /// </summary>
        public string ComPort { get; set; }

        public List<Location> Locations { get; set; } = new List<Location>();
    }

    /// <summary>
    /// A named group of devices on one port.
    /// </summary>
    public class Location
    {
        public string LocationName { get; set; }

        public List<Device> Devices { get; set; } = new List<Device>();
    }

    /// <summary>
    /// What connection.Port.Load needs to query a known device again without a scan.
    /// </summary>
    public class Device
    {
        public string SerNo { get; set; }

        public int BusAddr { get; set; }

        public string ProductId { get; set; }

        public string ProductVariationId { get; set; }

        public ComPortSettings ComPortSettings { get; set; } = new ComPortSettings();
    }
}
