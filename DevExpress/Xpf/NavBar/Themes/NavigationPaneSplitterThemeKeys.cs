/*
 * Two named values, 0 for SplitterTemplate and 1 for SplitterStyle, each tagged with a
 * NavigationPane description string.
 */
using DevExpress.Xpf.NavBar;
using System.Windows;
using System.ComponentModel;
namespace DevExpress.Xpf.NavBar.Themes {
	public enum NavigationPaneSplitterThemeKeys {
		[DescriptionAttribute("NavigationPane SplitterTemplate")]
		SplitterTemplate,
		[DescriptionAttribute("NavigationPane SplitterStyle")]
		SplitterStyle
	}
}
