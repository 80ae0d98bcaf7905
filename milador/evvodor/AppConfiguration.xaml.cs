/*
 * Opens the settings window bound to the shared AppConfigurationModel and closes it when that
 * model raises RequestClose; creating an instance both builds and shows the window.
 */
using milador.evvodor.controls.model;
using System.Windows;
using System.Windows.Controls;

namespace milador.evvodor
{
    /// <summary>
    /// Interaction logic for AppConfiguration.xaml
    /// </summary>
    public partial class AppConfiguration : Window
    {
        public AppConfiguration()
        {
            this.DataContext = AppConfigurationModel.Instance;
            AppConfigurationModel.Instance.RequestClose += () => this.Close();
            this.InitializeComponent();
            this.Show();
        }
    }
}
