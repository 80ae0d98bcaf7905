using System.Windows.Controls;

namespace milador.evvodor.controls
{
    /// <summary>
    ///     Interaction logic for DynXamlWrapper.xaml
    /// </summary>
    public partial class DynXamlWrapper : UserControl
    {
        /// <summary>
        /// No DataContext is set here; unless the XAML sets one, it comes from the parent.
        /// </summary>
        public DynXamlWrapper()
        {
            // render
            InitializeComponent();
        }
    }
}
