/*
 * Creates the model and view for a sorption isotherm element. The model parses its own settings
 * from the element and the root, and a failed parse yields null instead of a model.
 */
using System.Xml.XPath;
using System.Windows.Controls;
using milador.evvodor.controls.model;
using milador.evvodor.controls.view;
using milador.evvodor.loaddata;

namespace milador.evvodor.loaddata.customcontrolfactories
{
    public class SorptionIsotherm : ACustomControlFactory
    {
        protected override UserControl createControl()
        {
            return new SorptionIsothermControl();
        }

        protected override ACustomControlModel aCreateModelFromNode(XPathNavigator stdnavi, XPathNavigator rootNavigator)
        {
            SorptionIsothermModel model =
                new SorptionIsothermModel(GetName(stdnavi), GetBaseVisibility(stdnavi));

            if (model != null && model.ParseXmlConfig(stdnavi, rootNavigator))
                return model;

            return null;
        }
    }
}
