/*
 * View model listing the device configurations found on disk. Construction and LoadCommand both
 * rescan the devices folder through ConfigLoader. The list is then synchronised by full file path:
 * models are added for new files and removed for files that vanished, while models for files still
 * present are kept, together with their already built navigation items.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows.Input;
using milador.core;
using milador.evvodor.loaddata.fileloaders;

namespace milador.evvodor.loaddata.model
{
    public class ConfigSelectionModel : PropertyNotificationObject
    {
        #region fields
        private RelayCommand _loadCommand;
        private readonly BindingList<ConfigurationModel> _configModels = new BindingList<ConfigurationModel>();
        #endregion
        
        #region constructor
        public ConfigSelectionModel()
            : base()
        {
            // Scans at once, so ConfigLoader must already have its data provider when this object
            // is created.
            reload();
        }
        #endregion
        
        #region properties
        public BindingList<ConfigurationModel> ConfigurationModels
        {
            get { return _configModels; }
        }
        #endregion

        #region commands
        public ICommand LoadCommand
        {
            get
            {
                if (_loadCommand == null)
                {
                    // The command is enabled only after ConfigLoader.Init has set a data provider.
                    _loadCommand = new RelayCommand(a => reload(), a => canLoad());
                }
                return _loadCommand;
            }
        }

        #endregion

        #region private methods
        private void reload()
        {
            // ReadDirectory rebuilds the ConfigInfo list, so kept models still refer to their
            // earlier ConfigInfo instances.
            ConfigLoader.Instance.ReadDirectory();

            // add new files
            ConfigLoader.Instance.AvailableConfigInfos
                .Where(a => !ConfigurationModels.Select(b => b.ConfigInfo.FileInfo.FullName).Contains(a.FileInfo.FullName))
                .ToList().ForEach(c =>
                                  {
                                      // New models take their icon from the ConfigInfo that
                                      // ConfigLoader has just loaded.
                                      ConfigurationModel model = new ConfigurationModel(c);
                                      ConfigurationModels.Add(model);
                                  });
            // remove files that are no longer valid
            ConfigurationModels
                .Where(a => !ConfigLoader.Instance.AvailableConfigInfos.Select(b => b.FileInfo.FullName).Contains(a.ConfigInfo.FileInfo.FullName))
                .ToList().ForEach(c => ConfigurationModels.Remove(c));
        }

        private bool canLoad()
        {
            return ConfigLoader.Instance.HasDataprovider;
        }

        #endregion
    }
}
