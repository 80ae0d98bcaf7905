using System.Windows.Controls;
using milador.evvodor.controls.model;

namespace milador.evvodor.controls
{
    /// <summary>
    ///     Interaction logic for HelpMe.xaml
    /// </summary>
    public partial class HelpMe : UserControl
    {
        /// <summary>
        /// Binds to the shared HelpMeViewModel instance, so all help views show the same content.
        /// </summary>
        public HelpMe()
        {
            // connect view wth view-model 
            DataContext = HelpMeViewModel.Instance;
            // render
            InitializeComponent();
        }
    }
}
