using System.Windows.Controls;

namespace milador.evvodor.controls.view
{
    /// <summary>
    /// Interaction logic for ResponseTimeControl.xaml
    /// </summary>
    public partial class ResponseTimeControl
    {
        /// <summary>
        /// Only loads the XAML; no code-behind logic.
        /// </summary>
        public ResponseTimeControl()
        {
            InitializeComponent();
        }
    }
}
