// Stand-in for MahApps.Metro: MetroWindow is only a base class in the App, so it is a plain
// WPF Window. XAML reaches it through the usual "mah" namespace URI.

using System.Windows;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/controls", "MahApps.Metro.Controls")]
[assembly: XmlnsPrefix("http://metro.mahapps.com/winfx/xaml/controls", "mah")]

namespace MahApps.Metro.Controls;

public class MetroWindow : Window
{
}
