/*
 * Turns XML form nodes into control models and binds them to WPF user controls. FactoryByName
 * looks up a factory subclass by the node's name through reflection, builds it on the GUI thread
 * and caches it. TryFillContent then has the subclass build the model, and adds the shared grid,
 * border, wait and header settings read from the node's attributes. It then lets the subclass
 * build child models and sets the model as the control's DataContext before the subclass fills
 * sub-content. Factories may only be constructed on the GUI dispatcher's thread.
 */
using milador.evvodor.connection;
using milador.evvodor.connection.model;
using milador.evvodor.controls.model;
using milador.evvodor.core;
using milador.evvodor.culture;
using milador.framework;
using QuaviTra;
using QuaviTra.Measurement;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Xml;
using System.Xml.XPath;
using System.Windows.Markup;
using System.Windows.Threading;
using System.Reflection;

namespace milador.evvodor.loaddata.customcontrolfactories
{
    public abstract class ACustomControlFactory
    {
        #region constants
        private const string _attribute_Name = "Name";
        private const string _attribute_Row = "Row";
        private const string _attribute_Col = "Col";
        private const string _attribute_RowSpan = "Rowspan";
        private const string _attribute_ColSpan = "Colspan";
        private const string _attribute_HeaderVisible = "HeaderVisible";
        private const string _attribute_OuterBorder = "ShowOuterBorder";
        private const string _attribute_WaitsFor = "WaitFor";
        private const string _attribute_WaitsFor_ns = "";
        private const string _attribute_Header_strid = "Header_strid";
        private const string _attribute_Header_strid_ns = "";
        private const string _attribute_Header_size = "Header_size";
        private const string _header = "Header";
        private const int _standard_outerborder = 1;
        private const int _standard_outerborderMargin = 5;
        private const int _standard_outerborderPadding = 5;
        #endregion

        #region fields
        /// <summary>
        /// Cache of factories keyed by node name, shared by all callers; only non-null factories
        /// are stored, so a name that fails to resolve is looked up again on every call.
        /// </summary>
        private static readonly Dictionary<string, ACustomControlFactory> _factories = new Dictionary<string, ACustomControlFactory>();
        #endregion

        protected abstract UserControl createControl();
        protected abstract ACustomControlModel aCreateModelFromNode(XPathNavigator stdnavi, XPathNavigator rootNavigator);

        #region constructor
        /// <summary>
        /// Factories must be built on the GUI thread. FactoryByName routes creation through
        /// BlockingUiExecute so that this check passes when it is called from elsewhere.
        /// </summary>
        protected ACustomControlFactory()
        {
            // check that the dispatcher of the current thread is the same than the gui dispatcher
            if (Dispatcher.CurrentDispatcher != UiDispatcherHolder.GuiDispatcher)
            {
                throw new Exception("Factory created on different thread than the Gui Thread!");
            }
        }
        #endregion

        protected virtual void fillSubContent(ACustomControlModel parentModel, UserControl rootControl)
        {
        }

        protected virtual void createSubModels(XPathNavigator stdnavi, XPathNavigator rootNavigator,
                                               ACustomControlModel parentModel)
        {
        }

