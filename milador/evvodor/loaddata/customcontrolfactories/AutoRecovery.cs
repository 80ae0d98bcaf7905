/*
 * Produces the AutoRecoveryControl view and an AutoRecoveryModel for ACustomControlFactory, the
 * model configured from the passed XML navigators.
 */
using milador.evvodor.controls.model;
using milador.evvodor.controls.view;
using System.Windows.Controls;
using System.Xml.XPath;

namespace milador.evvodor.loaddata.customcontrolfactories
{
	public class AutoRecovery : ACustomControlFactory
	{
		protected override UserControl createControl()
		{
			return new AutoRecoveryControl();
		}

		protected override ACustomControlModel aCreateModelFromNode(XPathNavigator stdnavi, XPathNavigator rootNavigator)
		{
			var rslt = new AutoRecoveryModel(GetName(stdnavi), GetBaseVisibility(stdnavi));
			// The model survives only if ParseXmlConfig accepts stdnavi and rootNavigator;
			// otherwise null.
			if (rslt != null && rslt.ParseXmlConfig(stdnavi, rootNavigator))
			{
				return rslt;
			}
			return null;
		}
	}
}
