/*
 * Sets up the editor view's document, file-tree and remote collections, then handles panel and
 * focus-mode toggling, the status-bar summary, new documents from templates, favicon and sitemap
 * generation, and the in-app preview's select and edit modes. For the preview,
 * PrepareHtmlForPreview instruments the HTML and records which document and exact text it came
 * from. The page then posts JSON messages carrying source offsets, and OnPreviewMessage routes
 * them to code selection, the style inspector or an in-place text replacement. Each of these first
 * checks MappingIsCurrent, because the offsets are only valid against that recorded text.
 */
using System.Collections.ObjectModel;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Highlighting;
using ICSharpCode.AvalonEdit.Rendering;
using WebForge.Highlighting;
using WebForge.Models;
using WebForge.Services;
using WebForge.Services.Remote;
using WebForge.ViewModels;
using Renci.SshNet;

namespace WebForge.Views
{
    public partial class EditorView
    {
        public ObservableCollection<EditorDocument> Documents { get; } = new();
        public ObservableCollection<FileNode> RootNodes { get; } = new();
        private readonly ObservableCollection<RemoteNode> _remoteRoots = new();
        public string? OpenFolderPath { get; private set; }

        /// <summary>
        /// Only the entry count is read in this part: any pending entry adds an uploading notice to
        /// StatusInfo.
        /// </summary>
        private readonly Dictionary<int, Task> _uploads = new();
        private readonly HashSet<string> _fetchedAssets = new();
        /// <summary>
        /// Holds "off", "select" or "edit". It is re-sent to the page after each navigation and
        /// toggled by the mode buttons.
        /// </summary>
        private string _previewMode = "off";
        /// <summary>
        /// Id of the document whose text was last instrumented for preview. -1 matches no document,
        /// so preview messages are ignored until a preview has been prepared.
        /// </summary>
        private int _instrumentedDocId = -1;
        private readonly BraceFoldingStrategy _folding = new();
        /// <summary>
        /// Numbers untitled documents. It is incremented after each use, so the first template
        /// document is "Namnlös-1" plus the template's extension.
        /// </summary>
        private int _untitledCounter = 1;
        private GridLength _explorerWidth = new(250);
        private GridLength _previewWidth = new(1, GridUnitType.Star);

        public EditorView()
        {
            InitializeComponent();

            TabsList.ItemsSource = Documents;
            FileTree.ItemsSource = RootNodes;

            // Debounces preview refreshes to 500 ms. The tick handler stops the timer before
            // updating, so each restart produces exactly one refresh.
            _previewTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            _previewTimer.Tick += async (_, _) => { _previewTimer.Stop(); await UpdatePreviewAsync(); };
            // Folding is recomputed on a longer 1200 ms debounce, again as a one-shot tick.
            _foldingTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1200) };
            _foldingTimer.Tick += (_, _) => { _foldingTimer.Stop(); UpdateFoldings(); };

            SetupEditor();
            InitRemote();
            // ApplySettings runs once now and again on every settings change. The toggles below
            // are read from the current settings only after this first application.
            ApplySettings();
            SettingsService.Changed += ApplySettings;
            var settings = SettingsService.Current;
            ExplorerToggle.IsChecked = settings.ShowExplorer;
            PreviewToggle.IsChecked = settings.ShowPreview;
            ApplyPanelVisibility();
            switch (settings.Device)
            {
                case "Tablet": DeviceTablet.IsChecked = true; break;
                case "Mobile": DeviceMobile.IsChecked = true; break;
                default: DeviceDesktop.IsChecked = true; break;
            }
            UpdateExplorerState();
            // Starts with no active document, so the editor and preview begin in their empty
            // state.
            Activate(null);

