/*
 * Supplies DeviceErrorListControl as the view and a DeviceErrorListModel read from an XML node to
 * ACustomControlFactory.
 */
using System.Windows.Controls;
using System.Xml.XPath;
using milador.evvodor.controls.model;
using milador.evvodor.controls.view;

namespace milador.evvodor.loaddata.customcontrolfactories
{
	public class DeviceErrorList : ACustomControlFactory
	{
		protected override UserControl createControl()
		{
			return new DeviceErrorListControl();
		}

		protected override ACustomControlModel aCreateModelFromNode(XPathNavigator stdnavi, XPathNavigator rootNavigator)
		{
			var rslt = new DeviceErrorListModel(GetName(stdnavi), GetBaseVisibility(stdnavi));
			// Only a model whose ParseXmlConfig returns true is returned; otherwise null.
			if (rslt != null && rslt.ParseXmlConfig(stdnavi, rootNavigator))
			{
				return rslt;
			}
			return null;
		}
	}
}
