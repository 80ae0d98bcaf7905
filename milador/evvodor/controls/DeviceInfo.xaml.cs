using System.Windows.Controls;
using milador.evvodor.controls.model;

// ReSharper disable once CheckNamespace

namespace milador.evvodor.controls
{
    public partial class DeviceInfo : UserControl
    {
        /// <summary>
        /// Binds to the shared DeviceInfoViewModel instance, so every DeviceInfo shows the same
        /// data.
        /// </summary>
        public DeviceInfo()
        {
            // connect view wth view-model 
            DataContext = DeviceInfoViewModel.Instance;
            // render
            InitializeComponent();
        }
    }
}
