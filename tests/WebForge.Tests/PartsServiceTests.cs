/*
 * Tests PartsService, which keeps shared HTML parts in a site's parts folder ("delar") and copies
 * them into pages between "<!-- wf:del name -->" and "<!-- /wf:del name -->" markers. Apply takes
 * the page text and a loader for part text, and returns the new text and how many blocks changed.
 * LoadPart reads a part through a cache the caller supplies, and Pages lists the site's pages.
 * Dedent and BuildBlock turn a selection into a part and its block. The Apply helper passes a new
 * cache each call, so parts are always read from disk.
 */
using WebForge.Models;
using WebForge.Services;
using Xunit;

namespace WebForge.Tests;

public class PartsServiceTests : IDisposable
{
    readonly string _root = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// Creates any subfolder the part name contains, such as "sub".
    /// </summary>
    void WritePart(string name, string text)
    {
        var file = Path.Combine(PartsService.PartsFolder(_root), name);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, text);
    }

    (string Text, int Count) Apply(string page) =>
        PartsService.Apply(page, n => PartsService.LoadPart(_root, n, new Dictionary<string, string>()));

    [Fact]
    public void PartFromSelection_RoundTrip_BuildBlockThenApply()
    {
        // As CreatePartFromSelection does: the part file holds the dedented selection, and the
        // block replaces the selection, its later lines indented like the line it starts on.
        var selection = "<nav>\r\n        <a href=\"/\">Start</a>\r\n    </nav>";
        // Dedent ignores the unindented first line and removes the four spaces the other lines
        // share, giving "<nav>\r\n    <a…>\r\n</nav>".
        WritePart("meny.html", PartsService.Dedent(selection) + "\r\n");
        // BuildBlock returns the start marker, the dedented lines and the end marker joined by
        // "\n". Replacing each "\n" with CRLF plus four spaces indents them like the body child
        // they replace.
        var page = "<body>\r\n    " + PartsService.BuildBlock("meny.html", selection).Replace("\n", "\r\n    ") + "\r\n</body>";
        Assert.Contains("    <!-- wf:del meny.html -->\r\n    <nav>\r\n        <a href=\"/\">Start</a>\r\n    </nav>\r\n    <!-- /wf:del meny.html -->", page);

        // The part file ends in CRLF and the block is indented, yet the block counts as matching:
        // the count is 0 and the page is unchanged.
        Assert.Equal((page, 0), Apply(page));

        // The new part uses "\n" endings and contains a blank line.
        WritePart("meny.html", "<nav>\n    <a href=\"/\">Hem</a>\n\n    <a href=\"/om\">Om</a>\n</nav>\n");
        var (text, count) = Apply(page + "\r\n<!-- wf:del meny.html --><!-- /wf:del meny.html -->");

        // Both blocks change: the indented one and the empty one added at column zero.
        Assert.Equal(2, count);
        // Inside the indented block, each line gets the block's four spaces and the page's CRLF,
        // the blank line stays empty, and the part's final newline adds no extra line. The empty
        // block is filled at column zero.
        Assert.Equal("<body>\r\n    <!-- wf:del meny.html -->\r\n    <nav>\r\n        <a href=\"/\">Hem</a>\r\n\r\n" +
                     "        <a href=\"/om\">Om</a>\r\n    </nav>\r\n    <!-- /wf:del meny.html -->\r\n</body>\r\n" +
                     "<!-- wf:del meny.html -->\r\n<nav>\r\n    <a href=\"/\">Hem</a>\r\n\r\n    <a href=\"/om\">Om</a>\r\n</nav>\r\n" +
                     "<!-- /wf:del meny.html -->", text);
    }

    /// <summary>
    /// A missing part, a name that reaches outside the parts folder through "..", and a start
    /// marker without its end marker all leave the page untouched.
    /// </summary>
    [Fact]
    public void Apply_LeavesBlocksOfMissingOrOutsideParts()
    {
        File.WriteAllText(Path.Combine(_root, "hemlig.html"), "hemligt");
        var page = "<!-- wf:del saknas.html -->gammalt<!-- /wf:del saknas.html -->\n" +
                   "<!-- wf:del ../hemlig.html -->gammalt<!-- /wf:del ../hemlig.html -->\n" +
                   "<!-- wf:del a.html -->utan slut";
        WritePart("a.html", "ny");

        Assert.Equal((page, 0), Apply(page));
    }

    [Fact]
    public void LoadPart_UsesCache_AndPagesSkipThePartsFolder()
    {
        WritePart("sub/sidfot.html", "fot");
        File.WriteAllText(Path.Combine(_root, "index.html"), "");
        File.WriteAllText(Path.Combine(_root, "kontakt.php"), "");
        File.WriteAllText(Path.Combine(_root, "stil.css"), "");

        var cache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        Assert.Equal("fot", PartsService.LoadPart(_root, "sub/sidfot.html", cache));
        File.Delete(Path.Combine(PartsService.PartsFolder(_root), "sub", "sidfot.html"));
        // The cache passed in ignores case, so "SUB/sidfot.html" is served from it after the file
        // is deleted. A new cache returns null.
        Assert.Equal("fot", PartsService.LoadPart(_root, "SUB/sidfot.html", cache));
        Assert.Null(PartsService.LoadPart(_root, "sub/sidfot.html", new()));

        // Pages returns HTML and PHP pages but not CSS files or anything in the parts folder.
        // IsPart matches the whole folder name "delar", not "delarna".
        Assert.Equal(new[] { "index.html", "kontakt.php" }, PartsService.Pages(_root).Select(Path.GetFileName));
        Assert.True(PartsService.IsPart(_root, Path.Combine(_root, "delar", "x.html")));
        Assert.False(PartsService.IsPart(_root, Path.Combine(_root, "delarna", "x.html")));
    }

    /// <summary>
    /// Dedent uses the smallest indentation among non-blank lines, skipping a first line that has
    /// none. In the second case that minimum is four, so "      &lt;p&gt;b&lt;/p&gt;" keeps two
    /// spaces.
    /// </summary>
    [Theory]
    [InlineData("<ul>\n        <li>a</li>\n    </ul>", "<ul>\n    <li>a</li>\n</ul>")]
    [InlineData("    <p>a</p>\n\n      <p>b</p>", "<p>a</p>\n\n  <p>b</p>")]
    [InlineData("<p>a</p>\n<p>b</p>", "<p>a</p>\n<p>b</p>")]
    public void Dedent_RemovesSharedIndentation_IgnoringAnUnindentedFirstLine(string text, string expected) =>
        Assert.Equal(expected, PartsService.Dedent(text));

    /// <summary>
    /// Each template, written with CRLF endings for a site named "Kaffe &amp; kaka", must give an
    /// index.html and at least two pages. Every page must HTML-escape the name, carry the menu and
    /// footer blocks, link only to files that exist, and already match its parts.
    /// </summary>
    [Fact]
    public void SiteTemplates_CreateWorkingSites_WhosePagesCarryTheParts()
    {
        foreach (var template in SiteTemplates.Names)
        {
            var site = Path.Combine(_root, template);
            foreach (var (path, content) in SiteTemplates.Files(template, "Kaffe & kaka"))
            {
                var file = Path.Combine(site, path);
                Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                File.WriteAllText(file, content.Replace("\n", "\r\n"));
            }
            Assert.True(File.Exists(Path.Combine(site, "index.html")), template);
            var pages = PartsService.Pages(site).ToList();
            Assert.True(pages.Count >= 2, template);

            foreach (var page in pages)
            {
                var html = File.ReadAllText(page);
                Assert.Contains("Kaffe &amp; kaka", html);
                Assert.Contains("<!-- wf:del meny.html -->", html);
                Assert.Contains("<!-- wf:del sidfot.html -->", html);
                // Every link and stylesheet points at a file of the site.
                foreach (System.Text.RegularExpressions.Match m in
                         System.Text.RegularExpressions.Regex.Matches(html, "(?:href)=\"(?!mailto:)([^\"#]+)\""))
                    Assert.True(File.Exists(Path.Combine(site, m.Groups[1].Value)), m.Value);

                var load = (string n) => PartsService.LoadPart(site, n, new Dictionary<string, string>());
                Assert.Equal(0, PartsService.Apply(html, load).Count);
            }

            // Saving a part reaches every page.
            File.WriteAllText(Path.Combine(site, "delar", "sidfot.html"), "<footer>Ny</footer>\r\n");
            // After the footer part is rewritten, Apply reports exactly one changed block on every
            // page.
            Assert.All(pages, page => Assert.Equal(1,
                PartsService.Apply(File.ReadAllText(page), n => PartsService.LoadPart(site, n, new())).Count));
        }
    }
}
