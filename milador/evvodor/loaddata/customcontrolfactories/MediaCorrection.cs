/*
 * Provides MediaCorrectionControl and a MediaCorrectionModel read from XML to
 * ACustomControlFactory.
 */
using milador.evvodor.controls.model;
using milador.evvodor.controls.view;
using System.Windows.Controls;
using System.Xml.XPath;

namespace milador.evvodor.loaddata.customcontrolfactories
{
	public class MediaCorrection : ACustomControlFactory
	{
		protected override UserControl createControl()
		{
            return new MediaCorrectionControl();
		}

		protected override ACustomControlModel aCreateModelFromNode(XPathNavigator stdnavi, XPathNavigator rootNavigator)
		{
            var rslt = new MediaCorrectionModel(GetName(stdnavi), GetBaseVisibility(stdnavi));
			// The model is kept only if ParseXmlConfig, given stdnavi and rootNavigator, returns
			// true; otherwise null is returned.
			if (rslt != null && rslt.ParseXmlConfig(stdnavi, rootNavigator))
			{
				return rslt;
			}
			return null;
		}
	}
}
