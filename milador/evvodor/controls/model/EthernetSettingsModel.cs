using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using System.Xml.XPath;
using milador.core;
using milador.evvodor.loaddata.customcontrolfactories;
using milador.evvodor.viewTypes;
using QuaviTra;
using QuaviTra.CommProt;

namespace milador.evvodor.controls.model
{
    /// <summary>
    /// Stored IPv4 settings of the device's Ethernet module (form element EthernetSettings; the
    /// view shows each address in an IPAddressControl): read with Port.GetEthernetSettings and
    /// written with Port.SetEthernetSettings (library Get/SetEthernetSettings). Whether the device
    /// addresses itself by DHCP or statically is shown, not changed (the library writes only the
    /// addresses). The element is dropped when the device has no Ethernet module (the library's
    /// MayShowUIControl hides it too). Attribute: MayChangeEthernetSettings (default true).
    /// </summary>
    public class EthernetSettingsModel : ACustomControlModel
    {
        /// <summary>
        /// One IPv4 address as its four parts, bound to the Value1..Value4 of an IPAddressControl.
        /// </summary>
        public class IPv4Address : PropertyNotificationObject
        {
            private int _part1, _part2, _part3, _part4;

            public int Part1 { get { return _part1; } set { SetNotifyValue(ref _part1, value, "Part1"); } }
            public int Part2 { get { return _part2; } set { SetNotifyValue(ref _part2, value, "Part2"); } }
            public int Part3 { get { return _part3; } set { SetNotifyValue(ref _part3, value, "Part3"); } }
            public int Part4 { get { return _part4; } set { SetNotifyValue(ref _part4, value, "Part4"); } }

            /// <summary>
            /// All four parts are bytes (the IPAddressControl lets any int through).
            /// </summary>
            public bool IsValid
            {
                get { return new[] { Part1, Part2, Part3, Part4 }.All(p => p >= 0 && p <= 255); }
            }

            /// <summary>
            /// A missing or short address (the device gave none) leaves the parts unchanged.
            /// </summary>
            public void FromBytes(byte[] address)
            {
                if (address == null || address.Length < 4)
                    return;
                Part1 = address[0];
                Part2 = address[1];
                Part3 = address[2];
                Part4 = address[3];
            }

            public byte[] ToBytes()
            {
                return new[] { (byte)Part1, (byte)Part2, (byte)Part3, (byte)Part4 };
            }
        }

        private string _ipAddressLabel;
        private string _subnetMaskLabel;
        private string _gatewayLabel;
        private string _dnsServerLabel;
        private string _kindLabel;
        private string _buttonSave;
        private CultureAwareString _kindText;
        private EthernetConfigurationKind _kind = EthernetConfigurationKind.INVALID;
        private bool _mayChangeEthernetSettings = true;
        private bool _isRead;
        private readonly IPv4Address _ipAddress = new IPv4Address();
        private readonly IPv4Address _subnetMask = new IPv4Address();
        private readonly IPv4Address _gateway = new IPv4Address();
        private readonly IPv4Address _dnsServer = new IPv4Address();
        private RelayCommand _saveCommand;

        public EthernetSettingsModel(string name, bool baseVisibility)
            : base(name, baseVisibility)
        {
            AddLocalizedString("ethernetsettings.ipaddress.label", "IPAddressLabel");
            AddLocalizedString("ethernetsettings.subnetmask.label", "SubnetMaskLabel");
            AddLocalizedString("ethernetsettings.gateway.label", "GatewayLabel");
            AddLocalizedString("ethernetsettings.dnsserver.label", "DnsServerLabel");
            AddLocalizedString("ethernetsettings.kind.label", "KindLabel");
            AddLocalizedString("ethernetsettings.button.save", "ButtonSave");
            ReThrowErrors = false;
        }

        #region properties
        public string IPAddressLabel
        {
            get { return _ipAddressLabel; }
            set { SetNotifyValue(ref _ipAddressLabel, value, "IPAddressLabel"); }
        }

        public string SubnetMaskLabel
        {
            get { return _subnetMaskLabel; }
            set { SetNotifyValue(ref _subnetMaskLabel, value, "SubnetMaskLabel"); }
        }

