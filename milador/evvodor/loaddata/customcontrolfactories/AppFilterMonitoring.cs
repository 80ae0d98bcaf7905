/*
 * Supplies ACustomControlFactory with a fresh AppFilterMonitoringControl view and an
 * AppFilterMonitoringModel configured from the XML navigators.
 */
using milador.evvodor.controls.model;
using milador.evvodor.controls.view;
using System.Windows.Controls;
using System.Xml.XPath;

namespace milador.evvodor.loaddata.customcontrolfactories
{
    public class AppFilterMonitoring : ACustomControlFactory
    {
        /// <summary>
        /// Each call yields a distinct view object.
        /// </summary>
        protected override UserControl createControl()
        {
            return new AppFilterMonitoringControl();
        }

        protected override ACustomControlModel aCreateModelFromNode(XPathNavigator stdnavi, XPathNavigator rootNavigator)
        {
            var rslt = new AppFilterMonitoringModel(GetName(stdnavi), GetBaseVisibility(stdnavi));
            // Null is returned whenever ParseXmlConfig reports failure, so only models whose
            // parsing succeeded leave this method.
            if (rslt != null && rslt.ParseXmlConfig(stdnavi, rootNavigator))
            {
                return rslt;
            }
            return null;
        }
    }
}
