/*
 * Immutable record of one finding in a site file, with helpers that turn its severity and line
 * into text for display.
 */
namespace WebForge.Services;

public sealed record SiteIssue(IssueSeverity Severity, string Category, string File, string RelativePath,
                               int Line, int Offset, string Message, string? Hint)
{
    /// <summary>
    /// Any severity other than Fel and Varning uses the information glyph.
    /// </summary>
    public string SeverityGlyph => Severity switch
    {
        IssueSeverity.Fel => "\uEA39",      // felcirkel-runt-utropstecken
        IssueSeverity.Varning => "\uE7BA",  // varningstriangel
        _ => "\uE946"                       // information
    };

    public string LineText => Line > 0 ? $"rad {Line}" : "";
}
