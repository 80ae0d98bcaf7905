// ReSharper disable once RedundantUsingDirective
using System.Windows.Controls;
using milador.evvodor.controls.model;

namespace milador.evvodor.controls
{
    /// <summary>
    /// Interaction logic for LanguageSwitcher.xaml
    /// </summary>
    public partial class LanguageSwitcher : UserControl
    {
        public LanguageSwitcher()
        {
            // Unlike most controls here, DataContext is set after InitializeComponent, so bindings
            // first resolve against the parent's context.
            InitializeComponent();
            DataContext = LanguageSwitcherModel.Instance;
        }
    }
}
