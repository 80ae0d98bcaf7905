/*
 * Gives ACustomControlFactory a new CalibrationInitControl and a CalibrationInitModel, the model
 * seeded with the node's name and base visibility before parsing.
 */
using milador.evvodor.controls.model;
using milador.evvodor.controls.view;
using System.Windows.Controls;
using System.Xml.XPath;

namespace milador.evvodor.loaddata.customcontrolfactories
{
    public class CalibrationInit : ACustomControlFactory
    {
        protected override UserControl createControl()
        {
            return new CalibrationInitControl();
        }

        protected override ACustomControlModel aCreateModelFromNode(XPathNavigator stdnavi, XPathNavigator rootNavigator)
        {
            var rslt = new CalibrationInitModel(GetName(stdnavi), GetBaseVisibility(stdnavi));
            // ParseXmlConfig receives both the element navigator and rootNavigator; a false result
            // means null is returned.
            if (rslt != null && rslt.ParseXmlConfig(stdnavi, rootNavigator))
            {
                return rslt;
            }
            return null;
        }
    }
}
