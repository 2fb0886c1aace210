/*
 * A tool window that searches every file under the editor's open folder and can replace all hits.
 * Enter or the search button runs SearchAsync, which checks the pattern, cancels any earlier
 * search through the shared token source and runs ProjectSearch.Run on a worker thread against a
 * snapshot of the editor's open texts. The result list mixes file rows and hit rows, and choosing
 * a row opens the editor at that spot. Replace All acts on the results and options of the last
 * finished search, then searches again to refresh the list.
 */
using System.Windows;
using System.Windows.Input;
using WebForge.Services;

namespace WebForge.Views;

public partial class SearchWindow : Window
{
    readonly EditorView _editor;
    /// <summary>
    /// Belongs to the newest search; cancelling it makes an older search drop its results when it
    /// returns.
    /// </summary>
    CancellationTokenSource? _cts;
    /// <summary>
    /// Set together with _lastOptions only after a search finishes uncancelled, so Replace All uses
    /// those options, not whatever is now typed in the boxes.
    /// </summary>
    List<SearchFileResult> _results = new();
    SearchOptions? _lastOptions;

    public SearchWindow(EditorView editor, string initialQuery)
    {
        InitializeComponent();
        _editor = editor;

        SearchBox.Text = initialQuery;
        HintText.Text = "Skriv vad du söker efter och tryck Enter.\nDubbelklicka på en träff för att gå till den i koden.";
        UpdateScopeText();

        Loaded += (_, _) =>
        {
            SearchBox.Focus();
            SearchBox.SelectAll();
        };
    }

    /// <summary>
    /// Reuses the open window for a new query; an empty query keeps the earlier text.
    /// </summary>
    public void Prepare(string query)
    {
        if (!string.IsNullOrEmpty(query)) SearchBox.Text = query;
        UpdateScopeText();
        SearchBox.Focus();
        SearchBox.SelectAll();
    }

    void UpdateScopeText()
    {
        StatusText.Text = _editor.OpenFolderPath is { } folder
            ? $"Söker i {folder}"
            : "Ingen mapp öppen – öppna en projektmapp på datorn för att söka i den.";
    }

