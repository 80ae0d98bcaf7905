/*
 * Defines ten named values whose DescriptionAttribute text begins with "NavigationPane". Their
 * numbers run from 0 to 9 in the order written, so a member's position is part of its value.
 */
using DevExpress.Xpf.NavBar;
using System.Windows;
using System.ComponentModel;
namespace DevExpress.Xpf.NavBar.Themes {
	public enum NavigationPaneThemeKeys {
		[DescriptionAttribute("NavigationPane ViewTemplate")]
		ViewTemplate,
		[DescriptionAttribute("NavigationPane DefaultViewContentTemplate")]
		ViewContentTemplate,
		[DescriptionAttribute("NavigationPane GroupControlStyle")]
		GroupControlStyle,
		[DescriptionAttribute("NavigationPane DefaultNavPaneGroupButtonStyle")]
		DefaultNavPaneGroupButtonTemplate,
		[DescriptionAttribute("NavigationPane GroupControlTemplate")]
		GroupControlTemplate,
		[DescriptionAttribute("NavigationPane GroupButtonItemsContainerStyle")]
		GroupButtonItemsContainerStyle,
		[DescriptionAttribute("NavigationPane OverflowGroupItemsContainerStyle")]
		OverflowGroupItemsContainerStyle,
		/// <summary>
		/// OverflowPanel is the only member here whose description ends without a Template or Style
		/// suffix.
		/// </summary>
		[DescriptionAttribute("NavigationPane OverflowPanel")]
		OverflowPanel,
		[DescriptionAttribute("NavigationPane MenuItemStyle")]
		MenuItemStyle,
		[DescriptionAttribute("NavigationPane MenuItemContainerStyle")]
		MenuItemContainerStyle
	}
}
