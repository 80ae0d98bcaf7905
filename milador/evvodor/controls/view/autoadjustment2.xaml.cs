using System.Windows;
using System.Windows.Controls;

namespace milador.evvodor.controls.view {
	/// <summary>
	/// Interaction logic for autoadjustment2.xaml
	/// </summary>
	public partial class AutoAdjustment2Control : UserControl {
		/// <summary>
		/// constructor
		/// </summary>
		public AutoAdjustment2Control() {
			// InitializeComponent loads the XAML; this screen's markup is only an empty Grid.
			this.InitializeComponent();
		}

	}
}
