/*
 * Supplies FactoryResetControl and a FactoryResetModel, configured from an XML node, to
 * ACustomControlFactory; FactoryResetWithCheckBoxes is a separate pair.
 */
using milador.evvodor.controls.model;
using milador.evvodor.controls.view;
using System.Windows.Controls;
using System.Xml.XPath;

namespace milador.evvodor.loaddata.customcontrolfactories
{
	public class FactoryReset : ACustomControlFactory
	{
		protected override UserControl createControl()
		{
			return new FactoryResetControl();
		}

		protected override ACustomControlModel aCreateModelFromNode(XPathNavigator stdnavi, XPathNavigator rootNavigator)
		{
			var rslt = new FactoryResetModel(GetName(stdnavi), GetBaseVisibility(stdnavi));
			// Null unless ParseXmlConfig succeeds on stdnavi and rootNavigator.
			if (rslt != null && rslt.ParseXmlConfig(stdnavi, rootNavigator))
			{
				return rslt;
			}
			return null;
		}
	}
}
