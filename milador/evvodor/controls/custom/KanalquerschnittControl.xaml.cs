/*
 * Code-behind whose constructor only loads the XAML markup through InitializeComponent and adds
 * nothing else.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace milador.evvodor.controls.custom
{
    /// <summary>
    /// Interaction logic for KanalquerschnittControl.xaml
    /// </summary>
    public partial class KanalquerschnittControl : UserControl
    {
        public KanalquerschnittControl()
        {
            this.InitializeComponent();
        }
    }
}
