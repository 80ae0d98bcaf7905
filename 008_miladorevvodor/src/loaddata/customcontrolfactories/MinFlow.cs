using milador.evvodor.controls.custom;
using milador.evvodor.controls.custom.model;
using System.Xml.XPath;
using System.Windows.Controls;

namespace milador.evvodor.loaddata.customcontrolfactories
{
    public class MinFlow : ACustomControlFactory
    {
        #region Implementation of ACustomControlFactory

        /// <summary>
        /// Each call returns a new list control.
        /// </summary>
        protected override UserControl createControl()
        {
            return new MinFluxListControl();
        }

        /// <summary>
        /// Returns null when the XML fails to parse, so callers must handle a missing model for
        /// that node.
        /// </summary>
        protected override ACustomControlModel aCreateModelFromNode(XPathNavigator stdnavi, XPathNavigator rootNavigator)
        {
            MinFluxControlModel model = new MinFluxControlModel(GetName(stdnavi), GetBaseVisibility(stdnavi));
            if (null != model && model.ParseXmlConfig(stdnavi, rootNavigator))
                return model;
            else
                return null;
        }
        #endregion
    }
}
