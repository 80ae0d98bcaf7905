/*
 * Supplies MinMaxValuesControl and a MinMaxValuesModel configured from XML, through the
 * createControl and aCreateModelFromNode overrides.
 */
using milador.evvodor.controls.model;
using milador.evvodor.controls.view;
using System.Windows.Controls;
using System.Xml.XPath;

namespace milador.evvodor.loaddata.customcontrolfactories
{
    public class MinMaxValues : ACustomControlFactory
    {
        protected override UserControl createControl()
        {
            return new MinMaxValuesControl();
        }

        protected override ACustomControlModel aCreateModelFromNode(XPathNavigator stdnavi, XPathNavigator rootNavigator)
        {
            var rslt = new MinMaxValuesModel(GetName(stdnavi), GetBaseVisibility(stdnavi));
            // The model is created with stdnavi's name and base visibility, then returned only if
            // ParseXmlConfig accepts the node and rootNavigator; otherwise null.
            if (rslt != null && rslt.ParseXmlConfig(stdnavi, rootNavigator))
            {
                return rslt;
            }
            return null;
        }
    }
}
