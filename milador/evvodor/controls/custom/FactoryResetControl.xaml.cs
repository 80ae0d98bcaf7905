/*
 * Code-behind for the factory reset view. The constructor only runs InitializeComponent to load
 * the XAML.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace milador.evvodor.controls.custom
{
    /// <summary>
    /// Interaction logic for FactoryResetControl.xaml
    /// </summary>
    public partial class FactoryResetControl : UserControl
    {
        public FactoryResetControl()
        {
            this.InitializeComponent();
        }
    }
}
