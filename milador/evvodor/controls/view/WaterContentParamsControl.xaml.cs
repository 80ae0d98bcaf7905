/*
 * Code-behind that only loads the water content parameters control's XAML content when it is
 * constructed.
 */
using System.Windows.Controls;

namespace milador.evvodor.controls.view
{
    /// <summary>
    /// Interaction logic for WaterContentParams.xaml
    /// </summary>
    public partial class WaterContentParamsControl : UserControl
    {
        public WaterContentParamsControl()
        {
            InitializeComponent();
        }
    }
}
