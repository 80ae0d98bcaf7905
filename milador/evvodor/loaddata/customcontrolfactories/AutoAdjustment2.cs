/*
 * Supplies ACustomControlFactory with AutoAdjustment2Control and AutoAdjustment2Model, a pair
 * separate from the AutoAdjustment factory but with the same construct-then-parse flow.
 */
using milador.evvodor.controls.model;
using milador.evvodor.controls.view;
using System.Windows.Controls;
using System.Xml.XPath;

namespace milador.evvodor.loaddata.customcontrolfactories
{
    public class AutoAdjustment2 : ACustomControlFactory
    {
        protected override UserControl createControl()
        {
            return new AutoAdjustment2Control();
        }

        protected override ACustomControlModel aCreateModelFromNode(XPathNavigator stdnavi, XPathNavigator rootNavigator)
        {
            var rslt = new AutoAdjustment2Model(GetName(stdnavi), GetBaseVisibility(stdnavi));
            // The model is built with the node's name and base visibility, then kept only if
            // ParseXmlConfig succeeds.
            if (rslt != null && rslt.ParseXmlConfig(stdnavi, rootNavigator))
            {
                return rslt;
            }
            return null;
        }
    }
}
