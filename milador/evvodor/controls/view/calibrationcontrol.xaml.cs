using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace milador.evvodor.controls.view {
	/// <summary>
	/// Interaction logic for CalibrationControl.xaml
	/// </summary>
	public partial class CalibrationControl : UserControl {
		/// <summary>
		/// constructor of CalibrationControl
		/// </summary>
		public CalibrationControl() {
			this.InitializeComponent();
		}

		/// <summary>
		/// Gives the text box keyboard focus once it loads, so typing goes straight in. The cast
		/// relies on the XAML wiring this only to a TextBox.
		/// </summary>
		private void TextBox_Loaded( object sender, RoutedEventArgs e ) {
			Keyboard.Focus( ( IInputElement ) sender );
		}
	}
}
