/*
 * Topology tree view bound to the shared ComputerTopologyViewModel instance; double-clicking a
 * selected node whose header is a PortViewModel starts a scan on that port.
 */
using System.Windows.Controls;
using System.Windows.Input;
using milador.evvodor.controls.connection;
using QuaviTra.CommProt;

// ReSharper disable once CheckNamespace

namespace milador.evvodor.controls
{
    public partial class ComputerTopologyControl : UserControl
    {
        public ComputerTopologyControl()
        {
            DataContext = ComputerTopologyViewModel.Instance;
            InitializeComponent();

        }

        private void OnItemMouseDoubleClick(object sender, MouseButtonEventArgs args)
        {
            if (!(sender is TreeViewItem item))
            {
                return;
            }
            // TreeViewItems that are not selected are skipped, so only the selected node's header
            // is acted on.
            if (!item.IsSelected)
            {
                return;
            }

            if (item.Header is PortViewModel)
            {
                var port = item.Header as PortViewModel;
                // DoScan takes a sender and event args, so null is passed for both.
                port.DoScan(null, null);
            }
        }
    }
}
