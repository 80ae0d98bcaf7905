using System.Windows.Controls;

namespace milador.evvodor.controls.view
{
    /// <summary>
    /// Interaction logic for RelaisOutputControl.xaml
    /// </summary>
    public partial class RelaisOutputControl : UserControl
    {
        /// <summary>
        /// Only loads the XAML; the relay settings come through bindings.
        /// </summary>
        public RelaisOutputControl()
        {
            InitializeComponent();
        }
    }
}
