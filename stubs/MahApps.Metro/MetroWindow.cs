// Stand-in for MahApps.Metro, which the package registry does not serve: only the MetroWindow
// that the main window derives from, and the XAML namespace that maps to it.
using System.Windows;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/controls", "MahApps.Metro.Controls")]

namespace MahApps.Metro.Controls
{
    /// <summary>
    /// A plain Window standing in for the styled MahApps.Metro window.
    /// </summary>
    public class MetroWindow : Window
    {
    }
}
