/*
 * Gives ACustomControlFactory the AppNiveauControl view and an AppNiveauModel parsed from XML
 * configuration.
 */
using milador.evvodor.controls.model;
using milador.evvodor.controls.view;
using System.Windows.Controls;
using System.Xml.XPath;

namespace milador.evvodor.loaddata.customcontrolfactories
{
    public class AppNiveau : ACustomControlFactory
    {
        protected override UserControl createControl()
        {
            return new AppNiveauControl();
        }

        protected override ACustomControlModel aCreateModelFromNode(XPathNavigator stdnavi, XPathNavigator rootNavigator)
        {
            // GetName and GetBaseVisibility run on stdnavi first and feed the constructor;
            // ParseXmlConfig then reads stdnavi plus rootNavigator, and a false return turns the
            // result into null.
            var rslt = new AppNiveauModel(GetName(stdnavi), GetBaseVisibility(stdnavi));
            if (rslt != null && rslt.ParseXmlConfig(stdnavi, rootNavigator))
            {
                return rslt;
            }
            return null;
        }
    }
}
