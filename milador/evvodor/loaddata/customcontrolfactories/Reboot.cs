/*
 * Creates a RebootControl and a RebootModel carrying the configuration node's name and base
 * visibility.
 */
using System.Windows;
using System.Windows.Controls;
using milador.evvodor.controls.view;
using milador.evvodor.controls.model;

namespace milador.evvodor.loaddata.customcontrolfactories
{
	public class Reboot : ACustomControlFactory
	{
		protected override UserControl
			createControl()
		{
			return new RebootControl();
		}

		protected override ACustomControlModel aCreateModelFromNode(
			System.Xml.XPath.XPathNavigator stdnavi,
			System.Xml.XPath.XPathNavigator rootNavigator)
		{
			RebootModel model =
				new RebootModel(ACustomControlFactory.GetName(stdnavi), ACustomControlFactory.GetBaseVisibility(stdnavi));

			// The model is returned only when its ParseXmlConfig accepts the node; otherwise the
			// factory yields null.
			if (model != null && model.ParseXmlConfig(stdnavi, rootNavigator))
			{
				return model;
			}

			return null;
		}
	}
}
