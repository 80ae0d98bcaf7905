/*
 * Supplies the air-pressure control to the generic factory. The base class calls createControl for
 * the view and aCreateModelFromNode for the model, and that model is returned only when its XML
 * configuration parses.
 */
using milador.evvodor.controls.model;
using milador.evvodor.controls.view;
using System.Windows.Controls;
using System.Xml.XPath;

namespace milador.evvodor.loaddata.customcontrolfactories
{
    public class AirPressure : ACustomControlFactory
    {
        protected override UserControl createControl()
        {
            return new AirPressureControl();
        }

        protected override ACustomControlModel aCreateModelFromNode(XPathNavigator stdnavi, XPathNavigator rootNavigator)
        {
            // Name and base visibility come from the node through the base-class helpers; if
            // ParseXmlConfig rejects the node, the factory yields null and no control is filled.
            AirPressureModel control = new AirPressureModel(GetName(stdnavi), GetBaseVisibility(stdnavi));
            if (control != null
                && control.ParseXmlConfig(stdnavi, rootNavigator))
            {
                return control;
            }

            return null;
        }
    }
}
