using System.Windows.Controls;

namespace milador.evvodor.controls.view {
	/// <summary>
	/// Interaction logic for AppFlowRateControl.xaml
	/// </summary>
	public partial class AppFlowRateControl : UserControl {
		/// <summary>
		/// constructor
		/// </summary>
		public AppFlowRateControl() {
			// InitializeComponent loads the XAML; this screen's markup is only an empty Grid.
			this.InitializeComponent();
		}
	}
}
