using System.Windows.Controls;

namespace milador.evvodor.controls.view
{
    /// <summary>
    /// Interaction logic for SimpleImageDisplayControl.xaml
    /// </summary>
    public partial class SimpleImageDisplayControl : UserControl
    {

        #region instance methods
        /// <summary>
        /// Constructor
        /// </summary>
        public SimpleImageDisplayControl()
        {
            // Only loads the XAML; the image comes through the bound data context.
            InitializeComponent();
        }
        #endregion
    }
}
