using WebForge.Services.Remote;

namespace WebForge.Services;

/// <summary>Every setting the program keeps in settings.json, with its default.</summary>
public sealed class AppSettings
{
    public double WindowWidth { get; set; } = 1280;
    public double WindowHeight { get; set; } = 800;
    public bool Maximized { get; set; }

    public bool RestoreSession { get; set; } = true;
    public string? SessionFolder { get; set; }
    public List<string> SessionFiles { get; set; } = new();
    public List<string> RecentFiles { get; set; } = new();
    public List<string> RecentFolders { get; set; } = new();

    /// <summary>"Light" or "Dark".</summary>
    public string Theme { get; set; } = "Light";
    public List<SiteProfile> Sites { get; set; } = new();

    // Zero size means no saved bounds: the window opens at its default place.
    public double PreviewLeft { get; set; }
    public double PreviewTop { get; set; }
    public double PreviewWidth { get; set; }
    public double PreviewHeight { get; set; }
    public bool PreviewMaximized { get; set; }
    public bool PreviewDetached { get; set; }
    public bool PreviewTopmost { get; set; }
    public bool SidebarCollapsed { get; set; }

    public string FontFamily { get; set; } = "Consolas";
    public double FontSize { get; set; } = 14;
    public int TabSize { get; set; } = 4;
    public bool UseSpaces { get; set; } = true;
    public bool WordWrap { get; set; }
    public bool ShowLineNumbers { get; set; } = true;
    public bool AutoClose { get; set; } = true;
    public bool AutoComplete { get; set; } = true;

    public bool LivePreview { get; set; } = true;
    public bool LivePhp { get; set; } = true;
    public int PreviewDelayMs { get; set; } = 500;
    public string PhpPath { get; set; } = "";
    public string JavaPath { get; set; } = "";

    public bool AutoUpdateCheck { get; set; } = true;
    public DateTime LastUpdateCheck { get; set; }
    public string? SkippedVersion { get; set; }

    public bool ShowExplorer { get; set; } = true;
    public bool ShowPreview { get; set; } = true;
    /// <summary>"Desktop", "Tablet" or "Mobile".</summary>
    public string Device { get; set; } = "Desktop";
}
