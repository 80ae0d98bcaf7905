/*
 * Header control bound to ImageProvider.Instance; if creating the provider throws, DataContext
 * stays unset and the header inherits its parent's context instead.
 */
using System.Windows;
using System.Windows.Controls;

namespace milador.evvodor.logo
{
    /// <summary>
    /// Interaction logic for LogoHeader.xaml
    /// </summary>
    public partial class LogoHeader : UserControl
    {
        public LogoHeader()
        {
            try
            {
                this.DataContext = ImageProvider.Instance;
            }
            catch
            {
            }
            InitializeComponent();
        }
    }
}
