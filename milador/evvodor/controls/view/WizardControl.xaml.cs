/*
 * Code-behind for the wizard control; its constructor just loads the XAML-defined content through
 * InitializeComponent.
 */
using System.Windows.Controls;
using System.Windows.Markup;

namespace milador.evvodor.controls.view
{
    /// <summary>
    /// Interaction logic for WizardControl.xaml
    /// </summary>
    public partial class WizardControl : UserControl
    {
        public WizardControl()
        {
            InitializeComponent();
        }
    }
}
