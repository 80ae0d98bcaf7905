/*
 * Finds the application's culture XAML files in a CultureFiles folder under the common documents
 * path and switches the running UI language among them. Construction resolves that folder,
 * throwing if it is absent, then indexes each Culture_<locale>.xaml by its locale and decodes any
 * matching Flag_<locale>.png. Setting SelectedLocale swaps the culture dictionary and a per-locale
 * customer dictionary in the application's merged resources and stores the locale in the registry.
 * It then reloads translations of products already loaded, sets the calling thread's cultures and
 * raises LanguageChanged last. One lazily created instance is shared through Instance.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Resources;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using milador.evvodor.core;
using milador.evvodor.loaddata;
using milador.evvodor.loaddata.fileloaders;
using milador.core;

namespace milador.evvodor.culture
{
    public class CultureLoader : PropertyNotificationObject
    {
        #region Singleton

        private static CultureLoader _instance;

        public static CultureLoader Instance
        {
            get
            {
                if (_instance == null)
                    _instance = new CultureLoader();

                return _instance;
            }
        }

        #endregion

        #region Constants

        /// <summary>
        /// Filled with a directory and a locale; for example, directory C:\X and "de-DE" give
        /// C:\X\Culture_de-DE.xaml.
        /// </summary>
        private const string _cultureXamlFilePattern = @"{0}\Culture_{1}.xaml";
        private const string _defaultCultureFile = @"Culture_en-US.xaml";
        private const string _cultureXamlGetFilesPattern = @"Culture_*.xaml";
        private const string _cultureFilePrefix = @"Culture_";
        private const string _xamlPostFix = @".xaml";

        public delegate void LanguageChangedHandler(CultureLoader cl);


        private const string _flagFilePattern = @"Flag_{0}.png";

        #endregion

        #region members

        private string _selectedLocale;
        private CultureInfo _cultureInfo;
        private DirectoryInfo _cultureDirectory;
        private string _selectedLanguage;

        /// <summary>
        /// Maps a locale key to its culture file, e.g. "en-US" to Culture_en-US.xaml. It is filled
        /// once at construction and is the only source of AvailableCultureKeys.
        /// </summary>
        private readonly Dictionary<string, FileInfo> AvailableCultureFiles = new Dictionary<string, FileInfo>();
        /// <summary>
        /// Decoded flag image per locale; a locale without a readable flag file has no entry.
        /// </summary>
        public readonly Dictionary<string, ImageSource> Flags = new Dictionary<string, ImageSource>();

        /// <summary>
        /// Keyed by locale; applySelectedDictionary picks from it, falling back to en-US and then
        /// de-DE.
        /// </summary>
        public static readonly Dictionary<string, ResourceDictionary> LocalizedCustomerResources = 
            new Dictionary<string, ResourceDictionary>();

        /// <summary>
        /// Set before resources are switched, because applySelectedDictionary and
        /// CurrentSelectedUri read it while _selectedLocale still holds the old value.
        /// </summary>
        private string _internalSelectedLocale;

        #endregion

        #region Constructor

        /// <summary>
        /// init must run first, because the scan reads _cultureDirectory, which init assigns.
        /// </summary>
        private CultureLoader()
        {
            init();

            LoadAvailableCultureAssemblies();
        }

        #endregion

        #region Eventhandling

        public event LanguageChangedHandler LanguageChanged;

        protected void OnLanguageChanged()
        {
            LanguageChangedHandler hndl = LanguageChanged;
            if (hndl != null) hndl(this);
        }

        #endregion

        #region properties

        public CultureInfo CurrentCultureInfo { get { return _cultureInfo; } }

        private void applySelectedDictionary()
        {
            if (CurrentSelectedUri != null)
            {
                ResourceDictionary cultureDict = new ResourceDictionary();
                cultureDict.Source = CurrentSelectedUri;

                // A merged dictionary with the same Source as the new one is removed before the
                // new one is appended. Dictionaries appended later take precedence in WPF resource
                // lookup, so the new culture's keys win.
                Collection<ResourceDictionary> appDictionaries = Application.Current.Resources.MergedDictionaries;
                ResourceDictionary oldCult = appDictionaries.FirstOrDefault(md => md.Source == cultureDict.Source);
                if (oldCult != null)
                    appDictionaries.Remove(oldCult);

                appDictionaries.Add(cultureDict);

                // Customer strings fall back to en-US and then to de-DE when the selected locale
                // has none. If none of the three exists, the merged customer dictionary is left as
                // it is.
                string loc = _internalSelectedLocale;
                if (!LocalizedCustomerResources.ContainsKey(loc))
                {
                    loc = "en-US"; // fallback en
                    if (!LocalizedCustomerResources.ContainsKey(loc))
                    {
                        loc = "de-DE"; // fallback  de
                    }
                }

                if (LocalizedCustomerResources.ContainsKey(loc))
                {
                    // The merged customer dictionary is recognised by having no Source and
                    // containing the key "customer.stringresources.locale".
                    ResourceDictionary oldCusRes = appDictionaries.FirstOrDefault(md =>
                        md.Source == null && md.Contains("customer.stringresources.locale"));

                    if (oldCusRes != null)
                        appDictionaries.Remove(oldCusRes);

                    appDictionaries.Add(LocalizedCustomerResources[loc]);
                }
            }

            // Sits outside the null check, so the locale is recorded whenever this method
            // completes.
            RegistryAccessor.Instance.SetKey("LastLocale", _internalSelectedLocale);
        }

        public string SelectedLocale
        {
            get { return _selectedLocale; }
            set
            {
                // An unknown locale, or the one already selected, is ignored and raises no event.
                if (AvailableCultureKeys.Contains(value) && value != _selectedLocale)
                {
                    _internalSelectedLocale = value;

                    applySelectedDictionary();



                    // Only products whose dictionaries are already loaded get a translation in the
                    // new locale; the config list is copied first.
                    List<ConfigInfo> cis = ConfigLoader.Instance.AvailableConfigInfos.ToList();

                    foreach (ConfigInfo ci in cis)
                    {
                        if (ConfigLoader.Instance.LoadedProductDictionaries.Contains(ci.ProductId))
                            ConfigLoader.Instance.LoadTranslation(ci, _internalSelectedLocale);
                    }

                    // Only the thread running this setter gets the new culture, for both
                    // formatting and UI resources.
                    _cultureInfo = new CultureInfo(value);
                    Thread.CurrentThread.CurrentCulture = _cultureInfo;
                    Thread.CurrentThread.CurrentUICulture = _cultureInfo;

                    SetNotifyValue(ref _selectedLocale, value);
                    // The language is the first two characters of the locale, e.g. "en-US" gives
                    // "en".
                    this.SelectedLanguage = _selectedLocale == null ? null : _selectedLocale.Substring(0, 2); 

                    // Raised only after the resources, translations, cultures and both properties
                    // have been updated.
                    OnLanguageChanged();
                }
            }
        }

        public string SelectedLanguage
        {
            get { return _selectedLanguage; }
            private set { SetNotifyValue( ref _selectedLanguage, value); }
        }

        /// <summary>
        /// Builds a new read-only list of the keys on each call, so callers cannot change the
        /// index.
        /// </summary>
        public ReadOnlyCollection<string> AvailableCultureKeys
        {
            get { return AvailableCultureFiles.Keys.ToList().AsReadOnly(); }
        }
        public Uri CurrentSelectedUri
        {
            get
            {
                // Indexing requires _internalSelectedLocale to be one of the indexed locales.
                return GetResourceCultureDictionaryUri(AvailableCultureFiles[_internalSelectedLocale]);
            }
        }

        #endregion


        /// <summary>
        /// Returns the first key that begins with the given text, e.g. "de" may yield "de-DE", or
        /// null when none matches; which key comes first follows dictionary enumeration.
        /// </summary>
        public string GetFirstLocaleByParent(string parentLocale)
        {
            return AvailableCultureKeys.FirstOrDefault(key => key.StartsWith(parentLocale));
        }

        #region culture init

        /// <summary>
        /// The path is built from the file's directory and _internalSelectedLocale, not from the
        /// file's own name. A null file falls back to Culture_en-US.xaml in the culture directory.
        /// </summary>
        private Uri GetResourceCultureDictionaryUri(FileInfo fileNameForCulture)
        {
            Uri resourceUri;
            if (fileNameForCulture != null)
                resourceUri = GetResourceFromFile(string.Format(_cultureXamlFilePattern,
                    fileNameForCulture.Directory, _internalSelectedLocale));
            else
                resourceUri = GetResourceFromFile(Path.Combine(_cultureDirectory.FullName, _defaultCultureFile));

            return resourceUri;
        }

        private static Uri GetResourceFromFile(string resourceFileName)
        {
            return new Uri(string.Format("file://{0}", resourceFileName), UriKind.Absolute);
        }

        private void LoadAvailableCultureAssemblies()
        {
            try
            {
                foreach (FileInfo fi in _cultureDirectory.GetFiles(_cultureXamlGetFilesPattern))
                {
                    if (GetResourceCultureDictionaryUri(fi) != null)
                    {
                        // Strips the prefix and extension: "Culture_de-DE.xaml" has 18 characters,
                        // and Substring(8, 18 - 13) gives "de-DE". Add throws if two files give
                        // the same key.
                        AvailableCultureFiles.Add(fi.Name.Substring(_cultureFilePrefix.Length,
                            fi.Name.Length - (_xamlPostFix.Length + _cultureFilePrefix.Length)), fi);
                    }
                }

                foreach (string key in AvailableCultureKeys)
                {
                    try
                    {
                        string filename = string.Format(_flagFilePattern, key);
                        // A missing flag file makes FirstOrDefault return null, so the Open call
                        // throws. The empty catch swallows that and any decode error, and the
                        // locale simply gets no flag.
                        using (Stream stream =
                            _cultureDirectory.GetFiles().FirstOrDefault(f => f.Name == filename).Open(FileMode.Open,
                                FileAccess.Read, FileShare.Read))
                        {
                            // OnLoad decodes the whole image before the using block closes the
                            // stream.
                            PngBitmapDecoder decoder = new PngBitmapDecoder(stream, BitmapCreateOptions.None,
                                BitmapCacheOption.OnLoad);

                            Flags.Add(key, decoder.Frames[0]);
                        }
                    }
                    catch
                    {
                    }
                }

            }
            catch (DirectoryNotFoundException)
            {
                core.MessageBox.Show("Keine Sprachen gefunden! / No Languages found!");
            }
        }

        private void init()
        {
            string subPath = OEMHelper.GetBasePathRelativeToCommonDocs();

            // Common documents, then the OEM sub path, then CultureFiles. A missing folder throws
            // from the constructor, so Instance fails instead of returning an empty loader.
            string cultureDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments), subPath, "CultureFiles");


            if (Directory.Exists(cultureDir))
                _cultureDirectory = new DirectoryInfo(cultureDir);
            else
                throw new DirectoryNotFoundException("Culture directory not found.");
        }
        #endregion

    }
}
