/*
 * Scans a project folder of web files and returns a sorted list of SiteIssue findings. Run reads
 * every page, CSS and JS file, taking unsaved editor text from openTexts before the disk copy. It
 * checks pages and CSS as it goes and joins all the text into one string, which later decides
 * whether each asset file is referenced anywhere. CheckPage masks comments, PHP blocks and
 * script/style bodies with equal-length whitespace, so regex match offsets still point at the same
 * characters in the original text. Offsets become 1-based line numbers through LineStarts and
 * LineOf.
 */
using System.IO;
using System.Text.RegularExpressions;
using WebForge.Models;

namespace WebForge.Services;

/// <summary>
/// Levande granskning av hela webbplatsen: länkar, bilder, taggstruktur,
/// SEO (titel/beskrivning/rubriker/bilder), mobilvänlighet, kontrast och
/// tillgänglighet.
/// </summary>
public static class SiteChecker
{
    /// <summary>
    /// Tags whose closing tag may be left out. CheckTags never reports these as unclosed or as
    /// stray closers.
    /// </summary>
    static readonly HashSet<string> OptionalClose = new(StringComparer.OrdinalIgnoreCase)
        { "p", "li", "td", "th", "tr", "option", "dt", "dd", "thead", "tbody", "tfoot", "colgroup", "optgroup", "html", "head", "body" };
    /// <summary>
    /// Compared against the lowercased extension, so ".HTML" also counts as a page.
    /// </summary>
    static readonly string[] PageExtensions = [".html", ".htm", ".php", ".phtml"];
    /// <summary>
    /// Only files with these extensions go through the large-image and unused-file checks below.
    /// </summary>
    static readonly string[] AssetExtensions = [".png", ".jpg", ".jpeg", ".gif", ".webp", ".svg", ".avif", ".css", ".js", ".mp4", ".webm", ".pdf", ".woff", ".woff2", ".ico"];

    /// <summary>
    /// A path found in openTexts is read from that string instead of the disk. A cancelled token
    /// throws between files rather than returning a partial list.
    /// </summary>
    public static List<SiteIssue> Run(string root, IReadOnlyDictionary<string, string> openTexts, CancellationToken token)
    {
        var issues = new List<SiteIssue>();
        var files = TextFiles.EnumerateProjectFiles(root).ToList();
        var pages = files.Where(f => PageExtensions.Contains(Path.GetExtension(f).ToLowerInvariant())).ToList();
        var cssFiles = files.Where(f => f.EndsWith(".css", StringComparison.OrdinalIgnoreCase)).ToList();

        // vad som faktiskt används: HTML + CSS + JS (filnamn, klasser, id:n, JS-referenser)
        var source = new System.Text.StringBuilder();
        foreach (var f in pages)
        {
            token.ThrowIfCancellationRequested();
            var text = Read(f, openTexts);
            // Read returns null for files that can't be read or are over 3,000,000 bytes. Such
            // files are neither checked nor counted as using any asset.
            if (text is null) continue;
            source.Append(text).Append('\n');
            CheckPage(root, f, text, issues);
        }
        foreach (var css in cssFiles)
        {
            token.ThrowIfCancellationRequested();
            var text = Read(css, openTexts);
            if (text is null) continue;
            source.Append(text).Append('\n');
            CheckCss(root, css, text, issues);
        }
        foreach (var js in files.Where(f => f.EndsWith(".js", StringComparison.OrdinalIgnoreCase)))
        {
            var text = Read(js, openTexts);
            if (text is not null) source.Append(text).Append('\n');
        }
        // Usage is a plain case-insensitive substring test on the file name. A name that appears
        // anywhere in any page, stylesheet or script, even inside a comment, counts as used.
        var usedAnywhere = source.ToString();

        foreach (var file in files)
        {
            token.ThrowIfCancellationRequested();
            var ext = Path.GetExtension(file).ToLowerInvariant();
            if (!AssetExtensions.Contains(ext)) continue;
            var rel = Rel(root, file);

            // The size is in bytes and the limit is 400 × 1024 = 409,600. A 512,000-byte image is
            // reported as "500 kB" because of integer division.
            var size = new FileInfo(file).Length;
            if (IsImage(ext) && size > 400 * 1024)
                issues.Add(new SiteIssue(IssueSeverity.Varning, "Prestanda", file, rel, 0, 0,
                    $"Stor bild ({size / 1024} kB)", "Stora bilder gör sidan långsam. Använd Verktyg → Optimera bilder."));

            var fileName = Path.GetFileName(file);
            // The percent-escaped form is also tried, so "my photo.png" is found as
            // "my%20photo.png". Names starting with favicon, apple-touch or icon- are always
            // treated as used.
            bool used = usedAnywhere.Contains(fileName, StringComparison.OrdinalIgnoreCase)
                        || usedAnywhere.Contains(Uri.EscapeDataString(fileName), StringComparison.OrdinalIgnoreCase)
                        || fileName.StartsWith("favicon", StringComparison.OrdinalIgnoreCase)
                        || fileName.StartsWith("apple-touch", StringComparison.OrdinalIgnoreCase)
                        || fileName.StartsWith("icon-", StringComparison.OrdinalIgnoreCase);
            if (!used)
                issues.Add(new SiteIssue(IssueSeverity.Tips, "Oanvänd fil", file, rel, 0, 0,
                    "Filen verkar inte användas på någon sida",
                    "Ta bort den om den inte behövs, så blir webbplatsen lättare att hålla ordning på."));
        }
        // IssueSeverity is ordered by its enum value, then by path ignoring case, then by line.
        return issues.OrderBy(i => i.Severity).ThenBy(i => i.RelativePath, StringComparer.OrdinalIgnoreCase).ThenBy(i => i.Line).ToList();
    }

