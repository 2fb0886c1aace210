/*
 * Handles reusable HTML parts, site creation from a template, a second editor pane and a remote
 * site explorer for the editor view. A part is made from the editor selection and written to the
 * parts folder. When a part file is saved, every page under the open folder is rewritten; open
 * tabs get the new text in the editor, and closed files are written to disk after their old text
 * is recorded in history. The split pane and the main tab share one TextDocument, tracked in
 * _splitDoc. The remote side shares several fields: _remote (null when disconnected),
 * _remoteRoots, which feeds the tree, and _fetchedAssets, which marks preview files already
 * downloaded in the current connection.
 */
using System;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.CodeCompletion;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Folding;
using ICSharpCode.AvalonEdit.Highlighting;
using ICSharpCode.AvalonEdit.Rendering;
using ICSharpCode.AvalonEdit.Search;
using Microsoft.Web.WebView2.Wpf;
using WebForge.Models;
using WebForge.Services;
using WebForge.Services.Remote;

namespace WebForge.Views;

public partial class EditorView
{
    // ---------------------- Återanvändbara delar (HTML) ----------------------

    /// <summary>Gör om den markerade koden till en del i mappen "delar" och ersätter markeringen med ett wf:del-block.</summary>
    public void CreatePartFromSelection()
    {
        // Only HTML and PHP tabs can create parts; any other language, or no active tab, returns
        // without a message.
        if (_active?.Language is not (LanguageKind.Html or LanguageKind.Php))
            return;
        var selection = Editor.SelectedText;
        // A selection of only whitespace counts as empty and shows the hint instead of creating an
        // empty part.
        if (selection.Trim().Length == 0)
        {
            MessageBox.Show(Window.GetWindow(this),
                "Markera först koden som ska bli en del, t.ex. hela <nav>…</nav> eller <footer>…</footer>.",
                "Återanvändbar del", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Nothing is written unless a project folder exists, since the part file lives inside it.
        var root = RequireProjectFolder();
        if (root == null) return;

        // The suggested name comes from the first nav, header, footer or aside tag found. For
        // example, "<footer class=x>" gives "sidfot.html". "<navbar>" does not match, because \b
        // needs a word boundary after "nav", so it falls through to "del.html".
        string suggested = Regex.Match(selection, @"<(nav|header|footer|aside)\b").Groups[1].Value switch
        {
            "nav" => "meny.html",
            "header" => "sidhuvud.html",
            "footer" => "sidfot.html",
            "aside" => "sidopanel.html",
            _ => "del.html"
        };
        string? name = InputDialog.Ask(Window.GetWindow(this), "Ny återanvändbar del",
            "Filnamn i mappen \"delar\". Delen kan sedan infogas på andra sidor via Infoga, och när du sparar delen uppdateras alla sidor automatiskt.",
            suggested);
        if (string.IsNullOrWhiteSpace(name)) return;
        name = name.Trim().Replace('\\', '/');
        // A name without an extension gets ".html", so "meny" becomes "meny.html", while
        // "meny.htm" is kept as typed.
        if (!Path.HasExtension(name)) name += ".html";

        var file = Path.Combine(PartsService.PartsFolder(root), name.Replace('/', Path.DirectorySeparatorChar));
        // An existing file is only replaced after an explicit Yes; any other answer returns before
        // anything is written.
        if (File.Exists(file) && MessageBox.Show(Window.GetWindow(this), $"Delen {name} finns redan. Skriva över den?",
                "WebForge", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        // Creates the parts folder and any subfolders given in the name.
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        // The part is saved dedented, with normalized newlines and one trailing CRLF, as UTF-8
        // without a byte order mark.
        File.WriteAllText(file, NormalizeNewlines(PartsService.Dedent(selection)) + "\r\n", new UTF8Encoding(false));

        // The selection is replaced by the marker block. The trailing caret marker is passed to
        // InsertSnippet along with the true flag.
        InsertSnippet(PartsService.BuildBlock(name, selection) + CaretMarker, true);
        // Refreshes the parts folder in the tree so the new file appears at once.
        RefreshTree(PartsService.PartsFolder(root));
        StatusMessage?.Invoke($"Skapade delen {name}. Infoga den på andra sidor via Infoga → Återanvändbara delar.");
    }

    /// <summary>
    /// Ersätter innehållet i alla utmärkta markörpar (wf:del) med respektive delfil i hela
    /// webbplatsen, inklusive öppna flikar.
    /// </summary>
    public void UpdatePartsEverywhere(bool quiet)
    {
        // A quiet call with no open folder returns silently; only a non-quiet call goes through
        // RequireProjectFolder.
        var root = OpenFolderPath;
        if (root == null) { if (!quiet) RequireProjectFolder(); return; }

        // One case-insensitive cache is handed to every LoadPart call in this run, so it is shared
        // across all pages.
        var cache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        int pages = 0, blocks = 0;
        var errors = new List<string>();

        foreach (var page in PartsService.Pages(root))
        {
            try
            {
                string text;
                Encoding encoding;
                // Matches an open tab by full path, ignoring case. This lets the tab's current,
                // possibly unsaved, text be used and updated instead of the file on disk.
                var open = Documents.FirstOrDefault(d => d.FilePath != null &&
                    string.Equals(Path.GetFullPath(d.FilePath), Path.GetFullPath(page), StringComparison.OrdinalIgnoreCase));
                if (open != null)
                {
                    text = open.Document.Text;
                    encoding = open.Encoding;
                }
                else
                {
                    (text, encoding) = TextFiles.ReadText(page);
                }
                // A plain substring check skips pages without any marker before the heavier Apply
                // call.
                if (text.IndexOf("wf:del", StringComparison.Ordinal) < 0)
                    continue;

                var (newText, count) = PartsService.Apply(text, n => PartsService.LoadPart(root, n, cache));
                // Apply reports how many blocks it replaced; zero leaves the page untouched and
                // uncounted.
                if (count == 0) continue;

                // For an open tab the whole document text is replaced in the editor; nothing is
                // written to disk on this path.
                if (open != null)
                    open.Document.Replace(0, open.Document.TextLength, newText);
                else
                {
                    // The previous text of a closed page is recorded in history under the label
                    // "fore-delar", then the page is overwritten in its original encoding.
                    HistoryService.Record(HistoryService.KeyForFile(page), Path.GetFileName(page), text, "fore-delar");
                    File.WriteAllText(page, newText, encoding);
                }
                pages++;
                blocks += count;
            }
            catch (Exception ex)
            {
                // A failure on one page is collected and the loop goes on with the remaining
                // pages.
                errors.Add(Path.GetFileName(page) + ": " + ex.Message);
            }
        }

        // pages counts only pages where at least one block was replaced, so zero means no page
        // changed.
        string summary = pages == 0
            ? "Alla sidor har redan senaste versionen av delarna."
            : $"Uppdaterade {blocks} del(ar) på {pages} sida/sidor.";

        StatusMessage?.Invoke(summary + (errors.Count > 0 ? $" {errors.Count} fel." : ""));
        // A message box appears only when there are errors, quiet or not; without errors the
        // status line is the only feedback.
        if (!quiet || errors.Count > 0)
        {
            if (errors.Count > 0)
                MessageBox.Show(Window.GetWindow(this), summary + "\n\n" + string.Join("\n", errors.Take(10)),
                    "Återanvändbara delar", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        // The preview is refreshed only after a change and is not awaited.
        if (pages > 0)
            _ = UpdatePreviewAsync();
    }

    /// <summary>Efter att en fil sparats: sparas en delfil uppdateras hela webbplatsen av sig själv.</summary>
    private void AfterLocalSave(EditorDocument doc)
    {
        // Remote documents, documents without a path and sessions without an open folder never
        // trigger propagation.
        if (doc.IsRemote || doc.FilePath == null || OpenFolderPath == null)
            return;
        // Only a saved file that IsPart recognises as a part starts the quiet site-wide update.
        if (PartsService.IsPart(OpenFolderPath, doc.FilePath))
            UpdatePartsEverywhere(quiet: true);
    }

    /// <summary>Skapar en färdig webbplats från en mall i en ny mapp.</summary>
    public void CreateSiteFromTemplate()
    {
        var form = new FormDialog("Ny webbplats från mall",
                "Skapar en mapp med färdiga sidor, gemensam CSS och återanvändbar meny och sidfot. Allt går att ändra fritt efteråt.", "Skapa")
            .Text("name", "Webbplatsens namn", "Min webbplats")
            .Choice("template", "Mall", SiteTemplates.Names, SiteTemplates.Names[0])
            .Folder("parent", "Skapa mappen i", Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));

        if (!form.Ask(Window.GetWindow(this))) return;

        string name = form.GetText("name").Trim();
        string parent = form.GetText("parent");
        // An empty name or a parent folder that does not exist stops before anything is created.
        if (name.Length == 0 || !Directory.Exists(parent))
        {
            MessageBox.Show(Window.GetWindow(this), "Ange ett namn och en befintlig mapp.", "WebForge", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Each invalid file name character becomes '-', so "Min: sida" gives the folder "Min-
        // sida".
        string folderName = string.Concat(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '-' : c));
        string root = Path.Combine(parent, folderName);
        // An existing empty folder is accepted; a folder with any entry is refused so template
        // files never mix with existing ones.
        if (Directory.Exists(root) && Directory.EnumerateFileSystemEntries(root).Any())
        {
            MessageBox.Show(Window.GetWindow(this), $"Mappen {root} finns redan och är inte tom.", "WebForge", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        try
        {
            // Template paths use '/' and are mapped to the platform separator; each file is
            // written as UTF-8 without a byte order mark, with its folders created first.
            foreach (var (path, content) in SiteTemplates.Files(form.GetChoice("template"), name))
            {
                string file = Path.Combine(root, path.Replace('/', Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                File.WriteAllText(file, NormalizeNewlines(content), new UTF8Encoding(false));
            }
            // An empty "bilder" folder is created in addition to the template files.
            Directory.CreateDirectory(Path.Combine(root, "bilder"));
        }
        catch (Exception ex)
        {
            // On an exception the method returns before opening anything.
            MessageBox.Show(Window.GetWindow(this), $"Kunde inte skapa webbplatsen:\n\n{ex.Message}", "WebForge", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Opens the new folder first and then its index.html.
        OpenFolder(root);
        OpenFile(Path.Combine(root, "index.html"));
        StatusMessage?.Invoke($"Webbplatsen \"{name}\" är skapad. Menyn och sidfoten finns i mappen delar – spara dem så uppdateras alla sidor.");
    }

    // --------------------------- Delad ruta ---------------------------

    private void SplitToggle_Click(object sender, RoutedEventArgs e) => ToggleSplit();

    /// <summary>Växlar mellan vanlig editor och delad visning med en andra ruta.</summary>
    public void ToggleSplit()
    {
        // If a split is showing, the same command closes it.
        if (_splitDoc != null) { CloseSplit(); return; }

        // Den andra rutan visar en annan öppen fil – eller samma om bara en finns.
        var doc = Documents.LastOrDefault(d => d != _active) ?? _active;
        if (doc == null)
        {
            // Resets the toggle state when there is nothing to show, so it does not appear
            // switched on.
            SplitToggle.IsChecked = false;
            StatusMessage?.Invoke("Öppna en fil först.");
            return;
        }
        ShowInSplit(doc);
    }

    private void ShowInSplit(EditorDocument doc)
    {
        _splitDoc = doc;
        // The pane gets the tab's own TextDocument instance, so an edit in either pane shows in
        // the other.
        SplitEditor.Document = doc.Document;
        SplitEditor.SyntaxHighlighting = LanguageInfo.GetHighlighting(doc.Language);
        SplitDocTitle.Text = doc.Title;
        SplitPanel.Visibility = Visibility.Visible;
        SplitSplitter.Visibility = Visibility.Visible;
        // The splitter column gets 4 pixels and the split column a star width, so it shares the
        // remaining space.
        SplitSplitterColumn.Width = new GridLength(4);
        SplitColumn.Width = new GridLength(1, GridUnitType.Star);
        SplitToggle.IsChecked = true;
        // Copies the main editor's look after the document is set; ApplySplitSettings also
        // re-applies highlighting for _splitDoc.
        ApplySplitSettings();
    }

    private void CloseSplit()
    {
        _splitDoc = null;
        // A fresh empty TextDocument detaches the pane from the tab's document.
        SplitEditor.Document = new TextDocument();
        SplitPanel.Visibility = Visibility.Collapsed;
        SplitSplitter.Visibility = Visibility.Collapsed;
        // Zero-width columns give the hidden pane's space back to the main editor.
        SplitSplitterColumn.Width = new GridLength(0);
        SplitColumn.Width = new GridLength(0);
        SplitToggle.IsChecked = false;
    }

    private void CloseSplit_Click(object sender, RoutedEventArgs e) => CloseSplit();

    private void SaveSplit_Click(object sender, RoutedEventArgs e)
    {
        // AfterSaveAsync runs only when Save reports success, and it is not awaited.
        if (_splitDoc != null && Save(_splitDoc))
            _ = AfterSaveAsync(_splitDoc);
    }

    /// <summary>Väljare för vilket dokument den andra rutan ska visa.</summary>
    private void SplitDoc_Click(object sender, RoutedEventArgs e)
    {
        // The menu is rebuilt on every click, so it always lists the current tabs, with a dot
        // marking unsaved ones.
        var menu = new ContextMenu { PlacementTarget = SplitDocButton, Placement = PlacementMode.Bottom };
        foreach (var doc in Documents)
        {
            // Each foreach iteration has its own doc variable, so every menu item opens its own
            // document.
            menu.Items.Add(MakeMenuItem(doc.Title + (doc.IsDirty ? " ●" : ""), () => ShowInSplit(doc)));
        }
        menu.IsOpen = true;
    }

    /// <summary>Dokumentet i den ruta som har tangentbordsfokus.</summary>
    private EditorDocument? FocusedDocument
        => _splitDoc != null && SplitEditor.IsKeyboardFocusWithin ? _splitDoc : _active;

    /// <summary>Inställningarna (teckensnitt, radbrytning, markering m.m.) följer med till den andra rutan.</summary>
    private void ApplySplitSettings()
    {
        SplitEditor.FontFamily = Editor.FontFamily;
        SplitEditor.FontSize = Editor.FontSize;
        SplitEditor.WordWrap = Editor.WordWrap;
        SplitEditor.ShowLineNumbers = Editor.ShowLineNumbers;
        SplitEditor.Options.IndentationSize = Editor.Options.IndentationSize;
        SplitEditor.Options.ConvertTabsToSpaces = Editor.Options.ConvertTabsToSpaces;
        // The current line is always highlighted in the split pane, whatever the main editor's
        // option is.
        SplitEditor.Options.HighlightCurrentLine = true;
        SplitEditor.TextArea.SelectionBrush = Editor.TextArea.SelectionBrush;
        // A null selection foreground lets selected text keep its syntax colours.
        SplitEditor.TextArea.SelectionForeground = null;
        SplitEditor.TextArea.Caret.CaretBrush = Editor.TextArea.Caret.CaretBrush;
        SplitEditor.TextArea.TextView.CurrentLineBackground = Editor.TextArea.TextView.CurrentLineBackground;
        SplitEditor.TextArea.TextView.CurrentLineBorder = Editor.TextArea.TextView.CurrentLineBorder;

        if (_splitDoc != null)
        {
            // Clearing to null before assigning forces the highlighting to be applied again, even
            // when the same definition is returned.
            SplitEditor.SyntaxHighlighting = null;
            SplitEditor.SyntaxHighlighting = LanguageInfo.GetHighlighting(_splitDoc.Language);
        }
    }

    // ------------------------ Fjärrutforskaren ------------------------

    public bool IsRemoteConnected => _remote != null;
    public string? RemoteSiteName => _remote?.Site.Name;
    /// <summary>
    /// Counts the entries in _uploads, the uploads not yet removed from it.
    /// </summary>
    public int PendingUploads => _uploads.Count;

    private void InitRemote()
    {
        // Binds the tree to _remoteRoots, sets the loader for child folders and the preview's
        // asset resolver, then fills the site list.
        RemoteTree.ItemsSource = _remoteRoots;
        RemoteNode.Loader = LoadRemoteChildrenAsync;
        EmbeddedPane.RemoteResolver = ResolveRemoteAssetAsync;
        WirePreviewPane(EmbeddedPane);
        LoadSites();
        UpdateRemoteUi();
    }

    /// <summary>Väntar tills alla pågående uppladdningar är klara (vid avslut).</summary>
    public async Task WaitForUploadsAsync()
    {
        // Waits on a snapshot and loops while entries remain, so uploads added during the wait are
        // also waited for; their exceptions are swallowed.
        while (_uploads.Count > 0)
        {
            try { await Task.WhenAll(_uploads.Values.ToList()); } catch { }
        }
    }

    // -------------------- Arbetskopia av filerna lokalt --------------------

    private static string CacheRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "WebForge", "Webbplatser");

    /// <summary>
    /// Maps a remote path into the site's local working copy. For example, site Id "s1" and path
    /// "/css/a.css" give CacheRoot\s1\css\a.css, with invalid path characters replaced by '_'.
    /// </summary>
    private static string CachePath(SiteProfile site, string remotePath)
    {
        string rel = remotePath.TrimStart('/').Replace('/', Path.DirectorySeparatorChar);
        foreach (char c in Path.GetInvalidPathChars())
            rel = rel.Replace(c, '_');
        return Path.Combine(CacheRoot, site.Id, rel);
    }

    private static SiteProfile? FindSite(string siteId)
        => SettingsService.Current.Sites.FirstOrDefault(s => s.Id == siteId);

    private void ExplorerMode_Click(object sender, RoutedEventArgs e)
    {
        // Shows exactly one of the two explorers, chosen by the remote radio button.
        bool remote = ModeRemote.IsChecked == true;
        LocalExplorer.Visibility = remote ? Visibility.Collapsed : Visibility.Visible;
        RemoteExplorer.Visibility = remote ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Växlar utforskaren till fjärrläge och visar den (anropas t.ex. från Arkiv → Öppna webbplats).</summary>
    public void ShowRemoteMode()
    {
        // Leaves focus mode first so the explorer can be shown.
        if (_focusMode) FocusModeRequested?.Invoke();
        ModeRemote.IsChecked = true;
        ExplorerMode_Click(this, new RoutedEventArgs());
        // Only a hidden explorer panel is shown, applied and saved to settings; an already visible
        // one is left alone.
        if (ExplorerToggle.IsChecked != true)
        {
            ExplorerToggle.IsChecked = true;
            ApplyPanelVisibility();
            SavePanelSettings();
        }
    }

    private void LoadSites()
    {
        // Sorts a copy by name, ignoring case, so the order stored in settings is not changed.
        var sites = SettingsService.Current.Sites.OrderBy(s => s.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        SitesList.ItemsSource = sites;
        NoSitesText.Visibility = sites.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void UpdateRemoteUi(string? busyText = null)
    {
        bool connected = _remote != null;
        // While busyText is set, a progress text is shown and both the tree and the site list are
        // hidden; the toolbar depends only on the connection.
        RemoteBusy.Visibility = busyText != null ? Visibility.Visible : Visibility.Collapsed;
        RemoteBusyText.Text = busyText ?? "";

        RemoteTree.Visibility = connected && busyText == null ? Visibility.Visible : Visibility.Collapsed;
        SitesPanel.Visibility = !connected && busyText == null ? Visibility.Visible : Visibility.Collapsed;
        RemoteToolbar.Visibility = connected ? Visibility.Visible : Visibility.Collapsed;

        RemoteTitle.Text = connected ? _remote!.Site.Name : "Inte ansluten";
        RemoteSubtitle.Text = connected ? _remote!.Site.Display + " · " + _remote.Site.Root : "";
        StateChanged?.Invoke();
    }

    // ------------------------ Webbplatslistan ------------------------

    private void SiteNew_Click(object sender, RoutedEventArgs e) => EditSite(null);

    private void SiteEdit_Click(object sender, RoutedEventArgs e)
    {
        // Each row's button carries its SiteProfile in Tag.
        if ((sender as FrameworkElement)?.Tag is SiteProfile site)
            EditSite(site);
    }

    private void SiteDelete_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not SiteProfile site)
            return;
        if (MessageBox.Show(Window.GetWindow(this), $"Ta bort webbplatsen \"{site.Name}\" från listan?\n\nFilerna på servern påverkas inte.",
                "WebForge", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        // Removes the profile from settings only and saves them; the list is then reloaded.
        SettingsService.Current.Sites.Remove(site);
        SettingsService.Save();
        LoadSites();
    }

    private async void SiteConnect_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is SiteProfile site)
            await ConnectAsync(site);
    }

    private void EditSite(SiteProfile? existing)
    {
        // A new profile starts with a default name and is added to settings only after the form is
        // confirmed.
        var site = existing ?? new SiteProfile { Name = "Min webbplats" };
        var form = new FormDialog(existing == null ? "Ny webbplats" : "Redigera webbplats",
                "Uppgifterna hittar du hos ditt webbhotell (ofta under FTP-konton). Lösenordet sparas krypterat för ditt Windows-konto.", "Spara")
            .Text("name", "Namn", site.Name)
            .Choice("protocol", "Protokoll", ["FTPS", "SFTP", "FTP"], site.Protocol)
            .Text("host", "Server (t.ex. ftp.dindoman.example)", site.Host)
            .Text("port", "Port (lämna tomt för standard: 21 för FTP/FTPS, 22 för SFTP)", site.Port > 0 ? site.Port.ToString() : "")
            .Text("user", "Användarnamn", site.User)
            .Password("password", "Lösenord", site.Password)
            .Text("root", "Startmapp på servern (t.ex. / eller /public_html)", site.RemoteRoot)
            .Text("url", "Webbplatsens adress för förhandsgranskning (t.ex. https://minwebbplats.example)", site.SiteUrl)
            .Folder("local", "Lokal mapp för synkronisering (valfritt – motsvarar startmappen)", site.LocalFolder)
            .Check("minify", "Gör CSS mindre (minifiera) vid uppladdning via Synka och Ladda upp", site.MinifyCss)
            .Check("anycert", "Godkänn serverns certifikat även om namnet inte matchar (vanligt på webbhotell, gäller FTPS)", site.AcceptAnyCertificate);

        if (!form.Ask(Window.GetWindow(this)))
            return;

        string host = form.GetText("host");
        if (host.Length == 0)
        {
            MessageBox.Show(Window.GetWindow(this), "Ange serverns adress.", "WebForge", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        string protocol = form.GetChoice("protocol");
        // Ny adress, nytt protokoll eller en redigerad webbplats ⇒ servernyckeln måste godkännas på nytt.
        bool hostChanged = !string.Equals(site.Host, host, StringComparison.OrdinalIgnoreCase) || site.Protocol != protocol;

        // An empty name falls back to the host.
        site.Name = form.GetText("name").Length > 0 ? form.GetText("name") : host;
        site.Protocol = protocol.Length > 0 ? protocol : "FTPS";
        site.Host = host.Replace("sftp://", "").Replace("ftp://", "").TrimEnd('/');
        // Only ports 1 to 65535 are kept; text such as "abc" or "70000" becomes 0, which the form
        // describes as the protocol default.
        site.Port = int.TryParse(form.GetText("port"), out int port) && port > 0 && port < 65536 ? port : 0;
        site.User = form.GetText("user");
        site.Password = form.GetText("password");
        // An empty start folder becomes "/".
        site.RemoteRoot = form.GetText("root").Length > 0 ? form.GetText("root") : "/";
        // When NormalizeUrl returns null, the URL is kept as typed.
        site.SiteUrl = SiteProfile.NormalizeUrl(form.GetText("url")) ?? form.GetText("url");
        site.AcceptAnyCertificate = form.GetBool("anycert");
        site.LocalFolder = form.GetText("local");
        site.MinifyCss = form.GetBool("minify");
        if (hostChanged || existing != null)
            site.HostKeyFingerprint = "";

        // An edited profile is changed in place, so saving is enough; only a new one is added to
        // the list.
        if (existing == null)
            SettingsService.Current.Sites.Add(site);
        SettingsService.Save();
        LoadSites();
    }

    private async Task ConnectAsync(SiteProfile site)
    {
        // Any previous connection is dropped first, which also clears _fetchedAssets.
        DisconnectRemote();
        UpdateRemoteUi($"Ansluter till {site.Host}…");
        var client = RemoteClientFactory.Create(site);
        try
        {
            await client.ConnectAsync();
            // The root is listed before _remote is set, so a failed connect or listing leaves the
            // view disconnected.
            var entries = await client.ListAsync(site.Root);

            _remote = client;
            _remoteRoots.Clear();
            foreach (var node in ToNodes(entries))
                _remoteRoots.Add(node);
            // An empty root folder shows a placeholder node instead of an empty tree.
            if (_remoteRoots.Count == 0)
                _remoteRoots.Add(RemoteNode.Placeholder("(tom mapp)"));
            UpdateRemoteUi();
            StatusMessage?.Invoke("Ansluten till " + site.Name);
        }
        catch (Exception ex)
        {
            // On failure the half-opened client is disposed and the site list is shown again.
            client.Dispose();
            _remote = null;
            UpdateRemoteUi();
            MessageBox.Show(Window.GetWindow(this), $"Kunde inte ansluta till {site.Host}:\n\n{ex.Message}",
                "WebForge", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Tillgångar (CSS, bilder) för förhandsvisningen av fjärrsidor: först öppna flikar från samma
    /// webbplats (med osparade ändringar), sedan en lokal arbetskopia, sist hämtning från servern.
    /// </summary>
    private async Task<byte[]?> ResolveRemoteAssetAsync(string path)
    {
        // Webbplatsen för den aktiva fliken, annars den anslutna.
        string? siteId = _active?.Remote?.SiteId ?? _remote?.Site.Id;
        // A site removed from settings, or no site at all, gives no asset.
        var site = siteId == null ? null : FindSite(siteId);
        if (site == null)
            return null;

        // Tries the path as given and, for a root other than "/", the path under the root too. For
        // example, root "/public_html" and "/css/a.css" also try "/public_html/css/a.css".
        var candidates = new List<string> { path };
        if (site.Root != "/" && !path.StartsWith(site.Root + "/", StringComparison.Ordinal))
            candidates.Add(site.Root + path);

        foreach (string candidate in candidates)
        {
            // An open tab of the same site and path wins, encoded in the tab's own encoding, so
            // unsaved edits show in the preview.
            var open = Documents.FirstOrDefault(d => d.Remote != null && d.Remote.SiteId == site.Id && d.Remote.RemotePath == candidate);
            if (open != null)
                return open.Encoding.GetBytes(open.Document.Text);

            string local = CachePath(site, candidate);
            // Site Id plus path marks a file as downloaded in this connection, so it is fetched
            // from the server at most once.
            string key = site.Id + candidate;
            if (!_fetchedAssets.Contains(key))
            {
                try
                {
                    // Downloads only through a client connected to the same site as the asset.
                    var client = _remote != null && _remote.Site.Id == site.Id ? _remote : null;
                    if (client == null)
                        // Utan anslutning: det som redan finns i arbetskopian får räcka.
                        return File.Exists(local) ? await File.ReadAllBytesAsync(local) : null;
                    // A failed download skips adding the key, so the candidate is tried again on a
                    // later request.
                    await client.DownloadAsync(candidate, local);
                    _fetchedAssets.Add(key);
                }
                catch
                {
                    continue;   // Sökvägen finns inte på servern, prova nästa.
                }
            }
            // The working copy is read both right after a download and for files already fetched.
            if (File.Exists(local))
                return await File.ReadAllBytesAsync(local);
        }
        return null;
    }

    /// <summary>Vid ny anslutning: det som hämtades i förhandsvisningen kan ha ändrats på servern.</summary>
    private void ForgetFetchedAssets() => _fetchedAssets.Clear();

    private void DisconnectRemote()
    {
        // Clearing the fetched set makes the next connection download assets again.
        _fetchedAssets.Clear();
        var client = _remote;
        _remote = null;
        _remoteRoots.Clear();
        if (client != null)
        {
            // _remote is cleared before disposal, and the client is disposed on the thread pool
            // without being awaited.
            _ = Task.Run(client.Dispose);
            StatusMessage?.Invoke("Frånkopplad");
        }
        UpdateRemoteUi();
    }

    private void RemoteDisconnect_Click(object sender, RoutedEventArgs e) => DisconnectRemote();
}
