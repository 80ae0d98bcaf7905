using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using System.Xml.Linq;
using milador.evvodor.controls.connection;
using milador.evvodor.core;
using milador.evvodor.loaddata.fileloaders;
using milador.evvodor.loaddata.model;
using milador.evvodor.viewTypes;
using QuaviTra.CommProt;
using Device = milador.evvodor.connection.model.Device;

namespace milador.evvodor.connection
{
    /// <summary>
    /// Holds the protocols, one Port per serial port of the machine and the current selection.
    /// Also answers the protocols' config requests and checks online for a newer application.
    /// </summary>
    public class Engine : IDisposable
    {
        #region singleton

        private static readonly object _lock_instance = new object();
        private static Engine _instance;

        /// <summary>
        /// Created on first use. The first use is normally the main window's title on the UI
        /// thread.
        /// </summary>
        public static Engine Instance
        {
            get
            {
                lock (_lock_instance)
                {
                    if (_instance == null)
                    {
                        _instance = new Engine();
                    }
                }
                return _instance;
            }
        }

        #endregion singleton

        #region fields

        /// <summary>
        /// How often the serial ports are polled for ports that came or went.
        /// </summary>
        private static readonly TimeSpan _portPollInterval = TimeSpan.FromSeconds(2);

        /// <summary>
        /// The automatic update check runs at most once within this time.
        /// </summary>
        private static readonly TimeSpan _autoUpdateCheckInterval = TimeSpan.FromDays(1);

        private const string _mediaCorrectionFolder = "mediacorrection";
        private const string _efParameterFolder = "efparameters";
        private const string _firmwareFolder = "firmware";

        private readonly List<Protocol> _protocols = new List<Protocol>();
        private readonly ObservableCollection<Port> _ports = new ObservableCollection<Port>();
        private DispatcherTimer _portTimer;
        private Device _selectedDevice;
        private object _selectedItem;

        #endregion fields

        #region events

        /// <summary>
        /// Raised when SelectedDevice changes to another device or to null.
        /// </summary>
        public event SelectedDeviceChangedEventHandler SelectedDeviceChanged;

        /// <summary>
        /// Raised on every assignment of SelectedItem, also when the same item is assigned again,
        /// so views can show the problem panel after SelectedItem = null.
        /// </summary>
        public event SelectedItemChangedEventHandler SelectedItemChanged;

        #endregion events

        #region construction

        /// <summary>
        /// Creates the protocols (EE31 first, then E2 bus), each with the firmware packages of
        /// &lt;base folder&gt;\firmware, and one Port per serial port present now.
        /// </summary>
        private Engine()
        {
            addProtocol(new CommProtEE31());
            addProtocol(new CommProtE2Bus());

            foreach (string name in getPortNames())
            {
                _ports.Add(createPort(name));
            }
        }

        private void addProtocol(ACommProtBase commProt)
        {
            commProt.LocalizeStringMethod = localizeProtocolString;
            commProt.RequestAttachConfig += prot_RequestAttachConfig;
            commProt.RequestUpdateDeviceInfo += prot_RequestUpdateDeviceInfo;
            commProt.LoadAvailableFirmwares(dataFolder(_firmwareFolder));
            _protocols.Add(new Protocol(commProt));
        }

        #endregion construction

        #region static settings

        /// <summary>
        /// The main window; set by the window itself.
        /// </summary>
        public static Window MainWindow { get; set; }

        /// <summary>
        /// Last interval chosen on a periodic measurement page, -1 for none yet.
        /// </summary>
        public static int MultiPeriodicMeasurement_LastInterval { get; set; } = -1;

        /// <summary>
        /// Last filter coefficient of a periodic measurement page.
        /// </summary>
        public static int MultiPeriodicMeasurement_LastFilterCoefficient { get; set; } = 10;

        #endregion static settings

        #region ports and protocols

        public IEnumerable<Protocol> Protocols
        {
            get { return _protocols.AsReadOnly(); }
        }

        /// <summary>
        /// One Port per serial port of the machine. Changed on the UI thread by the port detector.
        /// </summary>
        public ObservableCollection<Port> Ports
        {
            get { return _ports; }
        }

        /// <summary>
        /// Starts polling the serial ports, so Ports follows USB adapters being plugged in or
        /// out. Must be called on the UI thread; further calls do nothing.
        /// </summary>
        public void RegisterUSBDetector()
        {
            if (_portTimer != null)
            {
                return;
            }
            _portTimer = new DispatcherTimer { Interval = _portPollInterval };
            _portTimer.Tick += (s, e) => updatePorts();
            _portTimer.Start();
            updatePorts();
        }

