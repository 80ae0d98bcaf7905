/*
 * Lists thirteen named values, each tagged with a DescriptionAttribute string that starts with
 * "NavigationPane". No numbers are assigned, so members count up from zero in declaration order.
 * Inserting or reordering a member therefore shifts the value of every member after it.
 */
using DevExpress.Xpf.NavBar;
using System.Windows;
using System.ComponentModel;
namespace DevExpress.Xpf.NavBar.Themes {
	public enum NavigationPanePopupThemeKeys {
		[DescriptionAttribute("NavigationPane PopupWindowStyle")]
		PopupWindowStyle,
		/// <summary>
		/// The text here reads DefaultPopupFrameTemplate rather than the member name, so code
		/// matching on the string sees that exact form.
		/// </summary>
		[DescriptionAttribute("NavigationPane DefaultPopupFrameTemplate")]
		PopupWindowFrameTemplate,
		[DescriptionAttribute("NavigationPane PopupWindowFrameStyle")]
		PopupWindowFrameStyle,
		[DescriptionAttribute("NavigationPane DefaultSizeGripTemplate")]
		SizeGripTemplate,
		[DescriptionAttribute("NavigationPane SizeGripStyle")]
		SizeGripStyle,
		[DescriptionAttribute("NavigationPane DefaultPopupSideThumbTemplate")]
		PopupSideThumbTemplate,
		[DescriptionAttribute("NavigationPane PopupSideThumbStyle")]
		PopupSideThumbStyle,
		[DescriptionAttribute("NavigationPane PopupWindowContentTemplate")]
		PopupWindowContentTemplate,
		[DescriptionAttribute("NavigationPane PopupStyle")]
		PopupStyle,
		[DescriptionAttribute("NavigationPane ScrollableContentControlStyle")]
		ScrollableContentControlStyle,
		[DescriptionAttribute("NavigationPane ScrollUpButtonTemplate")]
		ScrollUpButtonTemplate,
		[DescriptionAttribute("NavigationPane ScrollDownButtonTemplate")]
		ScrollDownButtonTemplate,
		[DescriptionAttribute("NavigationPane SmoothScrollTemplate")]
		SmoothScrollTemplate
	}
}