    static void CheckPage(string root, string file, string original, List<SiteIssue> issues)
    {
        var rel = Rel(root, file);
        var lines = LineStarts(original);
        // Local helper that fills in the file, the relative path and the line number for each
        // issue raised on this page.
        void Add(IssueSeverity sev, string cat, int offset, string message, string hint) =>
            issues.Add(new SiteIssue(sev, cat, file, rel, LineOf(lines, offset), offset, message, hint));

        // Analysera en version där kommentarer, PHP-block och skript/stilars innehåll
        // är bortmaskerade – så slipper vi falska träffar som "<td" i en HTML-kommentar.
        var text = Blank(original, @"<!--[\s\S]*?-->");
        // Without RegexOptions.Multiline, $ means the end of the whole text, so an unterminated
        // "<?" blanks everything after it.
        text = Blank(text, @"<\?(?:php|=)?[\s\S]*?(?:\?>|$)");
        // The lookarounds blank only the content and keep the <script> and </script> tags
        // themselves visible to the link and tag checks.
        text = Blank(text, @"(?<=<script\b[^>]*>)[\s\S]*?(?=</script>)", RegexOptions.IgnoreCase);
        text = Blank(text, @"(?<=<style\b[^>]*>)[\s\S]*?(?=</style>)", RegexOptions.IgnoreCase);
        // Pages without an <html> tag are treated as fragments and skip section 5.
        bool isHtmlDoc = Regex.IsMatch(text, @"<html\b", RegexOptions.IgnoreCase);

        // 1. Trasiga länkar, tomma länkar, trasiga ankare ---------------------
        foreach (Match m in Regex.Matches(text, @"<(a|img|link|script|source|video|audio|iframe)\b[^>]*?\s(href|src|poster)\s*=\s*[""']([^""']*)[""']", RegexOptions.IgnoreCase))
        {
            // Group 1 is the tag, group 2 the attribute name and group 3 the quoted value.
            // Unquoted values never match.
            string tag = m.Groups[1].Value.ToLowerInvariant();
            string url = m.Groups[3].Value.Trim();
            int urlOffset = m.Groups[3].Index;

            // hoppa över dynamiska adresser som innehåller PHP
            if (original.Substring(urlOffset, m.Groups[3].Length).Contains("<?")) continue;

            if (url.Length == 0)
            {
                Add(IssueSeverity.Varning, "Länkar", urlOffset, $"Tom {m.Groups[2].Value} i <{tag}>", "Fyll i adressen eller ta bort attributet.");
                continue;
            }
            if (url.StartsWith('#'))
            {
                // A bare "#" gives an empty anchor and is accepted. Otherwise a matching id must
                // exist in the masked page, compared case-sensitively.
                var anchor = url[1..];
                if (anchor.Length > 0 && !Regex.IsMatch(text, @"\sid\s*=\s*[""']" + Regex.Escape(anchor) + @"[""']"))
                    Add(IssueSeverity.Varning, "Länkar", urlOffset, $"Ankaret {url} finns inte på sidan", $"Lägg till id=\"{anchor}\" på elementet länken ska hoppa till.");
                continue;
            }
            if (IsExternal(url)) continue;

            // A null result, meaning an empty path or a path that could not be resolved, is
            // skipped silently.
            var target = ResolveLocal(root, file, url);
            if (target is null) continue;
            // For folders, ResolveLocal returns an index file path, so a folder with no
            // index.html, index.php or index.htm is reported as missing.
            if (!File.Exists(target) && !Directory.Exists(target))
            {
                // Image targets go under "Bilder" by tag or extension, so a broken CSS or JS link
                // under <link> or <script> stays under "Länkar".
                bool isImg = tag == "img" || tag == "source" || IsImage(Path.GetExtension(target).ToLowerInvariant());
                Add(IssueSeverity.Fel, isImg ? "Bilder" : "Länkar", urlOffset,
                    isImg ? $"Bilden finns inte: {url}" : $"Trasig länk: {url}",
                    "Kontrollera stavning och sökväg (stora/små bokstäver spelar roll på webbservern).");
            }
        }

        // 2. Taggstruktur, dubbla id, bild utan alt ---------------------------
        // (överhoppas för sidor som buntats ihop med include/require – de "stängs" från andra filer)
        if (!Regex.IsMatch(original, @"\b(include|require)(_once)?\b"))
            CheckTags(text, Add);

        // Ids are grouped case-sensitively. The issue points at the second occurrence, so the
        // first one is taken as the intended one.
        var ids = Regex.Matches(text, @"\sid\s*=\s*[""']([^""']+)[""']");
        foreach (var group in ids.GroupBy(m => m.Groups[1].Value))
            if (group.Count() > 1)
                Add(IssueSeverity.Varning, "Kod", group.Skip(1).First().Index, $"id=\"{group.Key}\" används {group.Count()} gånger", "Ett id ska vara unikt på sidan. Använd class för upprepade element.");

        // Only the presence of an alt attribute matters here, so alt="" passes.
        foreach (Match m in Regex.Matches(text, "<img\\b[^>]*>", RegexOptions.IgnoreCase))
        {
            if (!Regex.IsMatch(m.Value, @"\salt\s*=", RegexOptions.IgnoreCase))
                Add(IssueSeverity.Fel, "Tillgänglighet", m.Index, "Bild utan alt-text", "Beskriv bilden med alt=\"…\" (används av skärmläsare och Google). Dekorbilder kan ha alt=\"\".");
        }

        // 3. Länkar/knappar utan läsbar text (tillgänglighet) -----------------
        foreach (Match m in Regex.Matches(text, "<(a|button)\\b([^>]*)>([\\s\\S]*?)</\\1\\s*>", RegexOptions.IgnoreCase))
        {
            var open = m.Groups[2].Value;
            var inner = m.Groups[3].Value;
            // Inner tags are stripped before trimming. A link that holds only an icon element
            // therefore has no visible text unless the label test below succeeds.
            var visibleText = Regex.Replace(inner, "<[^>]+>", "").Trim();
            // The label must be non-empty: aria-label="" does not count, while any non-empty title
            // or image alt inside does.
            bool hasLabel = Regex.IsMatch(open, @"\s(aria-label|title)\s*=\s*[""'][^""']+", RegexOptions.IgnoreCase)
                            || Regex.IsMatch(inner, "<img\\b[^>]*\\salt\\s*=\\s*[\"'][^\"']+", RegexOptions.IgnoreCase);
            if (visibleText.Length == 0 && !hasLabel)
                Add(IssueSeverity.Varning, "Tillgänglighet", m.Index, $"<{m.Groups[1].Value.ToLowerInvariant()}> saknar text", "Lägg till text eller aria-label=\"…\" så att skärmläsare kan läsa upp vad den gör.");
        }

        // 4. Formulärfält utan etikett ----------------------------------------
        foreach (Match m in Regex.Matches(text, @"<(input|select|textarea)\b([^>]*)>", RegexOptions.IgnoreCase))
        {
            var attrs = m.Groups[2].Value;
            // The type test is not anchored to whole words, and the quote is optional, so
            // type=hidden without quotes is also skipped.
            if (Regex.IsMatch(attrs, @"type\s*=\s*[""']?(hidden|submit|button|reset|image)", RegexOptions.IgnoreCase)) continue;
            if (Regex.IsMatch(attrs, @"\s(aria-label|aria-labelledby|title)\s*=", RegexOptions.IgnoreCase)) continue;
            var id = Regex.Match(attrs, @"\sid\s*=\s*[""']([^""']+)").Groups[1].Value;
            bool hasLabel = id.Length > 0 && Regex.IsMatch(text, @"<label\b[^>]*\sfor\s*=\s*[""']" + Regex.Escape(id) + @"[""']", RegexOptions.IgnoreCase);
            if (hasLabel) continue;
            string pre = text[..m.Index];
            // If the last "<label" before the field comes after the last "</label", the field sits
            // inside an open label and needs no for link.
            if (pre.LastIndexOf("<label", StringComparison.OrdinalIgnoreCase) > pre.LastIndexOf("</label", StringComparison.OrdinalIgnoreCase)) continue; // finns i en <label>
            Add(IssueSeverity.Varning, "Tillgänglighet", m.Index, $"<{m.Groups[1].Value.ToLowerInvariant()}> saknar etikett", "Lägg fältet i <label>…</label> eller koppla en <label for=\"id\">.");
        }

        if (!isHtmlDoc) return;

        // 5. SEO och mobil ----------------------------------------------------
        var title = Regex.Match(text, @"<title\b[^>]*>([\s\S]*?)</title>", RegexOptions.IgnoreCase);
        // Whitespace runs are collapsed before measuring, so a title split over several lines
        // counts as single-spaced text.
        var titleText = title.Success ? Regex.Replace(title.Groups[1].Value, @"\s+", " ").Trim() : "";
        if (!title.Success || titleText.Length == 0)
            Add(IssueSeverity.Fel, "SEO", 0, "Sidan saknar <title>", "Titeln visas i fliken och som rubrik i Googles sökresultat.");
        else if (titleText.Length > 60)
            Add(IssueSeverity.Tips, "SEO", title.Index, $"Titeln är lång ({titleText.Length} tecken)", "Google visar ungefär 50–60 tecken.");

        // The tag must contain name="description". Its content is read from the same matched tag
        // in either attribute order.
        var desc = Regex.Match(text, "<meta\\b[^>]*name\\s*=\\s*[\"']description[\"'][^>]*>", RegexOptions.IgnoreCase);
        if (!desc.Success)
            Add(IssueSeverity.Varning, "SEO", HeadOffset(text), "Beskrivning saknas (meta description)", "Lägg till <meta name=\"description\" content=\"…\"> – texten visas under länken i Google.");
        else
        {
            // The value stops at the first quote of either kind, so an apostrophe inside a
            // double-quoted description shortens it.
            var contentVal = Regex.Match(desc.Value, "content\\s*=\\s*[\"']([^\"']*)", RegexOptions.IgnoreCase).Groups[1].Value;
            if (contentVal.Trim().Length == 0)
                Add(IssueSeverity.Varning, "SEO", desc.Index, "Beskrivningen är tom", "Skriv en kort sammanfattning av sidan (cirka 120–160 tecken).");
            else if (contentVal.Length > 160)
                Add(IssueSeverity.Tips, "SEO", desc.Index, $"Beskrivningen är lång ({contentVal.Length} tecken)", "Google visar ungefär 160 tecken.");
        }

        if (!Regex.IsMatch(text, @"<meta\b[^>]*name\s*=\s*[""']viewport", RegexOptions.IgnoreCase))
            Add(IssueSeverity.Fel, "Mobil", HeadOffset(text), "Viewport saknas – sidan blir liten på mobilen", "Lägg till <meta name=\"viewport\" content=\"width=device-width, initial-scale=1.0\">.");

        var htmlTag = Regex.Match(text, @"<html\b[^>]*>", RegexOptions.IgnoreCase);
        if (htmlTag.Success && !Regex.IsMatch(htmlTag.Value, @"\slang\s*=", RegexOptions.IgnoreCase))
            Add(IssueSeverity.Varning, "Tillgänglighet", htmlTag.Index, "Språk saknas på <html>", "Lägg till lang=\"sv\" så att skärmläsare och Google vet språket.");

        // Missing og:image is only a tip, anchored at the <head> tag, or at 0 if there is none.
        if (!Regex.IsMatch(text, @"<meta\b[^>]*property\s*=\s*[""']og:image", RegexOptions.IgnoreCase))
            Add(IssueSeverity.Tips, "SEO", HeadOffset(text), "Ingen delningsbild (og:image)", "Med <meta property=\"og:image\" content=\"…\"> visas en bild när sidan delas på Facebook m.fl.");

        // Headings come in document order from the masked text, so headings inside comments or
        // scripts are ignored.
        var headings = Regex.Matches(text, "<h([1-6])\\b", RegexOptions.IgnoreCase).ToList();
        int h1Count = headings.Count(h => h.Groups[1].Value == "1");
        if (h1Count == 0)
            Add(IssueSeverity.Varning, "SEO", 0, "Sidan saknar <h1>", "Varje sida bör ha en huvudrubrik (h1) som beskriver innehållet.");
        else if (h1Count > 1)
            Add(IssueSeverity.Tips, "SEO", headings.Where(h => h.Groups[1].Value == "1").Skip(1).First().Index, $"{h1Count} st <h1> på sidan", "Använd helst en h1 och h2–h6 för underrubriker.");

        // prev starts at 0 so the first heading is never compared. Only jumps downward are
        // reported: h2 then h4 is flagged, but h4 then h2 is not.
        int prev = 0;
        foreach (var h in headings)
        {
            int level = int.Parse(h.Groups[1].Value);
            if (prev > 0 && level > prev + 1)
                Add(IssueSeverity.Tips, "SEO", h.Index, $"Rubriknivå hoppar från h{prev} till h{level}", "Hoppa inte över nivåer – det gör strukturen tydligare.");
            prev = level;
        }
    }

