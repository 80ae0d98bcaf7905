/*
 * Builds a WPF Grid's rows, columns and children from three bindable lists instead of fixed
 * markup. Assigning RowSource, ColumnSource or EEContent goes through OnCustomPropertyChanged,
 * which raises PropertyChanged with the old and new values, then rebuilds the matching part of the
 * grid and subscribes to the new list. After that, only ItemAdded notifications are applied: new
 * row and column definitions are appended, and new content models get a control created by their
 * factory, while content removal goes through ItemRemoving. Row and column sizes come from
 * strings: "Auto" or empty, "*", or a whole number of pixels.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using System.Collections.Generic;
using milador.evvodor.controls.model;
using milador.core;
using milador.evvodor.core;
using milador.evvodor.loaddata.customcontrolfactories;
using MessageBox = milador.evvodor.core.MessageBox;

namespace milador.evvodor.controls
{
    public class CustomGrid : Grid
    {                                                      
        /// <summary>
        /// All three properties share OnCustomPropertyChanged, which switches on the property to
        /// pick the rebuild method.
        /// </summary>
        public static readonly DependencyProperty RowSourceProperty = DependencyProperty.Register("RowSource", typeof(TorvivanBindingList<EERowDefinition>), typeof(CustomGrid),
                                                                          new FrameworkPropertyMetadata(OnCustomPropertyChanged));
        
        public static readonly DependencyProperty ColumnSourceProperty = DependencyProperty.Register("ColumnSource", typeof(TorvivanBindingList<EEColumnDefinition>), typeof(CustomGrid),
                                                                          new FrameworkPropertyMetadata(OnCustomPropertyChanged));

        public static readonly DependencyProperty EEContentProperty = DependencyProperty.Register("EEContent", typeof(TorvivanBindingList<ACustomControlModel>), typeof(CustomGrid),
                                                                          new FrameworkPropertyMetadata(OnCustomPropertyChanged));

        /// <summary>
        /// AddOwner reuses FrameworkElement's Width identifier, so this is the same property, not a
        /// second one.
        /// </summary>
        public static readonly DependencyProperty WidthProperty = FrameworkElement.WidthProperty.AddOwner(typeof(CustomGrid));

        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        #region init
        /// <summary>
        /// Starts with one row and one column. Setting each list first clears the definitions and
        /// subscribes to that list; the Add that follows reaches the grid through that subscription
        /// when the list raises ItemAdded.
        /// </summary>
        public CustomGrid() : base()
        {
            RowSource = new TorvivanBindingList<EERowDefinition>();
            RowSource.Add(new EERowDefinition());
            ColumnSource = new TorvivanBindingList<EEColumnDefinition>();
            ColumnSource.Add(new EEColumnDefinition()); 
        }

        static CustomGrid()
        {
            // Lets styles keyed by the CustomGrid type apply in place of those for Grid.
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(CustomGrid), new FrameworkPropertyMetadata(typeof(CustomGrid)));
        }
        #endregion

        #region rows
        public TorvivanBindingList<EERowDefinition> RowSource
        {
            get { return (TorvivanBindingList<EERowDefinition>)GetValue(RowSourceProperty); }
            set { SetValue(RowSourceProperty, value); }
        }

        /// <summary>
        /// Order matters: the old list is unsubscribed before the definitions are cleared, so it
        /// can no longer append rows. A fresh delegate works for -= because delegates compare by
        /// target and method. A null Height leaves the RowDefinition default; "Auto" or "" gives
        /// Auto, and "*" gives one star. Anything else is parsed as an integer pixel height, so
        /// "2*" or "12.5" throws FormatException. The catch shows that exception, and the remaining
        /// rows and the subscription are skipped.
        /// </summary>
        private void rowSourceChanged(TorvivanBindingList<EERowDefinition> oldSource, TorvivanBindingList<EERowDefinition> newSource)
        {
            try
            {
                if (oldSource != null)
                    oldSource.ListChanged -= new ListChangedEventHandler(rowSourceChanged);
                RowDefinitions.Clear();
                if (newSource != null)
                {
                    newSource.ToList().ForEach(eerd => {
                        RowDefinition rd = new RowDefinition();
                        if (eerd.Height != null)
                        {
                            if (eerd.Height.Equals("Auto") || eerd.Height.Equals(string.Empty))
                                rd.Height = GridLength.Auto;
                            else if (eerd.Height.Equals("*"))
                                rd.Height = new GridLength(1, GridUnitType.Star);
                            else
                                rd.Height = new GridLength(int.Parse(eerd.Height));
                        }
                        RowDefinitions.Add(rd);
                    });
                    newSource.ListChanged += new ListChangedEventHandler(rowSourceChanged);
                }
            }
            catch (Exception exc)
            {
                this.showException(exc);
            }
        }

        /// <summary>
        /// Recurses into InnerException first, so the innermost exception is shown before the outer
        /// ones. Each exception produces two message boxes, type with message and then stack trace,
        /// so an exception with one inner exception opens four boxes.
        /// </summary>
        private void showException(Exception exc)
        {
            if (exc != null)
            {
                this.showException(exc.InnerException);

                MessageBox.Show(exc.GetType()?.ToString() + exc.Message);
                MessageBox.Show(exc.StackTrace);
            }
        }

        /// <summary>
        /// Overload attached to the list's ListChanged event. The new row is always appended to
        /// RowDefinitions, whatever e.NewIndex is. Deletions, moves and changes leave the grid's
        /// rows as they are.
        /// </summary>
        private void rowSourceChanged(object sender, ListChangedEventArgs e)
        {
            try
            {
                switch (e.ListChangedType)
                {
                    case ListChangedType.ItemAdded:
                        RowDefinition rd = new RowDefinition();
                        EERowDefinition eerd = this.RowSource[e.NewIndex];
                        if (eerd.Height != null)
                        {
                            if (eerd.Height.Equals("Auto") || eerd.Height.Equals(string.Empty))
                                rd.Height = GridLength.Auto;
                            else if (eerd.Height.Equals("*"))
                                rd.Height = new GridLength(1, GridUnitType.Star);
                            else
                                rd.Height = new GridLength(int.Parse(eerd.Height));
                        }

                        this.RowDefinitions.Add(rd);
                        break;
                    case ListChangedType.ItemDeleted:
                        break;
                    case ListChangedType.ItemMoved:
                        break;
                    case ListChangedType.ItemChanged:
                        break;
                }
            }
            catch (Exception exc)
            {
                this.showException(exc);
            }
        }
        #endregion
        
        #region columns
        public TorvivanBindingList<EEColumnDefinition> ColumnSource
        {
            get { return (TorvivanBindingList<EEColumnDefinition>)GetValue(ColumnSourceProperty); }
            set { SetValue(ColumnSourceProperty, value); }
        }

        /// <summary>
        /// Same steps as the row rebuild, but with no try/catch: a Width that is not "Auto", "",
        /// "*" or an integer throws FormatException out through the ColumnSource setter.
        /// </summary>
        private void columnSourceChanged(TorvivanBindingList<EEColumnDefinition> oldSource, TorvivanBindingList<EEColumnDefinition> newSource)
        {
            if (oldSource != null)
                oldSource.ListChanged -= new ListChangedEventHandler(columnSourceChanged);
            this.ColumnDefinitions.Clear();
            if (newSource != null)
            {
                newSource.ToList().ForEach(eecd => {
                    ColumnDefinition cd = new ColumnDefinition();
                    if (eecd.Width != null)
                    {
                        if (eecd.Width.Equals("Auto") || eecd.Width.Equals(string.Empty))
                            cd.Width = GridLength.Auto;
                        else if (eecd.Width.Equals("*"))
                            cd.Width = new GridLength(1, GridUnitType.Star);
                        else
                            cd.Width = new GridLength(int.Parse(eecd.Width));
                    }
                    ColumnDefinitions.Add(cd);
                });
                newSource.ListChanged += new ListChangedEventHandler(columnSourceChanged);
            }
        }

        /// <summary>
        /// Like the row handler: reads the item at e.NewIndex from ColumnSource and appends its
        /// column; other change types are ignored.
        /// </summary>
        private void columnSourceChanged(object sender, ListChangedEventArgs e)
        {
            switch (e.ListChangedType)
            {
                case ListChangedType.ItemAdded:
                    ColumnDefinition cd = new ColumnDefinition();
                    EEColumnDefinition eecd = this.ColumnSource[e.NewIndex];
                    if (eecd.Width != null)
                    {
                        if (eecd.Width.Equals("Auto") || eecd.Width.Equals(string.Empty))
                            cd.Width = GridLength.Auto;
                        else if (eecd.Width.Equals("*"))
                            cd.Width = new GridLength(1, GridUnitType.Star);
                        else
                            cd.Width = new GridLength(int.Parse(eecd.Width));
                    }

                    this.ColumnDefinitions.Add(cd);
                    break;
                case ListChangedType.ItemDeleted:
                    break;
                case ListChangedType.ItemMoved:
                    break;
                case ListChangedType.ItemChanged:
                    break;
            }
            return;
        }
        #endregion

        #region content
        public TorvivanBindingList<ACustomControlModel> EEContent
        {
            get { return (TorvivanBindingList<ACustomControlModel>)GetValue(EEContentProperty); }
            set { SetValue(EEContentProperty, value); }
        }

        /// <summary>
        /// The factory comes from the model itself. The control is connected to the model, added to
        /// Children, and then placed using the model's row, column and span values.
        /// </summary>
        private void AddContentElement(ACustomControlModel contentModel)
        {
            ACustomControlFactory factory = contentModel.GetNewFactory();

            UserControl ctrl = factory.CreateControl();
            factory.Connect(ctrl, contentModel);
            this.Children.Add(ctrl);

            Grid.SetColumn(ctrl, contentModel.GridColumn);
            Grid.SetColumnSpan(ctrl, contentModel.ColSpan);
            Grid.SetRow(ctrl, contentModel.GridRow);
            Grid.SetRowSpan(ctrl, contentModel.RowSpan);
        }

        /// <summary>
        /// Children is cleared before anything else, so every control from the old list is dropped
        /// even when the new list is null. Each model in the new list gets its control, in list
        /// order, before the handlers are attached.
        /// </summary>
        private void contentSourceChanged(TorvivanBindingList<ACustomControlModel> oldSource, TorvivanBindingList<ACustomControlModel> newSource)
        {
            this.Children.Clear();
            if (oldSource != null)
            {
                oldSource.ListChanged -= new ListChangedEventHandler(contentSource_ListChanged);
                oldSource.ItemRemoving -= new ItemRemovingEventHandler(contentSource_ItemRemoving);
            }
            if (newSource != null)
            {
                newSource.ToList().ForEach(ccm => {
                    AddContentElement(ccm);
                });
                newSource.ListChanged += new ListChangedEventHandler(contentSource_ListChanged);
                newSource.ItemRemoving += new ItemRemovingEventHandler(contentSource_ItemRemoving);
            }
        }

        /// <summary>
        /// Removal depends on FindName returning a UserControl for the model's Name; otherwise the
        /// control stays in Children. Any exception here, such as one from a null model, is
        /// swallowed.
        /// </summary>
        private void contentSource_ItemRemoving(object sender, ItemRemovingEventArgs args)
        {
            ACustomControlModel ccm = args.RemovedItem as ACustomControlModel;
            try
            {
                UserControl correspondingControl = this.FindName(ccm.Name) as UserControl;
                if (correspondingControl != null)
                {
                    this.Children.Remove(correspondingControl);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Only additions create controls. Removals are handled earlier by
        /// contentSource_ItemRemoving, while moves and changes leave the children as they are.
        /// </summary>
        private void contentSource_ListChanged(object sender, ListChangedEventArgs e)
        {
            switch (e.ListChangedType)
            {
                case ListChangedType.ItemAdded:
                    AddContentElement(this.EEContent[e.NewIndex]);                    
                    break;
                case ListChangedType.ItemDeleted:
                    break;
                case ListChangedType.ItemMoved:
                    break;
                case ListChangedType.ItemChanged:
                    break;
            }
            return;
        }
        #endregion

        /// <summary>
        /// Shares FrameworkElement.Width, so values set through it reach the layout.
        /// </summary>
        public new double Width
        {
            get { return (double)GetValue(WidthProperty); }
            set { SetValue(WidthProperty, value); }
        }

        /// <summary>
        /// PropertyChanged is raised before the rebuild, so listeners see the change even when the
        /// rebuild throws. The as casts turn values of other types into null, which clears that
        /// part of the grid without subscribing to anything.
        /// </summary>
        protected static void OnCustomPropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            CustomGrid customGrid = sender as CustomGrid;

            PropertyChangedEventHandler propertyChangedHandler = customGrid.PropertyChanged;
            if (propertyChangedHandler != null)
            {
                propertyChangedHandler(sender, new PropertyNotificationEventArgs(e.Property.Name, e.OldValue, e.NewValue));
            }
            if (e.Property == RowSourceProperty)
            {
                customGrid.rowSourceChanged(e.OldValue as TorvivanBindingList<EERowDefinition>, e.NewValue as TorvivanBindingList<EERowDefinition>);
            }
            else if (e.Property == ColumnSourceProperty)
            {
                customGrid.columnSourceChanged(e.OldValue as TorvivanBindingList<EEColumnDefinition>, e.NewValue as TorvivanBindingList<EEColumnDefinition>);
            }
            else if (e.Property == EEContentProperty)
            {
                customGrid.contentSourceChanged(e.OldValue as TorvivanBindingList<ACustomControlModel>, e.NewValue as TorvivanBindingList<ACustomControlModel>);
            }
        }
    }
}