        /// <summary>
        /// Adds a Port for each new port name and removes Ports whose name is gone, with their
        /// devices. A removed port that holds the selected device clears the selection first. The
        /// removed port is not disposed: that would dispose the protocol all ports share.
        /// </summary>
        private void updatePorts()
        {
            IList<string> names = getPortNames();

            foreach (Port gone in _ports.Where(p => !names.Contains(p.Id)).ToList())
            {
                if (_selectedDevice != null && ReferenceEquals(_selectedDevice.Port, gone))
                {
                    SelectedItem = null;
                }
                _ports.Remove(gone);
                gone.ClearDevices();
            }

            foreach (string name in names.Where(n => !_ports.Any(p => p.Id == n)))
            {
                _ports.Add(createPort(name));
            }
        }

        /// <summary>
        /// Port names sorted by their number ("COM2" before "COM10"); empty if they cannot be read.
        /// </summary>
        private static IList<string> getPortNames()
        {
            try
            {
                return SerialPort.GetPortNames().Distinct().OrderBy(getPortNumber).ThenBy(n => n).ToList();
            }
            catch
            {
                return new List<string>();
            }
        }

        private static Port createPort(string name)
        {
            ComPortInfoSerial info = new ComPortInfoSerial
            {
                Name = name,
                Description = name,
                PortNumber = getPortNumber(name)
            };
            return new Port(name, info);
        }

        /// <summary>
        /// The trailing number of a port name, e.g. 3 for "COM3"; 0 if there is none.
        /// </summary>
        private static int getPortNumber(string name)
        {
            Match m = Regex.Match(name ?? string.Empty, @"(\d+)$");
            int number;
            return m.Success && int.TryParse(m.Groups[1].Value, out number) ? number : 0;
        }

        /// <summary>
        /// Subscribes handler to the device-info requests of every protocol.
        /// </summary>
        public void AttachRequestUpdateDeviceInfo(ACommProtBase.RequestUpdateDeviceInfoHandler handler)
        {
            foreach (Protocol protocol in _protocols)
            {
                ((ACommProtBase)protocol.CommProtBase).RequestUpdateDeviceInfo += handler;
            }
        }

        /// <summary>
        /// A protocol identified a device and asks for its description: the package ConfigLoader
        /// holds for the product id is attached. Runs on the scanning thread. Devices without a
        /// package or with a PCS10 package stay without a description.
        /// </summary>
        private void prot_RequestAttachConfig(ACommProtBase prot, QuaviTra.CommProt.Device device)
        {
            ConfigurationModel config = findConfiguration(device);
            if (config == null || config.ConfigInfo.PCS10)
            {
                return;
            }
            prot.AttachConfig(device, config.ConfigInfo.CreateDeviceConfigurationNavigator(), config.ConfigInfo.NaviOverrides);
        }

        /// <summary>
        /// A protocol changed a device's data, e.g. its name: the device tells its listeners.
        /// </summary>
        private void prot_RequestUpdateDeviceInfo(ACommProtBase prot, QuaviTra.CommProt.Device device)
        {
            try
            {
                foreach (Device d in allDevices().Where(d => ReferenceEquals(d.CommProtDevice, device)))
                {
                    d.UpdateDeviceName();
                }
            }
            catch { }
        }

        /// <summary>
        /// Same match as connection.model.Device: product id, and protocol id 0 (any) or the
        /// device's. Retries once with the device's alternative product id.
        /// </summary>
        private static ConfigurationModel findConfiguration(QuaviTra.CommProt.Device device)
        {
            ConfigurationModel config = ConfigLoader.Instance.ConfigGroupModel.ConfigurationModels.FirstOrDefault(
                a => a.ConfigInfo.ProductId == device.ProductId
                     && (a.ConfigInfo.ProtocolId == 0 || a.ConfigInfo.ProtocolId == device.ProtocolId));
            if (config == null && device.UseAlternativeProductId())
            {
                return findConfiguration(device);
            }
            return config;
        }

        /// <summary>
        /// Translates the keys the protocols use for messages; unknown keys stay as they are.
        /// </summary>
        private static string localizeProtocolString(string key)
        {
            return localize(key, key);
        }

        #endregion ports and protocols

        #region selection

        /// <summary>
        /// The selected device; null when none is selected. Setting it raises SelectedDeviceChanged
        /// when the device differs.
        /// </summary>
        public Device SelectedDevice
        {
            get { return _selectedDevice; }
            set
            {
                if (ReferenceEquals(_selectedDevice, value))
                {
                    return;
                }
                Device old = _selectedDevice;
                _selectedDevice = value;

                SelectedDeviceChangedEventHandler handler = SelectedDeviceChanged;
                if (handler != null)
                {
                    handler(this, new SelectedDeviceChangedArgs(old, value));
                }
            }
        }

