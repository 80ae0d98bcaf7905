using System.Windows;
using System.Windows.Controls;

namespace milador.evvodor.controls.view {
	/// <summary>
	/// Interaction logic for CalibrationFinalizeControl.xaml
	/// </summary>
	public partial class CalibrationFinalizeControl : UserControl {
		/// <summary>
		/// constructor
		/// </summary>
		public CalibrationFinalizeControl() {
			// InitializeComponent loads the XAML; this screen's markup is only an empty Grid.
			this.InitializeComponent();
		}
	}
}
