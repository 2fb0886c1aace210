/*
 * Handles editor keystroke helpers, Ctrl+wheel zoom, the live preview, Java runs, the file tree,
 * and the entry points for project search and version history. For the preview, UpdatePreviewAsync
 * picks a rendering by the active document's language and sends it to whichever pane Pane resolves
 * to, embedded or detached. PHP is served by a local PHP server, and unsaved text is served
 * through a hidden copy written next to the file. State is shared through _active, _previewWindow
 * and SettingsService.Current, and each settings change is saved right away. DetachPreviewAsync
 * assigns _previewWindow before SetDevice and waits for the window's pane to be ready before the
 * first update.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.CodeCompletion;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;
using WebForge.Models;
using WebForge.Services;

namespace WebForge.Views;

public partial class EditorView : UserControl
{
    /// <summary>Den panel som för tillfället visas – den inbäddade eller den i fönstret.</summary>
    private PreviewPane Pane => _previewWindow?.Pane ?? EmbeddedPane;
    /// <summary>
    /// True whenever a detached window exists, even if the toggle is unchecked, because the
    /// detached preview no longer depends on the embedded panel's toggle.
    /// </summary>
    private bool PreviewActive => _previewWindow != null || PreviewToggle.IsChecked == true;

    private void Editor_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Any modifier, such as Shift+Tab or Ctrl+Enter, skips every helper below and leaves the
        // key to the editor's default handling; so does having no active document.
        if (_active == null || Keyboard.Modifiers != ModifierKeys.None) return;

        var doc = Editor.Document;
        int caret = Editor.CaretOffset;

        // Utökning med Tab: körs när caretten står precis efter förkortningen.
        if (e.Key == Key.Tab && (_active.Language is LanguageKind.Html or LanguageKind.Php)
            && Editor.SelectionLength == 0)
        {
            // before holds the current line's text from its start up to the caret. For the line "
            // !" with the caret at its end, before is "  !" and Trim gives "!".
            var caretLine = doc.GetLineByOffset(caret);
            string before = doc.GetText(caretLine.Offset, caret - caretLine.Offset);
            // "!" + Tab utökar till standard-HTML5.
            if (before.Trim() == "!")
            {
                // The skeleton is written with CRLF and passed through NormalizeNewlines. The
                // caret arithmetic below works on the returned string, so it copes with either
                // line-ending style.
                string html = NormalizeNewlines(
                    "<!DOCTYPE html>\r\n" +
                    "<html lang=\"sv\">\r\n" +
                    "<head>\r\n" +
                    "    <meta charset=\"UTF-8\">\r\n" +
                    "    <meta name=\"viewport\" content=\"width=device-width, initial-scale=1.0\">\r\n" +
                    "    <title>Dokument</title>\r\n" +
                    "</head>\r\n" +
                    "<body>\r\n" +
                    "    \r\n" +
                    "</body>\r\n" +
                    "</html>");
                // Replaces everything from the line start to the caret, including the "!" and any
                // leading whitespace. Text after the caret stays where it is.
                doc.Replace(caretLine.Offset, caret - caretLine.Offset, html);
                // markören på den tomma raden inne i <body>
                int body = html.IndexOf("<body>", StringComparison.Ordinal);
                if (body >= 0)
                {
                    // nl is the start of the line after "<body>", which is the indented empty
                    // line. end is the next '\r', the end of that line when the text uses CRLF, so
                    // the caret lands after the four spaces. If there is no later CR, end is -1
                    // and the caret goes to the start of that line instead.
                    int nl = html.IndexOf('\n', body) + 1;
                    int end = html.IndexOf('\r', nl);
                    Editor.CaretOffset = caretLine.Offset + (end > nl ? end : nl);
                }
                e.Handled = true;
                return;
            }
        }

        // Emmet expansion is tried on every plain Tab, including in HTML when the "!" case did not
        // match. When it returns false, the Tab keeps its normal indenting behaviour.
        if (e.Key == Key.Tab && TryExpandEmmet())
        {
            e.Handled = true;
            return;
        }

        // While a completion window is open, Enter belongs to that list.
        if (e.Key != Key.Enter || _completion != null) return;
        // A caret at offset 0 or at the very end has no character on one side, and this check also
        // keeps the GetCharAt calls below within range.
        if (caret <= 0 || caret >= doc.TextLength) return;

        char charBefore = doc.GetCharAt(caret - 1);
        char charAfter = doc.GetCharAt(caret);
        bool betweenBraces = charBefore == '{' && charAfter == '}';
        // The tag case needs the exact sequence ">" caret "</", as in <div>|</div>. A caret
        // between two opening tags does not qualify.
        bool betweenTags = charBefore == '>' && charAfter == '<'
                           && caret + 1 < doc.TextLength && doc.GetCharAt(caret + 1) == '/';
        if (!betweenBraces && !betweenTags) return;

        var line = doc.GetLineByOffset(caret);
        // The new lines take their indentation from the current line's leading whitespace, not
        // from any nesting depth.
        string indent = doc.GetText(TextUtilities.GetLeadingWhitespace(doc, line));
        string unit = Editor.Options.IndentationString;
        string eol = TextUtilities.GetNewLineFromDocument(doc, line.LineNumber);
        // The closing brace or tag moves to its own line at the original indentation, and an extra
        // indented line goes in between. For a line "    {}" with a four-space unit and the caret
        // after "{", the result is "{", then eight spaces, then "    }".
        doc.Insert(caret, eol + indent + unit + eol + indent);
        // The caret is placed at the end of the middle line, after the newline, the original
        // indent and one indent unit.
        Editor.CaretOffset = caret + eol.Length + indent.Length + unit.Length;
        e.Handled = true;
    }

    private void Editor_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Only Ctrl alone triggers zoom. Ctrl+Shift and a plain wheel scroll as usual.
        if (Keyboard.Modifiers != ModifierKeys.Control) return;
        // Ctrl+mushjul zoomar textstorleken.
        var settings = SettingsService.Current;
        // Each wheel event moves the size by exactly one point, whatever the Delta magnitude, and
        // the result is held within 8 to 40. At 40, scrolling up leaves it at 40.
        settings.FontSize = Math.Clamp(settings.FontSize + (e.Delta > 0 ? 1 : -1), 8, 40);
        // The setting is saved on every wheel event, so the size persists immediately.
        SettingsService.Save(true);
        StatusMessage?.Invoke($"Textstorlek {settings.FontSize}");
        e.Handled = true;
    }

    // ---------- förhandsgranskning ----------

    private async Task UpdatePreviewAsync()
    {
        // Nothing renders while neither the embedded nor the detached preview is visible.
        if (!PreviewActive) return;
        // The pane and the document are captured once, so every await below reports to the same
        // pane and document even if the window is detached, closed or switched meanwhile.
        var pane = Pane;
        var doc = _active;
        if (doc == null)
        {
            pane.ShowMessage("\uE890", "Ingen fil öppen",
                "Skapa eller öppna en fil så visas förhandsgranskningen här.");
            return;
        }

        switch (doc.Language)
        {
            case LanguageKind.Html:
                {
                    var (root, baseUrl) = GetBase(doc);
                    // The last argument identifies the source, built from the language and the
                    // document id. PHP uses the file path instead.
                    await pane.NavigateHtmlAsync(PrepareHtmlForPreview(doc), root, baseUrl, "html:" + doc.Id);
                    break;
                }
            case LanguageKind.Css:
                {
                    var (root, baseUrl) = GetBase(doc);
                    // A stylesheet cannot be shown on its own, so its text is wrapped in a demo
                    // page from PreviewPages.CssDemo and loaded against the same base as an HTML
                    // file in that folder.
                    await pane.NavigateHtmlAsync(PreviewPages.CssDemo(doc.Document.Text), root, baseUrl, "css:" + doc.Id);
                    break;
                }
            // Remote PHP files take this guarded case; local PHP files fall through to the next
            // one.
            case LanguageKind.Php when doc.IsRemote:
                // PHP körs på servern – förhandsgranskningen är webbadressen, precis som en vanlig webbläsare ser sidan.
                await PreviewRemoteUrlAsync(doc);
                break;
            case LanguageKind.Php:
                // A never-saved file has no folder for the PHP server to serve from, so the pane
                // offers a save button instead.
                if (doc.FilePath == null)
                    pane.ShowMessage("\uE74E", "Spara filen först",
                        "PHP körs av en riktig PHP-server. Spara filen (Ctrl+S) så visas resultatet här – därefter uppdateras det live medan du skriver.",
                        "Spara nu", () => SaveActive());
                else
                    await PreviewPhpAsync(doc, useSavedFile: !IsLive(doc));
                break;
            case LanguageKind.JavaScript:
                // Skriptet körs med F5 / Kör-knappen och när filen sparas. Utdata från console.log() visas här.
                pane.ShowMessage("\uE768", "Kör JavaScript",
                    "Tryck F5 eller Kör för att köra skriptet. Utdata från console.log() visas här. Skriptet körs även när du sparar.",
                    "Kör nu", () => _ = RunAsync());
                break;
            case LanguageKind.Java:
                // Programmet körs med F5 / Kör-knappen. Utdata visas här.
                pane.ShowMessage("\uE768", "Kör Java",
                    "Tryck F5 eller Kör för att kompilera och köra programmet. Utdata visas här.",
                    "Kör nu", () => _ = RunAsync());
                break;
            default:
                pane.ShowMessage("\uE8A5", "Ingen förhandsgranskning",
                    "Den här filtypen kan inte förhandsgranskas.");
                break;
        }
    }

    private async Task PreviewPhpAsync(EditorDocument doc, bool useSavedFile)
    {
        // Calls from elsewhere also need a path, because the server maps files by location on
        // disk.
        if (doc.FilePath == null) return;
        var pane = Pane;
        var php = ToolLocator.FindPhp();
        if (php == null)
        {
            pane.ShowMessage("\uE783", "PHP hittades inte",
                "Installera PHP för Windows (t.ex. från windows.php.net eller med winget install PHP.PHP.8.4) och ange sökvägen till php.exe under Inställningar om den inte hittas automatiskt.",
                "Öppna inställningar", () => RequestSettings?.Invoke());
            return;
        }
        // Returns quietly when the pane's browser is not ready. DetachPreviewAsync waits for
        // readiness and calls again.
        if (!pane.IsReady) return;

        // rel is a forward-slash path relative to the server root.
        var (root, rel) = GetPreviewRoot(doc);
        if (!useSavedFile && doc.IsDirty)
        {
            // If the temp copy cannot be written, temp is null and the saved file is served
            // instead.
            string? temp = WriteTempFile(doc);
            if (temp != null)
            {
                int slash = rel.LastIndexOf('/');
                // Only the file name is swapped, so relative includes and links resolve exactly as
                // they would for the real file. For example, rel "site/index.php" becomes
                // "site/.wf-preview-index.php".
                rel = (slash >= 0 ? rel[..(slash + 1)] : "") + Path.GetFileName(temp);
            }
        }

        try
        {
            // Failures to start the server are shown in the pane rather than thrown to the caller.
            await _php.EnsureRunningAsync(php, root);
        }
        catch (Exception ex)
        {
            pane.ShowMessage("\uE783", "PHP-servern kunde inte starta", ex.Message);
            return;
        }

        // The page is loaded over loopback on the server's port, with the relative path escaped
        // for the URL.
        await pane.NavigateUrlAsync($"http://127.0.0.1:{_php.Port}/{EscapePath(rel)}", "php:" + doc.FilePath);
        // Observers are notified only after a successful navigation; each failure path above
        // returns before this.
        StateChanged?.Invoke();
    }

    private string? WriteTempFile(EditorDocument doc)
    {
        if (doc.FilePath == null) return null;
        // The copy sits in the same folder as the original, with a fixed prefix on the file name,
        // so each file has exactly one temp copy that is overwritten on each update.
        string temp = Path.Combine(Path.GetDirectoryName(doc.FilePath)!, ".wf-preview-" + Path.GetFileName(doc.FilePath));
        try
        {
            // The hidden attribute is cleared first, because on Windows File.WriteAllText cannot
            // overwrite a hidden file.
            if (File.Exists(temp)) File.SetAttributes(temp, FileAttributes.Normal);
            // The copy is written with the document's own encoding, so the server sees the same
            // bytes a save would produce.
            File.WriteAllText(temp, doc.Document.Text, doc.Encoding);
            File.SetAttributes(temp, FileAttributes.Hidden);
            // The path is recorded per document id so that DeleteTempFile can later remove it.
            _tempFiles[doc.Id] = temp;
            return temp;
        }
        catch { return null; }
    }

    private void DeleteTempFile(EditorDocument doc)
    {
        // Only paths recorded by WriteTempFile are deleted, and the entry is removed even if the
        // deletion then fails.
        if (!_tempFiles.Remove(doc.Id, out var path)) return;
        try
        {
            // The attribute is reset before deleting, and errors are ignored because the copy is
            // only a preview aid.
            if (File.Exists(path)) { File.SetAttributes(path, FileAttributes.Normal); File.Delete(path); }
        }
        catch { }
    }

    // ---------- Java-körning (F5 / Kör) ----------

    private async Task RunJavaAsync(EditorDocument doc)
    {
        // java runs the file from disk, so unsaved or unnamed documents are saved first. If Save
        // reports failure, for example a cancelled Save As, nothing runs.
        if (doc.FilePath == null || doc.IsDirty)
        {
            if (!Save(doc)) return;
        }
        var pane = Pane;
        var java = ToolLocator.FindJava();
        if (java == null)
        {
            pane.ShowMessage("\uE783", "Java hittades inte",
                "Installera en JDK (version 11 eller senare, t.ex. Eclipse Temurin från adoptium.net) och ange sökvägen till java.exe under Inställningar om den inte hittas automatiskt.",
                "Öppna inställningar", () => RequestSettings?.Invoke());
            return;
        }

        // Passing a .java path to java compiles and runs that single source file in one step, with
        // its own folder as the working directory.
        string file = doc.FilePath; // absolut sökväg – arbetskatalogen är filens egen mapp
        pane.ShowConsole("▶ java " + Path.GetFileName(file) + "\n\n");
        StatusMessage?.Invoke("Kompilerar och kör Java…");

        try
        {
            // The UTF-8 properties make the program's console output match what the runner
            // decodes. Runs are cut off after 60 seconds.
            var r = await ProcessRunner.RunAsync(java,
                new[] { "-Dfile.encoding=UTF-8", "-Dstdout.encoding=UTF-8", "-Dstderr.encoding=UTF-8", file },
                Path.GetDirectoryName(file)!, TimeSpan.FromSeconds(60));
            // An empty output still gets a line, so the console never looks stalled.
            pane.AppendConsole(r.Output.Length > 0 ? r.Output : "(ingen utdata)\n");
            pane.AppendConsole(r.TimedOut
                ? "\n— Avbröts efter 60 sekunder —"
                : $"\n— Avslutades med kod {r.ExitCode} efter {r.Elapsed.TotalSeconds:0.0} s —");
            // The status depends only on the exit code.
            StatusMessage?.Invoke(r.ExitCode == 0 ? "Java-programmet kördes klart" : "Java-programmet avslutades med fel");
        }
        catch (Exception ex)
        {
            // Covers failures to start the process, not errors inside the program, which arrive in
            // the output above.
            pane.AppendConsole("Kunde inte starta java.exe:\n" + ex.Message);
        }
    }

    // ---------- förhandsgranskning i eget fönster ----------

    private async Task DetachPreviewAsync()
    {
        // At most one detached window exists; a second request just brings it forward.
        if (_previewWindow != null)
        {
            _previewWindow.Activate();
            return;
        }
        var w = new PreviewWindow();
        // The window's pane gets the same resolver and event wiring as the embedded pane, so
        // remote assets and pane events work in both.
        w.Pane.RemoteResolver = ResolveRemoteAssetAsync;    // CSS/bilder från en fjärrsajt
        WirePreviewPane(w.Pane);
        w.ModeChosen += SetPreviewMode;
        w.SetMode(_previewMode);
        w.RefreshRequested += () => _ = RunAsync();
        // Docking simply closes the window; the Closed handler below does the re-docking.
        w.DockRequested += () => w.Close();
        w.DeviceChosen += SetDevice;
        w.Closed += (_, _) =>
        {
            // Cleared first so that Pane and PreviewActive fall back to the embedded pane before
            // anything else runs.
            _previewWindow = null;
            // During app shutdown the detached setting is left as it is, so the preview opens
            // detached again next time.
            if (_shuttingDown) return;
            // Stänger man fönstret med krysset dockar förhandsgranskningen tillbaka – annars skulle den
            // försvinna för gott och ingen knapp leda tillbaka.
            SettingsService.Current.PreviewDetached = false;
            SettingsService.Save(false);
            PreviewToggle.IsChecked = true;
            ApplyPanelVisibility();
            SavePanelSettings();
            _ = UpdatePreviewAsync();
        };
        // Must be assigned before SetDevice so that the device width also reaches the new window's
        // pane.
        _previewWindow = w;

        // Enhetsläget (stationär/surfplatta/mobil) följer med till fönstret.
        SetDevice(SettingsService.Current.Device);
        w.SetFile(_active?.Title, IsLive(_active));
        w.Show();

        // The detached state is saved before ApplyPanelVisibility, which decides from it whether
        // to hide the embedded panel.
        SettingsService.Current.PreviewDetached = true;
        SettingsService.Save(false);
        ApplyPanelVisibility();                       // den inbäddade förhandsgranskningen försvinner
        EmbeddedPane.ShowMessage("\uE8A7", "Visas i eget fönster",
            "Förhandsgranskningen visas i ett separat fönster.");

        // Rendering waits until the new pane's browser is ready; otherwise the PHP path would
        // return without showing anything.
        await w.Pane.EnsureReadyAsync();
        await UpdatePreviewAsync();
        Window.GetWindow(this)?.Activate();           // huvudfönstret i förgrunden igen
    }

    private void SetDevice(string tag)
    {
        // Unknown tags, including "Desktop", mean no width limit and an empty label. For example,
        // "Tablet" gives 768 px.
        var (width, label) = tag switch
        {
            "Tablet" => (768.0, "Surfplatta · 768 px"),
            "Mobile" => (390.0, "Mobil · 390 px"),
            _ => (double.PositiveInfinity, "")
        };
        // Both panes get the width, so switching between embedded and detached keeps the device
        // view.
        EmbeddedPane.SetDeviceWidth(width);
        _previewWindow?.Pane.SetDeviceWidth(width);
        _previewWindow?.SetDevice(tag, label);
        DeviceLabel.Text = label;
        DeviceDesktop.IsChecked = tag == "Desktop";
        DeviceTablet.IsChecked = tag == "Tablet";
        DeviceMobile.IsChecked = tag == "Mobile";

        // The setting is saved only when the tag actually changes.
        if (SettingsService.Current.Device != tag)
        {
            SettingsService.Current.Device = tag;
            SettingsService.Save(false);
        }
    }

    /// <summary>Rot för förhandsgranskningen och filens sökväg relativt den.</summary>
    private (string? Root, string Rel) GetPreviewRoot(EditorDocument doc)
    {
        // A never-saved file previews against the open folder, which may be null, with an empty
        // relative path.
        if (doc.FilePath == null) return (OpenFolderPath, "");
        // For an open folder C:\site and the file C:\site\css\a.html, rel is "css/a.html", with
        // backslashes converted for URLs.
        if (OpenFolderPath != null && IsUnder(doc.FilePath, OpenFolderPath))
            return (OpenFolderPath, Path.GetRelativePath(OpenFolderPath, doc.FilePath).Replace('\\', '/'));
        // En fil utanför mappen som visas – förhandsgranska mot filens egen mapp.
        return (Path.GetDirectoryName(doc.FilePath)!, Path.GetFileName(doc.FilePath));
    }

    /// <summary>Basen för CSS, bilder och länkar i förhandsgranskningen för en HTML-fil.</summary>
    private (string? Root, string? Base) GetBase(EditorDocument doc)
    {
        if (doc.Remote != null)
        {
            // A remote file's base is its remote parent directory with exactly one trailing slash,
            // placed under a fixed virtual host. That keeps relative URLs pointing at the remote
            // site, and ResolveRemoteAsset handles them.
            string dir = Services.Remote.RemoteClientFactory.Parent(doc.Remote.RemotePath).TrimEnd('/') + "/";
            return (null, "https://remote.webforge" + EscapePath(dir));
        }
        var (root, rel) = GetPreviewRoot(doc);
        // With no root there is nothing to serve local assets from, so both parts are null.
        if (root == null) return (null, null);
        int slash = rel.LastIndexOf('/');
        // Only the folder part of rel is kept. "css/a.html" gives "css/", and a file at the root
        // gives an empty string and therefore the root URL.
        string dirRel = slash >= 0 ? rel[..(slash + 1)] : "";
        return (root, "https://preview.webforge/" + EscapePath(dirRel));
    }

    // ---------- filträd ----------

    private void RefreshTree(string? alsoExpand = null)
    {
        if (OpenFolderPath == null)
        {
            RootNodes.Clear();
            return;
        }
        // Paths are compared case-insensitively, matching Windows file names.
        var expanded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        CollectExpanded(RootNodes, expanded);
        // A newly created item's parent folder is added here so that the new entry is visible
        // after the rebuild.
        if (alsoExpand != null) expanded.Add(alsoExpand);

        // Trädet byggs om från en ny rot; expanderade mappar återställs efteråt.
        RootNodes.Clear();
        // A fresh root is built and its children are copied into RootNodes; the root node itself
        // is not shown.
        var root = new FileNode(OpenFolderPath, true);
        root.LoadChildren(true);
        foreach (var node in root.Children.ToList()) RootNodes.Add(node);
        // Expansion is restored by path after the rebuild. Folders that no longer exist are simply
        // not matched.
        Reexpand(RootNodes, expanded);
    }

    /// <summary>
    /// Recurses only into expanded folders, so the state of subfolders inside a collapsed folder is
    /// not kept.
    /// </summary>
    private static void CollectExpanded(IEnumerable<FileNode> nodes, HashSet<string> set)
    {
        foreach (var n in nodes)
            if (n.IsDirectory && n.IsExpanded)
            {
                set.Add(n.FullPath);
                CollectExpanded(n.Children, set);
            }
    }

    private static void Reexpand(IEnumerable<FileNode> nodes, HashSet<string> set)
    {
        // Works over a snapshot of each level while expanding, re-expanding a child only when its
        // own path was recorded.
        foreach (var n in nodes.ToList())
            if (n.IsDirectory && set.Contains(n.FullPath))
            {
                n.IsExpanded = true;
                Reexpand(n.Children, set);
            }
    }

    private void UpdateExplorerState()
    {
        NoFolderPanel.Visibility = OpenFolderPath == null ? Visibility.Visible : Visibility.Collapsed;
        FileTree.Visibility = OpenFolderPath == null ? Visibility.Collapsed : Visibility.Visible;
        if (OpenFolderPath == null)
        {
            FolderTitle.Text = "";
            FolderTitle.ToolTip = null;
            return;
        }
        // Trimming the separators makes "C:\site\" yield "site". A drive root gives an empty name,
        // so the full path is shown instead.
        string name = Path.GetFileName(OpenFolderPath.TrimEnd('\\', '/'));
        FolderTitle.Text = name.Length > 0 ? name : OpenFolderPath;
        FolderTitle.ToolTip = OpenFolderPath;
    }

    /// <summary>Mappen som nya filer och mappar hamnar i – vald mapp, annars den öppna katalogen.</summary>
    private string? TargetFolder()
    {
        // Placeholder nodes count as no selection. A selected file means its containing folder.
        if (FileTree.SelectedItem is FileNode { IsPlaceholder: false } node)
            return node.IsDirectory ? node.FullPath : Path.GetDirectoryName(node.FullPath);
        return OpenFolderPath;
    }

    private void FileTree_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Only real files open; double-clicking a folder is left to the tree's own expand and
        // collapse.
        if (FileTree.SelectedItem is FileNode { IsDirectory: false, IsPlaceholder: false } node)
            OpenFile(node.FullPath, true);
    }

    private void FileTree_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && FileTree.SelectedItem is FileNode { IsDirectory: false, IsPlaceholder: false } node)
        {
            OpenFile(node.FullPath, true);
            e.Handled = true;
        }
    }

    /// <summary>Att högerklicka först markerar det som klickats på.</summary>
    private void FileTree_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Walks up from the clicked element to its tree item and selects it, so the context menu
        // acts on the item under the mouse rather than the previous selection.
        if (FindAncestor<TreeViewItem>(e.OriginalSource as DependencyObject) is { } item)
        {
            item.IsSelected = true;
            item.Focus();
        }
    }

    private void NewFileInFolder_Click(object sender, RoutedEventArgs e)
    {
        string? target = TargetFolder();
        // Without any folder to create in, the user is asked to pick one instead.
        if (target == null) { PickFolder(); return; }
        string? name = InputDialog.Ask(Window.GetWindow(this), "Ny fil",
            "Filnamn (t.ex. index.html, style.css, app.js, index.php):", "index.html");
        if (string.IsNullOrWhiteSpace(name)) return;
        name = name.Trim();
        // Path separators are among the invalid characters, so the name must be a single file name
        // within the target folder.
        if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            MessageBox.Show(Window.GetWindow(this), "Filnamnet innehåller ogiltiga tecken.",
                "WebForge", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        string path = Path.Combine(target, name);
        try
        {
            // An existing file is not overwritten, only opened. New files get a template chosen by
            // extension, written as UTF-8 without a BOM.
            if (!File.Exists(path))
                File.WriteAllText(path, NormalizeNewlines(Templates.ForExtension(Path.GetExtension(path))),
                    new UTF8Encoding(false));
        }
        catch (Exception ex)
        {
            MessageBox.Show(Window.GetWindow(this), "Kunde inte skapa filen:\n" + ex.Message,
                "WebForge", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        RefreshTree(alsoExpand: target);
        OpenFile(path, true);
    }

    private void NewFolder_Click(object sender, RoutedEventArgs e)
    {
        string? target = TargetFolder();
        if (target == null) { PickFolder(); return; }
        string? name = InputDialog.Ask(Window.GetWindow(this), "Ny mapp", "Mappnamn:", "css");
        if (string.IsNullOrWhiteSpace(name)) return;
        try
        {
            // Creating a folder that already exists is not an error, and the tree refreshes either
            // way.
            Directory.CreateDirectory(Path.Combine(target, name.Trim()));
            RefreshTree(alsoExpand: target);
        }
        catch (Exception ex)
        {
            MessageBox.Show(Window.GetWindow(this), "Kunde inte skapa mappen:\n" + ex.Message,
                "WebForge", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void RevealInExplorer_Click(object sender, RoutedEventArgs e)
    {
        if (FileTree.SelectedItem is FileNode { IsPlaceholder: false } node)
        {
            // Reveals the selected item, or the open folder when nothing real is selected.
            Shell.Reveal(node.FullPath);
            return;
        }
        if (OpenFolderPath != null) Shell.Reveal(OpenFolderPath);
    }

    private void RefreshTree_Click(object sender, RoutedEventArgs e) => RefreshTree();

    private void OpenFile_Click(object sender, RoutedEventArgs e) => PickFile();

    private void OpenFolder_Click(object sender, RoutedEventArgs e) => PickFolder();

    private void Save_Click(object sender, RoutedEventArgs e) => SaveActive();

    private void SaveAs_Click(object sender, RoutedEventArgs e) => SaveActiveAs();

    private void Undo_Click(object sender, RoutedEventArgs e) => Editor.Undo();

    private void Redo_Click(object sender, RoutedEventArgs e) => Editor.Redo();

    /// <summary>
    /// The handler is async void, so exceptions from RunAsync surface on the dispatcher.
    /// </summary>
    private async void Run_Click(object sender, RoutedEventArgs e) => await RunAsync();

    // ---------- historik och sök i projektet ----------

    private static string? HistoryKey(EditorDocument doc)
        => doc.Remote != null
            ? HistoryService.KeyForRemote(doc.Remote.SiteId, doc.Remote.RemotePath)
            : doc.FilePath != null ? HistoryService.KeyForFile(doc.FilePath) : null;

    private void History_Click(object sender, RoutedEventArgs e) => ShowHistory();

    private void ProjectSearch_Click(object sender, RoutedEventArgs e) => ShowProjectSearch();

    /// <summary>
    /// Öppnar (eller fokuserar) Sök i projektet. En markering på en enda rad i editorn blir startsträngen.
    /// </summary>
    public void ShowProjectSearch()
    {
        string selection = Editor.SelectedText;
        // A multi-line selection is not used as the search string.
        string preset = selection.Contains('\n') ? "" : selection;

        // Fönstret är icke-modalt; Owner gör att det aldrig hamnar bakom huvudfönstret.
        if (_searchWindow is { IsLoaded: true })
        {
            // An already loaded window is reused with the new preset; the Closed handler clears
            // the field, so a closed window is never reused.
            _searchWindow.Prepare(preset);
            _searchWindow.Activate();
            return;
        }
        _searchWindow = new SearchWindow(this, preset) { Owner = Window.GetWindow(this) };
        _searchWindow.Closed += (_, _) => _searchWindow = null;
        _searchWindow.Show();
    }

    /// <summary>
    /// Texten i de lokala filer som just nu är öppna, så att projektsökningen läser
    /// det man har framför sig på skärmen i stället för det som (kanske) ligger sparat på disken.
    /// </summary>
    public Dictionary<string, string> SnapshotOpenTexts()
    {
        // Remote tabs are excluded because their paths are not local files the search reads.
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var d in Documents)
            if (d.FilePath != null && !d.IsRemote)
                map[d.FilePath] = d.Document.Text;   // sista fliken vinner om samma fil skulle förekomma fler gånger
        return map;
    }

    /// <summary>
    /// Öppnar <paramref name="path"/> och markerar tecknen vid <paramref name="offset"/>/<paramref name="length"/>
    /// (teckenindex från textens början).
    /// Intervallet klampas till längden – filen kan ha ändrats på disken sedan sökningen gjordes.
    /// </summary>
    public void OpenAt(string path, int offset, int length)
    {
        // OpenFile may not end up showing this file, so the full paths are compared before
        // anything is selected.
        OpenFile(path, true);

        // Markeringen sätts bara om editorn faktiskt visar filen.
        if (_active?.FilePath == null || !string.Equals(Path.GetFullPath(_active.FilePath), Path.GetFullPath(path),
                                                        StringComparison.OrdinalIgnoreCase))
            return;

        int textLength = Editor.Document.TextLength;
        // Clamping keeps the selection inside the text. With 100 characters, offset 120 and length
        // 5 become offset 100 and length 0.
        offset = Math.Clamp(offset, 0, textLength);
        length = Math.Clamp(length, 0, textLength - offset);

        // Deferred to Loaded priority, so selection and scrolling run after higher-priority
        // pending work, such as loading the tab's text and layout.
        Dispatcher.InvokeAsync(() =>
        {
            Editor.Select(offset, length);
            var loc = Editor.Document.GetLocation(offset);
            Editor.ScrollTo(loc.Line, loc.Column);
            Editor.TextArea.Focus();
            Window.GetWindow(this)?.Activate();
        }, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Om filen är öppen i en flik tillämpas <paramref name="transform"/> på flikens text i editorn.
    /// Returnerar false om filen inte är öppen.
    /// </summary>
    public bool TryReplaceInOpenDocument(string path, Func<string, string> transform)
    {
        // Matching is case-insensitive and local-only, and the first matching tab is taken.
        var doc = Documents.FirstOrDefault(d => d.FilePath != null && !d.IsRemote
            && string.Equals(d.FilePath, path, StringComparison.OrdinalIgnoreCase));
        if (doc == null) return false;
        string before = doc.Document.Text;
        string after = transform(before);
        // The whole text is replaced as one edit, so it can be undone. Unchanged text gets no edit
        // at all.
        if (after != before) doc.Document.Replace(0, doc.Document.TextLength, after);
        return true;
    }

    public void ShowHistory()
    {
        // Requires an active document that has a history key.
        if (_active is not { } doc || HistoryKey(doc) is not { } key) return;
        var window = new HistoryWindow(
            doc.Remote != null ? doc.Title + " (" + doc.Remote.SiteName + ")" : doc.Title,
            key,
            LanguageInfo.GetHighlighting(doc.Language),
            text =>
            {
                // Nuvarande text sparas först i historiken innan versionen återställs.
                HistoryService.Record(key, doc.Title, doc.Document.Text, "fore-aterstallning");
                if (!Documents.Contains(doc)) return; // fliken kan ha stängts medan dialogen var öppen
                Activate(doc, false);
                // This replaces the editor text only; the file on disk changes only when saved.
                doc.Document.Replace(0, doc.Document.TextLength, text); // kan ångras med Ctrl+Z, spara för att behålla
                StatusMessage?.Invoke("Versionen är återställd i editorn – spara för att behålla den (Ctrl+Z ångrar).");
            }) { Owner = Window.GetWindow(this) };
        // Shown modally, so the callback runs while this view is still blocked.
        window.ShowDialog();
    }

    // ---------- UI-händelser ----------

    private void Search_Click(object sender, RoutedEventArgs e)
    {
        // Focus comes first so that the Find command targets the text area.
        Editor.TextArea.Focus();
        ApplicationCommands.Find.Execute(null, Editor.TextArea);
    }

    private void Tab_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // Each tab element carries its document in Tag.
        if (sender is not FrameworkElement { Tag: EditorDocument doc }) return;
        if (e.ChangedButton == MouseButton.Middle)
        {
            CloseDocument(doc);
            e.Handled = true;
            return;
        }
        if (e.ChangedButton == MouseButton.Left)
            Activate(doc, false);
    }

    private void TabClose_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: EditorDocument doc }) CloseDocument(doc);
    }

    private void ExplorerToggle_Click(object sender, RoutedEventArgs e)
    {
        ApplyPanelVisibility();
        // Panel settings are not saved in focus mode, so that temporary layout does not overwrite
        // the normal one.
        if (!_focusMode) SavePanelSettings();
    }

    private void FocusToggle_Click(object sender, RoutedEventArgs e)
    {
        // The click's own toggle is undone here; the button reflects the focus mode that
        // FocusModeRequested sets.
        FocusToggle.IsChecked = _focusMode;   // knappens läge följer fokusläget, inte klicket
        FocusModeRequested?.Invoke();
    }

    private async void PreviewToggle_Click(object sender, RoutedEventArgs e)
    {
        // While detached, the toggle stays checked and clicking it brings back the window,
        // restoring it if minimized.
        if (_previewWindow != null)
        {
            PreviewToggle.IsChecked = true;
            if (_previewWindow.WindowState == WindowState.Minimized)
                _previewWindow.WindowState = WindowState.Normal;
            _previewWindow.Activate();
            return;
        }
        ApplyPanelVisibility();
        SavePanelSettings();
        // The preview is refreshed only when the panel has just been shown.
        if (PreviewToggle.IsChecked == true) await UpdatePreviewAsync();
    }

    private async void Detach_Click(object sender, RoutedEventArgs e) => await DetachPreviewAsync();

    private void Device_Checked(object sender, RoutedEventArgs e)
    {
        // Radio buttons carry the device tag in Tag.
        if (sender is RadioButton { Tag: string tag }) SetDevice(tag);
    }
}