        /// <summary>
        /// The selected item of the topology tree (port, location or device view model), or null.
        /// A device item also selects its device; any other item clears SelectedDevice.
        /// </summary>
        public object SelectedItem
        {
            get { return _selectedItem; }
            set
            {
                object old = _selectedItem;
                _selectedItem = value;

                DeviceViewModel deviceItem = value as DeviceViewModel;
                SelectedDevice = deviceItem != null ? deviceItem.Device : null;

                SelectedItemChangedEventHandler handler = SelectedItemChanged;
                if (handler != null)
                {
                    handler(this, new SelectedItemChangedArgs(old, value));
                }
            }
        }

        /// <summary>
        /// The product id of the selected device for resource lookups; null when no device is
        /// selected. Never throws.
        /// </summary>
        public string SafeProductIdOfSelectedDevice
        {
            get
            {
                try
                {
                    Device d = _selectedDevice;
                    return d != null ? d.ProductId : null;
                }
                catch
                {
                    return null;
                }
            }
        }

        #endregion selection

        #region calibration

        /// <summary>
        /// False while any device has a customer calibration open, which switching the page would
        /// abort.
        /// </summary>
        public bool IsNavBarViewSwitchingPossible()
        {
            return !allDevices().Any(d => d.IsCustomerCalibrationInProgress());
        }

        /// <summary>
        /// Finalizes every open customer calibration. A device that fails is skipped.
        /// </summary>
        public void FinalizeCalibrationInitializedDevices()
        {
            foreach (Device device in allDevices().Where(d => d.IsCustomerCalibrationInProgress()))
            {
                try
                {
                    device.TryFinalizeCalibration();
                }
                catch { }
            }
        }

        private IList<Device> allDevices()
        {
            return _ports.ToList().SelectMany(p => p.Devices.ToList()).ToList();
        }

        #endregion calibration

        #region dispose

        /// <summary>
        /// Stops the port detector and closes all ports and protocols. Never throws.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (_portTimer != null)
                {
                    _portTimer.Stop();
                }
            }
            catch { }

            foreach (Port port in _ports.ToList())
            {
                port.Dispose();
            }

