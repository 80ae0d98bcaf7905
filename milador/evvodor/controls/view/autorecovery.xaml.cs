using System.Windows;
using System.Windows.Controls;

namespace milador.evvodor.controls.view {
	/// <summary>
	/// Interaction logic for autorecovery.xaml
	/// </summary>
	public partial class AutoRecoveryControl : UserControl {
		/// <summary>
		/// constructor
		/// </summary>
		public AutoRecoveryControl() {
			// InitializeComponent loads the XAML; this screen's markup is only an empty Grid.
			this.InitializeComponent();
		}
	}
}
