/*
 * Creates the CalibrationResetControl view and a CalibrationResetModel whose settings
 * ParseXmlConfig reads from XML, as overrides of ACustomControlFactory.
 */
using milador.evvodor.controls.model;
using milador.evvodor.controls.view;
using System.Windows.Controls;
using System.Xml.XPath;

namespace milador.evvodor.loaddata.customcontrolfactories
{
    public class CalibrationReset : ACustomControlFactory
    {
        protected override UserControl createControl()
        {
            // Parameterless; a new control is created on each call.
            return new CalibrationResetControl();
        }

        protected override ACustomControlModel aCreateModelFromNode(XPathNavigator stdnavi, XPathNavigator rootNavigator)
        {
            var rslt = new CalibrationResetModel(GetName(stdnavi), GetBaseVisibility(stdnavi));
            // Null signals a configuration that failed to parse.
            if (rslt != null && rslt.ParseXmlConfig(stdnavi, rootNavigator))
            {
                return rslt;
            }
            return null;
        }
    }
}
