/*
 * Creates the AppVolumeFlowRate pairing for ACustomControlFactory: a parameterless
 * AppVolumeFlowRateControl view and an AppVolumeFlowRateModel filled from XML.
 */
using milador.evvodor.controls.model;
using milador.evvodor.controls.view;
using System.Windows.Controls;
using System.Xml.XPath;

namespace milador.evvodor.loaddata.customcontrolfactories
{
    public class AppVolumeFlowRate : ACustomControlFactory
    {
        protected override UserControl createControl()
        {
            return new AppVolumeFlowRateControl();
        }

        protected override ACustomControlModel aCreateModelFromNode(XPathNavigator stdnavi, XPathNavigator rootNavigator)
        {
            var rslt = new AppVolumeFlowRateModel(GetName(stdnavi), GetBaseVisibility(stdnavi));
            // Success is decided solely by ParseXmlConfig; on false the constructed model is
            // discarded and the caller of this override receives null.
            if (rslt != null && rslt.ParseXmlConfig(stdnavi, rootNavigator))
            {
                return rslt;
            }
            return null;
        }
    }
}
