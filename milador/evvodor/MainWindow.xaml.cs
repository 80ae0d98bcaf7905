/*
 * Main application window, created by App at startup. The constructor publishes itself through the
 * static Instance, binds to MainViewModel, and sets its translated title and the customer icon. It
 * also turns the view model's RequestClose into an application shutdown. Menu commands open the
 * settings and version info windows, and USB detection starts only once the window has loaded.
 */
namespace milador.evvodor
{
    using System.Windows;
    using System.Windows.Input;

    using milador.core;
    using milador.evvodor.connection;
    using milador.evvodor.controls;
    using milador.evvodor.controls.model;
    using milador.evvodor.core;
    using milador.framework;

    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        #region members

        /// <summary>
        /// Holds the most recently constructed window; AppModel reads it to reapply translations
        /// after a language change.
        /// </summary>
        private static MainWindow _instance;     
      
        #endregion members

        public static MainWindow Instance => _instance;

        public MainWindow()
        {
            _instance = this;
           
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            this.Loaded += MainWindow_Loaded;
            // Called from the constructor on the UI thread, so the holder exists before view
            // models use UiExecute.
            UiDispatcherHolder.Touch(); // create instance

            try
            {
                this.DataContext = MainViewModel.Instance;
                Engine.MainWindow = this;

                InitializeComponent();              
                ApplyTranslations();
                this.Icon = AppModel.AppIcon;
                MainViewModel.Instance.RequestClose += () =>
                {
                    // ShutDownRequested is set before Shutdown is called, so it is already true
                    // while closing runs.
                    MainViewModel.Instance.ShutDownRequested = true;
                    Application.Current.Shutdown();
                };
            }
            catch (CmdLineException ex)
            {
                // Shows the translated error prefix with the failing option name, then the
                // underlying message, and exits with code -1.
                System.Windows.MessageBox.Show(TranslationKeyHolder.ERROR_PARAM + ex.SourceParam);
                System.Windows.MessageBox.Show(ex.Message);
                Application.Current.Shutdown(-1);
            }
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            Engine.Instance.RegisterUSBDetector();
        }

        private void CommandBinding_OpenAppSettings_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // The window shows itself and closes when a theme is chosen (AppConfigurationModel).
            new AppConfiguration();
            e.Handled = true;
        }

        private void CommandBinding_OpenAppSettings_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
            e.Handled = true;
        }

        private void CommandBinding_OpenVersionInfo_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            new VersionInfoWindow();
            e.Handled = true;
        }

        private void CommandBinding_OpenVersionInfo_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
            e.Handled = true;
        }
        /// <summary>
        /// Any mouse press on the main window closes the version info window.
        /// </summary>
        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            VersionInfoWindowViewModel.Instance.Close();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            MainViewModel.Instance.Close();
        }

        internal void ApplyTranslations()
        {
            Title = TranslationKeyHolder.APP_NAME;
        }
    }
}
