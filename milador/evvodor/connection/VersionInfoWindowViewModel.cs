/*
 * Backs the version-info window with one shared instance. It shows the application version and an
 * automatic-update-check setting that is stored through Engine, and it offers three commands: open
 * the homepage, start an online update check, and close. Instance creates the object lazily under
 * a lock. Later openings of the window reuse the same object and its state. The check command sets
 * _isCheckingForUpdate, which disables that command until the close command clears the flag.
 */
using System;
using System.Diagnostics;
using System.Windows.Input;
using milador.core;
using milador.evvodor.core;
using milador.evvodor.wrapper;
using DevExpress.Xpf.Charts;
using QuaviTra;
using milador.evvodor.controls;


namespace milador.evvodor.connection
{
    public class VersionInfoWindowViewModel: PropertyNotificationCloseableModel
    {
        /// <summary>
        /// Lazy singleton. The lock makes sure only one instance is created when several threads
        /// hit the first access. The read at the return sits outside the lock, but _instance is
        /// never reset once assigned, so every caller gets the same object.
        /// </summary>
        public static VersionInfoWindowViewModel Instance
        {
            get
            {
                lock (_lock_instance) {
                    if (_instance == null)
                    {
                        _instance = new VersionInfoWindowViewModel();
                    }
                }
                return _instance;
            }
        }

        #region member

        private static readonly object _lock_instance = new object();
        private static VersionInfoWindowViewModel _instance;
        /// <summary>
        /// Read from Engine once, when the singleton is constructed. After that this field changes
        /// only through the AutomaticCheckForUpdate setter.
        /// </summary>
        private bool _automaticCheckForUpdate = Engine.GetOnlineCheckForAppUpdateAutomatically();
        private RelayCommand _openUrlCommand;
        private RelayCommand _btnCheckForUpdateNowCmd;
        /// <summary>
        /// Set true when an update check is requested. It is cleared only by the close command, so
        /// the check button stays disabled until the window is closed.
        /// </summary>
        private bool _isCheckingForUpdate = false;
        private RelayCommand _btnCloseCmd;
        
        #endregion

        #region constructors

        /// <summary>
        /// Private, so Instance is the only way to get an object of this class.
        /// </summary>
        private VersionInfoWindowViewModel()
        {
        }


        #endregion

        #region public properties

        public string ProductVersion
        {
            get {
                // Computed on every read, not cached in a field.
                return AppHelper.GetAppVersionString("", 4);
            }
        }

        public bool AutomaticCheckForUpdate
        {
            get
            {
                return _automaticCheckForUpdate;
            }
            set
            {
                // The setting is persisted before the field is updated and the change notified.
                // The Engine call also runs when the value is unchanged.
                Engine.SetOnlineCheckForAppUpdateAutomatically(value);
                SetNotifyValue(ref _automaticCheckForUpdate, value, "AutomaticCheckForUpdate");
            }
        }

        
        /// <summary>
        /// command for opening the app's homepage in the standard browser 
        /// </summary>
        public ICommand OpenUrlCommand
        {
            get
            {
                if (_openUrlCommand == null)
                {
                    // Built on first access and reused afterwards, so bindings always see the same
                    // command object. It can always execute.
                    _openUrlCommand = new RelayCommand((a) => openUrl(), (b) => true);
                }
                return _openUrlCommand;
            }
        }

        #region private methods
        private void openUrl()
        {
            try
            {
                // UseShellExecute must be true so the URL is handed to the shell's default handler
                // instead of being started as an executable; on .NET Core this option defaults to
                // false.
                Process.Start(new ProcessStartInfo(TranslationKeyHolder.APP_URL) { UseShellExecute = true });
            }
            catch (Exception er)
            {
                // Launch failures are shown to the user instead of escaping from the command
                // handler.
                MessageBox.Show(er);
            }
        }
        #endregion

        /// <summary>
        /// Command that checks online for an application update
        /// </summary>
        public ICommand BtnCheckForUpdateNowCmd
        {
            get
            {
                if (_btnCheckForUpdateNowCmd == null)
                {
                    // Can execute only while no update check has been requested since the last
                    // close.
                    _btnCheckForUpdateNowCmd = new RelayCommand((o) => btnCheckForUpdateNowCmd(), (o) => canBtnCheckForUpdateNowCmd());
                }
                return _btnCheckForUpdateNowCmd;
            }
        }

        #region private methods
        protected bool canBtnCheckForUpdateNowCmd()
        {
            return !_isCheckingForUpdate;
        }

        protected void btnCheckForUpdateNowCmd()
        {
            // The flag is set before the Engine call and nothing here clears it when the check
            // ends, so one click disables the button for the rest of this window session.
            _isCheckingForUpdate = true;
            Engine.OnlineCheckForAppUpdate(true);
        }
        #endregion


        public ICommand BtnCloseCmd
        {
            get
            {
                if (_btnCloseCmd == null)
                {
                    _btnCloseCmd = new RelayCommand((o) => btnCloseCmd(), (o) => canBtnCloseCmd());
                }
                return _btnCloseCmd;
            }
        }

        #region private methods
        protected bool canBtnCloseCmd()
        {
            return true;
        }

        protected void btnCloseCmd()
        {
            // Clearing the flag matters because the singleton outlives the window: without it the
            // check button would stay disabled the next time the window opens.
            _isCheckingForUpdate = false;
            Close();
        }
        #endregion

        #endregion
    }
}
