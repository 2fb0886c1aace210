namespace WebForge.ViewModels;

/// <summary>
/// A message that the preview page's script posts: type (inspect, text, notext), the element's
/// offset in the instrumented source, edited text, and the element's tag, id, classes and styles.
/// Read with case-insensitive names, so the script's lower-case keys match.
/// </summary>
public sealed class PreviewMessage
{
    public string? Type { get; set; }
    public int Offset { get; set; }
    public string? Text { get; set; }
    public string? Tag { get; set; }
    public string? Id { get; set; }
    public string? Cls { get; set; }
    public Dictionary<string, string>? Styles { get; set; }
}
