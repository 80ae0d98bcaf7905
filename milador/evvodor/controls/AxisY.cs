/*
 * Turns a bound list of axis models into DevExpress secondary Y axes and hands each one to
 * subscribers of SecondaryAxisAdded. When DataSource receives a BindingList of models, every
 * existing item is replayed as an ItemAdded change, and later additions to that list arrive the
 * same way. Both paths end in throwNewModelEvent, which builds the axis, binds its range to the
 * model and attaches a label template. The axis is only passed out through the event, so
 * subscribers decide where it is placed.
 */
using System;
using System.Windows;
using System.ComponentModel;
using System.Windows.Controls;
using System.Windows.Data;
using DevExpress.Xpf.Charts;
using milador.evvodor.controls.model;
using milador.framework;

namespace milador.evvodor.controls
{
    public class AxisY : DependencyObject
    {
        public static readonly DependencyProperty DataSourceProperty = DependencyProperty.Register("DataSource", typeof(object), typeof(AxisY),
                                                                                                        new FrameworkPropertyMetadata(OnDataSourceChanged));

        /// <summary>
        /// Raised once per model item; the handler gets a fully configured SecondaryAxisY2D in the
        /// event args.
        /// </summary>
        public event SecondaryAxisAddedHandler SecondaryAxisAdded;

        public object DataSource
        {
            get { return GetValue(DataSourceProperty); }
            set { SetValue(DataSourceProperty, value); }
        }

        /// <summary>
        /// Handlers must be attached before DataSource is set: if SecondaryAxisAdded has no
        /// subscribers at that moment, no axes are built and the list is not watched for later
        /// additions. Values that are not a BindingList&lt;MMChartAxisModel&gt; are ignored.
        /// </summary>
        public static void OnDataSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            AxisY mmcam = d as AxisY;
            BindingList<MMChartAxisModel> newModels = e.NewValue as BindingList<MMChartAxisModel>;
            if (newModels != null)
            {
                if (mmcam.SecondaryAxisAdded != null)
                {
                    foreach (MMChartAxisModel model in newModels)
                    {
                        // Replays existing items through the same path used for live additions.
                        // IndexOf returns the first match, so a model listed twice yields the same
                        // index both times.
                        modelList_ListChanged(mmcam, new ListChangedEventArgs(ListChangedType.ItemAdded, newModels.IndexOf(model)));
                    }
                    // The reference check keeps a list that has since been replaced as DataSource
                    // from producing axes; without it, additions to an old list would read indexes
                    // from the new one.
                    newModels.ListChanged += delegate(object s, ListChangedEventArgs args) { if (ReferenceEquals(mmcam.DataSource, newModels)) modelList_ListChanged(mmcam, args); };
                }
            }   
        }

        /// <summary>
        /// Only ItemAdded is acted on, so deletions, moves and changes leave axes already handed
        /// out untouched. The item is read from the current DataSource at e.NewIndex.
        /// </summary>
        private static void modelList_ListChanged(object sender, ListChangedEventArgs e)
        {
            if (e.ListChangedType == ListChangedType.ItemAdded)
            {
                AxisY axisYControl = sender as AxisY;
                BindingList<MMChartAxisModel> newModels = axisYControl.DataSource as BindingList<MMChartAxisModel>;
                axisYControl.throwNewModelEvent(newModels[e.NewIndex]);
            }
        }


        private void throwNewModelEvent(MMChartAxisModel model)
        {
            // Copied to a local so the null check and the call use the same delegate.
            SecondaryAxisAddedHandler secondaryAxisAddedHandler = this.SecondaryAxisAdded;
            if (secondaryAxisAddedHandler != null)
            {
                if (model != null)
                {
                    string tooltipValue = null;
                    // Without a measurement model, neither the axis nor its label gets a tooltip.
                    if (model.MMeasurementModel != null)
                    {
                        tooltipValue = model.MMeasurementModel.MVClass.StringRepresentation;
                    }

                    SecondaryAxisY2D secondaryAxis = new SecondaryAxisY2D
                    {
                        Range = new AxisRange(),
                        Name = model.Name,
                        Label = new AxisLabel(),
                        DataContext = model,
                        Margin = new Thickness(0),
                        TickmarksMinorVisible = true,
                        GridLinesMinorVisible = true,
                        GridLinesVisible = true,
                        TickmarksVisible = true,
                        TickmarksThickness = 2,
                        Padding = new Thickness(0),
                        ToolTip = tooltipValue,
                    };
                    // Any position other than Left or Right keeps the axis's default alignment.
                    switch (model.Position)
                    {
                        case MMChartAxisModel.ChartPosition.Left:
                            secondaryAxis.Alignment = AxisAlignment.Near;
                            break;
                        case MMChartAxisModel.ChartPosition.Right:
                            secondaryAxis.Alignment   = AxisAlignment.Far;
                            break;
                    }

                    // Binding the range to the model's MinValue and MaxValue lets the axis follow
                    // later edits on the model instead of copying the values once.
                    Binding minValueRangeBinding = new Binding("MinValue") { Source = model };
                    BindingOperations.SetBinding(secondaryAxis.Range, AxisRange.MinValueProperty, minValueRangeBinding);

                    Binding maxValueRangeBinding = new Binding("MaxValue") { Source = model };
                    BindingOperations.SetBinding(secondaryAxis.Range, AxisRange.MaxValueProperty, maxValueRangeBinding);

                    secondaryAxis.Label.ElementTemplate = getAxisLabelTemplate(model, tooltipValue);

                    secondaryAxisAddedHandler(this, new SecondaryAxisAddedEventArgs(secondaryAxis));
                }
            }
        }
        
        /// <summary>
        /// Builds a label that shows the tick value and the model's unit side by side. The value
        /// binding has no Source, so it reads Text from the label's own data context and formats it
        /// with StringFormatConverter, using model.Format as the parameter. The unit binding reads
        /// Unit.StringRepresentation directly from the model.
        /// </summary>
        private DataTemplate getAxisLabelTemplate(MMChartAxisModel model, String tooltipValue)
        {
            DataTemplate axisLabelTemplate = new DataTemplate();
            FrameworkElementFactory root = new FrameworkElementFactory(typeof(StackPanel));

            root.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            if (tooltipValue != null)
            {
                root.SetValue(StackPanel.ToolTipProperty, tooltipValue);
            }
         
            FrameworkElementFactory textChild = new FrameworkElementFactory(typeof(TextBlock));
            Binding valueBinding = new Binding("Text")
            {
                Converter = new StringFormatConverter(),
                ConverterParameter = model.Format
            };
            textChild.SetBinding(TextBlock.TextProperty, valueBinding);

            FrameworkElementFactory unitChild = new FrameworkElementFactory(typeof(TextBlock));
            Binding unitBinding = new Binding("Unit.StringRepresentation")
            {
                Source = model
            };
            unitChild.SetBinding(TextBlock.TextProperty, unitBinding);

            root.AppendChild(textChild);
            root.AppendChild(unitChild);

            axisLabelTemplate.VisualTree = root;

            return axisLabelTemplate;
        }

    }
}