    /// <summary>
    /// Preview handling sees keys before the text boxes do; Enter starts a search only while focus
    /// is in the query or filter box, so Enter in the result list reaches ResultList_KeyDown
    /// instead.
    /// </summary>
    void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Close();
            e.Handled = true;
        }
        else if (e.Key == Key.Enter && (SearchBox.IsKeyboardFocusWithin || FilterBox.IsKeyboardFocusWithin))
        {
            // The task is not awaited; failures inside the search end up in the status text.
            _ = SearchAsync();
            e.Handled = true;
        }
    }

    async void Search_Click(object sender, RoutedEventArgs e) => await SearchAsync();

    SearchOptions CurrentOptions() => new()
    {
        Query = SearchBox.Text,
        MatchCase = MatchCaseBox.IsChecked == true,
        WholeWord = WholeWordBox.IsChecked == true,
        UseRegex = RegexBox.IsChecked == true,
        FileFilter = FilterBox.Text,
    };

    async Task SearchAsync()
    {
        string? root = _editor.OpenFolderPath;
        if (root is null)
        {
            UpdateScopeText();
            HintText.Text = "Öppna en projektmapp (Mapp i verktygsfältet) för att söka i alla filer.";
            return;
        }

        var options = CurrentOptions();
        if (options.Query.Length == 0) return;

        // Built here only to check the pattern, so an invalid regex is reported before the running
        // search is cancelled and the shown results are cleared.
        try { _ = ProjectSearch.BuildRegex(options); }
        catch (ArgumentException ex)
        {
            StatusText.Text = "Ogiltigt reguljärt uttryck: " + ex.Message;
            return;
        }

        _cts?.Cancel();
        // The local copy is what this search checks later, so a newer search replacing _cts does
        // not affect it.
        var cts = _cts = new CancellationTokenSource();
        // Taken on the UI thread so the worker searches unsaved editor text for open files without
        // touching the editor.
        var openTexts = _editor.SnapshotOpenTexts();

        StatusText.Text = "Söker…";
        HintText.Text = "";
        ResultList.ItemsSource = null;
        ReplaceButton.IsEnabled = false;

        try
        {
            bool truncated = false;
            var list = await Task.Run(
                () => ProjectSearch.Run(root, options, openTexts, cts.Token, out truncated), cts.Token);

            // A newer search or closing the window cancels this token; its results are then
            // discarded rather than overwriting newer ones.
            if (cts.IsCancellationRequested) return;

            _results = list;
            _lastOptions = options;

            // Rader blandar filer och träffar.
            var rows = new List<object>();
            // Each file row is followed by its hits, so two files with 3 and 1 hits give 6 rows.
            foreach (var fileResult in list)
            {
                rows.Add(fileResult);
                rows.AddRange(fileResult.Hits);
            }
            ResultList.ItemsSource = rows;

            int total = list.Sum(r => r.Hits.Count);
            // For example 1 hit in 1 file reads "1 träff i 1 fil" and 5 hits in 2 files "5 träffar
            // i 2 filer"; a truncated search adds the MaxHits note.
            StatusText.Text = total == 0
                ? "Inga träffar i " + root
                : $"{total} träff{(total == 1 ? "" : "ar")} i {list.Count} fil{(list.Count == 1 ? "" : "er")}" +
                  (truncated ? $" (visar de första {ProjectSearch.MaxHits})" : "");
            HintText.Text = total == 0 ? "Inga träffar." : "";
            ReplaceButton.IsEnabled = total > 0;
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            StatusText.Text = "Sökningen misslyckades: " + ex.Message;
        }
    }

    void ResultList_MouseDoubleClick(object sender, MouseButtonEventArgs e) => GoToSelected();

    void ResultList_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        GoToSelected();
        e.Handled = true;
    }

    void GoToSelected()
    {
        if (ResultList.SelectedItem is SearchHit hit)
        {
            _editor.OpenAt(hit.Path, hit.Offset, hit.Length);
        }
        else if (ResultList.SelectedItem is SearchFileResult file && file.Hits.Count > 0)
        {
            // A file row jumps to its first hit.
            _editor.OpenAt(file.Path, file.Hits[0].Offset, file.Hits[0].Length);
        }
    }

    async void ReplaceAll_Click(object sender, RoutedEventArgs e)
    {
        if (_lastOptions is null || _results.Count == 0) return;
        var options = _lastOptions;
        string replacement = ProjectSearch.ReplacementFor(options, ReplaceBox.Text);
        int hits = _results.Sum(r => r.Hits.Count);
        int files = _results.Count;

        var confirm = MessageBox.Show(this,
            $"Ersätta {hits} förekomst(er) av \"{options.Query}\" med \"{ReplaceBox.Text}\" i {files} fil(er)?\n\n" +
            "En kopia av varje fil sparas i historiken först. Öppna filer ändras i editorn och sparas när du sparar dem.",
            "Ersätt alla", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (confirm != MessageBoxResult.Yes) return;

        // Rebuilt from the options that already passed the check in SearchAsync.
        var regex = ProjectSearch.BuildRegex(options);
        int changedFiles = 0, openFiles = 0;
        var errors = new List<string>();
        foreach (var fileResult in _results)
        {
            try
            {
                // An open document is changed in the editor buffer only and counted, not written
                // to disk; a false result means the file is not open and is changed on disk below.
                if (_editor.TryReplaceInOpenDocument(fileResult.Path, text => regex.Replace(text, replacement)))
                {
                    openFiles++;
                    changedFiles++;
                    continue;
                }

                var (text, encoding) = TextFiles.ReadText(fileResult.Path);
                string next = regex.Replace(text, replacement);
                // Text the pattern leaves unchanged gets no history entry, no write and no count.
                if (next == text) continue;

                // The original text is recorded before the write, so a copy exists even if the
                // write fails.
                HistoryService.Record(HistoryService.KeyForFile(fileResult.Path),
                    Path.GetFileName(fileResult.Path), text, "fore-ersattning");
                File.WriteAllText(fileResult.Path, next, encoding);
                changedFiles++;
            }
            catch (Exception ex)
            {
                // Errors are collected per file so one failure does not stop the rest; only the
                // first 10 are shown.
                errors.Add(fileResult.RelativePath + ": " + ex.Message);
            }
        }

        StatusText.Text = $"Ersatte i {changedFiles} fil(er)" +
                          (openFiles > 0 ? $" – {openFiles} öppen/öppna i editorn, spara dem för att behålla ändringen" : "");
        if (errors.Count > 0)
        {
            MessageBox.Show(this, "Några filer kunde inte ändras:\n\n" + string.Join("\n", errors.Take(10)),
                "Ersätt alla", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        // Runs a fresh search from the current box values to show what is left.
        await SearchAsync();
    }

    void Window_SourceInitialized(object? sender, EventArgs e) => NativeMethods.ApplyTitleBar(this);

    protected override void OnClosed(EventArgs e)
    {
        // Stops a running search so it does not fill a closed window.
        _cts?.Cancel();
        base.OnClosed(e);
    }
}
