using System.Windows;

namespace WebForge.Services;

/// <summary>Puts the light or the dark theme into the application's resources.</summary>
public static class ThemeManager
{
    private static ResourceDictionary? _theme;

    /// <summary>True while the dark theme is applied.</summary>
    public static bool IsDark { get; private set; }

    /// <summary>Raised after a theme has been applied, for colours set in code.</summary>
    public static event Action? Changed;

    /// <summary>Applies the theme named by SettingsService.Current.Theme ("Light" or "Dark").</summary>
    public static void Apply()
    {
        IsDark = string.Equals(SettingsService.Current.Theme, "Dark", StringComparison.OrdinalIgnoreCase);
        var merged = Application.Current.Resources.MergedDictionaries;
        // The shared styles are merged once; they look their colours up dynamically, so swapping the
        // colour dictionary below is enough to restyle everything.
        if (_theme == null)
            merged.Add(new ResourceDictionary { Source = new Uri("pack://application:,,,/Themes/Styles.xaml") });
        else
            merged.Remove(_theme);
        _theme = new ResourceDictionary
        {
            Source = new Uri($"pack://application:,,,/Themes/{(IsDark ? "Dark" : "Light")}.xaml")
        };
        merged.Add(_theme);

        // Open windows get the matching title bar at once; new ones get it in SourceInitialized.
        foreach (Window window in Application.Current.Windows)
            NativeMethods.SetDarkTitleBar(window);
        Changed?.Invoke();
    }
}
