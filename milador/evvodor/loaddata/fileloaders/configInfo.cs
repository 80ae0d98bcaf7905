/*
 * Describes one device configuration file. It holds the file, optional overrides, the product and
 * protocol IDs read from description.xml, the raw description bytes, an icon and a map from locale
 * to internal language-file name.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml.XPath;

namespace milador.evvodor.loaddata.fileloaders
{
    public class ConfigInfo
    {
        /// <summary>
        /// Locale (for example "en-US") to internal file name; filled by
        /// ACompoundDataProvider.LoadDictionaries.
        /// </summary>
        private readonly Dictionary<string, string> _deviceDictionaries = new Dictionary<string, string>();

        public ConfigInfo(FileInfo fileInfo, XPathNavigator naviOverrides)
        {
            FileInfo = fileInfo;
            NaviOverrides = naviOverrides;
            // PCS10 support starts as false until ConfigInfoFactory.Fill reads it from the
            // description.
            PCS10 = false;
        }
        #region properties
        public FileInfo FileInfo { get; private set; }

        public XPathNavigator NaviOverrides { get; private set; }

        public bool PCS10 { get; set; }

        public string ProductId { get; set; }

        public int ProtocolId { get; set; }

        public byte[] FullInfoFile { get; set; }
        public byte[] DeviceImage { get; set; }


        /// <summary>
        /// Parses FullInfoFile again on each call and returns a navigator at the document root.
        /// FullInfoFile must already be set.
        /// </summary>
        public XPathNavigator CreateDeviceConfigurationNavigator()
        {
            XPathDocument xpd = new XPathDocument(new MemoryStream(FullInfoFile));
            return xpd.CreateNavigator();
        }

        public Dictionary<string, string> DeviceDictionaries { get { return _deviceDictionaries; } }
        #endregion
    }
}
