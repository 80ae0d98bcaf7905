/*
 * Supplies LogDataDownloadControl and a LogDataDownloadModel configured from XML to
 * ACustomControlFactory.
 */
using milador.evvodor.controls.model;
using milador.evvodor.controls.view;
using System.Windows.Controls;
using System.Xml.XPath;

namespace milador.evvodor.loaddata.customcontrolfactories
{
	public class LogDataDownload : ACustomControlFactory
	{
		protected override UserControl createControl()
		{
            return new LogDataDownloadControl();
		}

		protected override ACustomControlModel aCreateModelFromNode(XPathNavigator stdnavi, XPathNavigator rootNavigator)
		{
			var rslt = new LogDataDownloadModel(GetName(stdnavi), GetBaseVisibility(stdnavi));
			// Name and base visibility come from stdnavi before parsing; the model is returned
			// only if ParseXmlConfig returns true, otherwise null.
			if (rslt != null && rslt.ParseXmlConfig(stdnavi, rootNavigator))
			{
				return rslt;
			}
			return null;
		}
	}
}
