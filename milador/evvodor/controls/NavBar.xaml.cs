using System.Windows.Controls;
using milador.evvodor.controls.model;
using milador.evvodor.connection;
using DevExpress.Xpf.NavBar;

namespace milador.evvodor.controls
{
    public partial class NavBar : UserControl
    {
        public NavBar()
        {
            // render
            InitializeComponent();
            // connect view wth view-model 
            DataContext = EENavBarModel.Instance;

        }

        // do not allow change of navbar item -> do not publish content
        private void ExplorerBarView_ItemSelecting(object sender, NavBarItemSelectingEventArgs e)
        {
            // Cancelling keeps the current item and its content selected while the engine does not
            // allow switching views.
            if (! Engine.Instance.IsNavBarViewSwitchingPossible())
            {
                e.Cancel = true;
            }
        }
    }
}
