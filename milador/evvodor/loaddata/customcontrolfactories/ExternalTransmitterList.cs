/*
 * Pairs ExternalTransmitterListControl with an ExternalTransmittersControlModel (note the plural)
 * built from the node's name and base visibility and configured from XML.
 */
using System.Windows.Controls;
using System.Xml.XPath;
using milador.evvodor.controls.custom.model;
using milador.evvodor.controls.model;
using milador.evvodor.controls.view;

namespace milador.evvodor.loaddata.customcontrolfactories
{
	public class ExternalTransmitterList : ACustomControlFactory
	{
		protected override UserControl createControl()
		{
			return new ExternalTransmitterListControl();
		}

		protected override ACustomControlModel aCreateModelFromNode(XPathNavigator stdnavi, XPathNavigator rootNavigator)
		{
			var rslt = new ExternalTransmittersControlModel(GetName(stdnavi), GetBaseVisibility(stdnavi));
			// When ParseXmlConfig returns false the model is discarded and null is returned.
			if (rslt != null && rslt.ParseXmlConfig(stdnavi, rootNavigator))
			{
				return rslt;
			}
			return null;
		}
	}
}
