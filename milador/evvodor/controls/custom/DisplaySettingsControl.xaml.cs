/*
 * Code-behind for the display settings view. The constructor loads the XAML markup through
 * InitializeComponent and adds no behaviour.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using milador.evvodor.core;
using System.Windows.Interop;

namespace milador.evvodor.controls.custom
{
    /// <summary>
    /// Interaction logic for DisplaySettingsControl.xaml
    /// </summary>
    public partial class DisplaySettingsControl : UserControl
    {
        public DisplaySettingsControl()
        {
            this.InitializeComponent();
        }
    }
}
