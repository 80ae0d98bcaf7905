/*
 * Code-behind whose only work is building the pressure compensation control's XAML-defined content
 * through InitializeComponent.
 */
using System.Windows.Controls;

namespace milador.evvodor.controls.view
{
    /// <summary>
    /// Interaction logic for PressureCompensationControl.xaml
    /// </summary>
    public partial class PressureCompensationControl : UserControl
    {
        public PressureCompensationControl()
        {
            InitializeComponent();
        }
    }
}
