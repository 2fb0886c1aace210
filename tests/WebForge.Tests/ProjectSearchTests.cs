/*
 * Searches a temporary site with ProjectSearch.Run, which takes a root, SearchOptions, the texts
 * of open tabs by path and a cancellation token. It returns hits per file and reports through an
 * out flag whether the 5000-hit limit cut the search short. BuildRegex and ReplacementFor build
 * the pattern and the replacement text.
 */
using System.Text.RegularExpressions;
using WebForge.Services;
using Xunit;

namespace WebForge.Tests;

public class ProjectSearchTests : IDisposable
{
    readonly string _root = Directory.CreateTempSubdirectory().FullName;
    static readonly Dictionary<string, string> NoOpen = new();

    /// <summary>
    /// Four files contain "hej", but only index.html and css/stil.css ever appear in results:
    /// bild.png and the dot-named .dold.html are not searched.
    /// </summary>
    public ProjectSearchTests()
    {
        Directory.CreateDirectory(Path.Combine(_root, "css"));
        File.WriteAllText(Path.Combine(_root, "index.html"), "<p>Hej</p>\r\n  <p>hejsan hej</p>\n");
        File.WriteAllText(Path.Combine(_root, "css", "stil.css"), "/* hej */");
        File.WriteAllText(Path.Combine(_root, "bild.png"), "hej");
        File.WriteAllText(Path.Combine(_root, ".dold.html"), "hej");
    }

    public void Dispose() => Directory.Delete(_root, true);

    List<SearchFileResult> Run(SearchOptions options, Dictionary<string, string>? open = null) =>
        ProjectSearch.Run(_root, options, open ?? NoOpen, CancellationToken.None, out _);

    [Fact]
    public void Run_ListsHitsPerFileInPathOrder_WithLineNumbersAndLines()
    {
        var results = Run(new SearchOptions { Query = "hej" });

        Assert.Equal(new[] { "css/stil.css", "index.html" }, results.Select(r => r.RelativePath));
        var page = results[1];
        Assert.Equal(Path.Combine(_root, "index.html"), page.Path);
        // Offsets count characters of the file text, with CRLF counting as two. "Hej" is at 3
        // after "<p>", then "hejsan" is at 17 and "hej" at 24 after "\r\n  <p>". Matching ignores
        // case by default.
        Assert.Equal(new[] { 3, 17, 24 }, page.Hits.Select(h => h.Offset));
        Assert.All(page.Hits, h => Assert.Equal(3, h.Length));
        Assert.Equal(new[] { 1, 2, 2 }, page.Hits.Select(h => h.Line));
        // Line numbers start at 1, and LineText drops the line's leading spaces.
        Assert.Equal("<p>hejsan hej</p>", page.Hits[1].LineText);
        Assert.Contains("2: <p>hejsan hej</p>", page.Hits[1].ToString());
    }

    /// <summary>
    /// FileFilter takes ;-separated patterns and ignores case. In index.html, whole word drops
    /// "hejsan" and match case drops "Hej", leaving 2 hits for either alone and 1 for both
    /// together.
    /// </summary>
    [Theory]
    [InlineData("*.css", false, false, "css/stil.css:1")]
    [InlineData("*.HTML; *.php", false, false, "index.html:3")]
    [InlineData("", true, false, "css/stil.css:1 index.html:2")]
    [InlineData("", false, true, "css/stil.css:1 index.html:2")]
    [InlineData("", true, true, "css/stil.css:1 index.html:1")]
    public void Run_AppliesFilterWholeWordAndCase(string filter, bool wholeWord, bool matchCase, string expected)
    {
        var results = Run(new SearchOptions { Query = "hej", FileFilter = filter, WholeWord = wholeWord, MatchCase = matchCase });

        Assert.Equal(expected, string.Join(" ", results.Select(r => r.RelativePath + ":" + r.Hits.Count)));
    }

    [Fact]
    public void Run_ReadsOpenTabsInsteadOfTheDisk()
    {
        // The dictionary ignores case, so "INDEX.html" stands for index.html. Open texts are used
        // instead of the disk, so stil.css has no hit and index.html has four.
        var open = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [Path.Combine(_root, "css", "stil.css")] = "inget här",
            [Path.Combine(_root, "INDEX.html")] = "hej hej hej hej",
        };

        var results = Run(new SearchOptions { Query = "hej" }, open);

        Assert.Equal("index.html", Assert.Single(results).RelativePath);
        Assert.Equal(4, results[0].Hits.Count);
    }

    [Theory]
    [InlineData(5000, false)]
    [InlineData(5003, true)]
    public void Run_StopsAt5000Hits(int count, bool truncated)
    {
        File.WriteAllText(Path.Combine(_root, "a.txt"), string.Concat(Enumerable.Repeat("hej\n", count)));

        var results = ProjectSearch.Run(_root, new SearchOptions { Query = "hej", FileFilter = "*.txt" }, NoOpen,
            CancellationToken.None, out bool wasTruncated);

        Assert.Equal(truncated, wasTruncated);
        Assert.Equal(5000, results.Sum(r => r.Hits.Count));
        Assert.Equal(5000, results[0].Hits[^1].Line);
    }

    [Fact]
    public void Run_HonoursCancellation()
    {
        using var cts = new CancellationTokenSource();
        // A token that is already cancelled makes Run throw.
        cts.Cancel();
        Assert.ThrowsAny<OperationCanceledException>(() =>
            ProjectSearch.Run(_root, new SearchOptions { Query = "hej" }, NoOpen, cts.Token, out _));
    }

    [Fact]
    public void BuildRegex_RejectsInvalidPattern_AndEscapesPlainText()
    {
        // With UseRegex an invalid pattern throws, while without it the same text is matched
        // literally.
        Assert.ThrowsAny<ArgumentException>(() => ProjectSearch.BuildRegex(new SearchOptions { Query = "(a", UseRegex = true }));

        var plain = ProjectSearch.BuildRegex(new SearchOptions { Query = "(a", WholeWord = true });
        // With WholeWord, "(a" in "x (a y x (ab" matches the first occurrence, which is followed
        // by a space, but not the one followed by "b".
        Assert.Equal("x ? y x (ab", plain.Replace("x (a y x (ab", "?"));
    }

    /// <summary>
    /// Without UseRegex, "$1" is inserted as written. With it, $1 is the first group, here "5".
    /// </summary>
    [Theory]
    [InlineData(false, "pris", "$1 kr", "kostar $1 kr")]
    [InlineData(true, @"(\d+) öre", "$1 kr", "kostar 5 kr")]
    public void ReplacementFor_TreatsDollarLiterallyUnlessRegex(bool useRegex, string query, string replacement, string expected)
    {
        var options = new SearchOptions { Query = query, UseRegex = useRegex };
        var text = useRegex ? "kostar 5 öre" : "kostar pris";

        Assert.Equal(expected, ProjectSearch.BuildRegex(options).Replace(text, ProjectSearch.ReplacementFor(options, text: replacement)));
    }
}
