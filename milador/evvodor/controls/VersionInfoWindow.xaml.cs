/*
 * Window bound to the shared VersionInfoWindowViewModel. It takes the main window's icon, closes
 * when the model raises RequestClose, and shows itself from its constructor.
 */
using System.Windows;
using milador.evvodor.connection;

namespace milador.evvodor.controls
{
    /// <summary>
    /// Interaction logic for VersionInfoWindow.xaml
    /// </summary>
    public partial class VersionInfoWindow : Window
    {
        public VersionInfoWindow()
        {
            Icon = Application.Current.MainWindow.Icon;

            InitializeComponent();
            var model = VersionInfoWindowViewModel.Instance;
            DataContext = model;
            model.RequestClose += () => Close();
            Show();

        }
    }
}
