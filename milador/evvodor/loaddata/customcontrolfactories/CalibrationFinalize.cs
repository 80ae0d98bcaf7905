/*
 * Supplies CalibrationFinalizeControl as the view and a CalibrationFinalizeModel read from XML
 * config to ACustomControlFactory, following the same flow as CalibrationInit and
 * CalibrationReset.
 */
using milador.evvodor.controls.model;
using milador.evvodor.controls.view;
using System.Windows.Controls;
using System.Xml.XPath;

namespace milador.evvodor.loaddata.customcontrolfactories
{
    public class CalibrationFinalize : ACustomControlFactory
    {
        protected override UserControl createControl()
        {
            return new CalibrationFinalizeControl();
        }

        protected override ACustomControlModel aCreateModelFromNode(XPathNavigator stdnavi, XPathNavigator rootNavigator)
        {
            var rslt = new CalibrationFinalizeModel(GetName(stdnavi), GetBaseVisibility(stdnavi));
            // The model is returned only when ParseXmlConfig returns true; otherwise null.
            if (rslt != null && rslt.ParseXmlConfig(stdnavi, rootNavigator))
            {
                return rslt;
            }
            return null;
        }
    }
}
