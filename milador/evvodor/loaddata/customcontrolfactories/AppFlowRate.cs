/*
 * Builds the AppFlowRate view and model for ACustomControlFactory: the view is constructed with no
 * arguments, the model from a config node.
 */
using milador.evvodor.controls.model;
using milador.evvodor.controls.view;
using System.Windows.Controls;
using System.Xml.XPath;

namespace milador.evvodor.loaddata.customcontrolfactories
{
    public class AppFlowRate : ACustomControlFactory
    {
        protected override UserControl createControl()
        {
            return new AppFlowRateControl();
        }

        protected override ACustomControlModel aCreateModelFromNode(XPathNavigator stdnavi, XPathNavigator rootNavigator)
        {
            // Name and base visibility are read from stdnavi before ParseXmlConfig sees the node
            // and the root navigator; a false result yields null.
            var rslt = new AppFlowRateModel(GetName(stdnavi), GetBaseVisibility(stdnavi));
            if (rslt != null && rslt.ParseXmlConfig(stdnavi, rootNavigator))
            {
                return rslt;
            }
            return null;
        }
    }
}
