using System.Windows.Controls;

namespace milador.evvodor.controls.view {
	/// <summary>
	/// Interaction logic for AppFilterMonitoringControl.xaml
	/// </summary>
	public partial class AppFilterMonitoringControl : UserControl {
		/// <summary>
		/// constructor
		/// </summary>
		public AppFilterMonitoringControl() {
			// InitializeComponent loads the XAML; this screen's markup is only an empty Grid.
			this.InitializeComponent();
		}
	}
}
