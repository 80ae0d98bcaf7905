/*
 * Code-behind whose constructor only runs InitializeComponent to load this control's XAML.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace milador.evvodor.controls.custom
{
    /// <summary>
    /// Interaction logic for MinFluxControl.xaml
    /// </summary>
    public partial class MinFluxControl : UserControl
    {
        public MinFluxControl()
        {
            this.InitializeComponent();
        }
    }
}
