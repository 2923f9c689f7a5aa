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

    /// <summary>
    /// Replaces the merged dictionary from the Themes folder with Themes/{themeName}.xaml
    /// beside it, in the same place, or adds the application's Themes/{themeName}.xaml
    /// when none is merged yet.
    /// </summary>
    public void ChangeTheme(Application app, string themeName)
    {
        ArgumentNullException.ThrowIfNull(app);
        ArgumentException.ThrowIfNullOrWhiteSpace(themeName);

        var appRoot = new Uri("pack://application:,,,/", UriKind.Absolute);
        var merged = app.Resources.MergedDictionaries;
        var index = -1;
        for (var i = 0; i < merged.Count && index < 0; i++)
            if (IsThemeSource(merged[i].Source)) index = i;

        Uri next;
        if (index >= 0)
        {
            // Relative sources are resolved against the application's own resources.
            var current = merged[index].Source!;
            next = new Uri(current.IsAbsoluteUri ? current : new Uri(appRoot, current), themeName + ".xaml");
        }
        else
        {
            next = new Uri(appRoot, "Themes/" + themeName + ".xaml");
        }

        var dictionary = new ResourceDictionary { Source = next };
        if (index >= 0)
            merged[index] = dictionary;
        else
            merged.Add(dictionary);
    }

    /// <summary>A dictionary loaded from a *.xaml file directly inside a Themes folder.</summary>
    private static bool IsThemeSource(Uri? source)
    {
        if (source is null) return false;
        var path = source.OriginalString.Replace('\\', '/');
        var folder = path[..Math.Max(path.LastIndexOf('/'), 0)];
        return path.EndsWith(".xaml", StringComparison.OrdinalIgnoreCase)
               && (folder.Equals("Themes", StringComparison.OrdinalIgnoreCase)
                   || folder.EndsWith("/Themes", StringComparison.OrdinalIgnoreCase));
    }
}
