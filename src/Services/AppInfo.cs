using System.Reflection;

namespace WebForge.Services;

/// <summary>Programmets version och länkar.</summary>
public static class AppInfo
{
    public const string RepoUrl = "https://github.com/mitetra-droid/WebForge";
    public const string WebsiteUrl = "https://ralrodex.se/program/webforge/";
    /// <summary>Where the website publishes the newest version (see Updates); tests point it at a server of their own.</summary>
    public static string UpdateManifestUrl { get; set; } = WebsiteUrl + "update.json";

    /// <summary>
    /// Computed once at type initialisation and cached for the program's lifetime.
    /// </summary>
    public static string Version { get; } = GetVersion();

    private static string GetVersion()
    {
        var assembly = Assembly.GetExecutingAssembly();
        string? informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (informational is null)
            informational = assembly.GetName().Version?.ToString(3) ?? "1.0.0";
        // The build may append the commit id after a "+" – keep the clean version only
        int plus = informational.IndexOf('+');
        // Cuts at the first "+", e.g. "2.1.0+abc123" becomes "2.1.0".
        return plus < 0 ? informational : informational[..plus];
    }
}