    /// <summary>Letar felaktigt/överskjutande stängda taggar i HTML-en.</summary>
    static void CheckTags(string text, Action<IssueSeverity, string, int, string, string> add)
    {
        // Each entry keeps the lowercased tag name and the offset of its opening tag, used when
        // reporting it as unclosed.
        var stack = new Stack<(string tag, int offset)>();
        // Group 1 is "/" for closing tags, group 2 is the tag name and group 3 is "/" for
        // self-closing syntax such as <br/>.
        foreach (Match m in Regex.Matches(text, @"<(/?)([a-zA-Z][\w-]*)\b[^>]*?(/?)>"))
        {
            string tag = m.Groups[2].Value.ToLowerInvariant();
            // Void tags, self-closing syntax and the listed SVG shapes never go on the stack.
            // Their closing tags are skipped the same way.
            bool selfClosing = WebData.VoidTags.Contains(tag) || m.Groups[3].Value == "/"
                               || tag is "svg" or "path" or "rect" or "line" or "circle" or "g" or "polygon"; // SVG-element kontrolleras inte
            if (selfClosing) continue;

            if (m.Groups[1].Value != "/")
            {
                stack.Push((tag, m.Index));
                continue;
            }
            // A closer with no matching opener anywhere on the stack is reported on its own, and
            // the stack is left untouched.
            if (!stack.Any(s => s.tag == tag))
            {
                if (!OptionalClose.Contains(tag))
                    add(IssueSeverity.Fel, "Kod", m.Index, $"</{tag}> har ingen öppnande tagg", $"Ta bort den eller lägg till öppningstaggen.");
                continue;
            }
            // Pops down to the nearest matching opener. Every non-optional element above it is
            // reported as unclosed. For <div><span></div>, the span is reported and the div is
            // matched.
            while (stack.Count > 0)
            {
                var (open, offset) = stack.Pop();
                if (open == tag) break;
                if (!OptionalClose.Contains(open))
                    add(IssueSeverity.Fel, "Kod", offset, $"<{open}> stängs inte", $"Lägg till </{open}> på rätt ställe.");
            }
        }
        // Openers still on the stack after the last tag were never closed. Optional-close tags
        // such as body or li are ignored.
        foreach (var (tag, offset) in stack.Where(s => !OptionalClose.Contains(s.tag)))
            add(IssueSeverity.Fel, "Kod", offset, $"<{tag}> stängs inte", $"Lägg till </{tag}> på rätt ställe.");
    }

