using System.Xml;
using ICSharpCode.AvalonEdit.Highlighting;
using ICSharpCode.AvalonEdit.Highlighting.Xshd;
using WebForge.Models;

namespace WebForge.Highlighting;

/// <summary>Registers the highlighting definitions that ship inside the program (Highlighting/*.xshd).</summary>
public static class HighlightingSetup
{
    /// <summary>Loads one definition per highlighted language, under the name LanguageInfo asks for.</summary>
    public static void Initialize()
    {
        var assembly = typeof(HighlightingSetup).Assembly;
        foreach (var (kind, extensions) in LanguageInfo.Extensions)
        {
            if (LanguageInfo.HighlightingName(kind) is not { } name) continue;
            // The resources are named after the language kinds: Html.xshd, Php.xshd and so on.
            using var stream = assembly.GetManifestResourceStream(kind + ".xshd")
                ?? throw new InvalidOperationException($"Färgläggningen {kind}.xshd saknas i programmet.");
            using var reader = XmlReader.Create(stream);
            var definition = HighlightingLoader.Load(reader, HighlightingManager.Instance);
            HighlightingManager.Instance.RegisterHighlighting(name, extensions, definition);
        }
    }
}