        /// <summary>
        /// Passes the node name and a copy of all its attributes to the selected device's port,
        /// which decides whether the control may be shown. Any exception, such as having no
        /// selected device, falls back to visible.
        /// </summary>
        protected static bool GetBaseVisibility(XPathNavigator stdnavi)
        {
            try
            {
                Device device = Engine.Instance.SelectedDevice;
                string name = stdnavi.Name;
                IDictionary<string, string> attributes = new Dictionary<string, string>();
                foreach (System.Xml.XPath.XPathNavigator attil in stdnavi.Select("@*"))
                {
                    attributes.Add(attil.Name, attil.InnerXml);
                }

                return device.Port.MayShowUIControl(name, attributes);
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Calls the subclass hook directly and returns its model without the shared layout
        /// attributes; TryFillContent uses the private createModelFromNode, which adds them.
        /// </summary>
        public ACustomControlModel CreateModelFromNode(XPathNavigator stdnavi, XPathNavigator rootNavigator)
        {
            return aCreateModelFromNode(stdnavi, rootNavigator);
        }

        /// <summary>
        /// Recurses first, so the innermost exception's type, message and stack trace are shown
        /// before those of the outer exceptions.
        /// </summary>
        protected void showException(Exception exc)
        {
            if (exc != null)
            {
                showException(exc.InnerException);

                milador.evvodor.core.MessageBox.Show(exc.GetType().ToString() + exc.Message);
                milador.evvodor.core.MessageBox.Show(exc.StackTrace);
            }
        }


        /// <summary>
        /// Sets the new control's Language from the currently selected culture, so culture-aware
        /// bindings format values for that locale.
        /// </summary>
        public UserControl CreateControl()
        {
            UserControl control = createControl();
            XmlLanguage xl = XmlLanguage.GetLanguage(CultureLoader.Instance.SelectedLocale);
            control.Language = xl;
            return control;
        }

        #region public methods
        public static string GetName(System.Xml.XPath.XPathNavigator navi)
        {
            return navi.GetAttribute(_attribute_Name, string.Empty);
        }

        /// <summary>
        /// Order matters here: the model with its layout settings is built first, then the subclass
        /// adds child models, then the model is bound to the control. Errors in the last two steps
        /// are shown and give null, but errors while building the model are not caught here.
        /// </summary>
        public ACustomControlModel TryFillContent(XPathNavigator navi, UserControl targetControl, XPathNavigator rootNavigator)
        {
            ACustomControlModel model = createModelFromNode(navi, rootNavigator);
            if (model == null)
                return null;

            try
            {
                createSubModels(navi, rootNavigator, model);
                Connect(targetControl, model);
                return model;
            }
            catch (Exception exc)
            {
                showException(exc);
                return null;
            }
        }

        /// <summary>
        /// A null target control leaves the model unbound and skips fillSubContent.
        /// </summary>
        public void Connect(UserControl targetControl, ACustomControlModel model)
        {
            if (targetControl != null)
            {
                targetControl.DataContext = model;
                fillSubContent(model, targetControl);
            }
        }

        private void setDataContext(UserControl targetControl, object context)
        {
            targetControl.DataContext = context;
        }

        /// <summary>
        /// Adds attributes common to every control to the subclass's model. Missing values default
        /// to row 0, column 0, spans of 1 and a hidden header.
        /// </summary>
        private ACustomControlModel createModelFromNode(XPathNavigator stdnavi, XPathNavigator rootNavigator)
        {
            ACustomControlModel model = CreateModelFromNode(stdnavi, rootNavigator);
            if (model == null)
                return null;

            model.GridRow = stdnavi.GetAttributeAsInt32(_attribute_Row) ?? 0;
            model.GridColumn = stdnavi.GetAttributeAsInt32(_attribute_Col) ?? 0;
            model.RowSpan = stdnavi.GetAttributeAsInt32(_attribute_RowSpan) ?? 1;
            model.ColSpan = stdnavi.GetAttributeAsInt32(_attribute_ColSpan) ?? 1;
            model.ShowHeader = stdnavi.GetAttributeAsBool(_attribute_HeaderVisible, false);

            // ShowOuterBorder="true" applies a 1-unit border with 5-unit margin and padding;
            // otherwise the border values are left as the model sets them.
            if (stdnavi.GetAttributeAsBool(_attribute_OuterBorder, false))
            {
                model.OuterBorderThickness = _standard_outerborder;
                model.OuterBorderMargin = _standard_outerborderMargin;
                model.OuterBorderPadding = _standard_outerborderPadding;
            }

            // A missing WaitFor attribute yields an empty string, because
            // XPathNavigator.GetAttribute returns empty rather than null.
            model.WaitsFor = stdnavi.GetAttribute(_attribute_WaitsFor, _attribute_WaitsFor_ns);
            string strid = stdnavi.GetAttribute(_attribute_Header_strid, _attribute_Header_strid_ns);
            if (!string.IsNullOrWhiteSpace(strid))
            {
                int? headerSize;
                //get header size
                try
                {
                    headerSize = stdnavi.GetAttributeAsInt32(_attribute_Header_size);
                    // A header size of 0, or one that cannot be read, is treated as absent, so the
                    // localized header is added without an explicit size.
                    if (headerSize == 0)
                        headerSize = null;
                }
                catch
                {
                    headerSize = null;
                }

                if (headerSize != null)
                    model.AddLocalizedString(strid, _header, headerSize.Value);
                else
                    model.AddLocalizedString(strid, _header);
            }

            return model;
        }

        /// <summary>
        /// Returns the cached factory for a name. Otherwise it creates one on the UI thread and
        /// caches it if creation succeeds. The dictionary itself is used without a lock.
        /// </summary>
        public static ACustomControlFactory FactoryByName(string name)
        {
            if (_factories.ContainsKey(name))
            {
                return _factories[name];
            }
            ACustomControlFactory factory =
                 UiDispatcherHolder.Instance.BlockingUiExecute<string, ACustomControlFactory>(tryCreateFactory, name);

            if (factory != null)
            {
                _factories.Add(name, factory);
            }


            return factory;
        }

        #endregion

        #region private methods
        /// <summary>
        /// Maps a node name to a class in this namespace with the same name; for example,
        /// "AirPressure" resolves to the AirPressure factory. Grid definition nodes and any name
        /// that cannot be instantiated or is not a factory give null.
        /// </summary>
        private static ACustomControlFactory tryCreateFactory(string name)
        {
            //special case
            if ("ColumnDefinition" == name || "RowDefinition" == name)
                return null;

            try
            {
                return Activator.CreateInstance(Assembly.GetExecutingAssembly().FullName,
                    @"milador.evvodor.loaddata.customcontrolfactories." + name).Unwrap() as ACustomControlFactory;
            }
            catch
            {
            }

            return null;
        }
        #endregion
    }
}
