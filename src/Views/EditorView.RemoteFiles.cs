/*
 * Connects the editor to a remote website. It covers syncing with a local folder, a server tree
 * that loads folder contents on demand, file operations on the server, drag-and-drop upload and
 * launching the site tools. Remote files open from a local cache copy linked to their server path.
 * OpenRemoteFileAsync records the server's size and modification time as a stamp, and
 * UploadDocumentAsync compares against that stamp before overwriting. Everything works through the
 * current client in _remote and the top-level nodes in _remoteRoots. A save starts an upload
 * through StartUpload and registers its task in _uploads under the document id. WaitForUploadAsync
 * can then await that task, and the upload removes its own entry when it finishes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using WebForge.Models;
using WebForge.Services;
using WebForge.Services.Remote;

namespace WebForge.Views;

public partial class EditorView : UserControl
{
    #region Synk med webbplatsen

    /// <summary>
    /// Does nothing without a connection. It first makes sure the site has an existing local
    /// folder, and only then opens the sync window.
    /// </summary>
    private void RemoteSync_Click(object sender, RoutedEventArgs e)
    {
        if (_remote == null) return;
        var site = _remote.Site;

        // Synk behöver en lokal mapp att jämföra med. Är den inte satt ännu frågar vi efter den här.
        if (string.IsNullOrWhiteSpace(site.LocalFolder) || !Directory.Exists(site.LocalFolder))
        {
            // If the user cancels here or in the folder dialog, LocalFolder is left unchanged and
            // the sync window is not shown.
            if (MessageBox.Show(Window.GetWindow(this),
                    $"Välj den mapp på datorn som motsvarar webbplatsens startmapp ({site.Root}).\n\n" +
                    "Har du ingen kopia på datorn än kan du välja en tom mapp och hämta alla filer från webbplatsen.",
                    "Synka med webbplatsen", MessageBoxButton.OKCancel, MessageBoxImage.Information) != MessageBoxResult.OK)
                return;
            var dialog = new OpenFolderDialog { Title = "Lokal mapp för " + site.Name };
            // When a project folder is open, the folder dialog starts there.
            if (OpenFolderPath != null) dialog.InitialDirectory = OpenFolderPath;
            if (!ShowDialog(dialog)) return;

            // The chosen folder is stored on the site and saved through SettingsService before the
            // sync window opens.
            site.LocalFolder = dialog.FolderName;
            SettingsService.Save();
        }

        // ShowDialog blocks until the sync window closes. The window gets this view so that it can
        // call back into AfterSync, IsOpenAndDirty and ReloadIfOpen.
        new SyncWindow(this, _remote) { Owner = Window.GetWindow(this) }.ShowDialog();
    }

    /// <summary>Anropas av synk-fönstret när något på den här webbplatsen har ladts upp eller hämtats.</summary>
    public void AfterSync(bool uploaded, bool downloaded)
    {
        // Fetched assets are forgotten before anything reloads, so the preview does not show old
        // copies. An upload reloads the server tree from the site root. A download refreshes the
        // local tree only if a folder is open. The preview updates in every case, and its task is
        // discarded (fire-and-forget).
        ForgetFetchedAssets();
        if (uploaded && _remote != null) _ = ReloadFolderAsync(_remote.Site.Root);
        if (downloaded && OpenFolderPath != null) RefreshTree();
        _ = UpdatePreviewAsync();
    }

    #endregion

    /// <summary>Är filen öppen i redigeraren med osparade ändringar? Synken ska då inte skriva över den.</summary>
    public bool IsOpenAndDirty(string path)
        => Documents.Any(d => d.IsDirty && !d.IsRemote && d.FilePath != null
                              && string.Equals(d.FilePath, path, StringComparison.OrdinalIgnoreCase));

    /// <summary>Är filen öppen i redigeraren utan osparade ändringar → ladda om den från disk.</summary>
    public void ReloadIfOpen(string path)
    {
        // Only clean, local documents match, and paths are compared case-insensitively. A document
        // with unsaved edits is left untouched, so a sync never replaces typing that has not been
        // saved.
        var doc = Documents.FirstOrDefault(d => !d.IsDirty && !d.IsRemote && d.FilePath != null
                                                && string.Equals(d.FilePath, path, StringComparison.OrdinalIgnoreCase));
        // If the sync deleted the file, the open document keeps its current text.
        if (doc == null || !File.Exists(path)) return;

        // The encoding is updated along with the text. The whole range is replaced so the same
        // document object stays open. MarkSaved clears the dirty flag because the text now equals
        // the file on disk.
        var (text, encoding) = TextFiles.ReadText(path);
        doc.Encoding = encoding;
        doc.Document.Replace(0, doc.Document.TextLength, text);
        doc.MarkSaved();
    }

    /// <summary>Kopplingen för en webbplats – återanvänd den om vi redan är uppkopplade mot den.</summary>
    private async Task<IRemoteClient?> EnsureClientAsync(string siteId)
    {
        // Reuses the current connection when it already points at this site. Otherwise it looks
        // the site up and connects, and returns null if the site is gone.
        if (_remote?.Site.Id == siteId) return _remote;
        var site = FindSite(siteId);
        if (site == null) return null;
        await ConnectAsync(site);
        // Rechecked after connecting, because ConnectAsync may leave _remote unset or pointing
        // elsewhere. The result is null unless _remote now belongs to the requested site.
        return _remote?.Site.Id == siteId ? _remote : null;
    }

    #region Serverträdet (drag & släpp vänster → höger)

    /// <summary>
    /// OrderByDescending on a bool puts directories first, and names are then sorted
    /// case-insensitively. Example: entries b.html, Css (folder) and a.html become Css, a.html,
    /// b.html.
    /// </summary>
    private static IEnumerable<RemoteNode> ToNodes(IEnumerable<RemoteEntry> entries)
        => entries.OrderByDescending(e => e.IsDirectory).ThenBy(e => e.Name, StringComparer.OrdinalIgnoreCase)
                  .Select(e => new RemoteNode(e.FullPath, e.Name, e.IsDirectory, e.Size));

    private async Task LoadRemoteChildrenAsync(RemoteNode node)
    {
        // The call uses a local copy of the client. A failure is shown on the node itself instead
        // of in a dialog.
        var client = _remote;
        if (client == null) return;
        try
        {
            var entries = await client.ListAsync(node.FullPath);
            node.SetChildren(ToNodes(entries));
        }
        catch (Exception ex)
        {
            node.SetError("Kunde inte läsa mappen: " + ex.Message);
        }
    }

    /// <summary>Läser om en mapp på servern.</summary>
    private async Task ReloadFolderAsync(string folder)
    {
        if (_remote == null) return;
        // A folder already in the tree is invalidated and expanded instead of being listed here.
        // Only when the folder is missing is the whole top level rebuilt from the site root, and
        // errors then go to the status bar.
        var node = FindNode(_remoteRoots, folder);
        if (node != null)
        {
            node.Invalidate();
            if (!node.IsExpanded) node.IsExpanded = true;
            return;
        }
        // Mappen finns inte i trädet → läs om toppnivån.
        try
        {
            var entries = await _remote.ListAsync(_remote.Site.Root);
            _remoteRoots.Clear();
            foreach (var n in ToNodes(entries)) _remoteRoots.Add(n);
        }
        catch (Exception ex)
        {
            StatusMessage?.Invoke("Kunde inte uppdatera: " + ex.Message);
        }
    }

    /// <summary>
    /// Depth-first search that descends only into directories whose path plus "/" prefixes the
    /// target. This keeps /www/im from matching inside /www/img. Placeholders are skipped, and the
    /// comparison is ordinal and case-sensitive. Example: /www/css/a.css descends via /www, then
    /// /www/css, and then matches.
    /// </summary>
    private static RemoteNode? FindNode(IEnumerable<RemoteNode> nodes, string path)
    {
        foreach (var n in nodes)
        {
            if (n.IsPlaceholder) continue;
            if (n.FullPath == path) return n;
            if (n.IsDirectory && path.StartsWith(n.FullPath + "/", StringComparison.Ordinal))
            {
                var found = FindNode(n.Children, path);
                if (found != null) return found;
            }
        }
        return null;
    }

    /// <summary>
    /// A selected placeholder counts as no selection.
    /// </summary>
    private RemoteNode? SelectedRemote => RemoteTree.SelectedItem is RemoteNode n && !n.IsPlaceholder ? n : null;

    private string TargetRemoteFolder()
    {
        var n = SelectedRemote;
        // With no selection the result is the site root, or "/" without a connection. A folder
        // gives itself, and a file gives its parent according to RemoteClientFactory.Parent.
        if (n == null) return _remote?.Site.Root ?? "/";
        return n.IsDirectory ? n.FullPath : RemoteClientFactory.Parent(n.FullPath);
    }

    /// <summary>
    /// Only files are opened. A double-click on a folder is not marked handled, so the tree keeps
    /// its own behaviour for it.
    /// </summary>
    private async void RemoteTree_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        var n = SelectedRemote;
        if (n is { IsDirectory: false })
            await OpenRemoteFileAsync(n.FullPath);
    }

    private async void RemoteTree_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter opens files only, while Delete works on files and folders through the confirmation
        // in DeleteRemoteAsync. Handled stops the tree from also acting on the key.
        if (e.Key == Key.Enter && SelectedRemote is { IsDirectory: false } n)
        {
            e.Handled = true;
            await OpenRemoteFileAsync(n.FullPath);
        }
        else if (e.Key == Key.Delete && SelectedRemote != null)
        {
            e.Handled = true;
            await DeleteRemoteAsync();
        }
    }

    private async void RemoteOpen_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedRemote is { IsDirectory: false } n)
            await OpenRemoteFileAsync(n.FullPath);
    }

    /// <summary>Hämtar en fil från servern till datorn och öppnar den, kopplad till sin fjärrfil, och hämtar
    /// "stämpeln" för ändringskollen.</summary>
    private async Task OpenRemoteFileAsync(string remotePath)
    {
        if (_remote == null) return;
        var site = _remote.Site;

        // Redan öppen → visa den.
        var already = Documents.FirstOrDefault(d => d.Remote?.SiteId == site.Id && d.Remote.RemotePath == remotePath);
        if (already != null) { Activate(already, false); return; }

        // The download overwrites whatever cache copy CachePath gives for this site and path.
        var local = CachePath(site, remotePath);
        StatusMessage?.Invoke("Hämtar " + remotePath + "…");
        try { await _remote.DownloadAsync(remotePath, local); }
        catch (Exception ex)
        {
            // On failure nothing is opened and no stamp is stored.
            MessageBox.Show(Window.GetWindow(this), "Kunde inte hämta filen:\n\n" + ex.Message, "WebForge",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The RemoteFile link tells StartUpload and UploadDocumentAsync where a later save should
        // go.
        OpenFile(local, false, new RemoteFile(site.Id, site.Name, remotePath));
        StatusMessage?.Invoke("Öppnade " + remotePath + " från " + site.Name);

        // "Stämpeln" för den hämtade versionen – ändringskollen jämför med den vid uppladdning.
        var doc = Documents.FirstOrDefault(d => d.Remote?.SiteId == site.Id && d.Remote.RemotePath == remotePath);
        if (doc != null)
        {
            // If no entry comes back, RemoteStamp stays unset, and the next upload skips the
            // change prompt.
            var entry = await RemoteClientFactory.GetEntryAsync(_remote, remotePath);
            if (entry != null) doc.RemoteStamp = (entry.Size, entry.Modified);
        }
    }

    /// <summary>Laddar upp aktuell text; registreras i _uploads så att en spara-åtgärd kan vänta in den.</summary>
    private void StartUpload(EditorDocument doc)
    {
        // Both a remote link and a local path are required. The text is captured now so the upload
        // can later tell whether the user typed while it ran. The task replaces any entry under
        // the same document id.
        if (doc.Remote == null || doc.FilePath == null) return;
        var text = doc.Document.Text;          // det vi just sparat lokalt – det som ska upp
        _uploads[doc.Id] = UploadDocumentAsync(doc, text);
    }

    /// <summary>Laddar upp en öppnad fil till sin webbplats och markerar den som sparad om texten inte ändrats under tiden.
    /// Varnar om filen ändrats på servern sedan den hämtades, och sparar serverns version i historiken först om filen finns där.</summary>
    private async Task UploadDocumentAsync(EditorDocument doc, string uploadedText)
    {
        // StartUpload already checked that Remote is set.
        var remote = doc.Remote!;
        try
        {
            StatusMessage?.Invoke($"Laddar upp {doc.Title} till {remote.SiteName}…");
            // Throwing here sends a removed site into the catch below, which shows the warning
            // dialog.
            var client = await EnsureClientAsync(remote.SiteId)
                ?? throw new InvalidOperationException("Webbplatsen finns inte längre bland de sparade webbplatserna.");

            // Ändringskoll: finns filen där fortfarande och storlek/datum skiljer sig från när vi hämtade den?
            var before = await RemoteClientFactory.GetEntryAsync(client, remote.RemotePath);
            // A file missing on the server skips both the check and the backup, and the upload
            // then creates it.
            if (before != null)
            {
                // A prompt appears only when there is a stamp and the size or the time differs.
                // Example: stamp (1200, 10:00) against server (1250, 10:05) asks the user. With no
                // stamp there is never a prompt.
                if (doc.RemoteStamp is var stamp && stamp != null
                    && (stamp.Value.Size != before.Size || stamp.Value.Modified != before.Modified))
                {
                    var answer = MessageBox.Show(Window.GetWindow(this),
                        $"Filen {remote.RemotePath} har ändrats på servern sedan du öppnade den – kanske av någon annan eller " +
                        "ett annat program.\n\nVill du skriva över den med din version?\n\nServerns version sparas i historiken först, så inget går förlorat.",
                        "Filen har ändrats på servern", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                    if (answer != MessageBoxResult.Yes)
                    {
                        StatusMessage?.Invoke("Uppladdningen avbröts – öppna Historik för att jämföra versionerna.");
                        // When the user declines, the server version is still saved to history for
                        // comparison, and the method returns without uploading or calling
                        // MarkSaved. The finally block still runs.
                        await BackupServerVersionAsync(client, doc, remote);   // ofarligt, kan ju vara rätt version
                        return;
                    }
                }
                // The server copy is backed up before the overwrite, both when nothing changed and
                // when the user accepted overwriting.
                await BackupServerVersionAsync(client, doc, remote);
            }

            // Uploads the file on disk through the client directly, so CSS minification in
            // UploadFileAsync does not apply here.
            await client.UploadAsync(doc.FilePath, remote.RemotePath);
            var after = await RemoteClientFactory.GetEntryAsync(client, remote.RemotePath);
            // The new stamp makes the next save's check compare against what was just uploaded.
            if (after != null) doc.RemoteStamp = (after.Size, after.Modified);

            // Example: the user saved "abc" and typed "abcd" during the upload. The texts then
            // differ, so the document stays dirty.
            if (doc.Document.Text == uploadedText) doc.MarkSaved();   // skrev man medan uppladdningen gick behålls markeringen
            StatusMessage?.Invoke("Uppladdad till " + remote.SiteName + ": " + remote.RemotePath);

            // The preview refreshes only for the active document, and only when it is HTML, PHP or
            // CSS.
            if (doc == _active && doc.Language is LanguageKind.Html or LanguageKind.Php or LanguageKind.Css)
                await UpdatePreviewAsync();
        }
        catch (Exception ex)
        {
            StatusMessage?.Invoke("Uppladdningen misslyckades");
            MessageBox.Show(Window.GetWindow(this),
                $"Filen sparades på datorn men kunde inte laddas upp till {remote.SiteName}:\n\n{ex.Message}\n\nSpara igen (Ctrl+S) för att försöka på nytt.",
                "WebForge", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            // The entry is removed on success, on decline and on failure, so WaitForUploadAsync
            // never waits on a finished upload. Listeners are notified afterwards.
            _uploads.Remove(doc.Id);
            StateChanged?.Invoke();
        }
    }

    /// <summary>Skriver serversidans (gamla) version i filens historik (irrelevant om detta misslyckas).</summary>
    private static async Task BackupServerVersionAsync(IRemoteClient client, EditorDocument doc, RemoteFile remote)
    {
        // Every exception is swallowed, so a failed backup never blocks or interrupts the upload.
        // The temp file is deleted in the inner finally, even when reading fails.
        try
        {
            // Each backup gets a unique temp name under the WebForge temp folder. It keeps the
            // remote file's extension.
            var temp = Path.Combine(Path.GetTempPath(), "WebForge", Guid.NewGuid().ToString("N") + Path.GetExtension(remote.RemotePath));
            try
            {
                await client.DownloadAsync(remote.RemotePath, temp);
                var text = TextFiles.ReadText(temp).Text;
                // The history key comes from the site id and the remote path, and the entry
                // carries the label server-fore-uppladdning.
                HistoryService.Record(HistoryService.KeyForRemote(remote.SiteId, remote.RemotePath), doc.Title, text, "server-fore-uppladdning");
            }
            finally { File.Delete(temp); }
        }
        catch { }
    }

    /// <summary>Väntar på en ev. pågående uppladdning av filen (ctrl+s ska vänta in den).</summary>
    private async Task WaitForUploadAsync(EditorDocument doc)
    {
        // Returns at once when no upload is pending for this document. Errors are ignored because
        // the upload reports its own failures.
        if (_uploads.TryGetValue(doc.Id, out var task))
            try { await task; } catch { /* felet är redan visat */ }
    }

    #endregion

    #region Filhantering på servern

    /// <summary>
    /// The new file is written from a template into the cache, uploaded, and only then opened and
    /// linked. Any failure shows a dialog and opens nothing.
    /// </summary>
    private async void RemoteNewFile_Click(object sender, RoutedEventArgs e)
    {
        if (_remote == null) return;
        var folder = TargetRemoteFolder();
        // The name is trimmed, and its extension picks the template. The template is written as
        // UTF-8 without a BOM, with normalized newlines.
        var name = InputDialog.Ask(Window.GetWindow(this), "Ny fil på servern", "Filnamn (skapas i " + folder + "):", "index.html");
        if (string.IsNullOrWhiteSpace(name)) return;
        name = name.Trim();
        var remotePath = RemoteClientFactory.Combine(folder, name);
        var local = CachePath(_remote.Site, remotePath);
        try
        {
            // The cache subfolder for a new server path may not exist yet.
            Directory.CreateDirectory(Path.GetDirectoryName(local)!);
            File.WriteAllText(local, NormalizeNewlines(Templates.ForExtension(Path.GetExtension(name))), new UTF8Encoding(false));
            await _remote.UploadAsync(local, remotePath);
        }
        catch (Exception ex)
        {
            MessageBox.Show(Window.GetWindow(this), "Kunde inte skapa filen:\n\n" + ex.Message, "WebForge", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // The folder is reloaded before opening, so the new file shows in the tree.
        await ReloadFolderAsync(folder);
        OpenFile(local, false, new RemoteFile(_remote.Site.Id, _remote.Site.Name, remotePath));
    }

    private async void RemoteNewFolder_Click(object sender, RoutedEventArgs e)
    {
        if (_remote == null) return;
        var folder = TargetRemoteFolder();
        // A blank name cancels. Otherwise the name is trimmed and combined with the target folder.
        var name = InputDialog.Ask(Window.GetWindow(this), "Ny mapp på servern", "Mappnamn (skapas i " + folder + "):", "bilder");
        if (string.IsNullOrWhiteSpace(name)) return;
        try
        {
            await _remote.CreateDirectoryAsync(RemoteClientFactory.Combine(folder, name.Trim()));
            await ReloadFolderAsync(folder);
        }
        catch (Exception ex)
        {
            MessageBox.Show(Window.GetWindow(this), "Kunde inte skapa mappen:\n\n" + ex.Message, "WebForge", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async void RemoteUpload_Click(object sender, RoutedEventArgs e)
    {
        if (_remote == null) return;
        // Several files can be chosen. The target folder is read after the dialog closes, from the
        // current selection.
        var dialog = new OpenFileDialog { Multiselect = true, Title = "Välj filer att ladda upp", Filter = "Alla filer (*.*)|*.*" };
        if (!ShowDialog(dialog)) return;
        var folder = TargetRemoteFolder();
        await UploadFilesAsync(dialog.FileNames, folder);
    }

    /// <summary>Laddar upp filer till angiven mapp på servern; mappar hoppas över.</summary>
    private async Task UploadFilesAsync(IReadOnlyList<string> files, string folder)
    {
        // Folders are skipped silently, and done counts only uploaded files. The first failure
        // stops the rest. Example: with [folder, a, b] where b fails, the status shows 1/3, then
        // 2/3, and the dialog says "after 1". The folder is reloaded in both cases.
        if (_remote == null || files.Count == 0) return;
        int done = 0;
        try
        {
            foreach (var file in files)
            {
                if (Directory.Exists(file)) continue;
                StatusMessage?.Invoke($"Laddar upp {Path.GetFileName(file)} ({done + 1}/{files.Count})…");
                await UploadFileAsync(_remote, file, RemoteClientFactory.Combine(folder, Path.GetFileName(file)));
                done++;
            }
            StatusMessage?.Invoke($"Laddade upp {done} fil(er) till {folder}");
        }
        catch (Exception ex)
        {
            MessageBox.Show(Window.GetWindow(this), $"Uppladdningen avbröts efter {done} fil(er):\n\n{ex.Message}",
                "WebForge", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        await ReloadFolderAsync(folder);
    }

    /// <summary>Laddar upp en fil – en ej minifierad .css genom en minifierad kopia i temp i stället för originalet (se CssMinifier).</summary>
    public static async Task<long> UploadFileAsync(IRemoteClient client, string localPath, string remotePath)
    {
        // Minifies only when the site's MinifyCss is set and the path ends in .css but not
        // .min.css. Example: style.css is minified, while style.min.css is uploaded unchanged.
        if (client.Site.MinifyCss && localPath.EndsWith(".css", StringComparison.OrdinalIgnoreCase)
            && !localPath.EndsWith(".min.css", StringComparison.OrdinalIgnoreCase))
        {
            var (text, _) = TextFiles.ReadText(localPath);
            var temp = Path.Combine(Path.GetTempPath(), "WebForge", Guid.NewGuid().ToString("N") + ".css");
            // Creates the temp folder before the minified copy is written there.
            Directory.CreateDirectory(Path.GetDirectoryName(temp)!);
            File.WriteAllText(temp, CssMinifier.Minify(text), new UTF8Encoding(false));
            // Returns the byte length of what was actually sent. For CSS this is the minified temp
            // file, measured before finally deletes it.
            try { await client.UploadAsync(temp, remotePath); return new FileInfo(temp).Length; }
            finally { File.Delete(temp); }
        }
        await client.UploadAsync(localPath, remotePath);
        return new FileInfo(localPath).Length;
    }

    private async void RemoteDownload_Click(object sender, RoutedEventArgs e)
    {
        // Only files can be downloaded. The copy goes to a path the user picks and is neither
        // opened nor linked.
        if (_remote == null || SelectedRemote is not { IsDirectory: false } n) return;
        var dialog = new SaveFileDialog { FileName = n.Name, Title = "Spara kopia på datorn", Filter = "Alla filer (*.*)|*.*" };
        if (!ShowDialog(dialog)) return;
        try
        {
            await _remote.DownloadAsync(n.FullPath, dialog.FileName);
            StatusMessage?.Invoke("Sparade " + n.Name + " på datorn");
        }
        catch (Exception ex)
        {
            MessageBox.Show(Window.GetWindow(this), "Kunde inte hämta filen:\n\n" + ex.Message, "WebForge", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async void RemoteRename_Click(object sender, RoutedEventArgs e)
    {
        if (_remote == null || SelectedRemote is not { } n) return;
        var name = InputDialog.Ask(Window.GetWindow(this), "Byt namn", "Nytt namn:", n.Name);
        // A blank or unchanged name does nothing. The rename stays within the same parent, and
        // that parent is reloaded afterwards.
        if (string.IsNullOrWhiteSpace(name) || name.Trim() == n.Name) return;
        var parent = RemoteClientFactory.Parent(n.FullPath);
        try
        {
            await _remote.RenameAsync(n.FullPath, RemoteClientFactory.Combine(parent, name.Trim()));
            await ReloadFolderAsync(parent);
        }
        catch (Exception ex)
        {
            MessageBox.Show(Window.GetWindow(this), "Kunde inte byta namn:\n\n" + ex.Message, "WebForge", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async void RemoteDelete_Click(object sender, RoutedEventArgs e) => await DeleteRemoteAsync();

    private async Task DeleteRemoteAsync()
    {
        if (_remote == null || SelectedRemote is not { } n) return;
        // For a folder, the prompt warns that its whole content goes too. Nothing is deleted
        // unless the answer is Yes.
        var what = n.IsDirectory ? $"mappen \"{n.Name}\" och allt innehåll" : $"filen \"{n.Name}\"";
        if (MessageBox.Show(Window.GetWindow(this), $"Ta bort {what} från servern?\n\nDet går inte att ångra.",
                "WebForge", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        try
        {
            // Folders and files use different client calls. Afterwards the parent folder is
            // reloaded.
            if (n.IsDirectory) await _remote.DeleteDirectoryAsync(n.FullPath);
            else await _remote.DeleteFileAsync(n.FullPath);
            await ReloadFolderAsync(RemoteClientFactory.Parent(n.FullPath));
            StatusMessage?.Invoke($"Tog bort {n.Name}");
        }
        catch (Exception ex)
        {
            MessageBox.Show(Window.GetWindow(this), "Kunde inte ta bort:\n\n" + ex.Message, "WebForge", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void RemoteBrowse_Click(object sender, RoutedEventArgs e)
    {
        if (_remote == null) return;
        // Uses the selected node's path, or the site root. UrlFor returns null when no site
        // address is set, and the status bar then explains where to set it.
        var target = SelectedRemote?.FullPath ?? _remote.Site.Root;
        var url = _remote.Site.UrlFor(target);
        if (url == null)
        {
            StatusMessage?.Invoke("Ange webbplatsens adress (t.ex. https://webbplats.example) under Redigera webbplats.");
            return;
        }
        Shell.Open(url);
    }

    private async void RemoteRefresh_Click(object sender, RoutedEventArgs e)
    {
        if (_remote == null) return;
        var n = SelectedRemote;
        // A selected folder is reloaded. A selected file or no selection reloads the site root,
        // not the file's parent.
        await ReloadFolderAsync(n is { IsDirectory: true } ? n.FullPath : _remote.Site.Root);
    }

    #endregion

    #region Drag & släpp (filer in från Explorer)

    private void RemoteTree_DragOver(object sender, DragEventArgs e)
    {
        // Copy is allowed only with a connection and file-drop data. Handled keeps the tree's
        // default handling from overriding the effect.
        e.Effects = _remote != null && e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private async void RemoteTree_Drop(object sender, DragEventArgs e)
    {
        if (_remote == null || e.Data.GetData(DataFormats.FileDrop) is not string[] files) return;
        e.Handled = true;
        // The target comes from the tree item under the drop point, not from the selection. A
        // folder is used as is, and a file gives its parent. Empty space or a placeholder gives
        // the site root.
        var item = FindAncestor<TreeViewItem>(e.OriginalSource as DependencyObject);
        string folder;
        if (item?.DataContext is RemoteNode n && !n.IsPlaceholder)
            folder = n.IsDirectory ? n.FullPath : RemoteClientFactory.Parent(n.FullPath);
        else
            folder = _remote.Site.Root;
        await UploadFilesAsync(files, folder);
    }

    #endregion

    #region Verktyg (kontroll, bildvård, favicon, sitemap, git)

    private void Tools_Click(object sender, RoutedEventArgs e)
    {
        // The menu is built fresh on each click and opens below the tools button.
        var menu = new ContextMenu { PlacementTarget = ToolsButton, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        menu.Items.Add(MakeMenuItem("Webbplatskontroll – länkar, bilder, SEO, tillgänglighet", ShowSiteCheck));
        menu.Items.Add(MakeMenuItem("Optimera bilder…", () => ShowImageOptimizer()));
        menu.Items.Add(MakeMenuItem("Skapa favicon (webbplatsikon)…", CreateFavicon));
        menu.Items.Add(MakeMenuItem("Skapa sitemap.xml och robots.txt…", CreateSitemap));
        menu.Items.Add(MakeMenuItem("Git – versionshantering…", ShowGit));
        menu.IsOpen = true;
    }

    /// <summary>Öppna mappen vid behov; null om ingen mapp finns/valdes.</summary>
    private string? RequireProjectFolder()
    {
        // Returns the open folder directly. Otherwise it offers to pick one, and returns null if
        // the user declines or the pick fails.
        if (OpenFolderPath != null) return OpenFolderPath;
        if (MessageBox.Show(Window.GetWindow(this),
                "Verktyget arbetar med en hel webbplats i en mapp på datorn. Vill du öppna mappen nu?\n\n" +
                "Ligger webbplatsen bara på servern: anslut och använd Synka för att hämta den till en mapp först.",
                "WebForge", MessageBoxButton.YesNo, MessageBoxImage.Information) != MessageBoxResult.Yes)
            return null;
        return PickFolder() ? OpenFolderPath : null;
    }

    public void ShowGit()
    {
        var folder = RequireProjectFolder();
        if (folder == null) return;
        // The Git window is modal, so the tree refresh runs only after it closes.
        new GitWindow(this, folder) { Owner = Window.GetWindow(this) }.ShowDialog();
        RefreshTree();   // ev. checkade ut andra filer som ska synas
    }

    #endregion

    #region Verktyg som öppnas utifrån (t.ex. från versionshanteringen)

    /// <summary>Finns det osparade ändringar i någon öppen fil?</summary>
    public bool HasUnsavedChanges => Documents.Any(d => d.IsDirty);

    /// <summary>Läs om alla öppna (ej fjärr-)filer från disk – t.ex. efter att versionshanteringen återställt filer under dem.</summary>
    public void ReloadAllFromDisk()
    {
        // Copies the list before iterating. ReloadIfOpen skips documents with unsaved edits, so
        // only clean local files are reread.
        foreach (var doc in Documents.Where(d => !d.IsRemote && d.FilePath != null).ToList())
            ReloadIfOpen(doc.FilePath!);
        RefreshTree();
        _ = UpdatePreviewAsync();
    }

    public void ShowSiteCheck()
    {
        var folder = RequireProjectFolder();
        if (folder == null) return;
        // The site check opens without blocking, so nothing is refreshed afterwards here.
        new SiteCheckWindow(this, folder) { Owner = Window.GetWindow(this) }.Show();
    }

    /// <summary>Öppnar Optimera bilder – hela verktyget (onlyFile null, alla bilderna i projektet) eller
    /// för en enda bild.</summary>
    public void ShowImageOptimizer(string? onlyFile = null)
    {
        var folder = RequireProjectFolder();
        if (folder == null) return;
        // With onlyFile null the window covers every image in the project folder. Because it is
        // modal, the tree refresh, forgotten assets and preview update run only after it closes.
        new ImageOptimizeWindow(folder, onlyFile) { Owner = Window.GetWindow(this) }.ShowDialog();
        RefreshTree();
        ForgetFetchedAssets();   // ev. ersatta bilder ska inte serveras från arbetsytan
        _ = UpdatePreviewAsync();
    }

    #endregion
}
