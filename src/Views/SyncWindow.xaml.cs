/*
 * Compares the site's local folder with the remote listing and lets the user upload or download
 * only the checked differences. CompareAsync lists the remote root, loads the sync manifest, runs
 * SyncService.Compare on a worker thread, saves the manifest and binds the resulting upload and
 * download items to the two lists. The transfer handlers move checked items one at a time, record
 * each success in the shared manifest, save it once at the end, notify the editor and then rerun
 * the comparison. The _busy flag, set through SetBusy, disables the buttons and makes CompareAsync
 * return early while work runs.
 */
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using WebForge.Services;
using WebForge.Services.Remote;

namespace WebForge.Views;

/// <summary>Jämför den lokala mappen med webbplatsens filer och låter dig ladda upp eller hämta ner bara det som har ändrats.</summary>
public partial class SyncWindow : Window
{
    private readonly EditorView _editor;
    private readonly IRemoteClient _client;
    private readonly SiteProfile _site;
    /// <summary>
    /// Reloaded from disk by each comparison; uploads and downloads mark their files in it and it
    /// is written back through SyncService.SaveManifest.
    /// </summary>
    private Dictionary<string, SyncRecord> _manifest = new();
    /// <summary>
    /// Both lists hold the latest comparison's results and are replaced with empty lists when a new
    /// comparison starts.
    /// </summary>
    private List<SyncItem> _uploads = [];
    private List<SyncItem> _downloads = [];
    /// <summary>
    /// A new source is made per comparison; closing the window cancels it.
    /// </summary>
    private CancellationTokenSource? _cts;
    private bool _busy;

    /// <summary>
    /// The site profile comes from the client, so the window always compares against the site that
    /// client is connected to.
    /// </summary>
    public SyncWindow(EditorView editor, IRemoteClient client)
    {
        InitializeComponent();
        _editor = editor;
        _client = client;
        _site = client.Site;
        SiteText.Text = _site.Name + "  ·  " + _site.Host + _site.Root;
        LocalText.Text = _site.LocalFolder;
        // The first comparison starts as soon as the window has loaded.
        Loaded += async (_, _) => await CompareAsync();
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        CompareButton.IsEnabled = !busy;
        UpdateButtons();
    }

    /// <summary>
    /// Counts the checked items in each list. A button is enabled only when not busy and at least
    /// one item is checked; for example, 3 checked uploads show the count 3 on the upload button.
    /// </summary>
    private void UpdateButtons()
    {
        int up = _uploads.Count(i => i.IsChecked);
        int down = _downloads.Count(i => i.IsChecked);
        UploadButton.IsEnabled = !_busy && up > 0;
        DownloadButton.IsEnabled = !_busy && down > 0;
        UploadButtonText.Text = up > 0 ? $"Ladda upp {up} markerade" : "Ladda upp markerade";
        DownloadButtonText.Text = down > 0 ? $"Hämta {down} markerade" : "Hämta markerade";
    }

    // ------------------------------------------------- Compare ---
    private async void Compare_Click(object sender, RoutedEventArgs e) => await CompareAsync();

