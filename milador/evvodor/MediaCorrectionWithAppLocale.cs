/*
 * Overrides the media name and text lookups to prefer the entry keyed by CultureLoader's selected
 * language. They return "???" when the dictionary is null or empty, and defer to the base class
 * when no language is selected or it has no entry.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data; // for use of Binding
using System.Windows.Markup; // for use of XamlReader and XamlWriter



using milador.evvodor.culture;

namespace milador.evvodor
{
  public class MediaCorrectionWithAppLocale : QuaviTra.CommProt.MediaCorrection
  {

    protected override string GetMediaNameOfAppLocale()
    {
      if (MediaNames == null || MediaNames.Count == 0) return "???";
      string language = CultureLoader.Instance.SelectedLanguage;
      if (language != null && MediaNames.ContainsKey(language))
      {
        return MediaNames[language];
      }
      return base.GetMediaNameOfAppLocale();
    }

    protected override string GetMediaTextOfAppLocale()
    {
      if (MediaTexts == null || MediaTexts.Count == 0) return "???";
      string language = CultureLoader.Instance.SelectedLanguage;
      if (language != null && MediaTexts.ContainsKey(language))
      {
        return MediaTexts[language];
      }
      return base.GetMediaTextOfAppLocale();
    }
  }
}
