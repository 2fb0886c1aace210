using System.Xml.Linq;

namespace WebForge.Services;

/// <summary>Builds sitemap.xml and robots.txt for a local site folder.</summary>
public static class SitemapGenerator
{
    static readonly XNamespace Ns = "http://www.sitemaps.org/schemas/sitemap/0.9";

    /// <summary>
    /// The .html and .php pages, skipping folders named includes or partials, the parts folder and
    /// files whose name starts with "_".
    /// </summary>
    public static List<string> FindPages(string root) =>
        TextFiles.EnumerateProjectFiles(root).Where(f =>
        {
            if (Path.GetExtension(f).ToLowerInvariant() is not (".html" or ".htm" or ".php")) return false;
            if (Path.GetFileName(f).StartsWith('_') || PartsService.IsPart(root, f)) return false;
            var folders = Path.GetRelativePath(root, f).Split('/', '\\')[..^1];
            return !folders.Any(d => d.Equals("includes", StringComparison.OrdinalIgnoreCase) ||
                                     d.Equals("partials", StringComparison.OrdinalIgnoreCase));
        }).ToList();

    /// <summary>A sitemap with each page's address (an index page as its folder's) and last change date.</summary>
    public static string BuildSitemap(string root, string url, IEnumerable<string> pages)
    {
        var urls = new XElement(Ns + "urlset");
        var seen = new HashSet<string>();
        foreach (var page in pages)
        {
            var segments = Path.GetRelativePath(root, page).Split('/', '\\').ToList();
            if (Path.GetFileNameWithoutExtension(segments[^1]).Equals("index", StringComparison.OrdinalIgnoreCase))
                segments[^1] = "";
            var loc = url.TrimEnd('/') + "/" + string.Join("/", segments.Select(Uri.EscapeDataString));
            if (!seen.Add(loc)) continue;
            urls.Add(new XElement(Ns + "url",
                new XElement(Ns + "loc", loc),
                new XElement(Ns + "lastmod", File.GetLastWriteTimeUtc(page).ToString("yyyy-MM-dd"))));
        }
        return "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" + urls + "\n";
    }

    public static string BuildRobots(string url) =>
        $"User-agent: *\nAllow: /\n\nSitemap: {url.TrimEnd('/')}/sitemap.xml\n";
}