    private async Task CompareAsync()
    {
        // Guards against a second comparison while a comparison or transfer is running.
        if (_busy)
            return;
        // Returns before entering the busy state, so the lists keep whatever they showed before.
        if (!Directory.Exists(_site.LocalFolder))
        {
            StatusText.Text = "Den lokala mappen finns inte. Välj en mapp med Byt mapp.";
            return;
        }
        SetBusy(true);
        _cts = new CancellationTokenSource();
        // Cleared before the remote listing so stale items cannot be checked and transferred while
        // the new comparison runs, nor after it fails.
        UploadList.ItemsSource = null;
        DownloadList.ItemsSource = null;
        _uploads = [];
        _downloads = [];
        try
        {
            // Created on the UI thread, so progress reports from the listing update StatusText
            // there.
            var progress = new Progress<string>(text => StatusText.Text = text);
            var remote = await SyncService.ListRemoteAsync(_client, _site.Root, progress, _cts.Token);

            StatusText.Text = "Jämför med filerna på datorn…";
            _manifest = SyncService.LoadManifest(_site);
            string localRoot = _site.LocalFolder;
            // Compare runs on a thread-pool thread to keep the window responsive while local files
            // are examined.
            var comparison = await Task.Run(() => SyncService.Compare(_site, localRoot, remote, _manifest));
            // Saved right after the comparison, so the manifest state left by Compare is kept even
            // if nothing is transferred.
            SyncService.SaveManifest(_site, _manifest);

            _uploads = comparison.Uploads;
            _downloads = comparison.Downloads;
            // Checking or unchecking any item refreshes the button counts.
            foreach (var item in _uploads.Concat(_downloads))
                item.PropertyChanged += Item_PropertyChanged;

            UploadList.ItemsSource = _uploads;
            DownloadList.ItemsSource = _downloads;
            UploadEmpty.Visibility = _uploads.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            DownloadEmpty.Visibility = _downloads.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            StatusText.Text = _uploads.Count == 0 && _downloads.Count == 0
                ? $"Allt är synkat – {comparison.Unchanged} filer är lika på datorn och webbplatsen."
                : $"{comparison.Unchanged} filer är lika. {_uploads.Count} att ladda upp, {_downloads.Count} att hämta. " +
                  "Inget tas bort automatiskt.";
        }
        catch (OperationCanceledException)
        {
            // Reached when closing the window cancels the remote listing.
            StatusText.Text = "Avbrutet.";
        }
        catch (Exception ex)
        {
            StatusText.Text = "Jämförelsen misslyckades: " + ex.Message;
        }
        finally
        {
            // Runs on success, cancellation and failure alike, so the buttons are always
            // re-enabled.
            SetBusy(false);
        }
    }

    private void Item_PropertyChanged(object? sender, PropertyChangedEventArgs e) => UpdateButtons();

    // -------------------------------------------- Select all ---
    private void SelectAll_Click(object sender, RoutedEventArgs e)
    {
        // A sender tagged "up" selects the upload list; any other sender selects the download
        // list.
        var list = (sender as FrameworkElement)?.Tag as string == "up" ? _uploads : _downloads;
        // Toggles: if any item is unchecked all become checked, otherwise all become unchecked. On
        // an empty list nothing changes.
        bool wanted = list.Any(i => !i.IsChecked);
        foreach (var item in list)
            item.IsChecked = wanted;
    }

