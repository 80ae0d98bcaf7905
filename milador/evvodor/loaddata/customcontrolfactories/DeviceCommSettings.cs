/*
 * The only internal factory among these, pairing DeviceCommSettingsControl with a
 * DeviceCommSettingsControlModel configured from XML.
 */
using milador.evvodor.controls.model;
using milador.evvodor.controls.view;
using System.Windows.Controls;
using System.Xml.XPath;

namespace milador.evvodor.loaddata.customcontrolfactories
{
	internal class DeviceCommSettings : ACustomControlFactory
	{
		protected override UserControl createControl()
		{
            return new DeviceCommSettingsControl();
		}

		protected override ACustomControlModel aCreateModelFromNode(XPathNavigator stdnavi, XPathNavigator rootNavigator)
		{
            var rslt = new DeviceCommSettingsControlModel(GetName(stdnavi), GetBaseVisibility(stdnavi));
			// Null is returned when ParseXmlConfig rejects stdnavi and rootNavigator; otherwise
			// the model.
			if (rslt != null && rslt.ParseXmlConfig(stdnavi, rootNavigator))
			{
				return rslt;
			}
			return null;
		}
	}
}
