// Part of a stand-in for the DevExpress WPF controls (not the real library): only the types and
// members the NorveRix application uses, built on plain WPF.
using System.Windows;
using System.Windows.Markup;

// App XAML names these libraries through their usual XML namespace URIs.
[assembly: XmlnsDefinition("http://schemas.devexpress.com/winfx/2008/xaml/core", "DevExpress.Xpf.Core")]
[assembly: XmlnsDefinition("http://schemas.devexpress.com/winfx/2008/xaml/navbar", "DevExpress.Xpf.NavBar")]
[assembly: XmlnsDefinition("http://schemas.devexpress.com/winfx/2008/xaml/charts", "DevExpress.Xpf.Charts")]
[assembly: XmlnsPrefix("http://schemas.devexpress.com/winfx/2008/xaml/core", "dx")]
[assembly: XmlnsPrefix("http://schemas.devexpress.com/winfx/2008/xaml/navbar", "dxn")]
[assembly: XmlnsPrefix("http://schemas.devexpress.com/winfx/2008/xaml/charts", "dxc")]

// Default styles (NavBarControl) live in Themes/Generic.xaml of this assembly.
[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]
