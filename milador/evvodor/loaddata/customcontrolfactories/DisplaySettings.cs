/*
 * Gives ACustomControlFactory a DisplaySettingsControl and a DisplaySettingsModel built from the
 * node's name and base visibility.
 */
using milador.evvodor.controls.model;
using milador.evvodor.controls.view;
using System.Windows.Controls;
using System.Xml.XPath;

namespace milador.evvodor.loaddata.customcontrolfactories
{
	public class DisplaySettings : ACustomControlFactory
	{
		protected override UserControl createControl()
		{
			return new DisplaySettingsControl();
		}

		protected override ACustomControlModel aCreateModelFromNode(XPathNavigator stdnavi, XPathNavigator rootNavigator)
		{
			var rslt = new DisplaySettingsModel(GetName(stdnavi), GetBaseVisibility(stdnavi));
			// ParseXmlConfig decides the outcome: true returns the model, false returns null.
			if (rslt != null && rslt.ParseXmlConfig(stdnavi, rootNavigator))
			{
				return rslt;
			}
			return null;
		}
	}
}
