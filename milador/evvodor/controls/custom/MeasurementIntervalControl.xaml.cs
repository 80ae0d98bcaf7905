/*
 * Code-behind that enables a view-model button only while the item list has no validation errors.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace milador.evvodor.controls.custom {
    /// <summary>
    /// Interaction logic for MeasurementIntervalControl.xaml
    /// </summary>
    public partial class MeasurementIntervalControl : UserControl {
        private int _errorCount = 0;

        public MeasurementIntervalControl() {
            InitializeComponent();
        }

        /// <summary>
        /// Keeps a running count of validation errors bubbled from the items control. Added
        /// increments the count and any other action decrements it. For example, two errors added
        /// and one removed leaves 1, so EnableButton stays false until the count is back at 0. A
        /// DataContext that is not a MeasurementIntervalControlModel makes the as-cast null and
        /// throws.
        /// </summary>
        private void itemsControl_Error(object sender, ValidationErrorEventArgs e) {
            if (e.Action == ValidationErrorEventAction.Added) {
                _errorCount++;
            }
            else {
                _errorCount--;
            }
            (this.DataContext as milador.evvodor.controls.custom.model.MeasurementIntervalControlModel).ViewModel.EnableButton = _errorCount == 0;
        }
    }
}
