/*
 * A WPF Grid whose rows, columns and child controls are built from three bindable model lists
 * rather than declared in markup. Setting RowSource, ColumnSource or EEContent runs
 * OnCustomPropertyChanged, which raises PropertyChanged, rebuilds the matching part of the grid
 * and subscribes to the new list's change events. After that, additions to a subscribed list
 * append one row, column or child. Content removals go through ItemRemoving, while row and column
 * removals, moves and edits leave the grid unchanged. Each child control comes from its model's
 * own factory and is placed by the model's row, column and span values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using milador.core;
using milador.evvodor.controls.custom.model;
using System.ComponentModel;
using System.Collections.ObjectModel;
using milador.evvodor.loaddata.customcontrolfactories;
using System.Windows.Threading;
using System.Xml.Serialization;
using milador.evvodor.core;
using MessageBox = milador.evvodor.core.MessageBox;

namespace milador.evvodor.controls.custom.control
{
    public class CustomGrid : Grid 
    {       
        /// <summary>
        /// Raised from OnCustomPropertyChanged for each of the three source properties, carrying
        /// the property name with its old and new values; the backing field is excluded from
        /// serialization.
        /// </summary>
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// RowSource, ColumnSource and EEContent share OnCustomPropertyChanged as their change
        /// callback and have a null default, so each instance receives its lists in the
        /// constructor.
        /// </summary>
        public static readonly DependencyProperty RowSourceProperty;
        public static readonly DependencyProperty ColumnSourceProperty;
        public static readonly DependencyProperty EEContentProperty;
        /// <summary>
        /// Shares FrameworkElement's width with no change callback here, so setting it raises no
        /// PropertyChanged and rebuilds nothing.
        /// </summary>
        public static readonly DependencyProperty WidthProperty;       
        
        /// <summary>
        /// Registers the three list properties, adds this type as an owner of FrameworkElement's
        /// width, and keys the default style to CustomGrid so that a style targeting this type is
        /// picked up.
        /// </summary>
        static CustomGrid()
        {
            RowSourceProperty = DependencyProperty.Register("RowSource",
                    typeof(TorvivanBindingList<EERowDefinition>), typeof(CustomGrid),
                    new FrameworkPropertyMetadata(new PropertyChangedCallback(OnCustomPropertyChanged)));
            ColumnSourceProperty = DependencyProperty.Register("ColumnSource",
                    typeof(TorvivanBindingList<EEColumnDefinition>), typeof(CustomGrid),
                    new FrameworkPropertyMetadata(new PropertyChangedCallback(OnCustomPropertyChanged)));
            EEContentProperty = DependencyProperty.Register("EEContent",
                    typeof(TorvivanBindingList<ACustomControlModel>), typeof(CustomGrid),
                    new FrameworkPropertyMetadata(new PropertyChangedCallback(OnCustomPropertyChanged)));
            WidthProperty = FrameworkElement.WidthProperty.AddOwner(typeof(CustomGrid));
            DefaultStyleKeyProperty.OverrideMetadata(typeof(CustomGrid), new FrameworkPropertyMetadata(typeof(CustomGrid)));
        }

        /// <summary>
        /// Each instance gets its own lists, because a list given as a metadata default would be
        /// shared by every instance. Each list fires OnCustomPropertyChanged while it is still
        /// empty. The single default row and column are therefore added after the subscription and
        /// reach the grid through the ItemAdded handlers, leaving one row and one column.
        /// </summary>
        public CustomGrid() {
            RowSource = new TorvivanBindingList<EERowDefinition>();
            this.RowSource.Add(new EERowDefinition());
            ColumnSource = new TorvivanBindingList<EEColumnDefinition>();
            this.ColumnSource.Add(new EEColumnDefinition());
        }

        public TorvivanBindingList<EERowDefinition> RowSource {
            get { return (TorvivanBindingList<EERowDefinition>)GetValue(RowSourceProperty); }
            set { SetValue(RowSourceProperty, value); }
        }

        /// <summary>
        /// Rebuilds RowDefinitions from the new list and moves the ListChanged subscription from
        /// the old list to the new one. Height strings map as follows: null keeps WPF's default row
        /// height, "Auto" or "" gives Auto, "*" gives one star, and anything else is parsed as
        /// whole pixels, so "40" gives 40. A value such as "2*" or "12.5" makes int.Parse throw.
        /// The catch then reports it, and the rows built so far stay while the new list is left
        /// unsubscribed.
        /// </summary>
        private void rowSourceChanged(TorvivanBindingList<EERowDefinition> oldSource, TorvivanBindingList<EERowDefinition> newSource) {
            try {
                this.RowDefinitions.Clear();
                // Unhooking the old list stops its later additions from adding rows to this grid.
                if (oldSource != null)
                    oldSource.ListChanged -= rowSourceChanged;
                if (newSource != null) {
                    newSource.ToList().ForEach(eerd => {
                        RowDefinition rowDefinition = new RowDefinition();
                        if (eerd.Height != null) {
                            if (eerd.Height.Equals("Auto") || eerd.Height.Equals(string.Empty))
                                rowDefinition.Height = GridLength.Auto;
                            else if (eerd.Height.Equals("*"))
                                rowDefinition.Height = new GridLength(1, GridUnitType.Star);
                            else
                                rowDefinition.Height = new GridLength(int.Parse(eerd.Height));
                        }
                        this.RowDefinitions.Add(rowDefinition);
                    });
                    newSource.ListChanged += rowSourceChanged;
                }
            }
            catch (Exception exc) {
                this.showException(exc);
            }            
        }

        /// <summary>
        /// Walks the InnerException chain recursively, so the innermost exception is reported
        /// first. Each level makes two MessageBox calls: the type name joined directly to the
        /// message, then the stack trace. A null exception ends the recursion.
        /// </summary>
        private void showException(Exception exc) {
            if (exc != null) {
                showException(exc.InnerException);
                MessageBox.Show(exc.GetType() + exc.Message);
                MessageBox.Show(exc.StackTrace);
            }
        }

        /// <summary>
        /// Handles incremental edits of the subscribed row list, and only ItemAdded has an effect.
        /// The added model is read from RowSource at NewIndex and its row is appended at the end of
        /// RowDefinitions, so an insertion mid-list does not shift existing rows. Deletions, moves
        /// and item changes leave the rows untouched until RowSource is replaced.
        /// </summary>
        private void rowSourceChanged(object sender, ListChangedEventArgs e) {
            try {
                switch (e.ListChangedType) {
                    case ListChangedType.ItemAdded:
                        RowDefinition rowDefinition = new RowDefinition();
                        EERowDefinition rowModel = ((Collection<EERowDefinition>)this.RowSource)[e.NewIndex];
                        if (rowModel.Height != null) {
                            if (rowModel.Height.Equals("Auto") || rowModel.Height.Equals(string.Empty))
                                rowDefinition.Height = GridLength.Auto;
                            else if (rowModel.Height.Equals("*"))
                                rowDefinition.Height = new GridLength(1, GridUnitType.Star);
                            else
                                rowDefinition.Height = new GridLength(int.Parse(rowModel.Height));
                        }
                        this.RowDefinitions.Add(rowDefinition);
                        break;
                    case ListChangedType.ItemDeleted:
                        break;
                    case ListChangedType.ItemMoved:
                        break;
                    case ListChangedType.ItemChanged:
                        break;
                    default:
                        break;
                }
            }
            catch (Exception exq) {
                this.showException(exq);
            }
        }

        public TorvivanBindingList<EEColumnDefinition> ColumnSource {
            get { return (TorvivanBindingList<EEColumnDefinition>)GetValue(ColumnSourceProperty); }
            set { SetValue(ColumnSourceProperty, value); }
        }

        /// <summary>
        /// Column counterpart of rowSourceChanged with the same Width rules, so "*" gives one star
        /// column. It has no try/catch, so a Width that int.Parse rejects throws out to the code
        /// that set ColumnSource.
        /// </summary>
        private void columnSourceChanged(TorvivanBindingList<EEColumnDefinition> oldSource, TorvivanBindingList<EEColumnDefinition> newSource) {
            this.ColumnDefinitions.Clear();
            if (oldSource != null)
                oldSource.ListChanged -= columnSourceChanged;
            if (newSource != null) {
                newSource.ToList().ForEach(eecd => {
                    ColumnDefinition columnDefinition = new ColumnDefinition();
                    if (eecd.Width != null) {
                        if (eecd.Width.Equals("Auto") || eecd.Width.Equals(string.Empty))
                            columnDefinition.Width = GridLength.Auto;
                        else if (eecd.Width.Equals("*"))
                            columnDefinition.Width = new GridLength(1, GridUnitType.Star);
                        else
                            columnDefinition.Width = new GridLength(int.Parse(eecd.Width));
                    }
                    this.ColumnDefinitions.Add(columnDefinition);
                });
                newSource.ListChanged += columnSourceChanged;
            }
        }

        /// <summary>
        /// Appends a column for each added item, read from ColumnSource at NewIndex. As with rows,
        /// other change types are ignored, and a parse failure propagates to the code that changed
        /// the list.
        /// </summary>
        private void columnSourceChanged(object sender, ListChangedEventArgs e) {
            switch (e.ListChangedType) {
                case ListChangedType.ItemAdded:
                    ColumnDefinition columnDefinition = new ColumnDefinition();
                    EEColumnDefinition columnModel = ((Collection<EEColumnDefinition>)this.ColumnSource)[e.NewIndex];
                    if (columnModel.Width != null) {
                        if (columnModel.Width.Equals("Auto") || columnModel.Width.Equals(string.Empty))
                            columnDefinition.Width = GridLength.Auto;
                        else if (columnModel.Width.Equals("*"))
                            columnDefinition.Width = new GridLength(1, GridUnitType.Star);
                        else
                            columnDefinition.Width = new GridLength(int.Parse(columnModel.Width));
                    }
                    this.ColumnDefinitions.Add(columnDefinition);
                    break;
                case ListChangedType.ItemDeleted:
                    break;
                case ListChangedType.ItemMoved:
                    break;
                case ListChangedType.ItemChanged:
                    break;
                default:
                    break;
            }
        }

        public TorvivanBindingList<ACustomControlModel> EEContent {
            get { return (TorvivanBindingList<ACustomControlModel>)GetValue(EEContentProperty); }
            set { SetValue(EEContentProperty, value); }
        }

        /// <summary>
        /// Builds one child. The model supplies its factory, the factory creates the control and
        /// connects it to the model, and the control is placed with the model's row, column and
        /// spans; for example, GridColumn 1 with ColSpan 2 covers columns 1 and 2.
        /// </summary>
        private void addContentElement(ACustomControlModel contentModel) {
            ACustomControlFactory customControlFactory = contentModel.GetNewFactory();
            UserControl contentCtrl = customControlFactory.CreateControl();
            customControlFactory.Connect(contentCtrl, contentModel);
            this.Children.Add(contentCtrl);
            Grid.SetColumn(contentCtrl, contentModel.GridColumn);
            Grid.SetColumnSpan(contentCtrl, contentModel.ColSpan);
            Grid.SetRow(contentCtrl, contentModel.GridRow);
            Grid.SetRowSpan(contentCtrl, contentModel.RowSpan);
        }

        /// <summary>
        /// Removes every child, including any not created from a model. It then creates one child
        /// per model in the new list and subscribes to that list's additions and pending removals.
        /// </summary>
        private void contentSourceChanged(TorvivanBindingList<ACustomControlModel> oldSource, TorvivanBindingList<ACustomControlModel> newSource) {
            this.Children.Clear();
            if (oldSource != null) {
                oldSource.ListChanged -= contentSource_ListChanged;
                oldSource.ItemRemoving -= contentSource_ItemRemoving;
            }
            if (newSource != null) {
                newSource.ToList().ForEach(ccm => addContentElement(ccm));
                newSource.ListChanged += contentSource_ListChanged;
                newSource.ItemRemoving += contentSource_ItemRemoving;
            }
        }

        /// <summary>
        /// Removal is handled here because ItemRemoving hands over the model being removed, which
        /// ListChangedEventArgs does not. The child is found by the model's Name through FindName,
        /// so it is removed only if a control is registered under that name in this grid's name
        /// scope. Any exception, such as one from a null model, is swallowed.
        /// </summary>
        private void contentSource_ItemRemoving(object sender, ItemRemovingEventArgs args) {
            ACustomControlModel ccm = args.RemovedItem as ACustomControlModel;
            try {
                UserControl ctrl = this.FindName(ccm.Name) as UserControl;
                if (ctrl != null) this.Children.Remove(ctrl);
            }
            catch { }
        }

        /// <summary>
        /// Adds a child for each newly added model. Its position comes from the model's grid
        /// values, so the list index does not affect where the control appears. Deletions are
        /// covered by contentSource_ItemRemoving.
        /// </summary>
        private void contentSource_ListChanged(object sender, ListChangedEventArgs e) {
            switch (e.ListChangedType) {
                case ListChangedType.ItemAdded:
                    addContentElement((EEContent as Collection<ACustomControlModel>)[e.NewIndex]);
                    break;
                case ListChangedType.ItemDeleted:
                    break;
                case ListChangedType.ItemMoved:
                    break;
                case ListChangedType.ItemChanged:
                    break;
                default:
                    break;
            }
        }

        public double Width {
            get { return (double)GetValue(WidthProperty); }
            set { SetValue(WidthProperty, value); }
        }

        /// <summary>
        /// Shared change callback for the three source properties. PropertyChanged is raised before
        /// the rebuild, so listeners still see the previous rows, columns or children. The property
        /// then selects which rebuild runs, with old and new values cast to the list type. A null
        /// or mismatched new value becomes null and simply clears that part of the grid.
        /// </summary>
        protected static void OnCustomPropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e) {
            CustomGrid ctrl = sender as CustomGrid;
            PropertyChangedEventHandler handler = ctrl.PropertyChanged;
            if (handler != null) {
                handler(sender, new PropertyNotificationEventArgs(e.Property.Name, e.OldValue, e.NewValue));
            }
            if (e.Property == RowSourceProperty) {
                ctrl.rowSourceChanged(e.OldValue as TorvivanBindingList<EERowDefinition>,
                    e.NewValue as TorvivanBindingList<EERowDefinition>);
            } else if (e.Property == ColumnSourceProperty) {
                ctrl.columnSourceChanged(e.OldValue as TorvivanBindingList<EEColumnDefinition>,
                    e.NewValue as TorvivanBindingList<EEColumnDefinition>);
            } else if (e.Property == EEContentProperty) {
                ctrl.contentSourceChanged(e.OldValue as TorvivanBindingList<ACustomControlModel>,
                    e.NewValue as TorvivanBindingList<ACustomControlModel>);
            }
        }
    }
}
