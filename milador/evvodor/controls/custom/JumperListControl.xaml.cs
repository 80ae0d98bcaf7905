/*
 * Code-behind for the jumper list view. The constructor only calls InitializeComponent to load its
 * XAML.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace milador.evvodor.controls.custom
{
    /// <summary>
    /// Interaction logic for JumperListControl.xaml
    /// </summary>
    public partial class JumperListControl : UserControl
    {
        public JumperListControl()
        {
            this.InitializeComponent();
        }
    }
}
