/*
 * Creates a PhysOutputListControl and a PhysOutputListControlModel that receives the node itself
 * along with its name and base visibility.
 */
using System.Windows;
using System.Windows.Controls;
using milador.evvodor.controls.view;
using milador.evvodor.controls.custom.model;
using milador.evvodor.controls.model;

namespace milador.evvodor.loaddata.customcontrolfactories
{
	public class PhysOutputList : ACustomControlFactory
	{
		protected override UserControl
			createControl()
		{
			return new PhysOutputListControl();
		}

		protected override ACustomControlModel aCreateModelFromNode(
			System.Xml.XPath.XPathNavigator	stdnavi,
			System.Xml.XPath.XPathNavigator rootNavigator)
		{
			PhysOutputListControlModel model =
				new PhysOutputListControlModel(
				stdnavi, 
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
