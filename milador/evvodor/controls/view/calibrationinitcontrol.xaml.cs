using System.Windows;
using System.Windows.Controls;

namespace milador.evvodor.controls.view {
	/// <summary>
	/// Interaction logic for CalibrationInitControl.xaml
	/// </summary>
	public partial class CalibrationInitControl : UserControl {
		/// <summary>
		/// constructor
		/// </summary>
		public CalibrationInitControl() {
			// InitializeComponent loads the XAML; this screen's markup is only an empty Grid.
			this.InitializeComponent();
		}
	}
}
