/*
 * Creates the model and view for a wizard element. The model parses its settings from the element
 * and the root, and a failed parse makes the factory return null.
 */
using System.Xml.XPath;
using System.Windows.Controls;
using milador.evvodor.controls.custom.model;
using milador.evvodor.controls.model;
using milador.evvodor.controls.view;
using milador.evvodor.loaddata;

namespace milador.evvodor.loaddata.customcontrolfactories
{
    public class Wizard : ACustomControlFactory
    {
        protected override UserControl createControl()
        {
            return new WizardControl();
        }

        protected override ACustomControlModel aCreateModelFromNode(XPathNavigator stdnavi, XPathNavigator rootNavigator)
        {
            WizardModel model = new WizardModel(GetName(stdnavi), GetBaseVisibility(stdnavi));

            if (model != null && model.ParseXmlConfig(stdnavi, rootNavigator))
                return model;

            return null;
        }
    }
}
