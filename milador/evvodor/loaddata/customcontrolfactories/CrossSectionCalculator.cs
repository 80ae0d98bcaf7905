/*
 * The factory's name differs from what it produces: KanalquerschnittControl and a
 * KanalquerschnittControlModel built from the node's name and base visibility.
 */
using milador.evvodor.controls.model;
using milador.evvodor.controls.view;
using System.Windows.Controls;
using System.Xml.XPath;

namespace milador.evvodor.loaddata.customcontrolfactories
{
	public class CrossSectionCalculator : ACustomControlFactory
	{
		protected override UserControl createControl()
		{
            return new KanalquerschnittControl();
		}

		protected override ACustomControlModel aCreateModelFromNode(XPathNavigator stdnavi, XPathNavigator rootNavigator)
		{
            var rslt = new KanalquerschnittControlModel(GetName(stdnavi), GetBaseVisibility(stdnavi));
			// A false from ParseXmlConfig discards the model and yields null.
			if (rslt != null && rslt.ParseXmlConfig(stdnavi, rootNavigator))
			{
				return rslt;
			}
			return null;
		}
	}
}