    /// <summary>Kontroll av CSS-filer: bildsökvägar och låg textkontrast.</summary>
    static void CheckCss(string root, string file, string text, List<SiteIssue> issues)
    {
        var rel = Rel(root, file);
        var lines = LineStarts(text);
        // Only comments are blanked, and their newlines are kept, so match offsets and line
        // numbers still refer to the original CSS.
        var clean = Blank(text, @"/\*[\s\S]*?\*/");

        foreach (Match m in Regex.Matches(clean, @"url\(\s*[""']?([^""')]+)[""']?\s*\)"))
        {
            var url = m.Groups[1].Value.Trim();
            // Fragment references such as "#id" in url() point inside the document and are not
            // file paths.
            if (IsExternal(url) || url.StartsWith("data:", StringComparison.OrdinalIgnoreCase) || url.StartsWith('#')) continue;
            var target = ResolveLocal(root, file, url);
            // Unlike page links, only File.Exists is checked here, because a url() is expected to
            // point at a file.
            if (target is not null && !File.Exists(target))
                issues.Add(new SiteIssue(IssueSeverity.Fel, "Bilder", file, rel, LineOf(lines, m.Groups[1].Index),
                    m.Groups[1].Index, $"Filen finns inte: {url}", "Sökvägar i CSS räknas från CSS-filens mapp."));
        }

        // enkel kontrastkontroll: color + background inom samma regel
        foreach (Match rule in Regex.Matches(clean, @"([^{}]+)\{([^{}]*)\}"))
        {
            // The rule regex matches only blocks without nested braces. Inside an @media block,
            // the outer selector text comes before the first inner rule.
            var body = rule.Groups[2].Value;
            // The lookbehind stops "background-color" or "border-color" from matching as the text
            // colour.
            var cm = Regex.Match(body, @"(?<![-\w])color\s*:\s*([^;]+)");
            // The shorthand "background" is accepted. The first colour token in the value is used,
            // so gradients with several colours compare only their first one.
            var bm = Regex.Match(body, @"background(?:-color)?\s*:\s*([^;]+)");
            if (!cm.Success || !bm.Success) continue;
            var fg = Highlighting.ColorUnderlineRenderer.ColorRegex.Match(cm.Groups[1].Value);
            var bg = Highlighting.ColorUnderlineRenderer.ColorRegex.Match(bm.Groups[1].Value);
            if (!fg.Success || !bg.Success) continue;
            if (!Highlighting.ColorUnderlineRenderer.TryParse(fg.Value, out var foreground) ||
                !Highlighting.ColorUnderlineRenderer.TryParse(bg.Value, out var background)) continue;
            // With any transparency the shown colour depends on what lies behind, so the ratio
            // could not be computed from these two values.
            if (foreground.A < 255 || background.A < 255) continue;
            double ratio = Contrast(foreground, background);
            // Below 3:1 is reported as Fel, from 3 up to 4.5 as Varning, and 4.5 or higher gives
            // no issue.
            if (ratio < 4.5)
                issues.Add(new SiteIssue(ratio < 3 ? IssueSeverity.Fel : IssueSeverity.Varning, "Tillgänglighet", file, rel,
                    LineOf(lines, rule.Index), rule.Index, $"Låg kontrast {ratio:0.0}:1 i {rule.Groups[1].Value.Trim()}",
                    "Text bör ha minst 4,5:1 mot bakgrunden för att vara lätt att läsa."));
        }
    }

