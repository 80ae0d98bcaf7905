/*
 * Five named values numbered 0 to 4 in declaration order, each tagged with a DescriptionAttribute
 * string; four of the five strings start with "SideBar".
 */
using DevExpress.Xpf.NavBar;
using System.Windows;
using System.ComponentModel;
namespace DevExpress.Xpf.NavBar.Themes {
	public enum SideBarThemeKeys {
		[DescriptionAttribute("SideBar ViewTemplate")]
		ViewTemplate,
		[DescriptionAttribute("NavigationPane GroupControlStyle")]
		GroupControlStyle,
		[DescriptionAttribute("SideBar GroupControlTemplate")]
		SideBarGroupTemplate,
		/// <summary>
		/// SmoothScrollTemplate has the value 3 and NormalScrollTemplate has 4; the comma after the
		/// last member adds no member.
		/// </summary>
		[DescriptionAttribute("SideBar SmoothScrollTemplate")]
		SmoothScrollTemplate,
		[DescriptionAttribute("SideBar NormalScrollTemplate")]
		NormalScrollTemplate,
	}
}
