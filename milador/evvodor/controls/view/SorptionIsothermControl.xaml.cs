/*
 * Code-behind that only loads the sorption isotherm control's XAML content when the control is
 * constructed.
 */
using System.Windows.Controls;

namespace milador.evvodor.controls.view
{
    /// <summary>
    /// Interaction logic for SorptionIsotherm.xaml
    /// </summary>
    public partial class SorptionIsothermControl : UserControl
    {
        public SorptionIsothermControl()
        {
            InitializeComponent();
        }
    }
}