    /// <summary>
    /// Returns the WCAG contrast ratio, from 1 to 21, independent of argument order. Black against
    /// white gives (1 + 0.05) / (0 + 0.05) = 21.
    /// </summary>
    public static double Contrast(System.Windows.Media.Color a, System.Windows.Media.Color b)
    {
        static double L(System.Windows.Media.Color c)
        {
            // Converts an 8-bit sRGB channel to linear light before the channels are weighted into
            // relative luminance.
            double C(byte v) { double s = v / 255.0; return s <= 0.03928 ? s / 12.92 : Math.Pow((s + 0.055) / 1.055, 2.4); }
            return 0.2126 * C(c.R) + 0.7152 * C(c.G) + 0.0722 * C(c.B);
        }
        double l1 = L(a), l2 = L(b);
        return (Math.Max(l1, l2) + 0.05) / (Math.Min(l1, l2) + 0.05);
    }

    // ------------------------------------------------------------------------

    static bool IsExternal(string url) =>
        Regex.IsMatch(url, @"^(https?:|mailto:|tel:|javascript:|data:|//|\{|\$|<\?)", RegexOptions.IgnoreCase) ||
        url.Contains("<?");

    /// <summary>
    /// Expects the lowercased extension with its dot. ".bmp" is accepted here but is not among
    /// AssetExtensions.
    /// </summary>
    static bool IsImage(string ext) => ext is ".png" or ".jpg" or ".gif" or ".svg" or ".bmp" or ".ico" or ".jpeg" or ".webp" or ".avif";

