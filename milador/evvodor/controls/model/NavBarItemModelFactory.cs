using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Xml.XPath;
using milador.core;
using milador.evvodor.loaddata.customcontrolfactories;
using milador.evvodor.viewTypes;
using milador.framework;
using QuaviTra;
using QuaviTra.Measurement;
using MessageBox = milador.evvodor.core.MessageBox;

namespace milador.evvodor.controls.model
{
    /// <summary>
    /// Turns the form files of a device package (forms\*.xml, one page of the navigation bar each)
    /// into navigation entries (FromData) and pages (FromByteArray).
    /// <para>Format of a form file. The root element (its name is free, e.g. Form) describes the
    /// entry; its children are the page, a grid:</para>
    /// <code>
    /// &lt;Form ViewId="group.settings.reboot"          id of the page, also used by HideViewMenuEntry
    ///       Group_strid="navbar.group.settings"     resource key of the group in the navigation bar
    ///       Label_strid="navbar.item.reboot"        resource key of the entry
    ///       Preselected="false"                     opened when the device is selected
    ///       PreselectedOverride="false"             opened in preference to a Preselected page
    ///       MustSupportOneMVClass="RH,Temperature"  shown only if the device measures one of them
    ///       MVClass="RH"&gt;                           global measurand class of the page (optional)
    ///   &lt;ColumnDefinition Width="Auto"/&gt;            Width / Height: "Auto", "*" or whole pixels
    ///   &lt;ColumnDefinition Width="*"/&gt;
    ///   &lt;RowDefinition Height="Auto"/&gt;
    ///   &lt;Reboot Name="reboot" Row="0" Col="0" Rowspan="1" Colspan="2"
    ///           HeaderVisible="true" Header_strid="reboot.header" Header_size="16"
    ///           ShowOuterBorder="true" WaitFor="otherElementName" .../&gt;
    /// &lt;/Form&gt;
    /// </code>
    /// Every other child element is a form element: its name is the name of a factory in
    /// loaddata.customcontrolfactories, unknown names are skipped. Row, Col (default 0), Rowspan,
    /// Colspan (default 1) place it in the grid; the other attributes and children are read by the
    /// element's factory and model. Without definitions the grid has one row and one column. Keys
    /// of the device package are tried as "ProductId.key" first.
    /// </summary>
    public class NavBarItemModelFactory
    {
        #region constants
        private const string _attribute_ViewId = "ViewId";
        private const string _attribute_Group_strid = "Group_strid";
        private const string _attribute_Label_strid = "Label_strid";
        private const string _attribute_Preselected = "Preselected";
        private const string _attribute_PreselectedOverride = "PreselectedOverride";
        private const string _attribute_MustSupportOneMVClass = "MustSupportOneMVClass";
        private const string _attribute_Width = "Width";
        private const string _attribute_Height = "Height";
        private const string _element_ColumnDefinition = "ColumnDefinition";
        private const string _element_RowDefinition = "RowDefinition";
        #endregion

        private static NavBarItemModelFactory _instance;
        private static readonly object _lock_instance = new object();

        public static NavBarItemModelFactory Instance
        {
            get
            {
                lock (_lock_instance)
                {
                    if (_instance == null)
                        _instance = new NavBarItemModelFactory();
                }
                return _instance;
            }
        }

        private NavBarItemModelFactory()
        {
        }

        #region navigation entry
        /// <summary>
        /// Reads the root element of one form file. The class names of MustSupportOneMVClass are
        /// parsed by the device when one is given; names that parse to no class are dropped (so an
        /// attribute with no valid name hides the page), a missing attribute means no restriction.
        /// Throws when formXml is no XML.
        /// </summary>
        public NavBarItemModel FromData(byte[] formXml, string productId, QuaviTra.CommProt.Device device)
        {
            XPathNavigator root = rootElement(formXml);

            string viewId = root.GetAttribute(_attribute_ViewId, string.Empty);
            CultureAwareString group = new CultureAwareString(root.GetAttribute(_attribute_Group_strid, string.Empty), productId);
            CultureAwareString label = new CultureAwareString(root.GetAttribute(_attribute_Label_strid, string.Empty), productId);
            bool isPreselected = root.GetAttributeAsBool(_attribute_Preselected, false);
            bool isPreselectedOverride = root.GetAttributeAsBool(_attribute_PreselectedOverride, false);

            IList<MVClass> mustSupportOneMVClass = null;
            string classes = root.GetAttributeAsString(_attribute_MustSupportOneMVClass);
            if (classes != null)
            {
                mustSupportOneMVClass = classes.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(c => device != null ? device.ParseMVClass(c) : MVClassHelper.ParseSafe(c))
                    .Where(c => c != MVClass.NoClass)
                    .Distinct()
                    .ToList();
            }

            return new NavBarItemModel(productId, viewId, group, label, isPreselected, isPreselectedOverride, formXml, mustSupportOneMVClass);
        }
        #endregion