            Loaded += async (_, _) =>
            {
                // The embedded pane must finish initialising before any script or page is sent to
                // it. Only then is the preview either detached, if the saved settings ask for that
                // and no window exists, or rendered in place.
                await EmbeddedPane.EnsureReadyAsync();
                if (SettingsService.Current.PreviewDetached && _previewWindow == null)
                    await DetachPreviewAsync();
                else
                    await UpdatePreviewAsync();
            };
        }

        /// <summary>
        /// A materialised list of saved local files. Untitled documents (no path) and remote
        /// documents are excluded.
        /// </summary>
        public IEnumerable<string> OpenFilePaths =>
            Documents.Where(d => d.FilePath != null && !d.IsRemote).Select(d => d.FilePath!).ToList();

        public EditorDocument? ActiveDocument => _active;
        public event Action<string>? StatusMessage;
        public event Action? StateChanged;
        public event Action? RequestSettings;
        public event Action? FocusModeRequested;

        // ---------- PHP ----------

        private readonly PhpServer _php = new();
        private readonly Dictionary<int, string> _tempFiles = new();

        // ---------- Panels ----------

        public void SetFocusMode(bool on)
        {
            // Returning early on an unchanged value keeps a repeated call to enable focus mode
            // from overwriting the saved explorer state with the already hidden one.
            if (on == _focusMode) return;
            _focusMode = on;
            FocusToggle.IsChecked = on;
            if (on)
            {
                // The explorer's visibility is remembered before hiding it, and the else branch
                // restores exactly that state when focus mode ends.
                _explorerBeforeFocus = ExplorerToggle.IsChecked == true;
                ExplorerToggle.IsChecked = false;
            }
            else
            {
                ExplorerToggle.IsChecked = _explorerBeforeFocus;
            }
            ApplyPanelVisibility();
            // Focus is queued at Input priority so it runs after the layout changes from
            // ApplyPanelVisibility.
            Dispatcher.InvokeAsync(() => Editor.TextArea.Focus(), DispatcherPriority.Input);
        }

        public void OpenInsertPanel()
        {
            if (_active == null) return;
            BuildInsertPanel(_active.Language);
            InsertPopup.IsOpen = true;
        }

        public void ToggleExplorer()
        {
            ExplorerToggle.IsChecked = ExplorerToggle.IsChecked != true;
            ApplyPanelVisibility();
            // Panel settings are not saved while in focus mode, so a temporary layout is not
            // persisted as the user's preference.
            if (!_focusMode) SavePanelSettings();
        }

        /// <summary>
        /// Builds the status-bar text from whichever parts apply (remote connection, uploads, PHP
        /// server, then language, caret position, encoding and line ending), joined by a spaced
        /// dot.
        /// </summary>
        public string StatusInfo
        {
            get
            {
                var parts = new List<string>();
                if (_remote != null)
                    parts.Add("Ansluten: " + _remote.Site.Name);
                if (_uploads.Count > 0)
                    parts.Add("Laddar upp…");
                if (_php.IsRunning)
                    parts.Add($"PHP-server :{_php.Port}");
                if (_active != null)
                {
                    parts.Add(LanguageInfo.DisplayName(_active.Language));
                    parts.Add($"Rad {Editor.TextArea.Caret.Line}, Kol {Editor.TextArea.Caret.Column}");
                    var enc = _active.Encoding;
                    // UTF-8 is shown with or without BOM depending on whether the encoding emits a
                    // preamble. Any other encoding shows its upper-cased web name.
                    parts.Add(enc.WebName.Equals("utf-8", StringComparison.OrdinalIgnoreCase)
                        ? (enc.GetPreamble().Length > 0 ? "UTF-8 med BOM" : "UTF-8")
                        : enc.WebName.ToUpperInvariant());
                    // The line ending is judged from the first line only. A delimiter length of 1
                    // shows "LF", and anything else, including 0 for a one-line document, shows
                    // "CRLF".
                    parts.Add(Editor.Document.GetLineByNumber(1).DelimiterLength == 1 ? "LF" : "CRLF");
                }
                return string.Join("    ·    ", parts);
            }
        }

        public void NewFromTemplate(TemplateInfo template)
        {
            var ext = Path.GetExtension(template.FileName);
            // The document has no file path. The template's name is kept as the suggested save
            // name, while the tab shows the numbered untitled name with the template's extension,
            // such as "Namnlös-3.css".
            var doc = new EditorDocument(null, NormalizeNewlines(template.Content), template.Language)
            {
                SuggestedName = template.FileName,
                UntitledName = $"Namnlös-{_untitledCounter++}{ext}"
            };
            Documents.Add(doc);
            Activate(doc);
        }

        // ---------- Bildoptimerare ----------

        private void OptimizeImage_Click(object sender, RoutedEventArgs e)
        {
            // Only a selected file with a non-empty path is passed on. Folders or no selection
            // open the optimiser without a preset image.
            if (FileTree.SelectedItem is FileNode { IsDirectory: false } node && node.FullPath.Length > 0)
                ShowImageOptimizer(node.FullPath);
            else
                ShowImageOptimizer(null);
        }

        public void CreateFavicon()
        {
            // Favicon generation needs a project folder. A null result stops here.
            var root = RequireProjectFolder();
            if (root == null) return;

            var dlg = new OpenFileDialog
            {
                Title = "Välj en bild till webbplatsikonen (helst kvadratisk, minst 512 × 512 px)",
                Filter = "Bilder|*.png;*.jpg;*.jpeg;*.bmp;*.gif|Alla filer (*.*)|*.*",
                InitialDirectory = root
            };
            if (!ShowDialog(dlg)) return;

            List<string> created;
            try
            {
                // Trailing separators are trimmed first so GetFileName returns the folder's own
                // name rather than an empty string.
                created = FaviconGenerator.Generate(dlg.FileName, root, Path.GetFileName(root.TrimEnd('\\', '/')));
            }
            catch (Exception ex)
            {
                MessageBox.Show(Window.GetWindow(this), "Kunde inte skapa ikonerna:\n\n" + ex.Message,
                    "WebForge", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            RefreshTree();

            const string snippet =
@"<link rel=""icon"" href=""/favicon.ico"" sizes=""any"">
<link rel=""icon"" type=""image/png"" href=""/icon-192.png"">
<link rel=""apple-touch-icon"" href=""/apple-touch-icon.png"">
<link rel=""manifest"" href=""/site.webmanifest"">";

            // The insert offer is made only for an HTML or PHP document whose text contains a
            // closing head tag, compared case-insensitively.
            var offer = _active?.Language is LanguageKind.Html or LanguageKind.Php
                              && _active.Document.Text.Contains("</head>", StringComparison.OrdinalIgnoreCase);

            var msg = $"Skapade {created.Count} filer i projektmappen:\n" +
                      string.Join("\n", created.Select(f => "  • " + Path.GetFileName(f))) +
                      "\n\nKoden nedan ska stå i <head> på varje sida:\n\n" + snippet +
                      (offer ? "\n\nVill du lägga in den i den öppna filen nu?" : "");
            var result = MessageBox.Show(Window.GetWindow(this), msg, "Favicon",
                offer ? MessageBoxButton.YesNo : MessageBoxButton.OK, MessageBoxImage.Information);

            if (offer && result == MessageBoxResult.Yes)
            {
                // The caret is placed on the first "</head>" so the link tags are inserted just
                // before it.
                var pos = _active!.Document.Text.IndexOf("</head>", StringComparison.OrdinalIgnoreCase);
                Editor.CaretOffset = pos;
                InsertSnippet(NormalizeNewlines(snippet) + "\r\n§", false);
            }
        }

        public void CreateSitemap()
        {
            var root = RequireProjectFolder();
            if (root == null) return;

            // Finds the saved site whose local folder resolves to the same path as the project
            // root, ignoring case and a trailing backslash. Its URL, if set, pre-fills the dialog.
            var site = SettingsService.Current.Sites.FirstOrDefault(s =>
                !string.IsNullOrEmpty(s.LocalFolder) &&
                string.Equals(Path.GetFullPath(s.LocalFolder).TrimEnd('\\'), root.TrimEnd('\\'),
                    StringComparison.OrdinalIgnoreCase));

            var pages = SitemapGenerator.FindPages(root);
            if (pages.Count == 0)
            {
                MessageBox.Show(Window.GetWindow(this), "Hittade inga sidor (.html eller .php) i mappen.",
                    "WebForge", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var d = new FormDialog("Sitemap och robots.txt",
                    $"Hittade {pages.Count} sidor. Sitemap.xml hjälper Google att hitta alla sidor, robots.txt talar om var sitemap finns. " +
                    "Filer i mappar som heter includes/partials och filer som börjar med _ hoppas över.", "Skapa")
                .Text("url", "Webbplatsens adress", site?.SiteUrl is { Length: > 0 } u ? u : "https://")
                .Check("robots", "Skapa även robots.txt", !File.Exists(Path.Combine(root, "robots.txt")));
            if (!d.Ask(Window.GetWindow(this))) return;

            // A null result from NormalizeUrl means the entered address was rejected, and nothing
            // is written.
            var url = SiteProfile.NormalizeUrl(d.GetText("url"));
            if (url == null)
            {
                MessageBox.Show(Window.GetWindow(this), "Ange en giltig adress, t.ex. https://minwebbplats.example.", "WebForge",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var path = Path.Combine(root, "sitemap.xml");
            // UTF8Encoding(false) writes the file without a byte-order mark.
            File.WriteAllText(path, SitemapGenerator.BuildSitemap(root, url, pages), new UTF8Encoding(false));

            if (d.GetBool("robots"))
            {
                var robots = Path.Combine(root, "robots.txt");
                // An existing robots.txt is overwritten only after the user confirms. The sitemap
                // itself is always overwritten.
                if (!File.Exists(robots) ||
                    MessageBox.Show(Window.GetWindow(this), "robots.txt finns redan. Skriva över den?", "WebForge",
                        MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    File.WriteAllText(robots, SitemapGenerator.BuildRobots(url), new UTF8Encoding(false));
            }

            RefreshTree();
            OpenFile(path);
            StatusMessage?.Invoke($"Skapade sitemap.xml med {pages.Count} sidor. Ladda upp den till webbplatsen (Synka).");
        }

        // ---------- Förhandsgranskning i appen ----------

        private void WirePreviewPane(PreviewPane pane)
        {
            // Each navigation loads a fresh page, so the current mode is pushed again. The
            // window.__wf guard avoids a script error on pages without the instrumentation.
            pane.Navigated += () =>
            {
                pane.RunScriptAsync("window.__wf && window.__wf.setMode('" + _previewMode + "')");
            };
            pane.MessageReceived += OnPreviewMessage;
        }

        private string PrepareHtmlForPreview(EditorDocument doc)
        {
            // The id and exact text are recorded before instrumenting, because offsets reported by
            // the page refer to this text.
            var source = doc.Document.Text;
            _instrumentedDocId = doc.Id;
            _instrumentedText = source;
            try { return PreviewInstrumentation.Instrument(source); }
            catch { _instrumentedText = null; return source; }
        }

        private void SetPreviewMode(string mode)
        {
            _previewMode = mode;
            SelectModeToggle.IsChecked = mode == "select";
            EditModeToggle.IsChecked = mode == "edit";
            // The mode is mirrored to the detached preview window, if one exists, as well as to
            // the embedded pane.
            _previewWindow?.SetMode(mode);
            if (mode != "select") Pane.HideInspector();

            Pane.RunScriptAsync("window.__wf && window.__wf.setMode('" + mode + "')");

            // Any mode other than off on a non-HTML document only reports that visual editing
            // needs HTML. The mode itself is still set.
            if (mode != "off" && _active?.Language != LanguageKind.Html)
                StatusMessage?.Invoke("Visuell redigering fungerar för HTML-filer.");
            else if (mode == "edit")
                StatusMessage?.Invoke("Klicka på en text i förhandsgranskningen och skriv. Enter sparar i koden, Esc ångrar.");
            else if (mode == "select")
                StatusMessage?.Invoke("Klicka på ett element i förhandsgranskningen för att se det i koden.");
        }

        /// <summary>
        /// Clicking the button of the active mode turns it off, and otherwise switches to that
        /// mode.
        /// </summary>
        private void SelectMode_Click(object sender, RoutedEventArgs e) => SetPreviewMode(_previewMode == "select" ? "off" : "select");
        private void EditMode_Click(object sender, RoutedEventArgs e) => SetPreviewMode(_previewMode == "edit" ? "off" : "edit");

        private void OnPreviewMessage(string json)
        {
            PreviewMessage? message;
            // Malformed JSON from the page is ignored. Messages are also dropped when the active
            // document is not the one that was instrumented.
            try { message = JsonSerializer.Deserialize<PreviewMessage>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }); }
            catch { return; }
            if (message == null || _active == null || _active.Id != _instrumentedDocId) return;

            switch (message.Type)
            {
                case "inspect":
                    SelectElementInCode(message.Offset);
                    ShowInspectorFor(message);
                    break;
                case "text":
                    ApplyVisualTextEdit(message.Offset, message.Text ?? "");
                    break;
                case "notext":
                    SelectElementInCode(message.Offset);
                    StatusMessage?.Invoke("Elementet innehåller andra taggar – redigera det i koden (det är markerat).");
                    break;
            }
        }

        /// <summary>
        /// Offsets are valid only while the editor text equals the instrumented text exactly. Any
        /// keystroke since the preview was built invalidates them until the next refresh.
        /// </summary>
        private bool MappingIsCurrent() => _active != null && _instrumentedText != null && _active.Document.Text == _instrumentedText;

        private void SelectElementInCode(int offset)
        {
            if (!MappingIsCurrent())
            {
                StatusMessage?.Invoke("Koden har ändrats sedan förhandsgranskningen visades – försök igen om en sekund.");
                return;
            }
            var text = Editor.Document.Text;
            // The offset must land on a '<'. The selection then runs to the first '>' after it;
            // for example, an offset at <p class="a"> selects those 13 characters.
            if (offset < 0 || offset >= text.Length || text[offset] != '<') return;
            var end = text.IndexOf('>', offset);
            if (end < 0) return;
            Editor.Select(offset, end - offset + 1);
            var loc = Editor.Document.GetLocation(offset);
            Editor.ScrollTo(loc.Line, loc.Column);
        }

        private void ApplyVisualTextEdit(int offset, string newText)
        {
            if (!MappingIsCurrent())
            {
                StatusMessage?.Invoke("Koden ändrades samtidigt – ändringen i förhandsgranskningen sparades inte. Försök igen.");
                // A refresh is requested so the mapping is rebuilt and the user can retry the
                // edit.
                _ = UpdatePreviewAsync();
                return;
            }
            var text = Editor.Document.Text;
            if (offset < 0 || offset >= text.Length) return;

            // The opening tag is matched only at the offset itself, within a window of at most
            // 4000 characters. Content starts right after that tag.
            var open = Regex.Match(text[offset..Math.Min(text.Length, offset + 4000)], @"^<([a-zA-Z][\w-]*)\b[^>]*>");
            if (!open.Success) return;
            var tag = open.Groups[1].Value;
            var contentStart = offset + open.Length;
            // A negative result means no matching closing tag was found. Otherwise the value is
            // the end of the element's content.
            var contentEnd = PreviewInstrumentation.FindClosingTag(text, tag, contentStart);
            if (contentEnd < 0)
            {
                StatusMessage?.Invoke($"Hittade inte </{tag}> i koden – ändringen sparades inte.");
                return;
            }

            var existing = text[contentStart..contentEnd];
            // Only plain-text content is replaced. An element with nested tags is refused so no
            // markup is lost.
            if (existing.Contains('<'))
            {
                StatusMessage?.Invoke("Elementet innehåller andra taggar – redigera det i koden.");
                return;
            }

            // Behåll mellanrum och radbrytningar runt texten – de brukar vara indrag.
            var leading = existing[..(existing.Length - existing.TrimStart().Length)];
            // For existing content "\n    Hello\n  ", leading is "\n    " and trailing is "\n  ",
            // so only "Hello" is replaced and the indentation survives. All-whitespace content
            // goes entirely into leading.
            var trailing = existing[(leading.Length + existing.Trim().Length)..];
            // The new text is trimmed and HTML-encoded, but apostrophes and double quotes are
            // turned back into literal characters, since this is element content rather than an
            // attribute.
            var encoded = WebUtility.HtmlEncode(newText.Trim())
                .Replace("&#39;", "'").Replace("&quot;", "\"");
            // HtmlEncode writes every character from 160 upward as a numeric entity, so this turns
            // them back into characters to keep non-ASCII text readable in the source. For
            // example, "é" is encoded as "&#233;" and restored to "é". The named entities &lt;,
            // &gt; and &amp; are left encoded.
            encoded = Regex.Replace(encoded, @"&#(\d+);", m => char.ConvertFromUtf32(int.Parse(m.Groups[1].Value)));

            // The replacement goes through the editor document, so it is undoable and marks the
            // document as changed. The new text is then selected.
            Editor.Document.Replace(contentStart, contentEnd - contentStart, leading + encoded + trailing);
            Editor.Select(contentStart + leading.Length, encoded.Length);
            var loc = Editor.Document.GetLocation(contentStart);
            Editor.ScrollTo(loc.Line, loc.Column);
            StatusMessage?.Invoke("Texten är uppdaterad i koden – spara med Ctrl+S.");
        }

        private void ShowInspectorFor(PreviewMessage message)
        {
            // Builds a display tag from the reported element. For tag "div", id "main" and classes
            // "card  big", it shows <div id="main" class="card big">, with extra spaces collapsed.
            var cls = (message.Cls ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var tag = $"<{message.Tag}{(string.IsNullOrEmpty(message.Id) ? "" : $" id=\"{message.Id}\"")}{(cls.Length > 0 ? $" class=\"{string.Join(" ", cls)}\"" : "")}>";
            // Computed styles with blank values are left out of the inspector.
            var styles = (message.Styles ?? new Dictionary<string, string>())
                .Where(kv => !string.IsNullOrWhiteSpace(kv.Value))
                .Select(kv => (kv.Key, kv.Value));

            var rules = FindCssRules(message.Tag ?? "", message.Id ?? "", cls);

            Pane.ShowInspector(tag, styles, rules);
        }

        /// <summary>Hittar svarande CSS-regler i öppna stilmallar, lokala filer och serverns cachade filer.</summary>
        private List<(string Label, Action Open)> FindCssRules(string tag, string id, string[] classes)
        {
            var found = new List<(string, Action)>();
            // Each source holds a label, its CSS text and a callback that opens the source at an
            // offset within that text.
            var sources = new List<(string Label, string Css, Action<int> Open)>();
            var doc = _active;
            if (doc == null) return found;

            // 1. Stilmallar i den öppna filen
            foreach (Match block in Regex.Matches(doc.Document.Text, @"<style[^>]*>([\s\S]*?)</style>", RegexOptions.IgnoreCase))
            {
                var blockOffset = block.Groups[1].Index;
                // The block's offset in the document is captured, so a rule position relative to
                // the block opens at the right place in the full file.
                sources.Add((doc.Title, block.Groups[1].Value, relative => OpenAtInDocument(doc, blockOffset + relative)));
            }

            // 2. Öppna CSS-filer
            var done = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var d in Documents.Where(d => d.Language == LanguageKind.Css))
            {
                // Paths of open CSS documents are recorded so the on-disk copies below are
                // skipped, favouring the edited text in the editor.
                if (d.FilePath != null) done.Add(d.FilePath);
                sources.Add((d.Title, d.Document.Text, relative => OpenAtInDocument(d, relative)));
            }

            // 3. Stilmallar i serverns lokala cache
            if (doc.Remote != null && FindSite(doc.Remote.SiteId) is { } site)
            {
                var siteFolder = Path.Combine(CacheRoot, site.Id);
                if (Directory.Exists(siteFolder))
                    foreach (var file in Directory.EnumerateFiles(siteFolder, "*.css", SearchOption.AllDirectories).Take(100))
                    {
                        if (done.Contains(file)) continue;
                        var remotePath = "/" + Path.GetRelativePath(siteFolder, file).Replace('\\', '/');
                        AddLocalCssFile(file, Path.GetFileName(file), sources, remotePath);
                    }
            }
            else if (ProjectRootFor(doc) is { } root)
            {
                foreach (var file in TextFiles.EnumerateProjectFiles(root).Where(f => f.EndsWith(".css", StringComparison.OrdinalIgnoreCase)).Take(200))
                {
                    if (done.Contains(file)) continue;
                    AddLocalCssFile(file, Path.GetRelativePath(root, file).Replace('\\', '/'), sources, null);
                }
            }

            foreach (var (label, css, open) in sources)
            {
                // Comments are replaced by spaces of the same length, so positions in the stripped
                // text still match the original CSS for line numbers and opening.
                var stripped = Regex.Replace(css, @"/\*[\s\S]*?\*/", m => new string(' ', m.Length));
                // Each match is the selector text before an opening brace. Declarations and
                // closing braces are excluded by the [^{}] class.
                foreach (Match rule in Regex.Matches(stripped, @"([^{}]+)\{"))
                {
                    var selectors = rule.Groups[1].Value;
                    foreach (var selector in selectors.Split(','))
                    {
                        if (!SelectorMatches(selector.Trim(), tag, id, classes)) continue;
                        // The position skips leading whitespace so it points at the first selector
                        // character. The line number counts newlines before it in the original
                        // text.
                        var pos = rule.Groups[1].Index + (selectors.Length - selectors.TrimStart().Length);
                        var line = css[..pos].Count(c => c == '\n') + 1;
                        found.Add(($"{label}:{line}   {selectors.Trim()}", () => open(pos)));
                        // One matching selector is enough to list a rule, so a rule appears at
                        // most once.
                        break;
                    }
                    // The search stops at 30 results.
                    if (found.Count >= 30) return found;
                }
            }
            return found;

            void AddLocalCssFile(string file, string label, List<(string Label, string Css, Action<int> Open)> list, string? remotePath)
            {
                try
                {
                    var info = new FileInfo(file);
                    // Files over 2,000,000 bytes are skipped, and any read error drops that file
                    // silently.
                    if (info.Length > 2_000_000) return;
                    var text = File.ReadAllText(file);
                    // For cache files, the open action opens the remote path and jumps to the
                    // rule's offset.
                    list.Add((label, text, relative => _ = (remotePath == null ? OpenFileAsync(file) : OpenRemoteAtAsync(remotePath, relative))));
                }
                catch { }
            }
        }

        private static bool SelectorMatches(string selector, string tag, string id, string[] classes)
        {
            if (selector.Length == 0 || selector.StartsWith('@')) return false;
            // Bara den sista delen av en sammansatt selektor gäller det markerade elementet
            var last = Regex.Split(selector, @"[\s>+~]+").LastOrDefault(p => p.Length > 0) ?? "";
            last = Regex.Replace(last, @"::?[\w-]+(\([^)]*\))?", "");
            last = Regex.Replace(last, @"\[[^\]]*\]", "");
            if (last.Length == 0) return false;

            // A leading tag or "*", every ".class" and the first "#id" are taken from what
            // remains.
            var tagPart = Regex.Match(last, @"^[a-zA-Z][\w-]*|^\*").Value;
            var classParts = Regex.Matches(last, @"\.(-?[_a-zA-Z][\w-]*)").Select(m => m.Groups[1].Value).ToList();
            var idPart = Regex.Match(last, @"#(-?[_a-zA-Z][\w-]*)").Groups[1].Value;

            // The tag is compared ignoring case. The id and each class must match exactly, and
            // every class in the selector must be on the element.
            if (tagPart.Length > 0 && tagPart != "*" && !tagPart.Equals(tag, StringComparison.OrdinalIgnoreCase)) return false;
            if (idPart.Length > 0 && idPart != id) return false;
            if (classParts.Any(c => !classes.Contains(c))) return false;
            // A selector is only accepted when it names a tag, id or class. A bare "*" or an
            // attribute-only selector returns false even though it technically matches.
            return (tagPart.Length > 0 && tagPart != "*") || idPart.Length > 0 || classParts.Count > 0;
        }

        private void OpenAtInDocument(EditorDocument doc, int offset)
        {
            // The document may have been closed since the result was listed. In that case nothing
            // happens.
            if (!Documents.Contains(doc)) return;
            Activate(doc, false);
            // Positioning is deferred to Loaded priority so it runs after the editor shows the
            // activated document's text. The offset is clamped to that text's length.
            Dispatcher.InvokeAsync(() =>
            {
                var pos = Math.Clamp(offset, 0, Editor.Document.TextLength);
                Editor.CaretOffset = pos;
                var loc = Editor.Document.GetLocation(pos);
                Editor.ScrollTo(loc.Line, loc.Column);
                Editor.TextArea.Focus();
            }, DispatcherPriority.Loaded);
        }

        private async Task OpenRemoteAtAsync(string remotePath, int offset)
        {
            await OpenRemoteFileAsync(remotePath);
            // The caret is moved only if the active document is the requested remote file, so a
            // failed or different open is not repositioned.
            if (_active?.Remote?.RemotePath == remotePath)
                OpenAtInDocument(_active, offset);
        }
    }
}
