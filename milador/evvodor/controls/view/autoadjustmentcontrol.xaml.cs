using System.Windows;
using System.Windows.Controls;

namespace milador.evvodor.controls.view {
	/// <summary>
	/// Interaction logic for AutoAdjustmentControl.xaml
	/// </summary>
	public partial class AutoAdjustmentControl : UserControl {
		/// <summary>
		/// constructor
		/// </summary>
		public AutoAdjustmentControl() {
			// InitializeComponent loads the XAML; this screen's markup is only an empty Grid.
			this.InitializeComponent();
		}

	}
}
