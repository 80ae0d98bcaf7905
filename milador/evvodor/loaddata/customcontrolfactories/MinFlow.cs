using milador.evvodor.controls.model;
using MinFluxListControl = milador.evvodor.controls.view.MinFluxControl;
using MinFluxControlModel = milador.evvodor.controls.model.MinFluxModel;
using System.Xml.XPath;
using System.Windows.Controls;

namespace milador.evvodor.loaddata.customcontrolfactories
{
    /// <summary>
    /// Element MinFlow: another name of MinFlux. The list control and model it was written for
    /// (MinFluxListControl, MinFluxControlModel) exist under the names MinFluxControl and
    /// MinFluxModel, which the aliases above give it.
    /// </summary>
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
            MinFluxControlModel model = new MinFluxControlModel(stdnavi, GetName(stdnavi), GetBaseVisibility(stdnavi));
            if (null != model && model.ParseXmlConfig(stdnavi, rootNavigator))
                return model;
            else
                return null;
        }
        #endregion
    }
}
