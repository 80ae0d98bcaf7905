/*
 * Pairs ConsumptionCounterControl with a ConsumptionCounterModel configured from XML, through the
 * createControl and aCreateModelFromNode overrides.
 */
using milador.evvodor.controls.model;
using milador.evvodor.controls.view;
using System.Windows.Controls;
using System.Xml.XPath;

namespace milador.evvodor.loaddata.customcontrolfactories
{
	public class ConsumptionCounter : ACustomControlFactory
	{
		protected override UserControl createControl()
		{
			return new ConsumptionCounterControl();
		}

		protected override ACustomControlModel aCreateModelFromNode(XPathNavigator stdnavi, XPathNavigator rootNavigator)
		{
			var rslt = new ConsumptionCounterModel(GetName(stdnavi), GetBaseVisibility(stdnavi));
			// Name and base visibility come from stdnavi; the model is kept only if ParseXmlConfig
			// then returns true, else null.
			if (rslt != null && rslt.ParseXmlConfig(stdnavi, rootNavigator))
			{
				return rslt;
			}
			return null;
		}
	}
}
