using ControlzEx.Theming;

namespace SmartScheduler.App.Services;

/// <summary>
/// A selectable application theme. Each choice maps to a built-in MahApps.Metro
/// theme; the shared brush resources are then rewritten on top.
/// </summary>
/// <param name="MahAppsTheme">Name handed to <c>ThemeManager.ChangeTheme</c> (e.g. "Light.Blue").</param>
/// <param name="AccentHex">Accent color of the theme.</param>
/// <param name="SurfaceHex">Surface color of the theme.</param>
public sealed record AppThemeChoice(string Key, string DisplayName, string MahAppsTheme, string AccentHex, string SurfaceHex);

/// <summary>
/// Persists and applies the user's chosen theme (default Default Blue).
/// Surface and text colors are applied by overriding the shared
/// <c>App.Brushes.*</c> resources in App.xaml.
/// </summary>
public sealed class AppThemeService
{
    public const string DefaultThemeKey = "DefaultBlue";

    /// <summary>
    /// Themes[0] is both the starting theme and the fallback for unknown keys, so keep Default Blue
    /// first.
    /// </summary>
    private static readonly AppThemeChoice[] Themes =
    {
        new(DefaultThemeKey, "Default Blue", "Light.Blue", "#1E66D0", "#FFFFFF"),
        new("Dark", "Dark", "Dark.Blue", "#3D8FE8", "#22262E"),
        new("SeasonalAccent", "Seasonal Accent", "Light.Orange", "#F7941D", "#FFFFFF"),
    };

    /// <summary>The theme currently applied (defaults to Default Blue).</summary>
    public AppThemeChoice CurrentTheme { get; private set; } = Themes[0];

    /// <summary>All themes shown in Settings, in display order.</summary>
    public IReadOnlyList<AppThemeChoice> AvailableThemes => Themes;

    /// <summary>Resolves a stored key to a theme, falling back to Default Blue.</summary>
    public AppThemeChoice Find(string? key) =>
        Themes.FirstOrDefault(t => string.Equals(t.Key, key, StringComparison.OrdinalIgnoreCase)) ?? Themes[0];

    /// <summary>
    /// Applies the theme to the running application. Changing the MahAppsTheme
    /// swaps the built-in palette; the shared brushes are then overridden so
    /// every page picks the new colors up without per-page work.
    /// </summary>
    public void Apply(string? key)
    {
        var app = System.Windows.Application.Current;
        // With no running Application, nothing is applied and CurrentTheme stays the same.
        if (app is null) return;

        var choice = Find(key);
        ThemeManager.Current.ChangeTheme(app, choice.MahAppsTheme);

        // Every non-dark theme shares the light brush set.
        var dark = string.Equals(choice.Key, "Dark", StringComparison.Ordinal);
        SetBrush(app, "App.Brushes.WindowBackground", dark ? "#16191F" : "#F6F7F9");
        // These card surfaces match the SurfaceHex values in Themes, but they are set from
        // literals; a change to one needs the same change to the other.
        SetBrush(app, "App.Brushes.CardSurface", dark ? "#22262E" : "#FFFFFF");
        SetBrush(app, "App.Brushes.SubtleSurface", dark ? "#292E37" : "#FAFAFC");
        SetBrush(app, "App.Brushes.RaisedSurface", dark ? "#303640" : "#F0F1F4");
        SetBrush(app, "App.Brushes.Divider", dark ? "#3A404B" : "#EEEFF2");
        SetBrush(app, "App.Brushes.PrimaryText", dark ? "#F2F4F7" : "#1F2430");
        SetBrush(app, "App.Brushes.SecondaryText", dark ? "#B7BEC8" : "#5A5F6E");
        SetBrush(app, "App.Brushes.TertiaryText", dark ? "#9DA6B2" : "#7A7E89");
        // The sidebar stays dark in the light themes too.
        SetBrush(app, "App.Brushes.Sidebar", dark ? "#101319" : "#1F2430");
        SetBrush(app, "App.Brushes.SidebarDivider", dark ? "#2D333D" : "#2F3545");
        SetBrush(app, "App.Brushes.SidebarText", dark ? "#DDE2E9" : "#D8D8E0");
        // CurrentTheme changes only after every brush has been replaced.
        CurrentTheme = choice;
    }

    private static void SetBrush(System.Windows.Application app, string key, string color)
    {
        var brush = new System.Windows.Media.SolidColorBrush(
            (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(color));
        // Each brush is frozen and then put in as a new resource, not changed in place;
        // DynamicResource users pick up the swap, StaticResource users keep the old brush.
        brush.Freeze();
        app.Resources[key] = brush;
    }
}
