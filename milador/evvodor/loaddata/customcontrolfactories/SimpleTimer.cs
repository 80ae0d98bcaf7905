/*
 * Creates the model and view for a timer element. The model reads its own settings from the
 * element and the document root, and a failed parse makes the factory return null instead of a
 * model.
 */
using System.Xml.XPath;
using System.Windows.Controls;
using milador.evvodor.controls.custom.model;
using milador.evvodor.controls.model;
using milador.evvodor.controls.view;
using milador.evvodor.loaddata;

namespace milador.evvodor.loaddata.customcontrolfactories
{
    public class SimpleTimer : ACustomControlFactory
    {
        protected override UserControl createControl()
        {
            return new SimpleTimerControl();
        }

        protected override ACustomControlModel aCreateModelFromNode(XPathNavigator stdnavi, XPathNavigator rootNavigator)
        {
            SimpleTimerModel model = new SimpleTimerModel(stdnavi, GetName(stdnavi), GetBaseVisibility(stdnavi));

            if (model != null && model.ParseXmlConfig(stdnavi, rootNavigator))
                return model;

            return null;
        }
    }
}
