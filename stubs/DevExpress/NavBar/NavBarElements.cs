// Part of a stand-in for the DevExpress WPF controls (not the real library): only the types and
// members the NorveRix application uses, built on plain WPF.
using System.Collections;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Markup;
using DevExpress.Xpf.Core;

namespace DevExpress.Xpf.NavBar
{
    /// <summary>
    /// One entry of a group. When the control builds its items from data, DataContext holds the
    /// data object (for example a NavBarItemModel) and Content the text shown.
    /// </summary>
    public class NavBarItem : DXFrameworkContentElement
    {
        public static readonly DependencyProperty ContentProperty =
            DependencyProperty.Register("Content", typeof(object), typeof(NavBarItem));

        public static readonly DependencyProperty IsSelectedProperty =
            DependencyProperty.Register("IsSelected", typeof(bool), typeof(NavBarItem));

        public object Content
        {
            get { return GetValue(ContentProperty); }
            set { SetValue(ContentProperty, value); }
        }

        /// <summary>Set by the NavBarControl; the default template shows the selected item in bold.</summary>
        public bool IsSelected
        {
            get { return (bool)GetValue(IsSelectedProperty); }
            internal set { SetValue(IsSelectedProperty, value); }
        }
    }

    /// <summary>A titled group of items. Items may be declared in XAML or built by the control.</summary>
    [ContentProperty("Items")]
    public class NavBarGroup : DXFrameworkContentElement
    {
        public static readonly DependencyProperty HeaderProperty =
            DependencyProperty.Register("Header", typeof(object), typeof(NavBarGroup));

        public NavBarGroup()
        {
            Items = new ObservableCollection<NavBarItem>();
            Items.CollectionChanged += (s, e) => NavBarControl.SyncLogicalChildren(e, AddLogicalChild, RemoveLogicalChild);
        }

        public object Header
        {
            get { return GetValue(HeaderProperty); }
            set { SetValue(HeaderProperty, value); }
        }

        public ObservableCollection<NavBarItem> Items { get; private set; }

        protected override IEnumerator LogicalChildren
        {
            get { return Items.GetEnumerator(); }
        }
    }

    /// <summary>Arguments of NavBarViewBase.ItemSelecting. Setting Cancel keeps the current selection.</summary>
    public class NavBarItemSelectingEventArgs : CancelEventArgs
    {
    }

    public delegate void NavBarItemSelectingEventHandler(object sender, NavBarItemSelectingEventArgs e);

    /// <summary>
    /// The view of a NavBarControl: it reports clicks and selection changes of items. The
    /// NavBarControl calls RaiseItemSelecting and RaiseClick when an item button is pressed.
    /// </summary>
    public abstract class NavBarViewBase : DependencyObject
    {
        /// <summary>Raised before the selection moves to a clicked item; the sender is the view.</summary>
        public event NavBarItemSelectingEventHandler ItemSelecting;

        /// <summary>Raised for every item click; the args' Source is the clicked NavBarItem.</summary>
        public event RoutedEventHandler Click;

        /// <summary>Returns the item a Click event was raised for, or null.</summary>
        public NavBarItem GetNavBarItem(RoutedEventArgs e)
        {
            return e == null ? null : e.Source as NavBarItem;
        }

        /// <summary>Returns false when a handler cancelled the selection.</summary>
        internal bool RaiseItemSelecting()
        {
            var args = new NavBarItemSelectingEventArgs();
            ItemSelecting?.Invoke(this, args);
            return !args.Cancel;
        }

        internal void RaiseClick(NavBarItem item)
        {
            Click?.Invoke(this, new RoutedEventArgs(null, item));
        }
    }

    /// <summary>The view the application declares; it has the behaviour of NavBarViewBase.</summary>
    public class ExplorerBarView : NavBarViewBase
    {
    }
}
