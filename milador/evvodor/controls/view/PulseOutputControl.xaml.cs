using System.Windows.Controls;

namespace milador.evvodor.controls.view
{
    /// <summary>
    /// Interaction logic for PulseOutputControl.xaml
    /// </summary>
    public partial class PulseOutputControl : UserControl
    {
        /// <summary>
        /// Only loads the XAML; the output settings come through data binding.
        /// </summary>
        public PulseOutputControl()
        {
            InitializeComponent();
        }
    }
}