            foreach (Protocol protocol in _protocols)
            {
                try
                {
                    protocol.CommProtBase.Dispose();
                }
                catch { }
            }
        }

        #endregion dispose

        #region application update

        /// <summary>
        /// Whether the application checks for updates by itself at start; on unless switched off.
        /// </summary>
        public static bool GetOnlineCheckForAppUpdateAutomatically()
        {
            string value = RegistryAccessor.Instance.TryGetKeyAsString(RegistryAccessor.CHECK_FOR_APP_UPDATES);
            bool check;
            return value == null || !bool.TryParse(value, out check) || check;
        }

        public static void SetOnlineCheckForAppUpdateAutomatically(bool value)
        {
            RegistryAccessor.Instance.SetKey(RegistryAccessor.CHECK_FOR_APP_UPDATES, value.ToString());
        }

        /// <summary>
        /// Checks for an update if the automatic check is on and the last check is older than a
        /// day. Only a newer version is reported.
        /// </summary>
        public static void OnlineCheckForAppUpdateAutomatically()
        {
            if (!GetOnlineCheckForAppUpdateAutomatically())
            {
                return;
            }
            string last = RegistryAccessor.Instance.TryGetKeyAsString(RegistryAccessor.LAST_CHECK_FOR_APP_UPDATES);
            DateTime lastUtc;
            if (last != null
                && DateTime.TryParse(last, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out lastUtc)
                && DateTime.UtcNow - lastUtc.ToUniversalTime() < _autoUpdateCheckInterval)
            {
                return;
            }
            OnlineCheckForAppUpdate(false);
        }

        /// <summary>
        /// Reads the update file named by OEMHelper.GetOnlineUpdateApplicationURL() in the
        /// background and tells the user when it offers a newer version; the user may then open
        /// its download URL. With reportAlways the user is also told when there is no newer
        /// version or the check failed.
        /// </summary>
        /// <remarks>
        /// Update file: &lt;Update&gt;&lt;Application Version="1.2.3.4" Url="..."/&gt;&lt;/Update&gt;.
        /// The URL may be http(s), file:// or a local path.
        /// </remarks>
        public static void OnlineCheckForAppUpdate(bool reportAlways)
        {
            string url = OEMHelper.GetOnlineUpdateApplicationURL();
            if (url == null)
            {
                if (reportAlways)
                {
                    CustomMessageBox.ShowInfo(localize("app.update.nourl", "No update source is configured."));
                }
                return;
            }

            Task.Run(() => checkForAppUpdate(url, reportAlways));
        }

        private static void checkForAppUpdate(string url, bool reportAlways)
        {
            Version current = Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0);
            Version offered;
            string downloadUrl;
            try
            {
                XElement app = XDocument.Parse(readText(url)).Root.Element("Application");
                offered = new Version((string)app.Attribute("Version"));
                downloadUrl = (string)app.Attribute("Url");
                RegistryAccessor.Instance.SetKey(RegistryAccessor.LAST_CHECK_FOR_APP_UPDATES, DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
            }
            catch (Exception ex)
            {
                if (reportAlways)
                {
                    CustomMessageBox.ShowError(string.Format(localize("app.update.failed", "The update check failed: {0}"), ex.Message));
                }
                return;
            }

            if (offered <= current)
            {
                if (reportAlways)
                {
                    CustomMessageBox.ShowInfo(string.Format(localize("app.update.none", "Version {0} is up to date."), current));
                }
                return;
            }

            string text = string.Format(localize("app.update.available", "Version {0} is available (installed: {1})."), offered, current);
            if (string.IsNullOrEmpty(downloadUrl))
            {
                CustomMessageBox.ShowInfo(text);
                return;
            }
            text += "\n\n" + localize("app.update.open", "Open the download page?");
            if (CustomMessageBox.ShowInfo(text, MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                try
                {
                    Process.Start(new ProcessStartInfo(downloadUrl) { UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    CustomMessageBox.ShowError(ex.Message);
                }
            }
        }

        /// <summary>
        /// Reads a file:// URL or a local path from disk and anything else through HTTP.
        /// </summary>
        private static string readText(string url)
        {
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri))
            {
                return File.ReadAllText(Path.GetFullPath(url, AppContext.BaseDirectory));
            }
            if (uri.IsFile)
            {
                return File.ReadAllText(uri.LocalPath);
            }
            using (HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(20) })
            {
                return client.GetStringAsync(uri).GetAwaiter().GetResult();
            }
        }

        /// <summary>
        /// The translation of key, or fallback when the key has none.
        /// </summary>
        private static string localize(string key, string fallback)
        {
            try
            {
                string text = new CultureAwareString(key).StringRepresentation;
                if (!string.IsNullOrEmpty(text) && text != key)
                {
                    return text;
                }
            }
            catch { }
            return fallback;
        }

        #endregion application update

        #region media correction files

        /// <summary>
        /// Reads the media of all files in &lt;base folder&gt;\mediacorrection\*.xml that fit the
        /// device's media correction product ids. Never null; unreadable files are skipped.
        /// </summary>
        /// <remarks>
        /// &lt;MediaCorrections&gt;&lt;MediaCorrection MediaId="2001" MediaVersion="22"
        /// CalculationVersion="0" ParameterVersion="1" ReleaseDate="2020-05-01" ProductIds="A,B"&gt;
        /// &lt;Name Lang="de"&gt;...&lt;/Name&gt; (without Lang: default name), &lt;Text Lang=".."&gt;,
        /// &lt;Factor Y="1" Value="0.97"/&gt;...&lt;/MediaCorrection&gt;&lt;/MediaCorrections&gt;.
        /// A medium without ProductIds fits every device.
        /// </remarks>
        public static IList<MediaCorrection> LoadMediaCorrectionFiles(QuaviTra.CommProt.Device device)
        {
            List<MediaCorrection> result = new List<MediaCorrection>();
            IList<string> deviceProductIds = splitList(device != null ? device.MediaCorrectionProductIds : null);

            foreach (XElement mc in readDataFiles(_mediaCorrectionFolder, "MediaCorrection"))
            {
                try
                {
                    IList<string> productIds = splitList((string)mc.Attribute("ProductIds"));
                    if (productIds.Count > 0 && deviceProductIds.Count > 0
                        && !productIds.Intersect(deviceProductIds, StringComparer.OrdinalIgnoreCase).Any())
                    {
                        continue;
                    }

                    MediaCorrectionWithAppLocale media = new MediaCorrectionWithAppLocale
                    {
                        MediaId = (ushort)(int)mc.Attribute("MediaId"),
                        MediaVersion = (ushort)((int?)mc.Attribute("MediaVersion") ?? 0),
                        MediaCalculationVersion = (ushort)((int?)mc.Attribute("CalculationVersion") ?? 0),
                        ParameterVersion = (ushort)((int?)mc.Attribute("ParameterVersion") ?? 0)
                    };
                    if (mc.Attribute("ReleaseDate") != null)
                    {
                        media.ParameterReleaseDate = DateTime.Parse((string)mc.Attribute("ReleaseDate"), CultureInfo.InvariantCulture);
                    }
                    readTexts(mc, "Name", media.MediaNames);
                    readTexts(mc, "Text", media.MediaTexts);
                    foreach (XElement factor in mc.Elements("Factor"))
                    {
                        media.MediaFactors[(byte)(int)factor.Attribute("Y")] = (double)factor.Attribute("Value");
                    }
                    result.Add(media);
                }
                catch { }
            }
            return result;
        }

        /// <summary>
        /// Reads the EF parameter sets of all files in &lt;base folder&gt;\efparameters\*.xml whose
        /// version the device lists. bufferEmpty is true when the device keeps EF parameters (it
        /// lists EF parameter versions), so a medium may only be written together with a set.
        /// Never null; unreadable files are skipped.
        /// </summary>
        /// <remarks>
        /// &lt;EFParameterSets&gt;&lt;EFParameterSet MediaId="2001" ParameterVersion="1"&gt;
        /// &lt;Data DN="15" kE=".." expE=".." kF=".." expF=".."/&gt;...&lt;/EFParameterSet&gt;&lt;/EFParameterSets&gt;
        /// </remarks>
        public static IList<EFParameterSet> LoadEFParameterFiles(QuaviTra.CommProt.Device device, out bool bufferEmpty)
        {
            List<EFParameterSet> result = new List<EFParameterSet>();
            IList<string> versions = splitList(device != null ? device.MediaCorrectionEFParamsVersions : null);
            bufferEmpty = versions.Count > 0;

            foreach (XElement ef in readDataFiles(_efParameterFolder, "EFParameterSet"))
            {
                try
                {
                    EFParameterSet set = new EFParameterSet
                    {
                        MediaId = (ushort)(int)ef.Attribute("MediaId"),
                        ParameterVersion = (ushort)(int)ef.Attribute("ParameterVersion")
                    };
                    if (versions.Count > 0 && !versions.Contains(set.ParameterVersion.ToString(CultureInfo.InvariantCulture)))
                    {
                        continue;
                    }
                    foreach (XElement data in ef.Elements("Data"))
                    {
                        set.Data.Add(new EFParameterData
                        {
                            DN = (ushort)(int)data.Attribute("DN"),
                            kE = (float)data.Attribute("kE"),
                            expE = (float)data.Attribute("expE"),
                            kF = (float)data.Attribute("kF"),
                            expF = (float)data.Attribute("expF")
                        });
                    }
                    result.Add(set);
                }
                catch { }
            }
            return result;
        }

        /// <summary>
        /// All elements named elementName of the XML files in the given folder under the base
        /// folder (%PUBLIC%\Documents\&lt;BasePathRelativeToCommonDocs&gt;).
        /// </summary>
        private static IEnumerable<XElement> readDataFiles(string folder, string elementName)
        {
            string path = dataFolder(folder);
            List<XElement> elements = new List<XElement>();
            if (!Directory.Exists(path))
            {
                return elements;
            }
            foreach (string file in Directory.GetFiles(path, "*.xml"))
            {
                try
                {
                    elements.AddRange(XDocument.Load(file).Descendants(elementName));
                }
                catch { }
            }
            return elements;
        }

        /// <summary>
        /// The given folder under the base folder (%PUBLIC%\Documents\&lt;BasePathRelativeToCommonDocs&gt;).
        /// </summary>
        private static string dataFolder(string folder)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments),
                                OEMHelper.GetBasePathRelativeToCommonDocs(), folder);
        }

        /// <summary>
        /// Copies the texts of the child elements into target, keyed by their Lang attribute. The
        /// element without Lang, or else the first one, also becomes the default ("") entry.
        /// </summary>
        private static void readTexts(XElement parent, string elementName, IDictionary<string, string> target)
        {
            foreach (XElement e in parent.Elements(elementName))
            {
                target[(string)e.Attribute("Lang") ?? string.Empty] = e.Value;
            }
            if (!target.ContainsKey(string.Empty) && target.Count > 0)
            {
                target[string.Empty] = target.First().Value;
            }
        }

        /// <summary>
        /// Splits a list separated by commas, semicolons or blanks.
        /// </summary>
        private static IList<string> splitList(string list)
        {
            if (string.IsNullOrWhiteSpace(list))
            {
                return new List<string>();
            }
            return list.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).ToList();
        }

        #endregion media correction files
    }
}
