/*
 * WPF user control code-behind; InitializeComponent in the constructor loads the layout declared
 * in XAML.
 */
using System.Windows.Controls;

namespace milador.evvodor.controls.view
{
    /// <summary>
    /// Interaction logic for ControlSelectorControl.xaml
    /// </summary>
    public partial class ControlSelectorControl : UserControl
    {
        public ControlSelectorControl()
        {
            InitializeComponent();
        }
    }
}
