// Stand-in for ControlzEx.Theming: ChangeTheme swaps the application's theme dictionary,
// the merged ResourceDictionary loaded from Themes/{name}.xaml (e.g. Themes/Light.Blue.xaml),
// which the App supplies as a XAML resource.

using System.Windows;

namespace ControlzEx.Theming;

public class ThemeManager
{
    public static ThemeManager Current { get; } = new();

    private ThemeManager()
    {
    }

    /// <summary>Replaces the merged Themes/*.xaml dictionary (or adds one) with Themes/{themeName}.xaml.</summary>
    public void ChangeTheme(Application app, string themeName)
    {
        var merged = app.Resources.MergedDictionaries;
        var theme = new ResourceDictionary { Source = new Uri($"pack://application:,,,/Themes/{themeName}.xaml", UriKind.Absolute) };
        var current = merged.FirstOrDefault(d => d.Source?.OriginalString.Contains("Themes/", StringComparison.OrdinalIgnoreCase) == true);
        if (current is null)
            merged.Add(theme);
        else
            merged[merged.IndexOf(current)] = theme;
    }
}
