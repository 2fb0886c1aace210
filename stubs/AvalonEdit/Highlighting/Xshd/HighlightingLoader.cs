// Part of a plain stand-in for the editor control package (ICSharpCode.AvalonEdit), which no registry here serves.
using System.Xml;
using System.Xml.Linq;

namespace ICSharpCode.AvalonEdit.Highlighting.Xshd;

/// <summary>Reads .xshd syntax definitions. Only the root and its name are checked; the stand-in paints no colours.</summary>
public static class HighlightingLoader
{
    private static readonly XNamespace Namespace = "http://icsharpcode.net/sharpdevelop/syntaxdefinition/2008";

    /// <summary>Throws XmlException for malformed XML and InvalidOperationException for anything but a named SyntaxDefinition.</summary>
    public static IHighlightingDefinition Load(XmlReader reader, HighlightingManager manager)
    {
        ArgumentNullException.ThrowIfNull(reader);
        var root = XDocument.Load(reader).Root;
        if (root is null || root.Name != Namespace + "SyntaxDefinition")
            throw new InvalidOperationException("Dokumentet är ingen syntaxdefinition (SyntaxDefinition i " + Namespace.NamespaceName + ").");
        var name = (string?)root.Attribute("name");
        if (string.IsNullOrWhiteSpace(name))
            throw new InvalidOperationException("Syntaxdefinitionen saknar namn.");
        return new XshdDefinition();
    }

    private sealed class XshdDefinition : IHighlightingDefinition
    {
    }
}
