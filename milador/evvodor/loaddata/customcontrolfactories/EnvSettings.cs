/*
 * Pairs EnvSettingsControl with an EnvSettingsModel configured from XML, through the
 * ACustomControlFactory overrides.
 */
using milador.evvodor.controls.model;
using milador.evvodor.controls.view;
using System.Windows.Controls;
using System.Xml.XPath;

namespace milador.evvodor.loaddata.customcontrolfactories
{
	public class EnvSettings : ACustomControlFactory
	{
		protected override UserControl createControl()
		{
            return new EnvSettingsControl();
		}

		protected override ACustomControlModel aCreateModelFromNode(XPathNavigator stdnavi, XPathNavigator rootNavigator)
		{
            var rslt = new EnvSettingsModel(GetName(stdnavi), GetBaseVisibility(stdnavi));
			// The model takes stdnavi's name and base visibility first; if ParseXmlConfig then
			// fails, null comes back instead.
			if (rslt != null && rslt.ParseXmlConfig(stdnavi, rootNavigator))
			{
				return rslt;
			}
			return null;
		}
	}
}
