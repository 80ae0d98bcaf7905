using System.Windows.Controls;

namespace milador.evvodor.controls.view
{
    /// <summary>
    /// Interaction logic for MinFluxControl.xaml
    /// </summary>
    public partial class MinFluxControl : UserControl
    {
        /// <summary>
        /// The view keeps no code of its own, so InitializeComponent builds the XAML elements and
        /// bindings.
        /// </summary>
        public MinFluxControl()
        {
            InitializeComponent();
        }
    }
}
