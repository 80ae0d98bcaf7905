/*
 * Connects AutoAdjustmentBehaviorControl to an AutoAdjustmentBehaviorModel that is constructed
 * from the node's name and base visibility and then parsed from XML.
 */
using milador.evvodor.controls.model;
using milador.evvodor.controls.view;
using System.Windows.Controls;
using System.Xml.XPath;

namespace milador.evvodor.loaddata.customcontrolfactories
{
    public class AutoAdjustmentBehavior : ACustomControlFactory
	{
		protected override UserControl createControl()
		{
			return new AutoAdjustmentBehaviorControl();
		}

		protected override ACustomControlModel aCreateModelFromNode(XPathNavigator stdnavi, XPathNavigator rootNavigator)
		{
			var rslt = new AutoAdjustmentBehaviorModel(GetName(stdnavi), GetBaseVisibility(stdnavi));
			// A false from ParseXmlConfig makes this override return null.
			if (rslt != null && rslt.ParseXmlConfig(stdnavi, rootNavigator))
			{
				return rslt;
			}
			return null;
		}
	}
}
