/*
 * Serialises a topology to indented UTF-8 XML on a caller-supplied stream. The tree is written
 * depth-first as nested elements: Topology contains Port elements, each Port contains Location
 * elements, and each Location contains Device elements. Each level's scalar values become
 * attributes converted with ToString. Overloads of the private write method handle one level each
 * and call the next level for every child.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;

namespace milador.evvodor.loaddata.topology
{
    public static class TopologyWriter
    {
        public static void Write(Topology topology, Stream stream)
        {
            // Disposing the StreamWriter at the end of this block also closes the passed stream,
            // so callers cannot write to it afterwards.
            using (StreamWriter stw = new StreamWriter(stream))
            {
                // CloseOutput is false so that disposing the XmlWriter flushes without closing the
                // StreamWriter, which the outer using block then disposes.
                XmlWriterSettings xws = new XmlWriterSettings()
                                        {
                                            CloseOutput = false,
                                            Encoding = Encoding.UTF8,
                                            NewLineChars = Environment.NewLine,
                                            Indent = true,
                                            IndentChars = "    ",
                                        };

                using (XmlWriter xtw = XmlWriter.Create(stw, xws))
                {
                    xtw.WriteStartDocument();

                    // The start and end document calls wrap exactly one root element, which is
                    // Topology.
                    write(topology, xtw);

                    xtw.WriteEndDocument();
                }
            }
        }

        private static void write(Topology topology, XmlWriter xtw)
        {
            xtw.WriteStartElement("Topology");
            {
                xtw.WriteAttributeString("User", topology.User);
                // The date is written with ToString, so its text depends on the current culture.
                xtw.WriteAttributeString("CreateDt", topology.CreateDt.ToString());
                
                // add ports
                foreach (Port port in topology.Ports)
                {
                    write(port, xtw);
                }
            }
            xtw.WriteEndElement();
        }

        private static void write(Port port, XmlWriter xtw)
        {
            xtw.WriteStartElement("Port");
            {
                // Attributes must be written before any child element is started, so ports,
                // locations and devices emit their own values first and then recurse.
                xtw.WriteAttributeString("ProtocolId", port.ProtocolId.ToString());
                xtw.WriteAttributeString("ComPort", port.ComPort);

                // add locations
                foreach (Location location in port.Locations)
                {
                    write(location, xtw);
                }
            }
            xtw.WriteEndElement();
        }

        private static void write(Location location, XmlWriter xtw)
        {
            xtw.WriteStartElement("Location");
            {
                xtw.WriteAttributeString("LocationName", location.LocationName);

                // add devices
                foreach (Device device in location.Devices)
                {
                    write(device, xtw);
                }
            }
            xtw.WriteEndElement();
        }

        private static void write(Device device, XmlWriter xtw)
        {
            xtw.WriteStartElement("Device");
            {
                xtw.WriteAttributeString("SerNo", device.SerNo);
                xtw.WriteAttributeString("ProductId", device.ProductId);
                xtw.WriteAttributeString("ProductVariationId", device.ProductVariationId);
                // The bus address is stored under the attribute name BusAddress, not the property
                // name BusAddr.
                xtw.WriteAttributeString("BusAddress", device.BusAddr.ToString());
                // Each serial setting becomes its own attribute with a "Com" prefix, so one Device
                // element carries all the values needed to reopen the port.
                xtw.WriteAttributeString("ComBaudRate", device.ComPortSettings.Baudrate.ToString());
                xtw.WriteAttributeString("ComDataBits", device.ComPortSettings.Databits.ToString());
                xtw.WriteAttributeString("ComStopBits", device.ComPortSettings.Stopbits.ToString());
                xtw.WriteAttributeString("ComParity", device.ComPortSettings.Parity.ToString());
                xtw.WriteAttributeString("ComHandshake", device.ComPortSettings.Handshake.ToString());
                xtw.WriteAttributeString("ComTxTimeoutMSec", device.ComPortSettings.TxTimeoutMSec.ToString());
                xtw.WriteAttributeString("ComRxTimeoutMSec", device.ComPortSettings.RxTimeoutMSec.ToString());

            }
            xtw.WriteEndElement();
        }


    }
}
