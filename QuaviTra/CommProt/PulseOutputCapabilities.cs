/*
 * Describes what a pulse output supports. It loads the generic physical-output capabilities first,
 * then replaces the supported measurand codes with a pulse-specific list from the device
 * description when one exists.
 */
using System.Collections.Generic;
using System.Xml.XPath;

using QuaviTra.Measurement;

namespace QuaviTra.CommProt
{
    public class PulseOutputCapabilities : PhysOutputCapabilities
    {
        public PulseOutputCapabilities(PhysOutput physOutput)
            : base(physOutput)
        {
        }

        public PulseOutputCapabilities(PhysOutputCapabilities source)
            : base(source)
        {
        }


        protected override void LoadCapabilities()
        {
            base.LoadCapabilities();

            XPathNavigator chunk = ACommProtBase.getPhysicalOutputSectionNavi(PhysOutput.Device, PhysOutput.PortId);


            IList<MVCode> tm = LoadSupportedMVCodes(chunk, "SupportedPulseMVCodes");
            // A missing or empty pulse list keeps the codes from the base load.
            if (tm != null &&
                tm.Count > 0)
            {
                // !!! takes over code defintions from generic section !!!
                Codes = tm;
            }

        } // LoadCapabilities
    }
}
