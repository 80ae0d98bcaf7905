using System.Collections.Generic;
using System.Xml.XPath;

using QuaviTra.Measurement;

namespace QuaviTra.CommProt
{
    public partial class PhysOutputCapabilities
    {
        /// <summary>
        /// Reads the MVCode and MVClass names that an attribute of the output's section lists
        /// (separated by comma, semicolon or pipe). An absent section or attribute yields an empty list.
        /// </summary>
        /// <param name="access">The output's section of the device description.</param>
        /// <param name="attributeName">Name of the attribute holding the list.</param>
        protected IList<MVCode> LoadSupportedMVCodes(XPathNavigator access, string attributeName)
        {
            IList<MVCode> codes = new List<MVCode>();
            if (null != access)
            {
                MVCodeHelper.Add(codes, access.GetAttribute(attributeName, string.Empty));
            }
            return codes;
        }
    }
}
