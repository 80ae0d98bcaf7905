using System.Windows.Controls;
using milador.evvodor.controls.model;

// ReSharper disable once CheckNamespace

namespace milador.evvodor.controls
{
    public partial class DeviceProblemControl : UserControl
    {
        /// <summary>
        /// Binds to the shared view-model instance, so every instance shows the same problems.
        /// </summary>
        public DeviceProblemControl()
        {
            // connect view wth view-model 
            DataContext = DeviceProblemControlViewModel.Instance;
            // render
            InitializeComponent();
        }
    }
}
