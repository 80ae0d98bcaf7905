/*
 * Pairs the AppDiffPressureControl view with an AppDiffPressureModel built from an XML config
 * node, as overrides of the ACustomControlFactory hooks.
 */
using milador.evvodor.controls.model;
using milador.evvodor.controls.view;
using System.Windows.Controls;
using System.Xml.XPath;

namespace milador.evvodor.loaddata.customcontrolfactories
{
    public class AppDiffPressure : ACustomControlFactory
    {
        protected override UserControl createControl()
        {
            return new AppDiffPressureControl();
        }

        protected override ACustomControlModel aCreateModelFromNode(XPathNavigator stdnavi, XPathNavigator rootNavigator)
        {
            var rslt = new AppDiffPressureModel(GetName(stdnavi), GetBaseVisibility(stdnavi));
            // The model keeps the node's name and base visibility; if ParseXmlConfig returns
            // false, the model is dropped and null is returned.
            if( rslt != null && rslt.ParseXmlConfig(stdnavi, rootNavigator))
            {
                return rslt;
            }
            return null;
        }
    }
}
