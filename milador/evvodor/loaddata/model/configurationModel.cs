/*
 * Binds one device configuration file to the UI, exposing its ConfigInfo, its icon bytes and the
 * navigation items that ConfigLoader.ReadConfigfile adds on first use.
 */
using milador.core;
using milador.evvodor.connection;
using milador.evvodor.connection.model;
using milador.evvodor.controls.model;
using milador.evvodor.culture;
using milador.evvodor.loaddata.customcontrolfactories;
using milador.evvodor.loaddata.fileloaders;
using QuaviTra.CommProt;
using System.ComponentModel;
using System.Xml.XPath;
using System.Windows;
namespace milador.evvodor.loaddata.model
{
    public class ConfigurationModel : PropertyNotificationObject
    {
        #region fields
        private readonly ConfigInfo _configInfo;
        private readonly BindingList<NavBarItemModel> _navBarModel = new BindingList<NavBarItemModel>();
        #endregion

        #region constructor
        public ConfigurationModel(ConfigInfo configInfo)
            : base()
        {
            _configInfo = configInfo;
            // The icon is copied from the ConfigInfo when the model is created; later changes to
            // DeviceImage are not seen.
            Icon = configInfo.DeviceImage;
        }
        #endregion

        #region properties
        public byte[] Icon { get; private set; }

        public ConfigInfo ConfigInfo
        {
            get { return _configInfo; }
        }

        /// <summary>
        /// Starts empty; ReadConfigfile fills it only when it is still empty, so it doubles as the
        /// configuration's "already loaded" flag.
        /// </summary>
        public BindingList<NavBarItemModel> NavBarModel
        {
            get { return _navBarModel; }
        }

        #endregion
    }
}
