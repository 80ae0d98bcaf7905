/*
 * Creates wizard page models and views, returning null when the model's own XML parse fails, and
 * links the page's content models to one another once they exist.
 */
using System.Linq;
using System.Windows.Controls;
using System.Xml.XPath;
using milador.evvodor.controls.model;
using milador.evvodor.controls.view;
using milador.evvodor.loaddata;

namespace milador.evvodor.loaddata.customcontrolfactories
{
    public class WizardPage : ACustomControlFactory
    {
        protected override UserControl createControl()
        {
            return new controls.view.WizardPage();
        }

        protected override ACustomControlModel aCreateModelFromNode(XPathNavigator stdnavi, XPathNavigator rootNavigator)
        {
            WizardPageModel model = new WizardPageModel(GetName(stdnavi), GetBaseVisibility(stdnavi));

            if (model != null && model.ParseXmlConfig(stdnavi, rootNavigator))
                return model;

            return null;
        }

        /// <summary>
        /// Each content model that names another in WaitsFor is marked unfinished and subscribed to
        /// the ControlReady event of the first sibling with that Name. If no sibling matches,
        /// DependencyFinished still becomes false, and nothing here subscribes it to any event.
        /// </summary>
        protected override void fillSubContent(ACustomControlModel parentModel, UserControl rootControl)
        {
            WizardPageModel model = parentModel as WizardPageModel;
            model.ContentModels.Where(acc => !string.IsNullOrEmpty(acc.WaitsFor)).ToList().ForEach(acc =>
            {
                ACustomControlModel dependency =
                    model.ContentModels.FirstOrDefault(dop => dop.Name == acc.WaitsFor);

                if (dependency != null)
                    dependency.ControlReady += acc.DependencyModelIsReady;

                acc.DependencyFinished = false;
            });
        }
    }
}
