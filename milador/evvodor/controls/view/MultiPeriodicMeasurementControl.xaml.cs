/*
 * When OnLoaded runs, this WPF control's code-behind sets IsChecked on its
 * MultiPeriodicMeasurementModel data context.
 */
using milador.evvodor.controls.model;
using System.Windows;
using System.Windows.Controls;

namespace milador.evvodor.controls.view
{
    /// <summary>
    /// Interaction logic for MultiPeriodicMeasurementControl.xaml
    /// </summary>
    public partial class MultiPeriodicMeasurementControl : UserControl
    {
        public MultiPeriodicMeasurementControl()
        {
            InitializeComponent();
        }

        void OnLoaded(object sender, RoutedEventArgs e)
        {
            // A null DataContext, or one of another type, gives null here and is left untouched.
            var model = this.DataContext as MultiPeriodicMeasurementModel;
            if (model != null) { model.IsChecked = true; }
        }
    }
}
