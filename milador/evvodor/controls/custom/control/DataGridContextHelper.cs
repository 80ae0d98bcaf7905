/*
 * DataGrid columns are not in the element tree and so do not inherit DataContext; whenever a
 * DataGrid's DataContext changes, the new value is copied onto each of its columns. The metadata
 * override happens in the static constructor, so it applies only after this class is first used.
 */
using System.Windows;
using System.Windows.Controls;
namespace milador.evvodor.controls.custom.control {
    public class DataGridContextHelper {
        static DataGridContextHelper() {
            DependencyProperty dp1 = FrameworkElement.DataContextProperty.AddOwner(typeof(DataGridColumn));
            FrameworkElement.DataContextProperty.OverrideMetadata(typeof(DataGrid),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits, OnDataContextChanged));
        }

        /// <summary>
        /// Only columns present at the moment of the change receive the value; columns added later
        /// wait for the next DataContext change.
        /// </summary>
        public static void OnDataContextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            DataGrid dataGrid = d as DataGrid;
            if (dataGrid != null) {
                foreach (DataGridColumn column in dataGrid.Columns) {
                    column.SetValue(FrameworkElement.DataContextProperty, e.NewValue);
                }
            }
        }
    }
}
