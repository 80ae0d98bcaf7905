/*
 * Code-behind for the external transmitter list view. Its constructor just loads the XAML markup
 * via InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace milador.evvodor.controls.custom
{
    /// <summary>
    /// Interaction logic for ExternalTransmitterListControl.xaml
    /// </summary>
    public partial class ExternalTransmitterListControl : UserControl
    {
        public ExternalTransmitterListControl()
        {
            this.InitializeComponent();
        }
    }
}
