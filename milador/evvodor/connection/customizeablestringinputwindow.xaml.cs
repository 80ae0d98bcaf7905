/*
 * Window whose constructor makes the application's main window its owner, then loads the
 * components defined in its markup.
 */
using System.Windows.Controls;

namespace milador.evvodor.connection
{
    /// <summary>
    /// Interaction logic for CustomizeableStringInputWindow.xaml
    /// </summary>
    public partial class CustomizeableStringInputWindow
    {
        public CustomizeableStringInputWindow()
        {
            Owner = System.Windows.Application.Current.MainWindow;
            InitializeComponent();
        }
    }
}
