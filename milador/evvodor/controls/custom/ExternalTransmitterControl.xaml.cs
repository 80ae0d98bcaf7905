/*
 * Code-behind whose constructor only loads this control's XAML through InitializeComponent.
 */
using System.Windows.Controls;

namespace milador.evvodor.controls.custom
{
    /// <summary>
    /// Interaction logic for ExternalTransmitterControl.xaml
    /// </summary>
    public partial class ExternalTransmitterControl : UserControl
    {
        public ExternalTransmitterControl()
        {
            this.InitializeComponent();
        }
    }
}
