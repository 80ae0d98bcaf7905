/*
 * Holds application-wide startup and shutdown logic as static helpers. StartUp picks the UI locale
 * and runs the recognized command-line options, shutting the process down with exit code -1 on any
 * failure. DelayedStartUp runs off the UI thread and selects and scans a port named on the command
 * line. LoadCustomerResources reads branding from a compound data file under the common documents
 * folder and screens each customer XAML before loading it. It stores the splash image and icon in
 * the static properties that App and MainWindow read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media.Imaging;
using System.Xml;
using milador.evvodor.connection;
using milador.evvodor.controls.connection;
using milador.framework;
using milador.evvodor.controls.model;
using milador.evvodor.core;
using milador.evvodor.culture;
using milador.evvodor.loaddata.fileloaders;

namespace milador.evvodor
{
    public static class AppModel
    {
        #region public interface

        public static BitmapImage AppIcon { get; set; }
        public static BitmapImage SplashScreen { get; set; }

        public static void StartUp()
        {
            try
            {
                loadCultureFiles();
                executeCmdLineParams();
            }
            catch (Exception ex)
            {
                // A missing directory shuts the application down silently; any other error is
                // first shown through showException, innermost exception first.
                if (!(ex is DirectoryNotFoundException))
                {
                    showException(ex);
                }
                Application.Current.Shutdown(-1);
            }
        }
        public static void DelayedStartUp()
        {
            try
            {
                // Any failure here is swallowed, so a bad PORT value or scan error never stops the
                // application.
                preSelectPort();
            }
            catch { }
        }

        public static void ShutDown()
        {
            CultureLoader.Instance.LanguageChanged -= CultureLoader_LanguageChanged;
            try
            {
                MainViewModel.Instance.Close();
            }
            catch { }
        }

        #endregion public interface

        #region Load culture files

        static void loadCultureFiles()
        {
            // Attached before any SelectedLocale assignment below; MainWindow.Instance is still
            // null at startup, which CultureLoader_LanguageChanged allows for.
            CultureLoader.Instance.LanguageChanged += CultureLoader_LanguageChanged;
            string savedCulture = RegistryAccessor.Instance.TryGetKeyAsString("LastLocale");
            if (savedCulture != null)
            {
                CultureLoader.Instance.SelectedLocale = savedCulture;
                return;
            }
            // The fallback order is: saved registry locale, exact current culture name, the locale
            // GetFirstLocaleByParent finds for the parent culture, then en-US. For example, de-AT
            // with no de-AT entry falls back to a lookup by parent de.
            string currentLocale = CultureInfo.CurrentCulture.Name;
            if (CultureLoader.Instance.AvailableCultureKeys.Contains(currentLocale))
            {
                CultureLoader.Instance.SelectedLocale = currentLocale;
                return;
            }
            currentLocale = CultureLoader.Instance.GetFirstLocaleByParent(CultureInfo.CurrentCulture.Parent.Name);
            if (currentLocale != null)
            {
                CultureLoader.Instance.SelectedLocale = currentLocale;
                return;
            }
            CultureLoader.Instance.SelectedLocale = "en-US";
        }

        public static void LoadCustomerResources()
        {
            string oemBasePath = OEMHelper.GetBasePathRelativeToCommonDocs();
            FileInfo fileInfo = new FileInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments), oemBasePath, "data", "logo.bcf"));
            ZipCompoundDataProvider zcdp = new ZipCompoundDataProvider();
            zcdp.LoadFromCustomerData(fileInfo);
            foreach (var filename in zcdp.InternalFilenames)
            {
                if (filename.StartsWith("CustomerResources_"))
                {
                    // For example, CustomerResources_de-DE.xaml splits at '_' to de-DE.xaml, then
                    // at '.' to the key de-DE. These dictionaries load outside the try below, so a
                    // bad one makes the whole call throw.
                    string langCode = filename.Split('_')[1].Split('.')[0];
                    CultureLoader.LocalizedCustomerResources.Add(langCode, loadCustomerXaml(zcdp.DataByName(filename)));
                }
            }
            // The main dictionary, splash image and icon are all required. If any is missing or
            // empty, none of the three is applied, and SplashScreen and AppIcon keep their current
            // values.
            byte[] xaml = zcdp.DataByName("CustomerResources.xaml");
            if (xaml == null || xaml.Length == 0)
            {
                return;
            }
            byte[] splashScreen = zcdp.DataByName("splashscreen.png");
            if (splashScreen == null || splashScreen.Length == 0)
            {
                return;
            }
            byte[] icon = zcdp.DataByName("icon.ico");
            if (icon == null || icon.Length == 0)
            {
                return;
            }
            try
            {
                ResourceDictionary res = loadCustomerXaml(xaml);
                Application.Current.Resources.MergedDictionaries.Add(res);
                // OnLoad caching decodes the image during EndInit, so the bitmap stays valid after
                // the using block disposes the stream.
                using (MemoryStream ms = new MemoryStream(splashScreen))
                {
                    BitmapImage bi = new BitmapImage();
                    bi.BeginInit();
                    bi.StreamSource = ms;
                    bi.CacheOption = BitmapCacheOption.OnLoad;
                    bi.EndInit();
                    SplashScreen = bi;
                }
                using (MemoryStream ms = new MemoryStream(icon))
                {
                    BitmapImage bi = new BitmapImage();
                    bi.BeginInit();
                    bi.StreamSource = ms;
                    bi.CacheOption = BitmapCacheOption.OnLoad;
                    bi.EndInit();
                    AppIcon = bi;
                    CustomMessageBox.AppIcon = bi;
                }
            }
            catch { }
        }

        /// <summary>
        /// Only these strings pass the pre-scan in loadCustomerXaml, both as element namespaces and
        /// as clr-namespace attribute values.
        /// </summary>
        private static readonly string[] _allowedXamlNamespaces =
        {
            "http://schemas.microsoft.com/winfx/2006/xaml/presentation",
            "http://schemas.microsoft.com/winfx/2006/xaml",
            "clr-namespace:System;assembly=mscorlib"
        };

        /// <summary>
        /// Parses the bytes twice. First, an XmlReader pass with DTDs prohibited rejects unwanted
        /// content by throwing XamlParseException. Then XamlReader loads a fresh stream, since the
        /// first one was consumed. Returns null when the root is not a ResourceDictionary.
        /// </summary>
        private static ResourceDictionary loadCustomerXaml(byte[] data)
        {
            using (MemoryStream ms = new MemoryStream(data))
            using (XmlReader xr = XmlReader.Create(ms, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit }))
            {
                while (xr.Read())
                {
                    if (xr.NodeType != XmlNodeType.Element)
                    {
                        continue;
                    }
                    // Property elements keep only the owner type: Setter.Value gives Setter, so
                    // ObjectDataProvider.ObjectType is caught by the ObjectDataProvider check.
                    string typeName = xr.LocalName.Split('.')[0];
                    // Rejected here are elements outside the allowed namespaces,
                    // ObjectDataProvider and Code elements, and ResourceDictionary.Source property
                    // elements.
                    if (!_allowedXamlNamespaces.Contains(xr.NamespaceURI) || typeName == "ObjectDataProvider" || typeName == "Code" || xr.LocalName == "ResourceDictionary.Source")
                    {
                        throw new XamlParseException(xr.Name);
                    }
                    while (xr.MoveToNextAttribute())
                    {
                        Uri uri;
                        // Any attribute value starting with clr-namespace: must equal an allowed
                        // entry exactly. A ResourceDictionary Source given as an absolute URI must
                        // use the pack scheme; relative URIs are not checked here.
                        if ((xr.Value.TrimStart().StartsWith("clr-namespace:", StringComparison.OrdinalIgnoreCase) && !_allowedXamlNamespaces.Contains(xr.Value.Trim()))
                            || (typeName == "ResourceDictionary" && xr.LocalName == "Source" && Uri.TryCreate(xr.Value, UriKind.Absolute, out uri) && uri.Scheme != "pack"))
                        {
                            throw new XamlParseException(xr.Name);
                        }
                    }
                }
            }
            using (MemoryStream ms = new MemoryStream(data))
            {
                return XamlReader.Load(ms) as ResourceDictionary;
            }
        }

        static void CultureLoader_LanguageChanged(CultureLoader cl)
        {
            // Only the window title is retranslated, and nothing happens before the main window
            // exists.
            MainWindow mw = MainWindow.Instance;
            if (mw != null)
            {
                mw.ApplyTranslations();
            }
        }
        #endregion Load culture files

        #region CmdLine
        /// <summary>
        /// Maps upper-case command names to handlers; names not listed are ignored without error.
        /// </summary>
        private static readonly Dictionary<string, Action<object>> _supportedCmdLineParams = new Dictionary<string, Action<object>>();
        private static void executeCmdLineParams()
        {
            // PORT is registered as a no-op so it passes here; DelayedStartUp reads its value
            // later. Because these are Add calls, this method can run only once per process, since
            // a repeated key throws.
            _supportedCmdLineParams.Add("PORT", noop);
            _supportedCmdLineParams.Add("SERVICE", setOptionService);
            _supportedCmdLineParams.Add("SOFE", setOptionSoFe);
            foreach (CmdLineParam param in (App.Current as App).Params)
            {
                if (_supportedCmdLineParams.ContainsKey(param.Command))
                {
                    try
                    {
                        _supportedCmdLineParams[param.Command].Invoke(param.ParamParams);
                    }
                    catch (System.Exception ex)
                    {
                        // Wraps any handler failure with the command name; the catch in StartUp
                        // then reports it and ends the process.
                        throw new CmdLineException(param.Command, ex.Message, ex);
                    }
                }
            }
        }

        private static void noop(object param)
        {
        }

        /// <summary>
        /// Records the flag in Application.Properties. Add throws on an existing key, so a repeated
        /// SERVICE argument fails startup through CmdLineException; SOFE below works the same way.
        /// </summary>
        private static void setOptionService(object param)
        {
            (App.Current as App).Properties.Add("OptionService", true);
        }
        private static void setOptionSoFe(object param)
        {
            (App.Current as App).Properties.Add("OptionSoFe", true);
        }
        #endregion CmdLine

        #region Exception handling
        /// <summary>
        /// Recurses into InnerException first, so the innermost error appears first. Each level
        /// shows two boxes: the type with its message, then the stack trace.
        /// </summary>
        private static void showException(Exception exc)
        {
            if (exc != null)
            {
                showException(exc.InnerException);
                core.MessageBox.Show($"{exc.GetType()?.ToString()}\n{exc.Message}");
                core.MessageBox.Show(exc.StackTrace);
            }
        }

        #endregion Exception handling

        #region Autoconnect
      
        private static void preSelectPort()
        {
            trySetPortFromCmdLine();
        }

        private static string getCmdLinePortParam()
        {
            // For example, the argument port=COM3,COM4 yields COM3: only the first value is used,
            // and an empty value list gives null.
            CmdLineParam param = (App.Current as App).Params.FirstOrDefault(p => p.Command.ToUpper().Equals("PORT"));
            if (param != null)
            {
                return param.ParamParams.FirstOrDefault();
            }
            return null;
        }

        private static bool trySetPortFromCmdLine()
        {
            string port = getCmdLinePortParam();
            // Port selection is marshaled to the UI thread, while Scan runs on the calling
            // background thread. Returns false when no PORT value is given or no engine port has
            // that Id.
            if (!string.IsNullOrEmpty(port))
            {
                Port selectedPort = Engine.Instance.Ports.FirstOrDefault(p => p.Id == port);
                if (selectedPort == null)
                {
                    return false;
                }
                UiDispatcherHolder.Instance.UiExecute(() => ComputerTopologyViewModel.Instance.SelectPort(selectedPort.Id));
                selectedPort.Scan();
                return true;
            }
            return false;
        }
        /// <summary>
        /// Re-selects the port saved under LastScannedPort, scans it and selects its first device;
        /// returns true only when the scan left at least one device.
        /// </summary>
        public static bool TryLoadPortFromRegistry()
        {
            string savedPort = RegistryAccessor.Instance.TryGetKeyAsString("LastScannedPort");
            if (savedPort != null)
            {
                Port selectedPort = Engine.Instance.Ports.Where(po => po.Id == savedPort).FirstOrDefault();
                if (selectedPort != null)
                {
                    UiDispatcherHolder.Instance.UiExecute(() => ComputerTopologyViewModel.Instance.SelectPort(selectedPort.Id));
                    selectedPort.Scan();
                    if (selectedPort.Devices.Count > 0)
                    {
                        UiDispatcherHolder.Instance.UiExecute(() => ComputerTopologyViewModel.Instance.SelectDevice(selectedPort.Devices.First()));
                    }
                    return selectedPort.Devices.Count > 0;
                }
            }
            return false;
        }
        #endregion Autoconnect
    }
}
