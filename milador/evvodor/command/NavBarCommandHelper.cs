/*
 * Attached property that forwards item clicks on a DevExpress NavBarControl to an ICommand set
 * from XAML. When the property changes on a NavBarControl, a Click handler is added to its View.
 * This happens at once if the control is already loaded; otherwise it waits for the first Loaded
 * event. The handler finds the clicked item with GetNavBarItem and, if CanExecute allows, executes
 * the command with that item as the parameter.
 */
using System.Windows;
using System.Windows.Input;
using DevExpress.Xpf.NavBar;

namespace milador.evvodor.command
{
    public class NavBarCommandHelper
    {
        // interface to be used in behavior (-> XAML)
        public static readonly DependencyProperty ItemClickedCommandProperty =
            DependencyProperty.RegisterAttached("ItemClickedCommand",
                typeof(ICommand), typeof(NavBarCommandHelper),
                new UIPropertyMetadata(null, OnItemClickedCommandChanged));

        public static ICommand GetItemClickedCommand(DependencyObject target)
        {
            return (ICommand)target.GetValue(ItemClickedCommandProperty);
        }

        public static void SetItemClickedCommand(DependencyObject target, ICommand value)
        {
            target.SetValue(ItemClickedCommandProperty, value);
        }

        private static void OnItemClickedCommandChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            OnItemClickedCommandChanged(o, (ICommand)e.OldValue, (ICommand)e.NewValue);
        }

        /// <summary>
        /// The click handlers capture newValue, so each handler keeps calling the command that was
        /// set when it was added.
        /// </summary>
        private static void OnItemClickedCommandChanged(DependencyObject o, ICommand oldValue, ICommand newValue)
        {
            // gets called BEFORE XAML is finished (?) so I do provide a Click-delegate danger:lambda ahead
            if (o is NavBarControl navBar)
            {
                if (!navBar.IsLoaded)
                {
                    // Declared as null first so the lambda can refer to itself and unsubscribe
                    // after the first Loaded, adding the Click handler only once.
                    RoutedEventHandler onLoaded = null;
                    onLoaded = (s, e) =>
                    {
                        navBar.Loaded -= onLoaded;
                        navBar.View.Click += (sender, args) =>
                        {
                            var c = navBar.View.GetNavBarItem(args);
                            // Clicks that hit no item give null and are ignored; the item is the
                            // parameter for both CanExecute and Execute.
                            if (c != null && newValue != null && newValue.CanExecute(c))
                            {
                                newValue.Execute(c);
                            }
                        };
                    };
                    navBar.Loaded += onLoaded;
                }
                else
                {
                    navBar.View.Click += (sender, args) =>
                    {
                        var c = navBar.View.GetNavBarItem(args);
                        if (c != null && newValue != null && newValue.CanExecute(c))
                        {
                            newValue.Execute(c);
                        }
                    };
                }
            }
        }
    }
}
