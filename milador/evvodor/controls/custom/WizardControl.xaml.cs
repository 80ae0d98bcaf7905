/*
 * Code-behind for the wizard's WPF user control; the constructor only loads the layout defined in
 * XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace milador.evvodor.controls.custom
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
