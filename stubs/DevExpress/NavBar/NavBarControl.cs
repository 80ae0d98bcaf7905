// Part of a stand-in for the DevExpress WPF controls (not the real library): only the types and
// members the NorveRix application uses, built on plain WPF.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;

namespace DevExpress.Xpf.NavBar
{
    /// <summary>
    /// A navigation list: group headers with item buttons below them (template in
    /// Themes/Generic.xaml). Groups are either declared in XAML or built from ItemsSource: every
    /// data object becomes a NavBarItem (DataContext = the object, Content = DisplayMemberPath of
    /// it), and items whose GroupMemberPath values print the same go into one NavBarGroup whose
    /// Header is that value. A click on an item raises View.ItemSelecting (which may cancel the
    /// selection change) and then View.Click.
    /// </summary>
    [ContentProperty("Groups")]
    public class NavBarControl : Control
    {
        /// <summary>Sent by the item buttons of the template, with the NavBarItem as parameter.</summary>
        public static readonly RoutedCommand ItemClickCommand = new RoutedCommand("ItemClick", typeof(NavBarControl));

        public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register(
            "ItemsSource", typeof(IEnumerable), typeof(NavBarControl),
            new FrameworkPropertyMetadata(null, (d, e) => ((NavBarControl)d).OnItemsSourceChanged(e.OldValue, e.NewValue)));

        public static readonly DependencyProperty GroupMemberPathProperty = DependencyProperty.Register(
            "GroupMemberPath", typeof(string), typeof(NavBarControl),
            new FrameworkPropertyMetadata(null, (d, e) => ((NavBarControl)d).BuildGroups()));

        public static readonly DependencyProperty DisplayMemberPathProperty = DependencyProperty.Register(
            "DisplayMemberPath", typeof(string), typeof(NavBarControl),
            new FrameworkPropertyMetadata(null, (d, e) => ((NavBarControl)d).BuildGroups()));

        private NavBarItem _selectedItem;
        private bool _groupsBuilt;

        static NavBarControl()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(NavBarControl), new FrameworkPropertyMetadata(typeof(NavBarControl)));
        }

        public NavBarControl()
        {
            Groups = new ObservableCollection<NavBarGroup>();
            Groups.CollectionChanged += (s, e) => SyncLogicalChildren(e, AddLogicalChild, RemoveLogicalChild);
            View = new ExplorerBarView();
            CommandBindings.Add(new CommandBinding(ItemClickCommand,
                (s, e) => OnItemClick(e.Parameter as NavBarItem),
                (s, e) => e.CanExecute = true));
        }

        public ObservableCollection<NavBarGroup> Groups { get; private set; }

        /// <summary>Never null: an ExplorerBarView unless XAML sets another view.</summary>
        public NavBarViewBase View { get; set; }

        public IEnumerable ItemsSource
        {
            get { return (IEnumerable)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        public string GroupMemberPath
        {
            get { return (string)GetValue(GroupMemberPathProperty); }
            set { SetValue(GroupMemberPathProperty, value); }
        }

        public string DisplayMemberPath
        {
            get { return (string)GetValue(DisplayMemberPathProperty); }
            set { SetValue(DisplayMemberPathProperty, value); }
        }

        /// <summary>The highlighted item; changed by clicks unless ItemSelecting cancels.</summary>
        public NavBarItem SelectedItem
        {
            get { return _selectedItem; }
            set
            {
                if (_selectedItem != null) { _selectedItem.IsSelected = false; }
                _selectedItem = value;
                if (_selectedItem != null) { _selectedItem.IsSelected = true; }
            }
        }

        protected override IEnumerator LogicalChildren
        {
            get { return Groups.GetEnumerator(); }
        }

        private void OnItemClick(NavBarItem item)
        {
            if (item == null) { return; }
            if (item != SelectedItem && View.RaiseItemSelecting())
            {
                SelectedItem = item;
            }
            View.RaiseClick(item);
        }

        private void OnItemsSourceChanged(object oldValue, object newValue)
        {
            if (oldValue is INotifyCollectionChanged oldIncc) { oldIncc.CollectionChanged -= OnSourceCollectionChanged; }
            else if (oldValue is IBindingList oldIbl) { oldIbl.ListChanged -= OnSourceListChanged; }
            if (newValue is INotifyCollectionChanged newIncc) { newIncc.CollectionChanged += OnSourceCollectionChanged; }
            else if (newValue is IBindingList newIbl) { newIbl.ListChanged += OnSourceListChanged; }
            BuildGroups();
        }

        private void OnSourceCollectionChanged(object sender, NotifyCollectionChangedEventArgs e) { BuildGroups(); }

        private void OnSourceListChanged(object sender, ListChangedEventArgs e) { BuildGroups(); }

        /// <summary>Rebuilds all groups from ItemsSource; the selection is cleared.</summary>
        private void BuildGroups()
        {
            if (ItemsSource == null && !_groupsBuilt)
            {
                return; // groups declared in XAML are left alone until data arrives
            }
            SelectedItem = null;
            while (Groups.Count > 0) { Groups.RemoveAt(Groups.Count - 1); } // Clear() would not report the removed groups
            _groupsBuilt = true;
            if (ItemsSource == null) { return; }
            var byKey = new Dictionary<string, NavBarGroup>();
            foreach (object data in ItemsSource)
            {
                object key = ReadPath(data, GroupMemberPath);
                string keyText = key == null ? string.Empty : key.ToString();
                NavBarGroup group;
                if (!byKey.TryGetValue(keyText, out group))
                {
                    group = new NavBarGroup { Header = key };
                    byKey.Add(keyText, group);
                    Groups.Add(group);
                }
                var item = new NavBarItem { DataContext = data };
                if (string.IsNullOrEmpty(DisplayMemberPath))
                {
                    item.Content = data;
                }
                else
                {
                    BindingOperations.SetBinding(item, NavBarItem.ContentProperty, new Binding(DisplayMemberPath) { Source = data });
                }
                group.Items.Add(item);
            }
        }

        /// <summary>Follows a dotted property path; an empty path yields null (one group).</summary>
        private static object ReadPath(object data, string path)
        {
            if (string.IsNullOrEmpty(path)) { return null; }
            foreach (string name in path.Split('.'))
            {
                if (data == null) { return null; }
                PropertyDescriptor pd = TypeDescriptor.GetProperties(data)[name];
                data = pd == null ? null : pd.GetValue(data);
            }
            return data;
        }

        internal static void SyncLogicalChildren(NotifyCollectionChangedEventArgs e, Action<object> add, Action<object> remove)
        {
            if (e.OldItems != null) { foreach (object o in e.OldItems) { remove(o); } }
            if (e.NewItems != null) { foreach (object o in e.NewItems) { add(o); } }
        }
    }
}
