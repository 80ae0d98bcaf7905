/*
 * WPF user control code-behind; the constructor loads the XAML-declared content by calling
 * InitializeComponent.
 */
using System.Windows.Controls;

namespace milador.evvodor.controls.view
{
    /// <summary>
    /// Interaction logic for DeviceErrorListControl.xaml
    /// </summary>
    public partial class DeviceErrorListControl : UserControl
    {
        public DeviceErrorListControl()
        {
            InitializeComponent();
        }
    }
}
