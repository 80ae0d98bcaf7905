/*
 * Gives ACustomControlFactory a HeatingModeControl and a HeatingModeModel built from XML
 * configuration.
 */
using milador.evvodor.controls.model;
using milador.evvodor.controls.view;
using System.Windows.Controls;
using System.Xml.XPath;

namespace milador.evvodor.loaddata.customcontrolfactories
{
	public class HeatingMode : ACustomControlFactory
	{
		protected override UserControl createControl()
		{
			return new HeatingModeControl();
		}

		protected override ACustomControlModel aCreateModelFromNode(XPathNavigator stdnavi, XPathNavigator rootNavigator)
		{
			var rslt = new HeatingModeModel(GetName(stdnavi), GetBaseVisibility(stdnavi));
			// The model is returned only after a successful ParseXmlConfig; a false result yields
			// null.
			if (rslt != null && rslt.ParseXmlConfig(stdnavi, rootNavigator))
			{
				return rslt;
			}
			return null;
		}
	}
}
