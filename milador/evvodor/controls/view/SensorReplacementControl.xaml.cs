/*
 * Code-behind that does nothing beyond loading the sensor replacement control's XAML content in
 * its constructor.
 */
using System.Windows.Controls;

namespace milador.evvodor.controls.view
{
    /// <summary>
    /// Interaction logic for SensorReplacement.xaml
    /// </summary>
    public partial class SensorReplacementControl : UserControl
    {
        public SensorReplacementControl()
        {
            InitializeComponent();
        }
    }
}