        #region page
        /// <summary>
        /// Builds the page of a form file for the selected device: a CustomGrid with the form's rows
        /// and columns and one control per element, each paired with its model. May run on a worker
        /// thread; controls are created on the UI thread, one element at a time. An element whose
        /// model fails is skipped after its error is shown; a lost or replaced device ends the build
        /// and opens the device problem view.
        /// </summary>
        public DynXamlModel FromByteArray(byte[] view)
        {
            XPathNavigator root = rootElement(view);
            DynXamlModel model = DynXamlModel.CreateInstance();
            UiDispatcherHolder ui = UiDispatcherHolder.Instance;

            TorvivanBindingList<EERowDefinition> rows = new TorvivanBindingList<EERowDefinition>();
            TorvivanBindingList<EEColumnDefinition> columns = new TorvivanBindingList<EEColumnDefinition>();
            XPathNodeIterator children = root.SelectChildren(XPathNodeType.Element);
            while (children.MoveNext())
            {
                if (children.Current.Name == _element_RowDefinition)
                    rows.Add(new EERowDefinition { Height = children.Current.GetAttributeAsString(_attribute_Height) });
                else if (children.Current.Name == _element_ColumnDefinition)
                    columns.Add(new EEColumnDefinition { Width = children.Current.GetAttributeAsString(_attribute_Width) });
            }

            CustomGrid grid = ui.BlockingUiExecute(() =>
            {
                CustomGrid g = new CustomGrid();
                if (rows.Count > 0)
                    g.RowSource = rows;
                if (columns.Count > 0)
                    g.ColumnSource = columns;
                return g;
            });

            children = root.SelectChildren(XPathNodeType.Element);
            while (children.MoveNext())
            {
                XPathNavigator element = children.Current.Clone();
                if (element.Name == _element_RowDefinition || element.Name == _element_ColumnDefinition)
                    continue;

                ACustomControlFactory factory = ACustomControlFactory.FactoryByName(element.Name);
                if (factory == null)
                    continue;

                try
                {
                    ACustomControlModel childModel = ui.BlockingUiExecute(() =>
                    {
                        UserControl control = factory.CreateControl();
                        ACustomControlModel ccm = factory.TryFillContent(element, control, root.Clone());
                        if (ccm != null)
                            grid.Children.Add(place(control, ccm));
                        return ccm;
                    });
                    if (childModel != null)
                        model.ChildModels.Add(childModel);
                }
                catch (Exception exc)
                {
                    if (isDeviceProblem(exc))
                    {
                        model.ChildModels.ForEach(cm => cm.Dispose());
                        ui.UiExecute(() => EENavBarModel.Instance.ShowDeviceProblemView(exc));
                        return null;
                    }
                    ui.UiExecute(() => MessageBox.Show(exc));
                }
            }

            linkWaitingModels(model.ChildModels);

            ui.BlockingUiExecute(() =>
            {
                model.DynUserControl = new UserControl { Content = grid };
                return true;
            });
            return model;
        }

        /// <summary>
        /// Frames the control with its header and outer border and puts the frame into its cell.
        /// </summary>
        private static FrameworkElement place(UserControl control, ACustomControlModel model)
        {
            TextBlock header = new TextBlock
            {
                FontSize = model.HeaderSize,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 0, 0, 5),
                Visibility = model.ShowHeader ? Visibility.Visible : Visibility.Collapsed
            };
            header.SetBinding(TextBlock.TextProperty, new Binding("Header"));
            DockPanel.SetDock(header, Dock.Top);

            DockPanel panel = new DockPanel();
            panel.Children.Add(header);
            panel.Children.Add(control);

            Border frame = new Border
            {
                DataContext = model,
                Visibility = model.Visibility,
                BorderBrush = SystemColors.ActiveBorderBrush,
                BorderThickness = new Thickness(model.OuterBorderThickness),
                Margin = new Thickness(model.OuterBorderMargin),
                Padding = new Thickness(model.OuterBorderPadding),
                Child = panel
            };
            Grid.SetRow(frame, model.GridRow);
            Grid.SetColumn(frame, model.GridColumn);
            Grid.SetRowSpan(frame, Math.Max(1, model.RowSpan));
            Grid.SetColumnSpan(frame, Math.Max(1, model.ColSpan));
            return frame;
        }

        /// <summary>
        /// A model with WaitFor waits (DependencyFinished false) until the element of that name on
        /// the same page raises ControlReady.
        /// </summary>
        private static void linkWaitingModels(IList<ACustomControlModel> models)
        {
            foreach (ACustomControlModel waiting in models.Where(m => !string.IsNullOrEmpty(m.WaitsFor)))
            {
                ACustomControlModel dependency = models.FirstOrDefault(m => m != waiting && m.Name == waiting.WaitsFor);
                if (dependency != null)
                {
                    waiting.DependencyFinished = false;
                    dependency.ControlReady += waiting.DependencyModelIsReady;
                }
            }
        }

        private static bool isDeviceProblem(Exception exc)
        {
            return exc is QuaviTra.CommProt.CommProtExceptionDeviceReplaced
                || exc is QuaviTra.CommProt.CommProtExceptionDeviceDead
                || exc is QuaviTra.CommProt.CommProtExceptionDeviceErrorList;
        }
        #endregion

        private static XPathNavigator rootElement(byte[] xml)
        {
            XPathNavigator navi = new XPathDocument(new MemoryStream(xml)).CreateNavigator();
            navi.MoveToChild(XPathNodeType.Element);
            return navi;
        }
    }
}
