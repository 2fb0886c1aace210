namespace WebForge.Models;

/// <summary>A template on the start page: its name, description, language, suggested file name and content.</summary>
public sealed record TemplateInfo(string Name, string Description, LanguageKind Language, string FileName, string Content)
{
    // The start page shows the template itself as a button's content.
    public override string ToString() => Name;
}
