/*
 * Lets DataGrid columns, which are outside the visual tree, share the grid's DataContext.
 * DataGridColumn becomes an owner of DataContext, and every change on a DataGrid is copied to each
 * of its current columns. This happens only once the class is first accessed.
 */
using System.Windows;
using System.Windows.Controls;

namespace milador.evvodor.controls
{
    public class DataGridContextHelper
    {
        static DataGridContextHelper()
        {
            FrameworkElement.DataContextProperty.AddOwner(typeof(DataGridColumn));
            FrameworkElement.DataContextProperty.OverrideMetadata(typeof(DataGrid),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits, OnDataContextChanged));
        }

        public static void OnDataContextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            DataGrid grid = d as DataGrid;
            if (grid != null)
            {
                foreach (DataGridColumn col in grid.Columns)
                {
                    col.SetValue(FrameworkElement.DataContextProperty, e.NewValue);
                }
            }
        }
    }
}
