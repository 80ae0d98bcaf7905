// Part of a stand-in for the DevExpress WPF controls (not the real library): only the types and
// members the NorveRix application uses, built on plain WPF.
using System.Windows;

namespace DevExpress.Xpf.Core
{
    /// <summary>
    /// Base of the non-visual elements (NavBarGroup, NavBarItem). It is a plain
    /// FrameworkContentElement, so it has a DataContext and takes part in the logical tree.
    /// </summary>
    public class DXFrameworkContentElement : FrameworkContentElement
    {
    }

    /// <summary>
    /// Application-wide theme name. The stand-in has no themes to load: setting the name only
    /// records it, so it can be read back.
    /// </summary>
    public static class ThemeManager
    {
        public static string ApplicationThemeName { get; set; }
    }
}
