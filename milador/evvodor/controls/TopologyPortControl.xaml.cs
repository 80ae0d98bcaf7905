/*
 * Code-behind that only loads this control's XAML.
 */
using System.Windows.Controls;

// ReSharper disable once CheckNamespace

namespace milador.evvodor.controls
{
    public partial class TopologyPortControl : UserControl
    {
        public TopologyPortControl()
        {
            InitializeComponent();
        }
    }
}
