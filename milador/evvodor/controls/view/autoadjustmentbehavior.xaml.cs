using System.Windows;
using System.Windows.Controls;

namespace milador.evvodor.controls.view {
	/// <summary>
	/// Interaction logic for autoadjustmentbehavior.xaml
	/// </summary>
	public partial class AutoAdjustmentBehaviorControl : UserControl {
		/// <summary>
		/// constructor
		/// </summary>
		public AutoAdjustmentBehaviorControl() {
			// InitializeComponent loads the XAML; this screen's markup is only an empty Grid.
			InitializeComponent();
		}
	}
}
