/*
 * Pairs MeasurementIntervalControl with a MeasurementIntervalControlModel built from the node's
 * name and base visibility and configured by ParseXmlConfig.
 */
using milador.evvodor.controls.model;
using milador.evvodor.controls.view;
using System.Windows.Controls;
using System.Xml.XPath;

namespace milador.evvodor.loaddata.customcontrolfactories
{
	public class MeasurementInterval : ACustomControlFactory
	{
		/// <summary>
		/// Each call creates a new control.
		/// </summary>
		protected override UserControl createControl()
		{
			return new MeasurementIntervalControl();
		}

		protected override ACustomControlModel aCreateModelFromNode(XPathNavigator stdnavi, XPathNavigator rootNavigator)
		{
			var rslt = new MeasurementIntervalControlModel(GetName(stdnavi), GetBaseVisibility(stdnavi));
			// A false parse result turns the return value into null.
			if (rslt != null && rslt.ParseXmlConfig(stdnavi, rootNavigator))
			{
				return rslt;
			}
			return null;
		}
	}
}
