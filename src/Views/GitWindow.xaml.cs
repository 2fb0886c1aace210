/*
 * Shows the Git state of a site folder and runs commit, push and pull through GitService, writing
 * each command's output to a log box. RefreshAsync decides between a setup panel, whose single
 * button runs a stored action, and the repository panel with branch, changed files and history.
 * Button actions run inside Busy, which locks the window, turns exceptions into log lines and ends
 * with a refresh. The editor is checked for unsaved edits before committing or pulling, and it
 * reloads from disk after a pull.
 */
using System.Windows;
using System.Windows.Input;
using WebForge.Services;

namespace WebForge.Views;

public partial class GitWindow : Window
{
    private readonly EditorView _editor;
    private readonly string _folder;
    /// <summary>
    /// Null before the first refresh and whenever no service could be created; the click handlers
    /// then return early.
    /// </summary>
    private GitService? _git;
    private string _root = "";
    /// <summary>
    /// Target of the setup panel's single button, replaced on each ShowNoRepo call.
    /// </summary>
    private Action? _noRepoAction;

    public GitWindow(EditorView editor, string folder)
    {
        InitializeComponent();
        _editor = editor;
        _folder = folder;
        Loaded += async (_, _) => await RefreshAsync();
    }

    private async Task RefreshAsync()
    {
        // The service is created again on every refresh, so the folder's state is checked afresh
        // each time.
        _git = GitService.Create(_folder);
        if (_git == null)
        {
            ShowNoRepo(
                "Git är inte installerat",
                "Git behövs för versionshantering. Installera Git för Windows och öppna det här fönstret igen.",
                "Ladda ner Git",
                () => Shell.Open("https://git-scm.com/download/win"));
            return;
        }

        if (!await _git.IsRepositoryAsync())
        {
            ShowNoRepo(
                "Mappen har ingen versionshantering ännu",
                "Skapa ett Git-repo i " + _folder + " för att kunna spara versioner av hela webbplatsen och gå tillbaka i tiden.",
                "Skapa Git-repo här",
                async () =>
                {
                    Log(await _git.RunAsync("init", "-b", "main"));
                    await RefreshAsync();
                });
            return;
        }

        NoRepoView.Visibility = Visibility.Collapsed;
        RepoView.Visibility = Visibility.Visible;
        PushButton.IsEnabled = PullButton.IsEnabled = true;

        var (branch, tracking, changes) = await _git.StatusAsync();
        // The top level can lie above the opened folder, so it is read from Git and later used to
        // resolve changed-file paths.
        _root = (await _git.RunAsync("rev-parse", "--show-toplevel")).Output.Trim();
        RepoText.Text = _root + "  ·  gren: " + branch + (tracking.Length > 0 ? "  ·  " + tracking : "");

        ChangesList.ItemsSource = changes;
        ChangesTitle.Text = changes.Count == 0
            ? "INGA ÄNDRINGAR – ALLT ÄR SPARAT"
            : $"ÄNDRINGAR ({changes.Count})";
        // An empty commit is not offered while there are no changes.
        CommitButton.IsEnabled = changes.Count > 0;

        HistoryList.ItemsSource = await _git.LogAsync(40);
    }

    private void ShowNoRepo(string title, string text, string button, Action action)
    {
        RepoView.Visibility = Visibility.Collapsed;
        NoRepoView.Visibility = Visibility.Visible;
        NoRepoTitle.Text = title;
        NoRepoText.Text = text;
        NoRepoButton.Content = button;
        _noRepoAction = action;
        PushButton.IsEnabled = PullButton.IsEnabled = false;
    }

    private void NoRepo_Click(object sender, RoutedEventArgs e) => _noRepoAction?.Invoke();
    private async void Refresh_Click(object sender, RoutedEventArgs e) => await RefreshAsync();

