using System.Windows;
using System.Windows.Controls;

namespace milador.evvodor.controls.custom
{
    /// <summary>
    /// Interaction logic for MMeasurement.xaml
    /// </summary>
    public partial class MMeasurement : UserControl
    {
        /// <summary>
        /// Loads the markup, which declares no content of its own.
        /// </summary>
        public MMeasurement()
        {
            InitializeComponent();
        }
    }
}
