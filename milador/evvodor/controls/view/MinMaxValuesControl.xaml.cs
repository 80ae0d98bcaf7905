/*
 * WPF user control code-behind whose constructor loads the XAML-declared content via
 * InitializeComponent, with nothing more here.
 */
using System.Windows.Controls;
using System.Windows;

namespace milador.evvodor.controls.view
{
    /// <summary>
    /// Interaction logic for MinMaxValuesControl.xaml
    /// </summary>
    public partial class MinMaxValuesControl : UserControl
    {
        public MinMaxValuesControl()
        {
            InitializeComponent();
        }
    }
}
