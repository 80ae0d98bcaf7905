/*
 * Creates a ResponseTimeControl and a ResponseTimeModel carrying the configuration node's name and
 * base visibility.
 */
using System.Windows;
using System.Windows.Controls;
using milador.evvodor.controls.view;
using milador.evvodor.controls.model;

namespace milador.evvodor.loaddata.customcontrolfactories
{
	public class ResponseTime : ACustomControlFactory
	{
		protected override UserControl
			createControl()
		{
			return new ResponseTimeControl();
		}

		protected override ACustomControlModel aCreateModelFromNode(
			System.Xml.XPath.XPathNavigator stdnavi,
			System.Xml.XPath.XPathNavigator rootNavigator)
		{
			ResponseTimeModel model =
				new ResponseTimeModel(
					ACustomControlFactory.GetName(stdnavi),
					ACustomControlFactory.GetBaseVisibility(stdnavi));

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
