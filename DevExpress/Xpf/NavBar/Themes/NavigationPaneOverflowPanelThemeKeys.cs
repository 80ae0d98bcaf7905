/*
 * Defines ten named values, numbered 0 through 9 in the order written. Each carries a
 * DescriptionAttribute from System.ComponentModel whose text starts with "NavigationPane". That
 * text is attached to the member's metadata, not stored in the enum value itself.
 */
using DevExpress.Xpf.NavBar;
using System.Windows;
using System.ComponentModel;
namespace DevExpress.Xpf.NavBar.Themes {
	public enum NavigationPaneOverflowPanelThemeKeys {
		/// <summary>
		/// The description adds a Default prefix that the member name lacks, so these strings
		/// cannot be rebuilt from member names alone.
		/// </summary>
		[DescriptionAttribute("NavigationPane DefaultDropDownButtonTemplate")]
		DropDownButtonTemplate,
		[DescriptionAttribute("NavigationPane DropDownButtonStyle")]
		DropDownButtonStyle,
		[DescriptionAttribute("NavigationPane DefaultOverflowPanelTemplate")]
		OverflowPanelTemplate,
		[DescriptionAttribute("NavigationPane OverflowPanelStyle")]
		OverflowPanelStyle,
		[DescriptionAttribute("NavigationPane OverflowGroupTemplate")]
		OverflowGroupTemplate,
		[DescriptionAttribute("NavigationPane OverflowGroupContentTemplate")]
		OverflowGroupContentTemplate,
		[DescriptionAttribute("NavigationPane DefaultIconTemplate")]
		DefaultIconTemplate,
		[DescriptionAttribute("NavigationPane ContextMenuTemplate")]
		ContextMenuTemplate,
		[DescriptionAttribute("NavigationPane MenuItemTemplate")]
		MenuItemTemplate,
		[DescriptionAttribute("NavigationPane NavPaneOverflowGroupButtonTemplate")]
		NavPaneOverflowGroupButtonTemplate,
	}
}
