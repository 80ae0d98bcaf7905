/*
 * Code-behind for a single wizard page; construction does nothing beyond loading the page's
 * XAML-defined content.
 */
using milador.evvodor.controls.model;
using System.Windows;
using System.Windows.Controls;

namespace milador.evvodor.controls.view
{
    /// <summary>
    /// Interaction logic for WizardPage.xaml
    /// </summary>
    public partial class WizardPage : UserControl
    {
        public WizardPage()
        {
            InitializeComponent();
        }
    }
}
