/*
 * Provides ACustomControlFactory with ConstantOutputControl and a ConstantOutputModel, the model
 * built from stdnavi's name and base visibility and then configured by ParseXmlConfig.
 */
using milador.evvodor.controls.model;
using milador.evvodor.controls.view;
using System.Windows.Controls;
using System.Xml.XPath;

namespace milador.evvodor.loaddata.customcontrolfactories
{
    public class ConstantOutput : ACustomControlFactory
    {
        protected override UserControl createControl()
        {
            return new ConstantOutputControl();
        }

        protected override ACustomControlModel aCreateModelFromNode(XPathNavigator stdnavi, XPathNavigator rootNavigator)
        {
            var rslt = new ConstantOutputModel(GetName(stdnavi), GetBaseVisibility(stdnavi));
            // Returning null instead of the model when parsing fails keeps unparsed models out of
            // the result.
            if (rslt != null && rslt.ParseXmlConfig(stdnavi, rootNavigator))
            {
                return rslt;
            }
            return null;
        }
    }
}
