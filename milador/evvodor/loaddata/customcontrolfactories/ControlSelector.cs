/*
 * Supplies ControlSelectorControl and a ControlSelectorModel parsed from XML to
 * ACustomControlFactory.
 */
using milador.evvodor.controls.model;
using milador.evvodor.controls.view;
using System.Windows.Controls;
using System.Xml.XPath;

namespace milador.evvodor.loaddata.customcontrolfactories
{
	public class ControlSelector : ACustomControlFactory
	{
		protected override UserControl createControl()
		{
			return new ControlSelectorControl();
		}

		protected override ACustomControlModel aCreateModelFromNode(XPathNavigator stdnavi, XPathNavigator rootNavigator)
		{
			var rslt = new ControlSelectorModel(GetName(stdnavi), GetBaseVisibility(stdnavi));
			// The constructed model is returned only if ParseXmlConfig succeeds with stdnavi and
			// rootNavigator; otherwise the result is null.
			if (rslt != null && rslt.ParseXmlConfig(stdnavi, rootNavigator))
			{
				return rslt;
			}
			return null;
		}
	}
}
