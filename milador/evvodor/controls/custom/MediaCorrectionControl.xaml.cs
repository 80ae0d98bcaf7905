/*
 * Code-behind for the media correction view. The constructor only loads its XAML through
 * InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using milador.evvodor.core;

namespace milador.evvodor.controls.custom
{
    /// <summary>
    /// Interaction logic for MediaCorrectionControl.xaml
    /// </summary>
    public partial class MediaCorrectionControl : UserControl
    {
        public MediaCorrectionControl()
        {
            this.InitializeComponent();
        }
    }
}
