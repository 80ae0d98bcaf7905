using System.Windows.Controls;

namespace milador.evvodor.controls.view {
	/// <summary>
	/// Interaction logic for AppNiveauControl.xaml
	/// </summary>
	public partial class AppNiveauControl : UserControl {
		/// <summary>
		/// constructor
		/// </summary>
		public AppNiveauControl() {
			// InitializeComponent loads the XAML; this screen's markup is only an empty Grid.
			this.InitializeComponent();
		}
	}
}