        public string GatewayLabel
        {
            get { return _gatewayLabel; }
            set { SetNotifyValue(ref _gatewayLabel, value, "GatewayLabel"); }
        }

        public string DnsServerLabel
        {
            get { return _dnsServerLabel; }
            set { SetNotifyValue(ref _dnsServerLabel, value, "DnsServerLabel"); }
        }

        public string KindLabel
        {
            get { return _kindLabel; }
            set { SetNotifyValue(ref _kindLabel, value, "KindLabel"); }
        }

        public string ButtonSave
        {
            get { return _buttonSave; }
            set { SetNotifyValue(ref _buttonSave, value, "ButtonSave"); }
        }

        /// <summary>
        /// DHCP or static addressing, as the device reports it; null until read.
        /// </summary>
        public CultureAwareString KindText
        {
            get { return _kindText; }
            private set { SetNotifyValue(ref _kindText, value, "KindText"); }
        }

        public IPv4Address IPAddress { get { return _ipAddress; } }
        public IPv4Address SubnetMask { get { return _subnetMask; } }
        public IPv4Address Gateway { get { return _gateway; } }
        public IPv4Address DnsServer { get { return _dnsServer; } }

        public bool MayChangeEthernetSettings
        {
            get { return _mayChangeEthernetSettings; }
            set { SetNotifyValue(ref _mayChangeEthernetSettings, value, "MayChangeEthernetSettings"); }
        }

        public ICommand SaveCommand
        {
            get
            {
                if (_saveCommand == null)
                    _saveCommand = new RelayCommand(a => save(), b => canSave());
                return _saveCommand;
            }
        }
        #endregion

        public override bool ParseXmlConfig(XPathNavigator stdnavi, XPathNavigator rootNavigator)
        {
            if (Device == null || Device.CommProtDevice == null || !Device.CommProtDevice.HasEthernetModule)
                return false;

            MayChangeEthernetSettings = stdnavi.GetAttributeAsBool("MayChangeEthernetSettings", true);

            startBackgroundWorker();
            return true;
        }

        public override ACustomControlFactory GetNewFactory()
        {
            return new EthernetSettings();
        }

        #region background worker
        /// <summary>
        /// Argument null reads; an EthernetConfiguration is written first. Result: the settings
        /// read back, or null when the device gave none.
        /// </summary>
        protected override void _bgw_DoWork(object sender, DoWorkEventArgs e)
        {
            EthernetConfiguration write = e.Argument as EthernetConfiguration;
            if (write != null)
                Device.Port.SetEthernetSettings(Device, write);

            // INVALID: the stored settings of the kind the device is set to
            EthernetConfiguration read;
            e.Result = Device.Port.GetEthernetSettings(Device, EthernetConfigurationKind.INVALID, out read) ? read : null;
        }

        protected override void _bgw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null || e.Cancelled)
                return;

            EthernetConfiguration read = e.Result as EthernetConfiguration;
            ShowFail = read == null;
            if (read == null)
                return;

            _isRead = true;
            _kind = read.Kind;
            KindText = new CultureAwareString(read.Kind == EthernetConfigurationKind.Static
                ? "ethernetsettings.kind.static" : "ethernetsettings.kind.dhcp");
            IPAddress.FromBytes(read.IPv4);
            SubnetMask.FromBytes(read.SubnetMask);
            Gateway.FromBytes(read.Gateway);
            DnsServer.FromBytes(read.DNSServer);
        }
        #endregion

        #region save
        private void save()
        {
            startBackgroundWorker(new EthernetConfiguration
            {
                Kind = _kind,
                IPv4 = IPAddress.ToBytes(),
                SubnetMask = SubnetMask.ToBytes(),
                Gateway = Gateway.ToBytes(),
                DNSServer = DnsServer.ToBytes()
            });
        }

        private bool canSave()
        {
            return MayChangeEthernetSettings && _isRead && !isBgwRunning()
                && IPAddress.IsValid && SubnetMask.IsValid && Gateway.IsValid && DnsServer.IsValid;
        }
        #endregion
    }
}
