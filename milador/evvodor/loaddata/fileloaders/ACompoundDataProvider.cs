/*
 * Holds the entries of a compound data file as named byte arrays in memory, filled and written by
 * a subclass through aLoad and aSave. Named load methods choose the password for customer, device
 * or firmware data. The FillConfigInfo and LoadDictionaries helpers read a device's
 * description.xml and its language files into a ConfigInfo. Entries can be written to a
 * per-product temporary directory so WPF can load them by URI.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows;
using System.Xml.XPath;
using System.Text.RegularExpressions;
using milador.evvodor.core;

namespace milador.evvodor.loaddata.fileloaders
{
    public abstract class ACompoundDataProvider
    {
        protected object _lockObj = new object();
        /// <summary>
        /// Entry name to contents; keys are internal paths such as "description.xml" or
        /// "languages\Culture_en-US.xaml".
        /// </summary>
        protected readonly Dictionary<string, byte[]> _filesByName = new Dictionary<string, byte[]>();
        protected bool _isLoaded = false;

        protected ACompoundDataProvider()
            : base()
        {
        }

        protected abstract void aLoad(FileInfo compoundFile, string password);
        protected abstract void aSave(FileInfo compoundFile, string password);
        /// <summary>
        /// The finalizer empties the entry table and resets the loaded flag.
        /// </summary>
        ~ACompoundDataProvider()
        {
            clearData();
        }

        protected void clearData()
        {
            _filesByName.Clear();
            _isLoaded = false;
        }

        private static readonly string _passwordCustomerData = "<customer-data-password>";
        private static readonly string _passwordDeviceData = "<device-data-password>";
        private static readonly string _passwordFirmwareData = "<firmware-data-password>";
        /// <summary>
        /// Each of these three loaders passes its own fixed password to Load; the subclass's aLoad
        /// decides how the password is used.
        /// </summary>
        public void LoadFromCustomerData(FileInfo compoundFile)
        {
            Load(compoundFile, _passwordCustomerData);
        }

        public void LoadFromDeviceData(FileInfo compoundFile)
        {
            Load(compoundFile, _passwordDeviceData);
        }

        public void LoadFromFirmwareData(FileInfo compoundFile)
        {
            Load(compoundFile, _passwordFirmwareData);
        }

        public void Load(FileInfo compoundFile, string password)
        {

            aLoad(compoundFile, password);
        }

        public void Save(FileInfo compoundFile, string password)
        {
            aSave(compoundFile, password);
        }

        /// <summary>
        /// Reloads the device data for the file, then fills product and protocol info from
        /// description.xml and registers the language files. It is called once per file by
        /// ConfigLoader.Load.
        /// </summary>
        public void FillConfigInfo(ConfigInfo cInfo)
        {
            LoadFromDeviceData(cInfo.FileInfo);
            ConfigInfoFactory factory = new ConfigInfoFactory(DataByName("description.xml"), cInfo);
            factory.Fill();
            LoadDictionaries(cInfo);
        }

        public ReadOnlyCollection<string> InternalFilenames { get { return _filesByName.Keys.ToList().AsReadOnly(); } }
        /// <summary>
        /// The pattern is a .NET regular expression matched anywhere in each entry name; the result
        /// is a snapshot and does not follow later changes.
        /// </summary>
        public ReadOnlyCollection<string> GetInternalFilenamesByRegexp(string pattern)
        {
            Regex regexp = new Regex(pattern);
            return _filesByName.Keys.Where(key => regexp.IsMatch(key)).ToList().AsReadOnly();
        }

        public void LoadDictionaries(ConfigInfo cInfo)
        {
            // Dictionaries --> Culture_*.xaml
            foreach (string fn in GetInternalFilenamesByRegexp(@"languages\\Culture_.*\.xaml"))
            {
                // Strips the 18-character "languages\Culture_" prefix and the 5-character ".xaml"
                // suffix. For example, "languages\Culture_en-US.xaml" has 28 characters, so
                // 28-18-5=5 characters from index 18 give "en-US". A locale that appears twice
                // makes Add throw.
                int locIdx = fn.Length - 18 - 5;
                string locale = fn.Substring(18, locIdx);

                cInfo.DeviceDictionaries.Add(locale, fn);
            }
        }

        /// <summary>
        /// Deletes the whole temporary base directory, including every product subdirectory written
        /// by getUriByName.
        /// </summary>
        public void CleanTempDirectory()
        {
            string directoryName = Path.Combine(Path.GetTempPath(), OEMHelper.GetBasePathRelativeToTemporaryFiles());
            if (Directory.Exists(directoryName))
            {
                Directory.Delete(directoryName, true);
            }
        }

        public string GetTempDirectory()
        {
            return GetTempDirectory(null);
        }

        /// <summary>
        /// Creates the directory when it is missing. A null subdirectory gives the base directory
        /// itself.
        /// </summary>
        public string GetTempDirectory(string subDirectory)
        {
            string directoryName = "";
            if (subDirectory == null)
            {
                directoryName = Path.Combine(Path.GetTempPath(), OEMHelper.GetBasePathRelativeToTemporaryFiles());
            }
            else
            {
                directoryName = Path.Combine(Path.GetTempPath(), OEMHelper.GetBasePathRelativeToTemporaryFiles(), subDirectory);
            }

            if (!Directory.Exists(directoryName))
                Directory.CreateDirectory(directoryName);

            return directoryName;
        }

        public Uri getUriByName(string filename, string subDirectory)
        {
            byte[] data = DataByName(filename);
            if (data != null)
            {
                // Every dictionary of a product is written to the same file name in that product's
                // subdirectory, so each call overwrites the previous one. The returned URI always
                // points at the most recently written entry.
                string tempFn = Path.Combine(GetTempDirectory(subDirectory), "deviceDictionary.xaml");
                using (FileStream fs = new FileStream(tempFn, FileMode.Create, FileAccess.Write))
                {
                    fs.Write(data, 0, data.Length);
                    fs.Close();
                }

                return new Uri(tempFn);
            }

            return null;
        }
        public byte[] DataByName(string name)
        {
            if (_filesByName.ContainsKey(name))
                return _filesByName[name];

            return null;
        }

        /// <summary>
        /// Adds the entry or replaces existing contents; it does not change IsLoaded.
        /// </summary>
        public void SetDataByName(string name, byte[] data)
        {
            if (_filesByName.ContainsKey(name))
            {
                _filesByName[name] = data;
            }
            else
            {
                _filesByName.Add(name, data);
            }
        }

        public bool IsLoaded { get { return _isLoaded; } }
    }
}
