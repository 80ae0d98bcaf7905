/*
 * Process-wide loader for device configuration files (*.eec) in the devices folder under the
 * shared documents directory. Init must supply an ACompoundDataProvider before anything reads
 * files. ReadDirectory builds the list of ConfigInfos, ReadConfigfile builds a configuration's
 * navigation items from its form files, and LoadTranslation and loadDictionary merge
 * product-prefixed string resources into the application resources. The single provider holds one
 * file's entries at a time, so _dataproviderLoadedProductId records which product is loaded and
 * callers reload the file before reading from another product.
 */
using milador.core;
using milador.evvodor.connection;
using milador.evvodor.connection.model;
using milador.evvodor.core;
using milador.evvodor.culture;
using milador.evvodor.loaddata.customcontrolfactories;
using milador.evvodor.loaddata.model;
using milador.framework;
using QuaviTra;
using QuaviTra.CommProt;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Xml.XPath;
using milador.evvodor.controls.model;
using Device = QuaviTra.CommProt.Device;

namespace milador.evvodor.loaddata.fileloaders
{
    public class ConfigLoader
    {
        private const string _devicespath_relativeToBase = "devices";
        private const string _overridesFilename = "Overrides.xml";
        private const string _configfilePattern = "*.eec";
        private const string _formFilesRegexp = @"forms\\.*\.xml";
        private const string _imagefilePattern = @"images\{0}";
        private const string _iconName = "icon.png";

        private string _basePath_absolute;
        private DirectoryInfo _devicesDirInfo;
        private static readonly object _lock_instance = new object();
        private ConfigSelectionModel _configGroupModel;
        /// <summary>
        /// Product whose device file the provider currently holds; ImageDataByName reloads only
        /// when this differs.
        /// </summary>
        private string _dataproviderLoadedProductId;

        private static ConfigLoader _instance;
        /// <summary>
        /// Lazily created under a lock; the constructor creates the devices folder if it is
        /// missing.
        /// </summary>
        public static ConfigLoader Instance
        {
            get
            {
                lock (_lock_instance)
                {
                    if (_instance == null)
                        _instance = new ConfigLoader();
                }
                return _instance;
            }
        }



        private const string _defaultLocale = "en-US";

        protected readonly object _lock_availableConfigurationfiles = new object();
        protected readonly BindingList<ConfigInfo> _availableConfigurationfiles = new BindingList<ConfigInfo>();
        protected IList<string> _loadedProductDictionaries = new List<string>();

        private ConfigLoader()
            : base()
        {
            init();
        }

        public void CleanUp()
        {
            if (_dataprovider != null)
            {
                _dataprovider.CleanTempDirectory();
            }
        }

        private void init()
        {
            // The base path is an OEM-specific folder under the common documents directory, and it
            // also holds Overrides.xml.
            _basePath_absolute = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments), OEMHelper.GetBasePathRelativeToCommonDocs());

