using System.Text.RegularExpressions;

namespace WebForge.Services;

/// <summary>
/// Reusable parts: files in the project's "delar" folder whose text is kept in marked blocks
/// (HTML comments "wf:del name" … "/wf:del name") on the site's pages.
/// </summary>
public static class PartsService
{
    static readonly Regex Block = new(
        @"<!--[ \t]*wf:del[ \t]+(?<name>[^\r\n]+?)[ \t]*-->(?<body>.*?)<!--[ \t]*/wf:del[ \t]+\k<name>[ \t]*-->",
        RegexOptions.Singleline);

    public static string PartsFolder(string root) => Path.Combine(root, "delar");

    public static bool IsPart(string root, string path)
    {
        var folder = Path.GetFullPath(PartsFolder(root)).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return Path.GetFullPath(path).StartsWith(folder, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The marked block for a page; lines after the first are left for the caller to indent.</summary>
    public static string BuildBlock(string name, string content) =>
        $"<!-- wf:del {name} -->\n{Dedent(content.Replace("\r\n", "\n")).Trim('\n').TrimEnd()}\n<!-- /wf:del {name} -->";

    /// <summary>
    /// Puts each part's current text into its marked blocks, at the indentation of the block's
    /// first line. A part that can't be loaded leaves its block as it is. Returns the text and the
    /// number of blocks that changed.
    /// </summary>
    public static (string Text, int Count) Apply(string text, Func<string, string?> loadPart)
    {
        int count = 0;
        string nl = text.Contains("\r\n") ? "\r\n" : "\n";
        var result = Block.Replace(text, m =>
        {
            var part = loadPart(m.Groups["name"].Value);
            if (part == null) return m.Value;
            int lineStart = m.Index > 0 ? text.LastIndexOf('\n', m.Index - 1) + 1 : 0;
            var indent = Regex.Match(text[lineStart..m.Index], @"^[ \t]*").Value;
            var lines = Dedent(part.Replace("\r\n", "\n")).Trim('\n').TrimEnd().Split('\n')
                .Select(l => l.Trim().Length == 0 ? "" : indent + l);
            var body = nl + string.Join(nl, lines) + nl + indent;
            if (body == m.Groups["body"].Value) return m.Value;
            count++;
            var bodyGroup = m.Groups["body"];
            return m.Value[..(bodyGroup.Index - m.Index)] + body + m.Value[(bodyGroup.Index - m.Index + bodyGroup.Length)..];
        });
        return (result, count);
    }

    /// <summary>A part's text from the parts folder (cached by name); null when it can't be read.</summary>
    public static string? LoadPart(string root, string name, Dictionary<string, string> cache)
    {
        if (cache.TryGetValue(name, out var cached)) return cached;
        var file = Path.Combine(PartsFolder(root), name.Replace('/', Path.DirectorySeparatorChar));
        // A name that leads out of the parts folder is not loaded.
        if (!IsPart(root, file) || !File.Exists(file)) return null;
        try { return cache[name] = TextFiles.ReadText(file).Text; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>The site's pages (.html, .htm, .php) outside the parts folder.</summary>
    public static IEnumerable<string> Pages(string root) =>
        TextFiles.EnumerateProjectFiles(root).Where(f =>
            Path.GetExtension(f).ToLowerInvariant() is ".html" or ".htm" or ".php" && !IsPart(root, f));

    /// <summary>
    /// Removes the indentation the lines share. A first line without indentation (a selection that
    /// starts mid-line) does not count.
    /// </summary>
    public static string Dedent(string text)
    {
        var lines = text.Split('\n');
        static int Indent(string l) => l.Length - l.TrimStart(' ', '\t').Length;
        int min = lines.Where((l, i) => l.Trim().Length > 0 && !(i == 0 && Indent(l) == 0))
            .Select(Indent).DefaultIfEmpty(0).Min();
        return string.Join("\n", lines.Select(l => l[Math.Min(min, Indent(l))..]));
    }
}
