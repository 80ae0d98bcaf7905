/*
 * Location summary view bound to LocationSummaryModel. When its data grids initialize, column
 * headers marked with "#CAW:" are replaced by CultureAwareString objects built from the rest of
 * the text, and both grids share this logic.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using milador.evvodor.controls.model;
using milador.evvodor.viewTypes;

namespace milador.evvodor.controls
{
    /// <summary>
    ///     Interaction logic for Location.xaml
    /// </summary>
    public partial class Location : UserControl
    {
        #region construction

        public Location()
        {
            // connect view wth view-model 
            InitializeComponent();
            DataContext = LocationSummaryModel.Instance;
        }
        #endregion

        private void DataGrid_Initialized_Probes(object sender, EventArgs e)
        {
            if (sender == null || !(sender is DataGrid dataGrid)) return;
            foreach (var c in dataGrid.Columns)
            {
                if (!(c.Header is string h)) continue;
                if (string.IsNullOrEmpty(h)) continue;
                if (h.StartsWith("#CAW:"))
                {
                    // Substring(5) drops the five-character marker, so "#CAW:Name" becomes
                    // CultureAwareString("Name"); headers without the marker and headers that are
                    // not strings stay as they are.
                    c.Header = new CultureAwareString(h.Substring(5));
                }

            }
        }

        private void DataGrid_Initialized_Devices(object sender, EventArgs e)
        {
            DataGrid_Initialized_Probes(sender, e);
        }

    }
}