    private async void Commit_Click(object sender, RoutedEventArgs e)
    {
        if (_git == null) return;
        var message = CommitMessageBox.Text.Trim();
        if (message.Length == 0)
        {
            MessageBox.Show(this,
                "Skriv en kort beskrivning av ändringarna, t.ex. \"Ny bild på startsidan\".",
                "Git", MessageBoxButton.OK, MessageBoxImage.Information);
            CommitMessageBox.Focus();
            return;
        }
        // Unsaved editor edits would not reach the commit, which stages what is on disk, so the
        // user must confirm.
        if (_editor.HasUnsavedChanges &&
            MessageBox.Show(this,
                "Det finns osparade ändringar i editorn som inte kommer med. Fortsätta ändå?",
                "Git", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        await Busy(async () =>
        {
            // add -A stages new, changed and deleted files alike, so the commit covers the whole
            // working tree.
            Log(await _git.RunAsync("add", "-A"));
            var result = await _git.RunAsync("commit", "-m", message);
            Log(result);
            // The message is cleared only on success; on failure it is kept, and a missing Git
            // identity adds a hint with the two config commands.
            if (result.ExitCode == 0)
                CommitMessageBox.Text = "";
            else if (result.Output.Contains("user.email", StringComparison.Ordinal) ||
                     result.Output.Contains("Please tell me who you are", StringComparison.Ordinal))
                Log("Git behöver veta vem du är. Kör en gång i en terminal:\n" +
                    "  git config --global user.name \"Ditt Namn\"\n" +
                    "  git config --global user.email \"din@epost.se\"");
        });
    }

    private async void Push_Click(object sender, RoutedEventArgs e)
    {
        if (_git == null) return;
        await Busy(async () =>
        {
            var result = await _git.RunAsync("push");
            Log(result);
            // Without an upstream, the push is retried once with -u origin HEAD, which pushes the
            // current branch and records its upstream.
            if (result.ExitCode != 0 && result.Output.Contains("no upstream", StringComparison.OrdinalIgnoreCase))
                Log(await _git.RunAsync("push", "-u", "origin", "HEAD"));
        });
    }

    private async void Pull_Click(object sender, RoutedEventArgs e)
    {
        if (_git == null) return;
        if (_editor.HasUnsavedChanges &&
            MessageBox.Show(this,
                "Spara öppna filer innan du hämtar, annars kan ändringar krocka. Fortsätta ändå?",
                "Git", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        await Busy(async () =>
        {
            // --ff-only refuses a pull that would need a merge; the editor reloads from disk
            // either way so open files match the working tree.
            Log(await _git.RunAsync("pull", "--ff-only"));
            _editor.ReloadAllFromDisk();
        });
    }

    private void ChangesList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (ChangesList.SelectedItem is not GitChange change || _git == null) return;
        // Git reports paths with forward slashes relative to the repository root, so they are
        // converted before being joined with it.
        var path = Path.GetFullPath(Path.Combine(_root, change.Path.Replace('/', Path.DirectorySeparatorChar)));
        // Entries whose file is gone from disk are ignored.
        if (File.Exists(path))
            _editor.OpenAt(path, 0, 0);
    }

    private async Task Busy(Func<Task> work)
    {
        IsEnabled = false;
        try
        {
            await work();
        }
        catch (Exception ex)
        {
            Log("Fel: " + ex.Message);
        }
        finally
        {
            // The window is re-enabled and refreshed even after an exception, so the lists show
            // what Git left behind.
            IsEnabled = true;
            await RefreshAsync();
        }
    }

    private void Log(RunResult result)
    {
        // Empty output still logs the done placeholder, and a nonzero exit appends its code; empty
        // output with exit code 1 gives both lines.
        var text = result.Output.Trim();
        Log((text.Length == 0 ? "(klart)" : text)
            + (result.ExitCode != 0 ? $"\n[avslutades med kod {result.ExitCode}]" : ""));
    }

    private void Log(string text)
    {
        // The newline goes only between entries, so the box never starts with a blank line.
        OutputBox.AppendText((OutputBox.Text.Length > 0 ? "\n" : "") + text);
        OutputBox.ScrollToEnd();
    }

    private void Window_SourceInitialized(object? sender, EventArgs e) => NativeMethods.ApplyTitleBar(this);
}
