/*
 * Supplies AutoAdjustmentControl and an AutoAdjustmentModel whose configuration comes from the
 * given XML navigators.
 */
using milador.evvodor.controls.model;
using milador.evvodor.controls.view;
using System.Windows.Controls;
using System.Xml.XPath;

namespace milador.evvodor.loaddata.customcontrolfactories
{
	public class AutoAdjustment : ACustomControlFactory
	{
		protected override UserControl createControl()
		{
			return new AutoAdjustmentControl();
		}

		protected override ACustomControlModel aCreateModelFromNode(XPathNavigator stdnavi, XPathNavigator rootNavigator)
		{
			var rslt = new AutoAdjustmentModel(GetName(stdnavi), GetBaseVisibility(stdnavi));
			// Only a model whose ParseXmlConfig returns true is handed back; otherwise null.
			if (rslt != null && rslt.ParseXmlConfig(stdnavi, rootNavigator))
			{
				return rslt;
			}
			return null;
		}
	}
}
