using System.Windows.Controls;

namespace milador.evvodor.controls.view
{
    /// <summary>
    /// Interaction logic for SimpleTimerControl.xaml
    /// </summary>
    public partial class SimpleTimerControl : UserControl
    {
        /// <summary>
        /// Only loads the XAML; timer values come through bindings.
        /// </summary>
        public SimpleTimerControl()
        {
            InitializeComponent();
        }
    }
}
