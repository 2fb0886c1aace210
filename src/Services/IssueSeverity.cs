namespace WebForge.Services;

/// <summary>How serious a site check finding is; SiteChecker sorts by this order.</summary>
public enum IssueSeverity
{
    Fel,
    Varning,
    Tips
}
