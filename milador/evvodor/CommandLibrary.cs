/*
 * Defines two routed UI commands, each built once in a static readonly field and returned by its
 * property, with the same string as name and text and CommandLibrary as owner type.
 */
using System.Windows.Input;


namespace milador.evvodor
{
  public static class CommandLibrary
  {
    public static RoutedUICommand OpenAppSettings
    {
      get { return openAppSettings; }
    }

    public static RoutedUICommand OpenVersionInfo
    {
      get { return openVersionInfo; }
    }

    static readonly RoutedUICommand openAppSettings =
               new RoutedUICommand("OpenAppSettings", "OpenAppSettings", typeof(CommandLibrary));

    static readonly RoutedUICommand openVersionInfo =
               new RoutedUICommand("OpenVersionInfo", "OpenVersionInfo", typeof(CommandLibrary));
  }
}
