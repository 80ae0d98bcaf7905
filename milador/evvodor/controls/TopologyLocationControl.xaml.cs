/*
 * Inline editor for a location name, working on the LocationViewModel in the TextBox's
 * DataContext. Return and lost focus commit the typed text through CommitNameChange. Escape puts
 * the model's LocationName back into the box and calls LockLocationName. The box takes keyboard
 * focus when it becomes visible, so typing can start without an extra click.
 */
using milador.evvodor.controls.connection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

// ReSharper disable once CheckNamespace

namespace milador.evvodor.controls
{
    public partial class TopologyLocationControl : UserControl
    {
        public TopologyLocationControl()
        {
            InitializeComponent();
        }

        #region event handling
        private void OnLocationKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                // commitEdit checks the sender itself, so senders that are not TextBoxes are
                // ignored.
                commitEdit(sender);
            }
            else
            if (e.Key == Key.Escape)
            {
                if (!(sender is TextBox box))
                {
                    return;
                }
                cancelEdit(box);
            }
        }

        private void Location_OnLostFocus(object sender, RoutedEventArgs e)
        {
            // also a click onto another item was detected in NavTree
            commitEdit(sender);
        }

        /// <summary>
        /// The text is restored before locking, so the discarded edit does not stay in the box.
        /// </summary>
        private static void cancelEdit(TextBox box)
        {
            var item = box.DataContext as LocationViewModel;
            if (item == null) return;
            box.Text = item.LocationName;
            item.LockLocationName();
        }

        private void Location_OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (!(sender is TextBox box))
            {
                return;
            }
            // The event also fires when the box is hidden; focus is only taken when Visibility is
            // Visible.
            if (box.Visibility != Visibility.Visible) return;
            // set input focus directly for easy editing
            box.Focus();
        }
        #endregion event handling

        private void commitEdit(object sender)
        {
            if (!(sender is TextBox box))
            {
                return;
            }
            // A box without a LocationViewModel context leaves every name unchanged.
            var item = box.DataContext as LocationViewModel;
            if (item == null) return;
            item.CommitNameChange(box.Text);
        }
    }
}
