/*
 * Tests SitemapGenerator on a temp site folder. It checks which files count as pages, the sitemap
 * XML built from them and the robots text. Touch writes a small page and creates its folders.
 */
using System.Xml.Linq;
using WebForge.Services;
using Xunit;

namespace WebForge.Tests;

public class SitemapGeneratorTests : IDisposable
{
    readonly string _root = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => Directory.Delete(_root, true);

    void Touch(string relative)
    {
        var file = Path.Combine(_root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, "<p>sida</p>");
    }

    [Fact]
    public void FindPages_SkipsIncludesPartialsPartsAndUnderscoreFiles()
    {
        foreach (var f in new[] { "index.html", "om oss.php", "_mall.html", "stil.css", "blogg/index.html",
                     "Includes/huvud.php", "tema/partials/fot.html", "delar/meny.html", "blogg/inlagg.htm" })
            Touch(f);

        // The relative paths use '/' so the expected list holds on every platform.
        var pages = SitemapGenerator.FindPages(_root).Select(p => Path.GetRelativePath(_root, p).Replace('\\', '/'));

        // Root files come before the subfolder's files. The CSS file, the underscore file and
        // files under the Includes, partials and delar folders are left out.
        Assert.Equal(new[] { "index.html", "om oss.php", "blogg/index.html", "blogg/inlagg.htm" }, pages);
    }

    [Fact]
    public void BuildSitemap_ListsAddresses_IndexAsFolder_WithLastChange()
    {
        foreach (var f in new[] { "index.html", "om oss.php", "blogg/index.php" }) Touch(f);
        // A fixed write time lets lastmod be checked as a date only.
        File.SetLastWriteTimeUtc(Path.Combine(_root, "index.html"), new DateTime(2024, 3, 9, 12, 0, 0, DateTimeKind.Utc));

        var xml = SitemapGenerator.BuildSitemap(_root, "https://exempel.se", SitemapGenerator.FindPages(_root));

        var doc = XDocument.Parse(xml);
        XNamespace ns = "http://www.sitemaps.org/schemas/sitemap/0.9";
        Assert.Equal(ns + "urlset", doc.Root!.Name);
        var urls = doc.Root.Elements(ns + "url").ToList();
        // The space is encoded as %20, and index pages turn into their folder's address with a
        // trailing slash.
        Assert.Equal(new[] { "https://exempel.se/", "https://exempel.se/om%20oss.php", "https://exempel.se/blogg/" },
            urls.Select(u => u.Element(ns + "loc")!.Value));
        Assert.Equal("2024-03-09", urls[0].Element(ns + "lastmod")!.Value);
        Assert.StartsWith("<?xml version=\"1.0\" encoding=\"UTF-8\"?>", xml);
    }

    [Fact]
    public void BuildRobots_AllowsAllAndNamesTheSitemap()
    {
        var robots = SitemapGenerator.BuildRobots("https://exempel.se");

        Assert.Contains("User-agent: *\nAllow: /", robots);
        Assert.Contains("Sitemap: https://exempel.se/sitemap.xml", robots);
    }
}
