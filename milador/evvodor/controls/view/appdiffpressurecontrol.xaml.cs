using System.Windows.Controls;

namespace milador.evvodor.controls.view {
	/// <summary>
	/// Interaction logic for AppDiffPressureControl.xaml
	/// </summary>
	public partial class AppDiffPressureControl : UserControl {
		/// <summary>
		/// constructor
		/// </summary>
		public AppDiffPressureControl() {
			// InitializeComponent loads the XAML; this screen's markup is only an empty Grid.
			this.InitializeComponent();
		}
	}
}
