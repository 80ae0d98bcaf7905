/*
 * Tracks the validation errors raised inside this WPF user control and turns the view model's
 * EnableButton on only while none remain, by counting Added and Removed validation events.
 */
using System.Windows.Controls;
using System.Windows;
using milador.evvodor.controls.model;
using System.Windows.Controls.Primitives;

namespace milador.evvodor.controls.view
{
    /// <summary>
    /// Interaction logic for MeasurementIntervalControl.xaml
    /// </summary>
    public partial class MeasurementIntervalControl : UserControl
    {
        #region Constructor
        public MeasurementIntervalControl()
        {
            InitializeComponent();
        }
        #endregion Constructor

        #region PrivateMembers
        /// <summary>
        /// Net count of validation errors still active; it starts at zero, so zero means the button
        /// may be enabled.
        /// </summary>
        private int _errorCount;
        #endregion PrivateMembers

        /// <summary>
        /// Added raises the count and Removed lowers it, so two Added and then one Removed leave 1
        /// and EnableButton false. DataContext must be a MeasurementIntervalControlModel, or the
        /// as-cast gives null and the assignment throws.
        /// </summary>
        private void itemsControl_Error(object sender, ValidationErrorEventArgs e)
        {
            if (e.Action == ValidationErrorEventAction.Added)
                _errorCount++;
            else
                _errorCount--;

            (this.DataContext as MeasurementIntervalControlModel).ViewModel.EnableButton = _errorCount == 0;
        }
    }
}
