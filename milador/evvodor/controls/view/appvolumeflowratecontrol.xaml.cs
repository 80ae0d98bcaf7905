using System.Windows;
using System.Windows.Controls;

namespace milador.evvodor.controls.view {
	/// <summary>
	/// Interaction logic for AppVolumeFlowRateControl.xaml
	/// </summary>
	public partial class AppVolumeFlowRateControl : UserControl {
		/// <summary>
		/// constructor
		/// </summary>
		public AppVolumeFlowRateControl() {
			// InitializeComponent loads the XAML; this screen's markup is only an empty Grid.
			this.InitializeComponent();
		}
	}
}
