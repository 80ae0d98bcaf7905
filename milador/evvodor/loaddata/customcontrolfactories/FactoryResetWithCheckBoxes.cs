/*
 * Provides FactoryResetWithCheckBoxesControl and a FactoryResetWithCheckBoxesModel, distinct from
 * the plain FactoryReset pair, through the ACustomControlFactory overrides.
 */
using milador.evvodor.controls.model;
using milador.evvodor.controls.view;
using System.Windows.Controls;
using System.Xml.XPath;

namespace milador.evvodor.loaddata.customcontrolfactories
{
	public class FactoryResetWithCheckBoxes : ACustomControlFactory
	{
		protected override UserControl createControl()
		{
			return new FactoryResetWithCheckBoxesControl();
		}

        protected override ACustomControlModel aCreateModelFromNode(XPathNavigator stdnavi, XPathNavigator rootNavigator)
		{
            var rslt = new FactoryResetWithCheckBoxesModel(GetName(stdnavi), GetBaseVisibility(stdnavi));
			// The model is seeded with the node's name and base visibility and returned only if
			// ParseXmlConfig succeeds; otherwise null.
			if (rslt != null && rslt.ParseXmlConfig(stdnavi, rootNavigator))
			{
				return rslt;
			}
			return null;
		}
	}
}
