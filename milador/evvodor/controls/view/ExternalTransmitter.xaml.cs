/*
 * WPF user control code-behind whose constructor loads its XAML-declared content through
 * InitializeComponent; the class name differs from the file name.
 */
using System.Windows.Controls;

namespace milador.evvodor.controls.view
{
    /// <summary>
    /// Interaction logic for ExternalTransmitterControl.xaml
    /// </summary>
    public partial class ExternalTransmitterControl : UserControl
    {
        public ExternalTransmitterControl()
        {
            InitializeComponent();
        }
    }
}
