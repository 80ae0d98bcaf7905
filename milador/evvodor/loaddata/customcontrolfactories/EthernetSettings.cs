/*
 * Provides EthernetSettingsControl and an EthernetSettingsModel parsed from XML navigators to
 * ACustomControlFactory.
 */
using milador.evvodor.controls.model;
using milador.evvodor.controls.view;
using System.Windows.Controls;
using System.Xml.XPath;

namespace milador.evvodor.loaddata.customcontrolfactories
{
	public class EthernetSettings : ACustomControlFactory
	{
		protected override UserControl createControl()
		{
			return new EthernetSettingsControl();
		}

		protected override ACustomControlModel aCreateModelFromNode(XPathNavigator stdnavi, XPathNavigator rootNavigator)
		{
			var rslt = new EthernetSettingsModel(GetName(stdnavi), GetBaseVisibility(stdnavi));
			// Parsing failure, reported by a false return from ParseXmlConfig, makes this method
			// return null.
			if (rslt != null && rslt.ParseXmlConfig(stdnavi, rootNavigator))
			{
				return rslt;
			}
			return null;
		}
	}
}