    // ------------------------------------------------ Upload ---
    private async void Upload_Click(object sender, RoutedEventArgs e)
    {
        var items = _uploads.Where(i => i.IsChecked).ToList();
        if (items.Count == 0)
            return;
        // Counts items whose status says they changed on both sides or differ undecidably; any
        // such item requires a Yes before the server copy is overwritten.
        int onBoth = items.Count(i => i.Status.StartsWith("Ändrad på båda") || i.Status.StartsWith("Skiljer sig"));
        if (onBoth > 0 && MessageBox.Show(this,
            $"{onBoth} av filerna har ändrats på webbplatsen också, eller så går det inte att avgöra vilken som är nyast.\n\n" +
            "Webbplatsens version skrivs över. Fortsätta?", "Ladda upp",
            MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        SetBusy(true);
        int done = 0;
        var errors = new List<string>();
        // Items go one at a time; a failure is collected and the loop continues with the next
        // file.
        foreach (var item in items)
        {
            StatusText.Text = $"Laddar upp {item.RelativePath} ({done + 1}/{items.Count})…";
            try
            {
                // Remember what was on the server, so the upload can be undone from History.
                if (item.RemoteSize > 0 && TextFiles.IsTextFile(item.LocalPath))
                {
                    try
                    {
                        string temp = Path.Combine(Path.GetTempPath(), "WebForge", Guid.NewGuid().ToString("N"));
                        try
                        {
                            await _client.DownloadAsync(item.RemotePath, temp);
                            HistoryService.Record(HistoryService.KeyForFile(item.LocalPath), Path.GetFileName(item.LocalPath),
                                TextFiles.ReadText(temp).Text, "server-fore-synk");
                        }
                        finally { File.Delete(temp); }
                    }
                    catch
                    { // Nothing to back up (a new file, or the server couldn't be read) – still upload.
                    }
                }
                // The uploaded size is stored in the manifest for this item.
                long size = await EditorView.UploadFileAsync(_client, item.LocalPath, item.RemotePath);
                SyncService.MarkUploaded(_manifest, item, size);
                done++;
            }
            catch (Exception ex)
            {
                errors.Add(item.RelativePath + ": " + ex.Message);
            }
        }
        // Saved once after the loop, so partial successes are kept too.
        SyncService.SaveManifest(_site, _manifest);
        _editor.AfterSync(uploaded: done > 0, downloaded: false);
        // Busy must be cleared first, otherwise the CompareAsync call below would return
        // immediately.
        SetBusy(false);
        ShowErrors(errors);
        await CompareAsync();
        // Prefixes the comparison's status; e.g. 3 uploaded and 1 failed gives the upload count 3
        // and the failure count 1, followed by the fresh comparison summary.
        StatusText.Text = $"Laddade upp {done} fil(er)." + (errors.Count > 0 ? $" {errors.Count} misslyckades." : "") + " " + StatusText.Text;
    }

    // ----------------------------------------------- Download ---
    private async void Download_Click(object sender, RoutedEventArgs e)
    {
        var items = _downloads.Where(i => i.IsChecked).ToList();
        if (items.Count == 0)
            return;
        // Confirmation is asked only when at least one local file already exists.
        int overwrites = items.Count(i => File.Exists(i.LocalPath));
        if (overwrites > 0 && MessageBox.Show(this,
            $"{overwrites} fil(er) på datorn skrivs över med webbplatsens version.\n\n" +
            "Textfiler sparas först i historiken så att du kan gå tillbaka. Fortsätta?", "Hämta",
            MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        SetBusy(true);
        int done = 0;
        var errors = new List<string>();
        foreach (var item in items)
        {
            StatusText.Text = $"Hämtar {item.RelativePath} ({done + 1}/{items.Count})…";
            try
            {
                // Files open with unsaved edits are skipped and reported, and are not counted as
                // done.
                if (_editor.IsOpenAndDirty(item.LocalPath))
                {
                    errors.Add(item.RelativePath + ": filen är öppen med osparade ändringar – spara eller stäng den först.");
                    continue;
                }
                // Existing local text files are stored in history before being overwritten.
                if (File.Exists(item.LocalPath) && TextFiles.IsTextFile(item.LocalPath))
                {
                    string text = TextFiles.ReadText(item.LocalPath).Text;
                    HistoryService.Record(HistoryService.KeyForFile(item.LocalPath), Path.GetFileName(item.LocalPath),
                        text, "fore-synk");
                }
                await _client.DownloadAsync(item.RemotePath, item.LocalPath);
                SyncService.MarkDownloaded(_manifest, item);
                // Open editors show the downloaded content.
                _editor.ReloadIfOpen(item.LocalPath);
                done++;
            }
            catch (Exception ex)
            {
                errors.Add(item.RelativePath + ": " + ex.Message);
            }
        }
        SyncService.SaveManifest(_site, _manifest);
        _editor.AfterSync(uploaded: false, downloaded: done > 0);
        SetBusy(false);
        ShowErrors(errors);
        await CompareAsync();
        StatusText.Text = $"Hämtade {done} fil(er)." + (errors.Count > 0 ? $" {errors.Count} hoppades över." : "") + " " + StatusText.Text;
    }

    /// <summary>
    /// Shows at most 15 errors; with 20 errors the first 15 are listed plus a line saying 5 more.
    /// </summary>
    private void ShowErrors(List<string> errors)
    {
        if (errors.Count == 0)
            return;
        MessageBox.Show(this, string.Join("\n", errors.Take(15)) + (errors.Count > 15 ? $"\n… och {errors.Count - 15} till" : ""),
            "Några filer hoppades över", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    // ------------------------------- Local folder / close ---
    private async void ChangeFolder_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = "Välj lokal mapp som motsvarar webbplatsen",
            InitialDirectory = _site.LocalFolder
        };
        if (dialog.ShowDialog(this) != true)
            return;
        // The new folder is stored on the profile, settings are saved and the comparison reruns
        // against it.
        _site.LocalFolder = dialog.FolderName;
        SettingsService.Save();
        LocalText.Text = _site.LocalFolder;
        await CompareAsync();
    }

    private void OpenLocal_Click(object sender, RoutedEventArgs e)
    {
        if (Directory.Exists(_site.LocalFolder))
            _editor.OpenFolder(_site.LocalFolder);
    }

    private void Window_SourceInitialized(object? sender, EventArgs e) => NativeMethods.ApplyTitleBar(this);

    protected override void OnClosing(CancelEventArgs e)
    {
        // Stops a remote listing in progress; transfers are not tied to this token.
        _cts?.Cancel();
        base.OnClosing(e);
    }
}
