/*
 * Builds an editor for the customer interface's bus address and serial settings. ParseXmlConfig
 * fills it from the values the device object already holds, limited by the form attributes and the
 * port's MayChangeCommParameters answers. getError checks the typed address against the range the
 * port gave. save hands the parsed address and the bound Settings object to the background worker,
 * which writes them through the port. When the worker ends, the status text and the shown address
 * are refreshed. ParseXmlConfig must succeed first: until then Settings is null and canSave stays
 * false.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Windows.Input;
using System.Xml.XPath;
using milador.core;
using milador.evvodor.loaddata.customcontrolfactories;
using milador.evvodor.viewTypes;
using QuaviTra;

namespace milador.evvodor.controls.model
{
    /// <summary>
    /// Bus address and serial settings of the device's customer interface (form element
    /// DeviceCommSettings). The current values are those the library read when it identified the
    /// device; which fields may change and their choices come from Port.MayChangeCommParameters
    /// (the device description's CommParameters); Save writes them with Port.ChangeCommParameter
    /// (library ChangeCommParameters), after which the device answers at its new address and
    /// baud rate. Attributes: MayChangeBusAddress and MayChangeComPortSettings (default true),
    /// which can only take away what the device allows.
    /// </summary>
    public class DeviceCommSettingsControlModel : ACustomControlModel
    {
        /// <summary>
        /// Label and button texts are registered in the constructor by these property names as
        /// strings, so a renamed property needs its AddLocalizedString argument changed too.
        /// </summary>
        private string _labelBusAddress;
        private string _labelBaudrate;
        private string _labelDatabits;
        private string _labelParity;
        private string _labelStopbits;
        private string _buttonSave;
        /// <summary>
        /// Held as a string so that input that does not parse stays visible and getError can report
        /// it instead of a conversion losing it.
        /// </summary>
        private string _busAddress;
        private bool _mayChangeBusAddress;
        /// <summary>
        /// Assigned only when MayChangeBusAddress is true. Otherwise both stay 0, which is why
        /// getError skips its range check for a locked address.
        /// </summary>
        private int _busAddressMin;
        private int _busAddressMax;
        private ComPortSettingsWithValidItems _settings;
        private CultureAwareString _statusText;
        private RelayCommand _saveCommand;

        public DeviceCommSettingsControlModel(string name, bool baseVisibility)
            : base(name, baseVisibility)
        {
            AddLocalizedString("devicecommsettings.busaddress.label", "LabelBusAddress");
            AddLocalizedString("devicecommsettings.baudrate.label", "LabelBaudrate");
            AddLocalizedString("devicecommsettings.databits.label", "LabelDatabits");
            AddLocalizedString("devicecommsettings.parity.label", "LabelParity");
            AddLocalizedString("devicecommsettings.stopbits.label", "LabelStopbits");
            AddLocalizedString("devicecommsettings.button.save", "ButtonSave");
            ReThrowErrors = false;
        }

        #region properties
        public string LabelBusAddress
        {
            get { return _labelBusAddress; }
            set { SetNotifyValue(ref _labelBusAddress, value, "LabelBusAddress"); }
        }

        public string LabelBaudrate
        {
            get { return _labelBaudrate; }
            set { SetNotifyValue(ref _labelBaudrate, value, "LabelBaudrate"); }
        }

        public string LabelDatabits
        {
            get { return _labelDatabits; }
            set { SetNotifyValue(ref _labelDatabits, value, "LabelDatabits"); }
        }

        public string LabelParity
        {
            get { return _labelParity; }
            set { SetNotifyValue(ref _labelParity, value, "LabelParity"); }
        }

        public string LabelStopbits
        {
            get { return _labelStopbits; }
            set { SetNotifyValue(ref _labelStopbits, value, "LabelStopbits"); }
        }

        public string ButtonSave
        {
            get { return _buttonSave; }
            set { SetNotifyValue(ref _buttonSave, value, "ButtonSave"); }
        }

        /// <summary>
        /// Bus address as typed.
        /// </summary>
        public string BusAddress
        {
            get { return _busAddress; }
            set { SetNotifyValue(ref _busAddress, value, "BusAddress"); }
        }

        public bool MayChangeBusAddress
        {
            get { return _mayChangeBusAddress; }
            private set { SetNotifyValue(ref _mayChangeBusAddress, value, "MayChangeBusAddress"); }
        }

        /// <summary>
        /// The settings to write (the view binds Baudrate, Databits, Parity, Stopbits), with what
        /// may change and the choices of each.
        /// </summary>
        public ComPortSettingsWithValidItems Settings
        {
            get { return _settings; }
            private set { SetNotifyValue(ref _settings, value, "Settings"); }
        }

        /// <summary>
        /// Result of the last save; null before.
        /// </summary>
        public CultureAwareString StatusText
        {
            get { return _statusText; }
            private set { SetNotifyValue(ref _statusText, value, "StatusText"); }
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
            if (Device == null || Device.CommProtDevice == null)
                return false;

            bool mayChangeBusAddress = stdnavi.GetAttributeAsBool("MayChangeBusAddress", true);
            bool mayChangeComPortSettings = stdnavi.GetAttributeAsBool("MayChangeComPortSettings", true);

            IList<object> items = null;
            // The address is editable only when the attribute allows it and the port reports it
            // changeable with exactly two items, read as minimum and maximum. For example, items
            // {1, 247} give the range 1..247. If the attribute is false, the port is not asked at
            // all and items stays null.
            MayChangeBusAddress = mayChangeBusAddress
                && Device.Port.MayChangeCommParameters(Device, "busaddress", out items)
                && items != null && items.Count == 2;
            if (MayChangeBusAddress)
            {
                // The items are unboxed directly, so they must be boxed ints; any other numeric
                // type throws InvalidCastException here.
                _busAddressMin = (int)items[0];
                _busAddressMax = (int)items[1];
            }

            // A new object is filled with copies of the current values, so the user's edits do not
            // touch ComPortSettingsCustomer before a save.
            ComPortSettingsWithValidItems settings = new ComPortSettingsWithValidItems();
            QuaviTra.CommProt.ComPortSettings current = Device.CommProtDevice.ComPortSettingsCustomer;
            settings.Baudrate = current.Baudrate;
            settings.Databits = current.Databits;
            settings.Parity = current.Parity;
            settings.Stopbits = current.Stopbits;

            settings.MayChangeBaudrate = mayChangeComPortSettings && Device.Port.MayChangeCommParameters(Device, "baudrate", out items);
            settings.ValidBaudrates = validItems<int>(items, settings.Baudrate);
            settings.MayChangeDatabits = mayChangeComPortSettings && Device.Port.MayChangeCommParameters(Device, "databits", out items);
            settings.ValidDatabits = validItems<int>(items, settings.Databits);
            settings.MayChangeParity = mayChangeComPortSettings && Device.Port.MayChangeCommParameters(Device, "parity", out items);
            settings.ValidParity = validItems<Parity>(items, settings.Parity);
            settings.MayChangeStopbits = mayChangeComPortSettings && Device.Port.MayChangeCommParameters(Device, "stopbits", out items);
            settings.ValidStopbits = validItems<StopBits>(items, settings.Stopbits);
            Settings = settings;

            // Formatted with the invariant culture so that save and getError, which parse with the
            // same culture, read it back unchanged.
            BusAddress = Device.CommProtDevice.BusAddr.ToString(CultureInfo.InvariantCulture);
            return true;
        }

        /// <summary>
        /// The choices the library gave, or only the current value when it gave none.
        /// </summary>
        private static IList<T> validItems<T>(IList<object> items, T current)
        {
            // OfType keeps only items whose runtime type is exactly T, and the current value is
            // appended when it is missing, so the bound selection always has a match. For example,
            // items {9600, 19200} with current 38400 give {9600, 19200, 38400}, and null items
            // with current 8 give {8}.
            List<T> list = items == null ? new List<T>() : items.OfType<T>().ToList();
            if (!list.Contains(current))
                list.Add(current);
            return list;
        }

        public override ACustomControlFactory GetNewFactory()
        {
            return new DeviceCommSettings();
        }

        #region background worker
        /// <summary>
        /// Argument [bus address, settings]; the result is whether the device took them.
        /// </summary>
        protected override void _bgw_DoWork(object sender, DoWorkEventArgs e)
        {
            // The layout matches the array built in save: [0] is the int address and [1] is the
            // same Settings instance the view edits, so the worker writes the user's selections.
            object[] args = (object[])e.Argument;
            e.Result = Device.Port.ChangeCommParameter(Device, (int)args[0], (ComPortSettingsWithValidItems)args[1]);
        }

        protected override void _bgw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // e.Result is read only when there was no error and no cancellation. Reading
            // RunWorkerCompletedEventArgs.Result after an error throws, so the order of these
            // checks matters.
            bool ok = e.Error == null && !e.Cancelled && (bool)e.Result;
            StatusText = new CultureAwareString(ok ? "devicecommsettings.status.saved" : "devicecommsettings.status.failed");
            // the address the device answers at now (unchanged when the change failed)
            BusAddress = Device.CommProtDevice.BusAddr.ToString(CultureInfo.InvariantCulture);
        }
        #endregion

        #region save
        private void save()
        {
            int busAddress;
            // Text that does not parse is left as typed without saving; getError reports the same
            // parse failure while the address is editable.
            if (!int.TryParse(BusAddress, NumberStyles.Integer, CultureInfo.InvariantCulture, out busAddress))
                return;
            // Clears the previous outcome so it is not shown while the write is running.
            StatusText = null;
            startBackgroundWorker(new object[] { busAddress, Settings });
        }

        private bool canSave()
        {
            // False until ParseXmlConfig has built Settings, while a write is running, and while
            // validation reports errors.
            return Settings != null && !isBgwRunning() && !HasErrors;
        }
        #endregion

        protected override object getError(string columnName)
        {
            // The address is checked only when it is editable; a locked address is neither edited
            // nor range-checked, since the range fields would still be 0. With the range 1..247,
            // "0" returns the below-min message with 1, "300" returns the above-max message with
            // 247, and "abc" returns the invalid-value message with the text itself.
            if (columnName != "BusAddress" || !MayChangeBusAddress)
                return null;

            int busAddress;
            if (!int.TryParse(BusAddress, NumberStyles.Integer, CultureInfo.InvariantCulture, out busAddress))
                return CultureAwareString.Create("error.entered.value.invalid", BusAddress);
            if (busAddress < _busAddressMin)
                return CultureAwareString.Create("error.entered.value.below.min", _busAddressMin);
            if (busAddress > _busAddressMax)
                return CultureAwareString.Create("error.entered.value.above.max", _busAddressMax);
            return null;
        }
    }
}
