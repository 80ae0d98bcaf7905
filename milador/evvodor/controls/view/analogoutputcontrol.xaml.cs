using System.Windows.Controls;

namespace milador.evvodor.controls.view {
	/// <summary>
	/// Interaction logic for AnalogOutputControl.xaml
	/// </summary>
	public partial class AnalogOutputControl : UserControl {
		/// <summary>
		/// constructor
		/// </summary>
		public AnalogOutputControl() {
			// InitializeComponent must run first; the named text boxes stay null until it does.
			this.InitializeComponent();
		}
	}
}
