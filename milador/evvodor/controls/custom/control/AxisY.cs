/*
 * Turns a bindable list of axis models into DevExpress secondary Y axes and hands each one out
 * through the SecondaryAxisAdded event. Assigning DataSource runs OnDataSourceChanged, which
 * replays every model already in the list as an added item and then follows the list's ListChanged
 * events. Both paths go through modelList_ListChanged to throwNewModelEvent, which builds the
 * axis, binds its range to the model and attaches a label template. Handlers must be attached
 * before DataSource is set, since the change callback does nothing while the event has no
 * subscribers.
 */
using System.Windows;
using System.ComponentModel;
using milador.evvodor.controls.custom.model;
using DevExpress.Xpf.Charts;
using System.Windows.Data;
using milador.framework;
using System.Windows.Controls;

namespace milador.evvodor.controls.custom.control
{
    public class AxisY : DependencyObject
    {
        /// <summary>
        /// Any object may be assigned, but only a BindingList&lt;MMChartAxisModel&gt; produces
        /// axes; other values are ignored by the change callback.
        /// </summary>
        public static readonly DependencyProperty DataSourceProperty =
            DependencyProperty.Register("DataSource", typeof(object), typeof(AxisY), new FrameworkPropertyMetadata(OnDataSourceChanged));

        /// <summary>
        /// Raised once per added model with a ready-made axis; callers decide where to place it.
        /// </summary>
        public event SecondaryAxisAddedHandler SecondaryAxisAdded;

        public object DataSource
        {
            get { return GetValue(DataSourceProperty); }
            set { SetValue(DataSourceProperty, value); }
        }

        public static void OnDataSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            AxisY axis = d as AxisY;
            BindingList<MMChartAxisModel> modelList = e.NewValue as BindingList<MMChartAxisModel>;

            // With no handler attached at assignment time, neither the existing models nor later
            // additions are turned into axes for this list.
            if (null != modelList && null != axis.SecondaryAxisAdded)
            {
                foreach (MMChartAxisModel model in modelList)
                {
                    // Existing items are fed in as synthetic ItemAdded events so they share the
                    // same path as later additions; IndexOf returns the first match, so a model
                    // listed twice yields its first position both times.
                    modelList_ListChanged(axis, new ListChangedEventArgs(ListChangedType.ItemAdded, modelList.IndexOf(model)));
                }
                // The subscription captures the list and is never removed; after a new DataSource
                // is assigned, the old list's events are ignored.
                modelList.ListChanged += (sender, args) =>
                {
                    if (ReferenceEquals(axis.DataSource, modelList))
                        modelList_ListChanged(axis, args);
                };
            }
        }

        private static void modelList_ListChanged(object sender, ListChangedEventArgs e)
        {
            // Only additions create axes; removals, resets and item changes leave any axes already
            // handed out untouched.
            if (e.ListChangedType == ListChangedType.ItemAdded)
            {
                AxisY axis = sender as AxisY;
                // The model is read back from the current DataSource at NewIndex, which is the
                // same list the caller filtered on.
                BindingList<MMChartAxisModel> modelList = axis.DataSource as BindingList<MMChartAxisModel>;
                axis.throwNewModelEvent(modelList[e.NewIndex]);
            }
        }

        private void throwNewModelEvent(MMChartAxisModel model)
        {
            // Reading the event into a local means the null check and the call see the same
            // handler list even if subscribers change in between.
            SecondaryAxisAddedHandler ourEventHandler = SecondaryAxisAdded;

            if (null != ourEventHandler && null != model)
            {
                string toolTip = null;
                // With no measurement model the tooltip stays null, and the label template then
                // sets no tooltip either.
                if (null != model.MMeasurementModel)
                    toolTip = model.MMeasurementModel.MVClass.StringRepresentation;

                SecondaryAxisY2D axis = new SecondaryAxisY2D
                {
                    ToolTip = toolTip,
                    Range = new AxisRange(),
                    Name = model.Name,
                    Label = new AxisLabel()
                };

                axis.DataContext = model;
                axis.Margin = new Thickness(0);
                axis.TickmarksMinorVisible = true;
                axis.GridLinesMinorVisible = true;
                axis.GridLinesVisible = true;
                axis.TickmarksVisible = true;
                axis.TickmarksThickness = 2;

                axis.Padding = new Thickness(0);

                // Left maps to Near and Right to Far; any other position leaves the axis's default
                // alignment.
                switch(model.Position)
                {
                    case MMChartAxisModel.ChartPosition.Left: axis.Alignment = AxisAlignment.Near;
                        break;
                    case MMChartAxisModel.ChartPosition.Right: axis.Alignment = AxisAlignment.Far;
                        break;
                }

                // Binding to the model, rather than copying, lets later MinValue and MaxValue
                // changes move the axis range.
                Binding minValueBinding = new Binding("MinValue") { Source = model };
                BindingOperations.SetBinding(axis.Range, AxisRange.MinValueProperty, minValueBinding);

                Binding maxValueBinding = new Binding("MaxValue") { Source = model };
                BindingOperations.SetBinding(axis.Range, AxisRange.MaxValueProperty, maxValueBinding);

                axis.Label.ElementTemplate = getAxisLabelTemplate(model, toolTip);

                ourEventHandler(this, new SecondaryAxisAddedEventArgs(axis));
            }
        }

        private DataTemplate getAxisLabelTemplate(MMChartAxisModel model, string tooltipValue)
        {
            DataTemplate template = new DataTemplate();
            FrameworkElementFactory stackPanelFactory = new FrameworkElementFactory(typeof(StackPanel));
            stackPanelFactory.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            if (null != tooltipValue)
                stackPanelFactory.SetValue(StackPanel.ToolTipProperty, tooltipValue);
            FrameworkElementFactory textBlockFactory = new FrameworkElementFactory(typeof(TextBlock));
            // This binding has no Source, so it resolves against the data context of each
            // generated label, while model.Format is fixed when the template is built.
            Binding valueBinding = new Binding("Text") { Converter = new StringFormatConverter(), ConverterParameter = model.Format};
            textBlockFactory.SetBinding(TextBlock.TextProperty, valueBinding);
            FrameworkElementFactory unitBlockFactory = new FrameworkElementFactory(typeof(TextBlock));
            // The unit text follows the model's Unit, so each axis shows its own unit beside every
            // tick value.
            Binding unitBinding = new Binding("Unit.StringRepresentation") { Source = model };
            unitBlockFactory.SetBinding(TextBlock.TextProperty, unitBinding);
            stackPanelFactory.AppendChild(textBlockFactory);
            stackPanelFactory.AppendChild(unitBlockFactory);
            template.VisualTree = stackPanelFactory;
            return template;
        }
    }

    /// <summary>
    /// Carries the configured axis to SecondaryAxisAdded handlers, exposed read-only as an Axis2D.
    /// </summary>
    public class SecondaryAxisAddedEventArgs : System.EventArgs
    {
        #region Fields

        private readonly Axis2D _newAxis;

        #endregion //Fields

        #region Properties

        public Axis2D NewAxis
        {
            get { return _newAxis; }
        }

        #endregion //Properties

        #region Constructor

        public SecondaryAxisAddedEventArgs(Axis2D newAxis)
        {
            this._newAxis = newAxis;
        }

        #endregion //Constructor
    }
}
