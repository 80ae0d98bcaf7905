/*
 * Pairs MinFluxControl with a MinFluxModel that, unlike the other models here, also receives
 * stdnavi itself in its constructor before ParseXmlConfig runs.
 */
using milador.evvodor.controls.model;
using milador.evvodor.controls.view;
using System.Windows.Controls;
using System.Xml.XPath;

namespace milador.evvodor.loaddata.customcontrolfactories
{
	public class MinFlux : ACustomControlFactory
	{
		protected override UserControl createControl()
		{
            return new MinFluxControl();
		}

		protected override ACustomControlModel aCreateModelFromNode(XPathNavigator stdnavi, XPathNavigator rootNavigator)
		{
            var rslt = new MinFluxModel(stdnavi, GetName(stdnavi), GetBaseVisibility(stdnavi));
			// Null is returned if parsing fails.
			if (rslt != null && rslt.ParseXmlConfig(stdnavi, rootNavigator))
			{
				return rslt;
			}
			return null;
		}
	}
}