    /// <summary>
    /// Query and fragment are cut off first. A leading "/" resolves from the project root, anything
    /// else from the referencing file's folder. For "/blog/?p=2" this gives root/blog, then its
    /// first existing index file, or root/blog/index.html if there is none. Any exception, such as
    /// illegal path characters, returns null.
    /// </summary>
    public static string? ResolveLocal(string root, string fromFile, string url)
    {
        try
        {
            var path = Uri.UnescapeDataString(url.Split('?', '#')[0]);
            if (path.Length == 0) return null;
            var combined = path.StartsWith('/')
                ? Path.Combine(root, path.TrimStart('/'))
                : Path.Combine(Path.GetDirectoryName(fromFile)!, path);
            combined = Path.GetFullPath(combined);
            if (path.EndsWith('/') || Directory.Exists(combined))
            {
                foreach (var name in new[] { "index.html", "index.php", "index.htm" })
                    if (File.Exists(Path.Combine(combined, name))) return Path.Combine(combined, name);
                return Path.Combine(combined, "index.html");
            }
            return combined;
        }
        catch { return null; }
    }

    /// <summary>
    /// Open editor text wins even for files over the size limit, since the size test applies only
    /// to disk reads.
    /// </summary>
    static string? Read(string path, IReadOnlyDictionary<string, string> openTexts)
    {
        if (openTexts.TryGetValue(path, out var open)) return open;
        try
        {
            // stora filer (t.ex. bilder bäddade som data) analyseras inte
            if (new FileInfo(path).Length > 3_000_000) return null;
            return TextFiles.ReadText(path).Text;
        }
        catch { return null; }
    }

    /// <summary>
    /// Each matched character becomes a space, except \r and \n. Text length and line breaks stay
    /// the same, so offsets and line numbers still line up with the original.
    /// </summary>
    static string Blank(string text, string pattern, RegexOptions options = RegexOptions.None) =>
        Regex.Replace(text, pattern, m => new string(m.Value.Select(c => c == '\n' || c == '\r' ? c : ' ').ToArray()), options);

    static int HeadOffset(string text)
    {
        var m = Regex.Match(text, @"<head\b[^>]*>", RegexOptions.IgnoreCase);
        return m.Success ? m.Index : 0;
    }

    static List<int> LineStarts(string text)
    {
        var starts = new List<int> { 0 };
        for (int i = 0; i < text.Length; i++)
            if (text[i] == '\n') starts.Add(i + 1);
        return starts;
    }

    static int LineOf(List<int> starts, int offset)
    {
        int idx = starts.BinarySearch(offset);
        return (idx < 0 ? ~idx - 1 : idx) + 1;
    }

    /// <summary>
    /// Forward slashes give the same display path on every platform and keep the sort order in Run
    /// consistent.
    /// </summary>
    static string Rel(string root, string file) => Path.GetRelativePath(root, file).Replace('\\', '/');
}
