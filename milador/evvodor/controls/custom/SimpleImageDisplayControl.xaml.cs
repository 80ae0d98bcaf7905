/*
 * Code-behind for a WPF user control whose constructor only loads the layout defined in its XAML.
 */
using System.Windows;
using System.Windows.Controls;
using milador.evvodor.loaddata.customcontrolfactories;

namespace milador.evvodor.controls.custom
{
    /// <summary>
    /// Interaction logic for SimpleImageDisplayControl.xaml
    /// </summary>
    public partial class SimpleImageDisplayControl : UserControl
    {
        public SimpleImageDisplayControl()
        {
            InitializeComponent();
        }

    }
}