            string absPath = Path.Combine(_basePath_absolute, _devicespath_relativeToBase);
            if (!Directory.Exists(absPath))
            {
                Directory.CreateDirectory(absPath);
            }
            _devicesDirInfo = new DirectoryInfo(absPath);
        }

        private ACompoundDataProvider _dataprovider;
        public bool HasDataprovider { get { return _dataprovider != null; } }

        public BindingList<ConfigInfo> AvailableConfigInfos
        {
            get
            {
                lock (_lock_availableConfigurationfiles)
                {
                    return _availableConfigurationfiles;
                }
            }
        }

        public IList<string> LoadedProductDictionaries
        {
            get { return _loadedProductDictionaries; }
        }


        /// <summary>
        /// Creating the selection model immediately calls ReadDirectory, so Init must have been
        /// called before this property is first read.
        /// </summary>
        public ConfigSelectionModel ConfigGroupModel
        {
            get
            {
                if (_configGroupModel == null)
                {
                    _configGroupModel = new ConfigSelectionModel();
                }
                return _configGroupModel;
            }
        }

        public ConfigInfo Load(FileInfo file, XPathNavigator naviOverrides)
        {
            // Files are matched by full path, so a file already in the list is not read again.
            ConfigInfo configInfo = _availableConfigurationfiles.FirstOrDefault(ci => ci.FileInfo.FullName == file.FullName);

            if (configInfo == null)
            {
                configInfo = new ConfigInfo(file, naviOverrides);
                _dataprovider.FillConfigInfo(configInfo);
                // FillConfigInfo has just loaded this file into the provider, so recording the
                // product here lets ImageDataByName read the icon without a reload.
                _dataproviderLoadedProductId = configInfo.ProductId;
                configInfo.DeviceImage = ImageDataByName(configInfo, _iconName);
                _availableConfigurationfiles.Add(configInfo);
            }

            return configInfo;
        }

        public void ReadDirectory()
        {
            lock (_lock_availableConfigurationfiles)
            {
                // The list is opened for changes only while it is being rebuilt, and is locked
                // against editing again at the end.
                _availableConfigurationfiles.AllowNew = true;
                _availableConfigurationfiles.AllowRemove = true;
                _availableConfigurationfiles.Clear();

                XPathNavigator naviOverrides = null;
                // Overrides.xml is optional; a missing or unreadable file leaves naviOverrides
                // null for every loaded config.
                try
                {
                    string filename = Path.Combine(_basePath_absolute, _overridesFilename);
                    if (File.Exists(filename))
                    {
                        using (FileStream overridesStream = File.OpenRead(filename))
                        {
                            XPathDocument xpd = new XPathDocument(overridesStream);
                            naviOverrides = xpd.CreateNavigator();
                        }
                    }
                }
                catch
                {
                }
                // Only files directly in the devices folder that match *.eec are loaded.
                foreach (FileInfo file in _devicesDirInfo.GetFiles(_configfilePattern))
                {
                    Load(file, naviOverrides);
                }

                _availableConfigurationfiles.AllowNew = false;
                _availableConfigurationfiles.AllowRemove = false;
            }
        }

        public void ReadConfigfile(ConfigurationModel configuration, Device device)
        {
            if (configuration == null)
                return;

            // Navigation items are built only once per configuration; later calls with a filled
            // NavBarModel do nothing.
            if (configuration.NavBarModel.Count == 0)
            {
                _dataprovider.LoadFromDeviceData(configuration.ConfigInfo.FileInfo);
                _dataproviderLoadedProductId = configuration.ConfigInfo.ProductId;

                // Single throws unless the device has an "en-US" dictionary, so every device file
                // needs one. It is loaded first so that strings missing from the selected locale
                // come from English.
                string dictFileName = configuration.ConfigInfo.DeviceDictionaries.Single(dd => dd.Key == _defaultLocale).Value;
                // load default language
                loadDictionary(_dataprovider.getUriByName(dictFileName, configuration.ConfigInfo.ProductId),
                                configuration.ConfigInfo.ProductId);
                // Merges the selected locale's strings after English; for an English selection the
                // same dictionary is written and merged again, replacing the first copy.
                LoadTranslation(configuration.ConfigInfo);

                // FormFiles
                foreach (string item in _dataprovider.GetInternalFilenamesByRegexp(_formFilesRegexp))
                {
                    byte[] data = _dataprovider.DataByName(item);
                    // One navigation item is created per form file matched under "forms\", in the
                    // provider's key order.
                    configuration.NavBarModel.Add(NavBarItemModelFactory.Instance.FromData(data, configuration.ConfigInfo.ProductId, device));
                }
            }
        }

        public void LoadTranslation(ConfigInfo configInfo, string selectedLocale = null)
        {
            // Without an explicit locale, the culture loader's current selection is used. A locale
            // that the device does not provide leaves the resources unchanged.
            if (selectedLocale == null)
                selectedLocale = CultureLoader.Instance.SelectedLocale;

            if (configInfo.DeviceDictionaries.ContainsKey(selectedLocale))
            {
                string dictFileName = configInfo.DeviceDictionaries[selectedLocale];

                if (dictFileName != null)
                {
                    _dataprovider.LoadFromDeviceData(configInfo.FileInfo);
                    _dataproviderLoadedProductId = configInfo.ProductId;

                    loadDictionary(_dataprovider.getUriByName(dictFileName, configInfo.ProductId),
                        configInfo.ProductId);
                }
            }
        }

        /// <summary>
        /// Loads a XAML resource dictionary from the URI and prefixes every key with the product ID
        /// and a dot so that several devices can coexist. For example, key "Title" of product "P1"
        /// becomes "P1.Title". A null URI does nothing.
        /// </summary>
        private void loadDictionary(Uri uri, string productId)
        {
            if (uri != null)
            {
                System.Collections.ObjectModel.Collection<ResourceDictionary> odict = Application.Current.Resources.MergedDictionaries;
                ResourceDictionary cultureDict = new ResourceDictionary();
                string prefix = String.Empty;
                if (productId != null && productId.Length > 0)
                {
                    prefix = productId + ".";
                }

                cultureDict.Source = uri;
                // Entries are copied out and the dictionary cleared before re-adding, because keys
                // cannot be renamed while in place.
                System.Collections.DictionaryEntry[] deArr = new System.Collections.DictionaryEntry[cultureDict.Values.Count];
                cultureDict.CopyTo(deArr, 0);
                cultureDict.Clear();
                foreach (var de in deArr)
                {
                    cultureDict.Add(prefix + de.Key.ToString(), de.Value);
                }

                // first remove the old one if necessary
                ResourceDictionary test = odict.FirstOrDefault(md => md.Source == cultureDict.Source);
                // A merged dictionary with the same source URI, meaning the same product's temp
                // file, is removed first so that only the latest translation stays active.
                if (test != null)
                    odict.Remove(test);

                odict.Add(cultureDict);
                // Records each product whose strings are loaded, once per product; a null or empty
                // product ID is recorded as is.
                if (!_loadedProductDictionaries.Contains(productId))
                {
                    _loadedProductDictionaries.Add(productId);
                }
            }
        }

        public byte[] ImageDataByName(ConfigInfo configInfo, string name)
        {
            // Reloads the device file only when the provider holds another product's entries.
            if (_dataproviderLoadedProductId != configInfo.ProductId)
            {
                _dataprovider.LoadFromDeviceData(configInfo.FileInfo);
                _dataproviderLoadedProductId = configInfo.ProductId;
            }

            // Names are lower-cased into the images folder path; for example, "icon.png" looks up
            // "images\icon.png". Missing images give null.
            string name2 = string.Format(_imagefilePattern, name.ToLower());
            if (_dataprovider.InternalFilenames.Contains(name2))
            {
                return _dataprovider.DataByName(name2);
            }
            return null;
        }

        /// <summary>
        /// Sets the data provider used by every other loading method; HasDataprovider and
        /// LoadCommand depend on it.
        /// </summary>
        public void Init(ACompoundDataProvider dataprovider)
        {
            _dataprovider = dataprovider;
        }
    }
}
