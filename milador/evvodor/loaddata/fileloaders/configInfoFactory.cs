/*
 * Reads description.xml bytes into a ConfigInfo. The constructor stores the raw bytes as the
 * info's FullInfoFile. Fill then parses them and copies the product ID, PCS10 support and protocol
 * ID from the DeviceInfo element and its CommProt child.
 */
using System;
using System.Xml.XPath;
using System.IO;
using QuaviTra;

namespace milador.evvodor.loaddata.fileloaders
{
    public class ConfigInfoFactory
    {
        #region constants
        private const string _deviceinfo_root = "DeviceInfo";

        private const string _attribute_productid = "ProductId";
        private const string _attribute_productid_old = "Name";
        private const string _commprot_root = "CommProt";
        private const string _attribute_protocolid = "ProtocolId";
        private const string _attribute_PCS10_support = "PCS10";
        #endregion

        #region fields
        private readonly ConfigInfo _configInfo;
        #endregion


        public ConfigInfoFactory(byte[] descriptionXml, ConfigInfo configInfo)
            : base()
        {
            _configInfo = configInfo;

            // Stored at once, so CreateDeviceConfigurationNavigator works even if Fill is never
            // called.
            _configInfo.FullInfoFile = descriptionXml;

        }

        #region properties
        public ConfigInfo ConfigInfo { get { return _configInfo; } }

        #endregion

        #region methods
        public void Fill()
        {
            // Null or empty description data leaves the ConfigInfo unchanged.
            if (_configInfo != null && _configInfo.FullInfoFile != null && _configInfo.FullInfoFile.Length > 0)
            {
                using (MemoryStream msrc = new MemoryStream(_configInfo.FullInfoFile))
                {
                    // xp and xn
                    XPathDocument xpd = new XPathDocument(msrc);
                    XPathNavigator xn = xpd.CreateNavigator();

                    // Moves from the document root to the DeviceInfo element; if it is absent, the
                    // navigator stays on the root and the attribute reads below return empty
                    // values.
                    xn.MoveToChild(_deviceinfo_root, string.Empty);
                    {
                        string productId = xn.GetAttribute(_attribute_productid, string.Empty);
                        if (string.IsNullOrEmpty(productId))
                        {
                            // Older descriptions carry the product ID in the Name attribute; it is
                            // used only when ProductId is empty or missing.
                            productId = xn.GetAttribute(_attribute_productid_old, string.Empty);
                        }
                        _configInfo.ProductId = productId;
                        _configInfo.PCS10 = xn.GetAttributeAsBool(_attribute_PCS10_support, false);
                    }

                    // CommProt is looked up as a child of DeviceInfo, because the navigator is
                    // still positioned on DeviceInfo.
                    xn.MoveToChild(_commprot_root, string.Empty);
                    {
                        string protocolId = xn.GetAttribute(_attribute_protocolid, string.Empty);
                        int protocolIdInt = 0;
                        // A missing or non-numeric ProtocolId leaves the previous value, 0 for a
                        // new ConfigInfo.
                        if (Int32.TryParse(protocolId, out protocolIdInt))
                        {
                            _configInfo.ProtocolId = protocolIdInt;
                        }
                    }
                }
            }
        }
        #endregion
    }
}
