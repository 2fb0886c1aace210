/*
 * Adds writing assistance to the editor: a background renderer for color underlines, hover
 * handling, a right-click menu, and context-aware completion for HTML, PHP and CSS. Typed
 * characters arrive through HandleCompletionTrigger. It reads up to 4000 characters before the
 * caret and uses plain string scans (InsideBlock, InsidePhp, OpenTagName) to decide whether the
 * caret is in CSS, inside an attribute value, or at a new attribute name. Each branch builds
 * SmartCompletion items and hands them to ShowCompletion, which keeps at most one CompletionWindow
 * open through _completion. Class and file suggestions come from the folder chosen by
 * ProjectRootFor; CSS class scans are cached for 20 seconds and merged with classes from open
 * documents on every request.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ICSharpCode.AvalonEdit.CodeCompletion;
using ICSharpCode.AvalonEdit.Folding;
using WebForge.Highlighting;
using WebForge.Models;
using WebForge.Services;
using WebForge.Services.Remote;

namespace WebForge.Views;

/// <summary>Skrivstöd i editorn: färgunderstrykning, högerklicksmeny och
/// kontextmedvetet autokomplett för HTML och CSS.</summary>
public partial class EditorView : UserControl
{
    /// <summary>
    /// Class names scanned from project CSS files. The field is null until the first scan and is
    /// rebuilt once it is older than 20 seconds.
    /// </summary>
    private List<string>? _classCache;
    /// <summary>
    /// Set together with _classCache; ProjectCssClasses treats the cache as fresh for 20 seconds
    /// after this time.
    /// </summary>
    private DateTime _classCacheTime;
    private ToolTip? _imageTip;
    private const string CaretMarker = "§";
    private EditorDocument? _splitDoc;
    private IRemoteClient? _remote;
    private string? _instrumentedText;
    /// <summary>
    /// 20 * 1024 * 1024 is 20,971,520 bytes.
    /// </summary>
    private const long MaxFileSize = 20 * 1024 * 1024;
    private readonly DispatcherTimer _previewTimer;
    private readonly DispatcherTimer _foldingTimer;
    private EditorDocument? _active;
    private FoldingManager? _foldingManager;
    private CompletionWindow? _completion;
    private PreviewWindow? _previewWindow;
    private bool _shuttingDown;
    private bool _switching;
    private bool _running;
    private bool _focusMode;
    private bool _explorerBeforeFocus;

    /// <summary>Öppen projektsökning.</summary>
    private SearchWindow? _searchWindow;

    // ── färgunderstrykning + förhandstitt på svävning ─────────────────────
    private void InitAssist()
    {
        // Because the renderer gets a lambda instead of a fixed bool, it reads _active at the
        // moment it calls it. Switching documents therefore needs no re-registration, and only
        // HTML, PHP and CSS qualify.
        Editor.TextArea.TextView.BackgroundRenderers.Add(
            new ColorUnderlineRenderer(() => _active?.Language is LanguageKind.Html or LanguageKind.Php or LanguageKind.Css));
        Editor.MouseHover += Editor_MouseHover;
        // The hover tip is closed when hovering stops or the view scrolls, so it never stays
        // beside text that has moved.
        Editor.MouseHoverStopped += (_, _) => CloseImageTip();
        Editor.TextArea.TextView.ScrollOffsetChanged += (_, _) => CloseImageTip();

        // högerklickmeny på editorn (klippa ut / kopiera / klistra in / välj färg / infoga)
        var menu = new ContextMenu();
        // The tuple array fixes the menu order. Cut, copy and paste run as routed commands against
        // the TextArea, so the editor's own clipboard handling does the work.
        foreach (var (header, action) in new (string Header, Action Act)[]
        {
            ("Klipp ut", () => ApplicationCommands.Cut.Execute(null, Editor.TextArea)),
            ("Kopiera", () => ApplicationCommands.Copy.Execute(null, Editor.TextArea)),
            ("Klistra in", () => ApplicationCommands.Paste.Execute(null, Editor.TextArea)),
            ("Välj färg…", PickColorAtCaret),
            ("Infoga…", OpenInsertPanel),
            ("Formatera dokument (Shift+Alt+F)", FormatDocument),
            ("Sök i projekt… (Ctrl+Shift+F)", ShowProjectSearch),
        })
            menu.Items.Add(MakeMenuItem(header, action));
        Editor.ContextMenu = menu;
        // Moves the caret to the clicked point before the menu opens, so caret-based actions such
        // as the color picker act where the user clicked.
        Editor.PreviewMouseRightButtonDown += (_, e) =>
        {
            var pos = Editor.GetPositionFromPoint(e.GetPosition(Editor));
            // A click that maps to no text position leaves the caret where it is.
            if (pos is not { } p) return;
            int offset = Editor.Document.GetOffset(p.Location);
            // Both selection ends count as inside, so a click anywhere within or on the edge of a
            // selection keeps it for Cut and Copy.
            if (offset < Editor.SelectionStart || offset > Editor.SelectionStart + Editor.SelectionLength)
                Editor.CaretOffset = offset;
        };
    }

    private static MenuItem MakeMenuItem(string header, Action action)
    {
        var item = new MenuItem { Header = header };
        item.Click += (_, _) => action();
        return item;
    }

    // ── smart autokomplett ────────────────────────────────────────────────
    private void HandleCompletionTrigger(char c)
    {
        // Nothing is offered without an active document or when the AutoComplete setting is off.
        if (_active is null || !SettingsService.Current.AutoComplete) return;
        var lang = _active.Language;
        bool html = lang is LanguageKind.Html or LanguageKind.Php;
        // The 4000-character window limits the cost of the backward scans on every keystroke. A
        // tag or block opened further back than that is not seen.
        string before = TextBeforeCaret(4000);

        // CSS files and style blocks inside HTML or PHP share CssCompletion. This check runs
        // before the script and PHP checks, so a style block takes precedence.
        if (lang == LanguageKind.Css || (html && InsideBlock(before, "style")))
        {
            CssCompletion(c, before);
            return;
        }
        // Non-HTML languages, script blocks and open PHP sections get no completion.
        if (!html || InsideBlock(before, "script") || InsidePhp(before)) return;

        // '<' offers every tag. The span starts at the caret, so the typed '<' itself is kept.
        if (c == '<')
        {
            ShowCompletion(WebData.HtmlTags.Select(t => new SmartCompletion(t, $"<{t}>")), Editor.CaretOffset);
            return;
        }
        // tag is null unless the caret is inside an unclosed tag whose name is already followed by
        // whitespace; for example "<div" with no space yet gives null.
        string? tag = OpenTagName(before, out string tagText);
        if (tag is null) return;

        // skriver man i ett attributvärde?
        var valueMatch = Regex.Match(tagText, "([\\w:-]+)\\s*=\\s*([\"'])([^\"']*)$");
        // The regex matches an attribute whose quoted value is still open at the end of tagText.
        // For <a href="ima, group 1 is "href", group 2 is the quote and group 3 is "ima".
        if (valueMatch.Success)
        {
            // Value completion opens on a space or a quote, or on the first letter or digit of the
            // value (group 3 has length 1 only right after it was typed). It also opens on '/' in
            // src or href, so paths can be completed.
            if (c is ' ' or '"' or '\'' ||
                (char.IsLetterOrDigit(c) && valueMatch.Groups[3].Value.Length == 1) ||
                (c == '/' && valueMatch.Groups[1].Value is "src" or "href"))
            {
                string attr = valueMatch.Groups[1].Value;
                string value = valueMatch.Groups[3].Value;
                // classlistor: komplettera bara det klassnamn som skrivs nu
                int classStart = attr.Equals("class", StringComparison.OrdinalIgnoreCase)
                    ? value.LastIndexOf(' ') + 1 : 0;
                // For class lists the replaced span begins after the last space. For example, with
                // value "btn pr", classStart is 4 and the span starts 2 characters before the
                // caret, covering only "pr".
                ShowAttributeValueCompletion(tag, attr, Editor.CaretOffset - (value.Length - classStart));
            }
            // Inside an open value, attribute-name completion is never attempted, whether or not a
            // list was shown.
            return;
        }

        // skriver man ett nytt attributnamn i taggen — allra senaste (partiella) attributet räknas inte
        if (c == ' ' || (char.IsLetter(c) && before.Length >= 2 && char.IsWhiteSpace(before[^2])))
        {
            // A space starts an empty span at the caret. A letter typed right after whitespace
            // starts the span one character back and becomes the selected prefix; for example, in
            // "<img s" the span begins at "s".
            int start = c == ' ' ? Editor.CaretOffset : Editor.CaretOffset - 1;
            // Only names followed by '=' count as used and are left out of the list.
            var used = Regex.Matches(tagText, "\\s([\\w:-]+)\\s*=").Select(m => m.Groups[1].Value)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Tag-specific attributes get priority 1.0 and global ones 0.0. DistinctBy keeps the
            // first occurrence, so a name found in both lists keeps the tag-specific priority.
            var attrs = (WebData.TagAttributes.TryGetValue(tag, out var own) ? own : [])
                .Select(n => (Name: n, Priority: 1.0))
                .Concat(WebData.GlobalAttributes.Select(n => (Name: n, Priority: 0.0)))
                .Where(x => !used.Contains(x.Name))
                .DistinctBy(x => x.Name);
            ShowCompletion(attrs.Select(x => AttributeCompletion(tag, x.Name, x.Priority)), start, c == ' ' ? null : c.ToString());
        }
    }

    /// <summary>
    /// Boolean attributes and names ending in '-' get a descriptive entry only. Every other name
    /// gets an onAccept callback that opens value completion for the same tag and attribute at the
    /// caret offset current when it runs.
    /// </summary>
    private SmartCompletion AttributeCompletion(string tag, string name, double priority)
    {
        if (BooleanAttributes.Contains(name))
            return new SmartCompletion(name, "Attribut utan värde", priority: priority);
        if (name.EndsWith('-'))
            return new SmartCompletion(name, "Eget data-attribut, t.ex. data-id=\"…\"", priority: priority);
        return new SmartCompletion(name, $"{name}=\"…\"", $"{name}=\"\"", 1, priority: priority, onAccept: () =>
            // direkt vidare till värdet
            ShowAttributeValueCompletion(tag, name, Editor.CaretOffset));
    }

    private void ShowAttributeValueCompletion(string tag, string attribute, int startOffset)
    {
        IEnumerable<SmartCompletion> items;
        // type is special only for script and rel only for a; on other tags they fall to the
        // default lookup. That lookup returns without showing a list when the attribute has no
        // known values.
        switch (attribute.ToLowerInvariant())
        {
            case "class":
                items = ProjectCssClasses().Select(c => new SmartCompletion(c, "Klass från dina CSS-filer"));
                break;
            case "src" or "href" or "action" or "poster" or "data":
                // Path-like attributes list project files relative to the document's folder,
                // filtered by tag in ProjectFilesFor.
                items = ProjectFilesFor(attribute.ToLowerInvariant(), tag).Select(f => new SmartCompletion(f, "Fil i projektet"));
                break;
            case "type" when tag.Equals("script", StringComparison.OrdinalIgnoreCase):
                items = new[] { "module", "text/javascript" }.Select(v => new SmartCompletion(v, ""));
                break;
            case "rel" when tag.Equals("a", StringComparison.OrdinalIgnoreCase):
                items = new[] { "noopener", "noreferrer", "nofollow" }.Select(v => new SmartCompletion(v, ""));
                break;
            default:
                if (!WebData.AttributeValues.TryGetValue(attribute.ToLowerInvariant(), out var values))
                    return;
                items = values.Select(v => new SmartCompletion(v, ""));
                break;
        }
        ShowCompletion(items, startOffset);
    }

    private void CssCompletion(char c, string before)
    {
        int blockStart = before.LastIndexOf('{');
        int blockEnd = before.LastIndexOf('}');
        // Completion needs an unclosed '{' before the caret. In "a { color", blockStart is 2 and
        // blockEnd is -1, so it proceeds; in "a{} b", blockEnd is after blockStart, so it returns.
        if (blockStart < 0 || blockEnd > blockStart) return; // bara inuti {}
        // The statement begins after whichever of the last '{' or ';' comes later; for "p {
        // margin: 0; col" the statement is " col".
        int statementStart = Math.Max(blockStart, before.LastIndexOf(';')) + 1;
        string stmt = before[statementStart..];
        // Comment detection covers only the current statement text.
        if (stmt.Contains("/*", StringComparison.Ordinal)) return; // inuti kommentar

        int colon = stmt.IndexOf(':');
        // Value branch: it runs only on a space or colon, only for a known property, and only
        // while nothing but whitespace follows the colon, so "color: r" returns.
        if (colon >= 0)
        {
            if (c is not (' ' or ':')) return;
            string property = stmt[..colon].Trim();
            if (!WebData.CssProperties.TryGetValue(property, out var values)) return;
            if (stmt[(colon + 1)..].Trim().Length > 0) return; // redan ett värde påbörjat
            ShowCompletion(values.Select(v => new SmartCompletion(v, property)), Editor.CaretOffset);
            return;
        }
        // Name branch: it fires only on the first letter or hyphen of the statement, where the
        // trimmed statement has length 1.
        if (!char.IsLetter(c) && c != '-') return;
        if (stmt.TrimStart().Length != 1) return; // första bokstaven i satsen
        // Properties are sorted alphabetically, and accepting one chains straight into that
        // property's value list. The span starts one character back to include the typed
        // character.
        ShowCompletion(WebData.CssProperties.Keys.OrderBy(k => k)
            .Select(p => new SmartCompletion(p, "CSS-egenskap", $"{p}: ;", 1, priority: 0, onAccept: () =>
                ShowCompletion(WebData.CssProperties[p].Select(v => new SmartCompletion(v, p)), Editor.CaretOffset))),
            Editor.CaretOffset - 1, c.ToString());
    }

    private void ShowCompletion(IEnumerable<ICompletionData> items, int startOffset, string? prefix = null)
    {
        // Any open window is closed first. An empty list therefore leaves no window at all.
        _completion?.Close();
        var list = items.ToList();
        if (list.Count == 0) return;
        // StartOffset is clamped to between 0 and the caret, so a computed start that is negative
        // or past the caret cannot be used.
        var window = new CompletionWindow(Editor.TextArea)
        {
            Width = 300,
            // ogenomskinlig bakgrund
            Background = (Brush)FindResource("PopupBrush"),
            BorderBrush = (Brush)FindResource("LineBrush"),
            BorderThickness = new Thickness(1),
            Foreground = (Brush)FindResource("TextBrush"),
            StartOffset = Math.Clamp(startOffset, 0, Editor.CaretOffset),
        };
        foreach (var item in list) window.CompletionList.CompletionData.Add(item);
        // The list box is restyled once the window has loaded; the pattern check skips styling
        // when no list box is present.
        window.Loaded += (_, _) =>
        {
            if (window.CompletionList.ListBox is { } lb)
            {
                lb.Background = (Brush)FindResource("PopupBrush");
                lb.Foreground = (Brush)FindResource("TextBrush");
                lb.BorderThickness = new Thickness(0);
            }
        };
        // _completion is cleared only if it still refers to this window, so closing an older
        // window cannot clear a newer one set by a later call.
        window.Closed += (_, _) => { if (ReferenceEquals(_completion, window)) _completion = null; };
        _completion = window;
        window.Show();
        // välj prefixet efter att fönstret visats
        if (!string.IsNullOrEmpty(prefix)) window.CompletionList.SelectItem(prefix);
    }

    /// <summary>
    /// Returns at most max characters ending at the caret; with caret 100 and max 4000, start is 0
    /// and length 100.
    /// </summary>
    private string TextBeforeCaret(int max)
    {
        int caret = Editor.CaretOffset;
        int start = Math.Max(0, caret - max);
        return Editor.Document.GetText(start, caret - start);
    }

    /// <summary>
    /// True when the last "&lt;tag" comes after the last "&lt;/tag" and its '&gt;' is already
    /// typed. "&lt;style&gt;a{" gives open 0, close -1 and '&gt;' at 6, so true; a bare "&lt;style"
    /// gives false.
    /// </summary>
    private static bool InsideBlock(string before, string tag)
    {
        int open = before.LastIndexOf("<" + tag, StringComparison.OrdinalIgnoreCase);
        if (open < 0) return false;
        int close = before.LastIndexOf("</" + tag, StringComparison.OrdinalIgnoreCase);
        return open > close && before.IndexOf('>', open) >= 0;
    }

    /// <summary>
    /// "&lt;?php echo" has no "?&gt;" at all, so LastIndexOf returns -1, which is less than open,
    /// and the result is true.
    /// </summary>
    private static bool InsidePhp(string before)
    {
        int open = before.LastIndexOf("<?", StringComparison.Ordinal);
        return open >= 0 && before.LastIndexOf("?>", StringComparison.Ordinal) < open;
    }

    /// <summary>
    /// Uses the last '&lt;' that has no '&gt;' after it. The regex needs whitespace after the name,
    /// so "&lt;img src=" yields "img", while closing tags such as "&lt;/div " yield null.
    /// </summary>
    private static string? OpenTagName(string before, out string tagText)
    {
        tagText = "";
        int start = before.LastIndexOf('<');
        if (start < 0 || before.LastIndexOf('>') > start) return null;
        tagText = before[start..];
        var m = Regex.Match(tagText, "^<([a-zA-Z][\\w-]*)\\s");
        return m.Success ? m.Groups[1].Value : null;
    }

    /// <summary>Klasser från projektets CSS-filer (cachade i 20 s, högst 200 filer om
    /// högst 2 MB) plus klasser från öppna dokument.</summary>
    private List<string> ProjectCssClasses()
    {
        // A cache hit still merges open documents on every call, so unsaved edits appear without
        // waiting for the 20 seconds to pass.
        if (_classCache is not null && DateTime.Now - _classCacheTime < TimeSpan.FromSeconds(20))
            return MergeDocumentClasses(_classCache);
        var classes = new HashSet<string>(StringComparer.Ordinal);
        string? root = ProjectRootFor(_active);
        if (root is not null)
        {
            // At most 200 CSS files, taken in enumeration order. Files over 2,000,000 bytes are
            // skipped, and any read failure is swallowed per file so the scan continues.
            var cssFiles = TextFiles.EnumerateProjectFiles(root)
                .Where(f => f.EndsWith(".css", StringComparison.OrdinalIgnoreCase)).Take(200);
            foreach (string file in cssFiles)
            {
                try
                {
                    if (new FileInfo(file).Length > 2_000_000) continue;
                    AddClasses(File.ReadAllText(file), classes);
                }
                catch { }
            }
        }
        // The cache is written even when no root was found, as an empty list, so no rescan happens
        // for the next 20 seconds.
        _classCache = classes.ToList();
        _classCacheTime = DateTime.Now;
        return MergeDocumentClasses(_classCache);
    }

    /// <summary>
    /// CSS documents are scanned whole, while HTML and PHP contribute only their &lt;style&gt;
    /// block contents. The set is deduplicated ordinally, so "Btn" and "btn" both stay, then sorted
    /// case-insensitively.
    /// </summary>
    private List<string> MergeDocumentClasses(List<string> cached)
    {
        var classes = new HashSet<string>(cached, StringComparer.Ordinal);
        // klasser från öppna dokument (även osparade) dyker också upp
        foreach (var doc in Documents.Where(d => d.Language is LanguageKind.Html or LanguageKind.Php or LanguageKind.Css))
            AddClasses(doc.Language == LanguageKind.Css
                ? doc.Document.Text
                : string.Join("\n", Regex.Matches(doc.Document.Text, "<style[^>]*>([\\s\\S]*?)</style>",
                    RegexOptions.IgnoreCase).Select(m => m.Groups[1].Value)), classes);
        return classes.OrderBy(c => c, StringComparer.OrdinalIgnoreCase).ToList();
    }

    private static void AddClasses(string css, HashSet<string> target)
    {
        // Matches a dot plus an identifier only if a '{' follows before any other brace, so
        // selectors count. For ".card .title {" it yields card and title, while "a.png" inside a
        // declaration fails because '}' comes before any '{'.
        foreach (Match m in Regex.Matches(css, "\\.(-?[_a-zA-Z][\\w-]*)(?=[^{}]*\\{)"))
            target.Add(m.Groups[1].Value);
    }

    /// <summary>Projektmappen för dokumentet; null för fjärrfiler.</summary>
    private string? ProjectRootFor(EditorDocument? doc)
    {
        // Unsaved documents use the open folder, which may be null, and remote files get null. A
        // file under the open folder uses that folder, and any other file uses its own directory.
        if (doc?.FilePath is null) return OpenFolderPath;
        if (doc.IsRemote) return null;
        if (OpenFolderPath is not null && IsUnder(doc.FilePath, OpenFolderPath)) return OpenFolderPath;
        return Path.GetDirectoryName(doc.FilePath);
    }

    /// <summary>Projektets filer relativt dokumentets mapp, filtrerade efter tagg och
    /// sorterade efter djup och namn.</summary>
    private List<string> ProjectFilesFor(string attribute, string tag)
    {
        string? root = ProjectRootFor(_active);
        // Relative paths are computed from this folder, so files outside it appear with "../"
        // segments.
        string? baseDir = _active?.FilePath is { } p && !_active.IsRemote ? Path.GetDirectoryName(p) : root;
        if (root is null || baseDir is null) return [];
        // Any tag or attribute pair not listed, such as a with href, accepts every file.
        Func<string, bool> match = (tag.ToLowerInvariant(), attribute) switch
        {
            ("img" or "source", "src") => f => ImageFileExtensions.Contains(Path.GetExtension(f).ToLowerInvariant())
                || IsVideoFile(f),
            ("script", _) => f => f.EndsWith(".js", StringComparison.OrdinalIgnoreCase)
                || f.EndsWith(".mjs", StringComparison.OrdinalIgnoreCase),
            ("link", _) => f => f.EndsWith(".css", StringComparison.OrdinalIgnoreCase)
                || f.EndsWith(".ico", StringComparison.OrdinalIgnoreCase)
                || f.EndsWith(".png", StringComparison.OrdinalIgnoreCase),
            ("video" or "audio", _) => f => IsVideoFile(f) || f.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase),
            _ => _ => true,
        };
        // Take(600) runs before sorting, so the cap drops files by enumeration order rather than
        // depth. The rest are sorted shallow first, putting "logo.png" before "img/a.png", with
        // backslashes turned into '/' for use in URLs.
        return TextFiles.EnumerateProjectFiles(root)
            .Where(match).Take(600)
            .Select(f => Path.GetRelativePath(baseDir, f).Replace('\\', '/'))
            .OrderBy(f => f.Count(ch => ch == '/'))
            .ThenBy(f => f, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Only .mp4 and .webm count as video here.
    /// </summary>
    private static bool IsVideoFile(string f) =>
        f.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase) ||
        f.EndsWith(".webm", StringComparison.OrdinalIgnoreCase);
}
