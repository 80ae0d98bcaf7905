using System.Windows;
using System.Windows.Controls;

namespace milador.evvodor.controls.view {
	/// <summary>
	/// Interaction logic for airpressure.xaml
	/// </summary>
	public partial class AirPressureControl : UserControl {
		/// <summary>
		/// constructor of AirPressureControl (diagnostic page - AirPressure)
		/// </summary>
		public AirPressureControl() {
			// InitializeComponent loads the XAML layout. This screen's markup holds only an empty
			// Grid.
			InitializeComponent();
		}
	}
}
