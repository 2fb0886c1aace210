using System.Text.RegularExpressions;

namespace WebForge.Services;

public sealed class SearchOptions
{
    public string Query { get; init; } = "";
    public bool MatchCase { get; init; }
    public bool WholeWord { get; init; }
    public bool UseRegex { get; init; }
    /// <summary>File name patterns such as "*.html;*.css"; empty means every text file.</summary>
    public string FileFilter { get; init; } = "";
}

public sealed class SearchHit
{
    public required string Path { get; init; }
    public int Offset { get; init; }
    public int Length { get; init; }
    public int Line { get; init; }
    public string LineText { get; init; } = "";

    // The result list shows a hit as text.
    public override string ToString() => $"    {Line}: {LineText}";
}

public sealed class SearchFileResult
{
    public required string Path { get; init; }
    public required string RelativePath { get; init; }
    public List<SearchHit> Hits { get; } = new();
}

/// <summary>Search and replace across the text files of a project folder.</summary>
public static class ProjectSearch
{
    public const int MaxHits = 5000;

    /// <summary>The search pattern; throws ArgumentException for an invalid regular expression.</summary>
    public static Regex BuildRegex(SearchOptions options)
    {
        var pattern = options.UseRegex ? options.Query : Regex.Escape(options.Query);
        // Lookarounds rather than \b, so a query that starts or ends with a symbol still works.
        if (options.WholeWord) pattern = @"(?<!\w)(?:" + pattern + @")(?!\w)";
        var flags = RegexOptions.Multiline | RegexOptions.CultureInvariant |
                    (options.MatchCase ? RegexOptions.None : RegexOptions.IgnoreCase);
        return new Regex(pattern, flags);
    }

    /// <summary>The replacement text as Regex.Replace reads it: "$" is literal unless a regex is used.</summary>
    public static string ReplacementFor(SearchOptions options, string text) =>
        options.UseRegex ? text : text.Replace("$", "$$");

    /// <summary>
    /// Searches the project's text files that pass the filter, in path order, reading open tabs'
    /// texts from openTexts. Stops after MaxHits hits and then sets truncated.
    /// </summary>
    public static List<SearchFileResult> Run(string root, SearchOptions options, IReadOnlyDictionary<string, string> openTexts,
        CancellationToken token, out bool truncated)
    {
        truncated = false;
        var regex = BuildRegex(options);
        var filters = options.FileFilter.Split(new[] { ';', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(f => new Regex("^" + Regex.Escape(f).Replace(@"\*", ".*").Replace(@"\?", ".") + "$",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            .ToList();
        var open = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (path, text) in openTexts) open[Path.GetFullPath(path)] = text;

        var files = TextFiles.EnumerateProjectFiles(root)
            .Where(f => TextFiles.IsTextFile(f) && (filters.Count == 0 || filters.Any(r => r.IsMatch(Path.GetFileName(f)))))
            .Select(f => (Path: f, Relative: Path.GetRelativePath(root, f).Replace('\\', '/')))
            .OrderBy(f => f.Relative, StringComparer.OrdinalIgnoreCase);

        var results = new List<SearchFileResult>();
        int total = 0;
        foreach (var (path, relative) in files)
        {
            token.ThrowIfCancellationRequested();
            if (!open.TryGetValue(Path.GetFullPath(path), out var text))
            {
                try { text = TextFiles.ReadText(path).Text; }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { continue; }
            }

            SearchFileResult? result = null;
            int line = 1, counted = 0;
            foreach (Match m in regex.Matches(text))
            {
                if (total == MaxHits) { truncated = true; break; }
                for (; counted < m.Index; counted++)
                    if (text[counted] == '\n') line++;
                int start = m.Index > 0 ? text.LastIndexOf('\n', m.Index - 1) + 1 : 0;
                int end = text.IndexOf('\n', m.Index);
                var lineText = text[start..(end < 0 ? text.Length : end)].Trim();
                result ??= new SearchFileResult { Path = path, RelativePath = relative };
                result.Hits.Add(new SearchHit
                {
                    Path = path, Offset = m.Index, Length = m.Length, Line = line,
                    LineText = lineText.Length > 200 ? lineText[..200] + "…" : lineText,
                });
                total++;
            }
            if (result != null) results.Add(result);
            if (truncated) break;
        }
        return results;
    }
}
