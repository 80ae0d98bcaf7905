using System.Windows.Controls;

namespace milador.evvodor.controls.view
{
    /// <summary>
    /// Interaction logic for SensorCableControl.xaml
    /// </summary>
    public partial class SensorCableControl : UserControl
    {
        /// <summary>
        /// Only loads the XAML; the cable settings come through bindings.
        /// </summary>
        public SensorCableControl()
        {
            InitializeComponent();
        }
    }
}
