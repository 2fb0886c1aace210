using System.Net;
using WebForge.Services;

namespace WebForge.Models;

/// <summary>
/// Small ready-made sites: pages at the root, a shared stylesheet, and the menu and footer as
/// reusable parts in "delar" placed on every page.
/// </summary>
public static class SiteTemplates
{
    public static string[] Names { get; } = { "Enkel webbplats", "Portfolio" };

    static readonly (string File, string Title, string Body)[] Simple =
    {
        ("index.html", "Startsida", "<h1>Välkommen</h1>\n<p>Det här är startsidan. Skriv om texten så att den berättar vad webbplatsen handlar om.</p>\n<p><a class=\"knapp\" href=\"kontakt.html\">Kontakta oss</a></p>"),
        ("om.html", "Om oss", "<h1>Om oss</h1>\n<p>Berätta vilka ni är och vad ni gör.</p>"),
        ("kontakt.html", "Kontakt", "<h1>Kontakt</h1>\n<p>E-post: <a href=\"mailto:info@example.com\">info@example.com</a></p>"),
    };

    static readonly (string File, string Title, string Body)[] Portfolio =
    {
        ("index.html", "Startsida", "<h1>Hej, jag heter …</h1>\n<p>Kort om vem du är och vad du skapar.</p>\n<p><a class=\"knapp\" href=\"arbeten.html\">Se mina arbeten</a></p>"),
        ("arbeten.html", "Arbeten", "<h1>Arbeten</h1>\n<div class=\"rutnat\">\n    <article><h2>Projekt 1</h2><p>Beskrivning.</p></article>\n    <article><h2>Projekt 2</h2><p>Beskrivning.</p></article>\n</div>"),
        ("kontakt.html", "Kontakt", "<h1>Kontakt</h1>\n<p>E-post: <a href=\"mailto:hej@example.com\">hej@example.com</a></p>"),
    };

    /// <summary>The files of a new site as (path relative to the site folder, content).</summary>
    public static IEnumerable<(string Path, string Content)> Files(string templateName, string siteTitle)
    {
        bool portfolio = templateName == Names[1];
        var pages = portfolio ? Portfolio : Simple;
        var title = WebUtility.HtmlEncode(siteTitle);
        string accent = portfolio ? "#7a3e9d" : "#1f6feb";

        var menu = "<nav class=\"meny\">\n    <a class=\"logga\" href=\"index.html\">" + title + "</a>\n" +
                   string.Concat(pages.Select(p => $"    <a href=\"{p.File}\">{p.Title}</a>\n")) + "</nav>";
        var footer = $"<footer class=\"sidfot\">\n    <p>© {DateTime.Now.Year} {title}</p>\n</footer>";
        yield return ("delar/meny.html", menu + "\n");
        yield return ("delar/sidfot.html", footer + "\n");
        yield return ("css/stil.css", Css(accent));

        foreach (var (file, pageTitle, body) in pages)
        {
            yield return (file,
                "<!DOCTYPE html>\n<html lang=\"sv\">\n<head>\n" +
                "    <meta charset=\"utf-8\">\n" +
                "    <meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">\n" +
                $"    <title>{pageTitle} – {title}</title>\n" +
                "    <link rel=\"stylesheet\" href=\"css/stil.css\">\n</head>\n<body>\n" +
                "    " + PartsService.BuildBlock("meny.html", menu).Replace("\n", "\n    ") + "\n" +
                "    <main>\n        " + body.Replace("\n", "\n        ") + "\n    </main>\n" +
                "    " + PartsService.BuildBlock("sidfot.html", footer).Replace("\n", "\n    ") + "\n" +
                "</body>\n</html>\n");
        }
    }

    static string Css(string accent) => $$"""
        * { box-sizing: border-box; }
        body { margin: 0; font-family: system-ui, sans-serif; line-height: 1.6; color: #222; background: #fafafa; }
        a { color: {{accent}}; }
        .meny { display: flex; flex-wrap: wrap; gap: 1rem; align-items: center; padding: 1rem 2rem; background: {{accent}}; }
        .meny a { color: #fff; text-decoration: none; }
        .meny .logga { font-weight: bold; margin-right: auto; }
        main { max-width: 60rem; margin: 0 auto; padding: 2rem; }
        .knapp { display: inline-block; padding: .6rem 1.2rem; border-radius: .4rem; background: {{accent}}; color: #fff; text-decoration: none; }
        .rutnat { display: grid; grid-template-columns: repeat(auto-fit, minmax(14rem, 1fr)); gap: 1rem; }
        .rutnat article { padding: 1rem; background: #fff; border: 1px solid #ddd; border-radius: .4rem; }
        .sidfot { padding: 1rem 2rem; text-align: center; color: #666; border-top: 1px solid #ddd; }

        """;
}
