// Stand-in for MahApps.Metro's MetroWindow (the library is not served by the package registry):
// a plain WPF window, and the XAML namespace that the programs' windows name.
using System.Windows;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/controls", "MahApps.Metro.Controls")]

namespace MahApps.Metro.Controls
{
    public class MetroWindow : Window
    {
    }
}
