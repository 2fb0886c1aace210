namespace WebForge.Models;

/// <summary>The languages the editor knows; PlainText for text files, Other for what has no language.</summary>
public enum LanguageKind
{
    Html,
    Php,
    Css,
    JavaScript,
    Java,
    PlainText,
    Other
}
