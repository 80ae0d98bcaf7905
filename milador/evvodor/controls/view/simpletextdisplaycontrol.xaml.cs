using System.Windows.Controls;

namespace milador.evvodor.controls.view
{
    /// <summary>
    /// Interaction logic for SimpleTextDisplayControl.xaml
    /// </summary>
    public partial class SimpleTextDisplayControl : UserControl
    {

        #region instance methods
        /// <summary>
        /// Constructor
        /// </summary>
        public SimpleTextDisplayControl()
        {
            // Only loads the XAML; the text comes through the bound data context.
            InitializeComponent();
        }
        #endregion
    }
}
