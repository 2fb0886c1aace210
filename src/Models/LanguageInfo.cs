using System.Windows.Media;
using ICSharpCode.AvalonEdit.Highlighting;

namespace WebForge.Models;

/// <summary>What the views show for each language: name, badge, colours and highlighting.</summary>
public static class LanguageInfo
{
    /// <summary>File extensions of each language; HighlightingSetup registers the same lists.</summary>
    public static readonly IReadOnlyDictionary<LanguageKind, string[]> Extensions = new Dictionary<LanguageKind, string[]>
    {
        [LanguageKind.Html] = [".html", ".htm", ".xhtml"],
        [LanguageKind.Php] = [".php", ".phtml", ".inc"],
        [LanguageKind.Css] = [".css", ".scss", ".less"],
        [LanguageKind.JavaScript] = [".js", ".mjs", ".cjs"],
        [LanguageKind.Java] = [".java"],
        [LanguageKind.PlainText] = [".txt", ".md", ".markdown", ".csv", ".log"],
    };

    static readonly Dictionary<string, LanguageKind> ByExtension = Extensions
        .SelectMany(e => e.Value.Select(ext => (ext, e.Key)))
        .ToDictionary(x => x.ext, x => x.Key, StringComparer.OrdinalIgnoreCase);

    /// <summary>The language of a file by its extension; Other when it has none the editor knows.</summary>
    public static LanguageKind FromPath(string? path) =>
        ByExtension.TryGetValue(Path.GetExtension(path ?? ""), out var kind) ? kind : LanguageKind.Other;

    public static string DisplayName(LanguageKind kind) => kind switch
    {
        LanguageKind.Html => "HTML",
        LanguageKind.Php => "PHP",
        LanguageKind.Css => "CSS",
        LanguageKind.JavaScript => "JavaScript",
        LanguageKind.Java => "Java",
        LanguageKind.PlainText => "Text",
        _ => "Övrigt",
    };

    /// <summary>The name the highlighting is registered under, or null when the language has none.</summary>
    internal static string? HighlightingName(LanguageKind kind) =>
        kind is LanguageKind.PlainText or LanguageKind.Other ? null : DisplayName(kind);

    public static IHighlightingDefinition? GetHighlighting(LanguageKind kind) =>
        HighlightingName(kind) is { } name ? HighlightingManager.Instance.GetDefinition(name) : null;

    /// <summary>The 1-based index of the language in the save dialog's filter list.</summary>
    public static int SaveFilterIndex(LanguageKind kind) => kind switch
    {
        LanguageKind.Html => 1,
        LanguageKind.Php => 2,
        LanguageKind.JavaScript => 3,
        LanguageKind.Css => 4,
        LanguageKind.Java => 5,
        _ => 6,
    };

    /// <summary>The short label shown before a recent file on the start page.</summary>
    public static string Badge(LanguageKind kind) => kind switch
    {
        LanguageKind.JavaScript => "JS",
        LanguageKind.PlainText => "TXT",
        LanguageKind.Other => "FIL",
        _ => DisplayName(kind).ToUpperInvariant(),
    };

    public static Brush BadgeBrush(LanguageKind kind) => kind switch
    {
        LanguageKind.Html => HtmlBrush,
        LanguageKind.Php => PhpBrush,
        LanguageKind.Css => CssBrush,
        LanguageKind.JavaScript => JsBrush,
        LanguageKind.Java => JavaBrush,
        _ => OtherBrush,
    };

    public static Brush FolderBrush { get; } = Frozen(0xC8, 0x9B, 0x3C);

    static readonly Brush HtmlBrush = Frozen(0xE3, 0x4F, 0x26);
    static readonly Brush PhpBrush = Frozen(0x77, 0x7B, 0xB4);
    static readonly Brush CssBrush = Frozen(0x26, 0x6D, 0xE3);
    static readonly Brush JsBrush = Frozen(0xD4, 0xA0, 0x17);
    static readonly Brush JavaBrush = Frozen(0xB0, 0x72, 0x19);
    static readonly Brush OtherBrush = Frozen(0x80, 0x80, 0x80);

    static Brush Frozen(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }
}
