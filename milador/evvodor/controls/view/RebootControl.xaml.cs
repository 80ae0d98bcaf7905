using System.Windows.Controls;

namespace milador.evvodor.controls.view
{
    /// <summary>
    /// Interaction logic for RebootControl.xaml
    /// </summary>
    public partial class RebootControl : UserControl
    {
        /// <summary>
        /// Only loads the XAML; any reboot action is bound there.
        /// </summary>
        public RebootControl()
        {
            InitializeComponent();
        }
    }
}
