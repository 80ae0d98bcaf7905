/*
 * Code-behind for a list of physical outputs: pressing an item's border can switch that item's
 * view model into type-change mode.
 */
using System.Windows;
using System.Windows.Controls;
using milador.evvodor.controls.model;

namespace milador.evvodor.controls.view
{
    /// <summary>
    /// Interaction logic for PhysOutputListControl.xaml
    /// </summary>
    public partial class PhysOutputListControl
    {
        public PhysOutputListControl()
        {
            InitializeComponent();
        }

        void TextBlock_PreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            PhysOutputViewModel model = (sender as Border).DataContext as PhysOutputViewModel;
            // Only an item whose type is enabled enters type-change mode; pressing any other item
            // leaves its model unchanged.
            if (model.TypeIsEnabled == true)
            {
                model.TypeChangeActive = true;
            }
        }
    }
}
