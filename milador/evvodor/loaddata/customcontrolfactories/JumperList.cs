/*
 * Pairs JumperListControl with a JumperListControlModel that takes the node's name and base
 * visibility and is then configured from XML.
 */
using milador.evvodor.controls.custom.model;
using milador.evvodor.controls.model;
using milador.evvodor.controls.view;
using System.Windows.Controls;
using System.Xml.XPath;

namespace milador.evvodor.loaddata.customcontrolfactories
{
	public class JumperList : ACustomControlFactory
	{
		protected override UserControl createControl()
		{
			return new JumperListControl();
		}

		protected override ACustomControlModel aCreateModelFromNode(XPathNavigator stdnavi, XPathNavigator rootNavigator)
		{
			var rslt = new JumperListControlModel(GetName(stdnavi), GetBaseVisibility(stdnavi));
			// ParseXmlConfig sees both stdnavi and rootNavigator; on false, null is returned.
			if (rslt != null && rslt.ParseXmlConfig(stdnavi, rootNavigator))
			{
				return rslt;
			}
			return null;
		}
	}
}
