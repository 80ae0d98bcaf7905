/*
 * Code-behind for the device communication settings view. The constructor only loads the control's
 * XAML through InitializeComponent and adds no logic of its own.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using milador.evvodor.core;
using System.Windows.Interop;
using System.Windows.Threading;

namespace milador.evvodor.controls.custom
{
    /// <summary>
    /// Interaction logic for DeviceCommSettingsControl.xaml
    /// </summary>
    public partial class DeviceCommSettingsControl : UserControl
    {

        public DeviceCommSettingsControl()
        {
            this.InitializeComponent();
        }
    }
}
