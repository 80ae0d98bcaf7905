using System.Windows.Controls;

namespace milador.evvodor.controls.view
{
    /// <summary>
    /// Interaction logic for OutputModeControl.xaml
    /// </summary>
    public partial class OutputModeControl : UserControl
    {
        /// <summary>
        /// The view keeps no code of its own, so InitializeComponent must run first to build the
        /// XAML elements and bindings.
        /// </summary>
        public OutputModeControl()
        {
            InitializeComponent();
        }
    }
}
