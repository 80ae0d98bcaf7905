/*
 * Pairs CalibrationControl with a CalibrationControlModel built from the node's name and base
 * visibility and then configured by ParseXmlConfig.
 */
using milador.evvodor.controls.model;
using milador.evvodor.controls.view;
using System.Windows.Controls;
using System.Xml.XPath;

namespace milador.evvodor.loaddata.customcontrolfactories
{
    public class Calibration : ACustomControlFactory
    {
        protected override ACustomControlModel aCreateModelFromNode(XPathNavigator stdnavi, XPathNavigator rootNavigator)
        {
			var rslt = new CalibrationControlModel(GetName(stdnavi), GetBaseVisibility(stdnavi));
			// Failure of ParseXmlConfig discards the model and returns null.
			if (rslt != null && rslt.ParseXmlConfig(stdnavi, rootNavigator))
			{
				return rslt;
			}
			return null;
        }
		/// <summary>
		/// Each call yields a new CalibrationControl instance.
		/// </summary>
		protected override UserControl createControl()
		{
            return new CalibrationControl();
		}
    }
}
