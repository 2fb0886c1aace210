/*
 * The main window hosts a home, editor, settings and about page and switches between them through
 * sidebar radio buttons. Home-page events, command-palette entries and keyboard shortcuts are
 * forwarded to the editor page, and most of them also bring the editor forward. On load it reopens
 * the saved session, then any command-line paths, and schedules a quiet update check. On closing
 * it asks the editor to confirm, waits for pending uploads, and then saves the session and window
 * size to settings. A status bar shows a transient message on the left and editor state on the
 * right.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using WebForge.Models;
using WebForge.Services;
using WebForge.Views;

namespace WebForge;

public partial class MainWindow : Window
{
    /// <summary>
    /// ShowStatus restarts this timer on every message, so the left status text returns to "Klar"
    /// five seconds after the latest message.
    /// </summary>
    private readonly DispatcherTimer _statusTimer = new() { Interval = TimeSpan.FromSeconds(5) };
    /// <summary>
    /// Focus mode hides the sidebar completely and is kept only in memory, unlike the collapsed
    /// state, which is stored in settings.
    /// </summary>
    private bool _focusMode;
    /// <summary>
    /// Filled once in the constructor before the first ApplySidebar call, which reads it to swap
    /// each label between Content and ToolTip.
    /// </summary>
    private readonly List<(System.Windows.Controls.RadioButton btn, string label)> _navItems = new();

    public MainWindow()
    {
        InitializeComponent();

        string version = AppInfo.Version;
        Title = "WebForge " + version;
        SidebarVersion.Text = "Version " + version;

        var s = SettingsService.Current;
        // Saved sizes below the window's minimum, such as zero, are ignored and the XAML default
        // size is kept.
        if (s.WindowWidth >= MinWidth && s.WindowHeight >= MinHeight)
        {
            Width = s.WindowWidth;
            Height = s.WindowHeight;
        }
        // Width and Height are set first, so they remain the size the window returns to when it is
        // un-maximized.
        if (s.Maximized) WindowState = WindowState.Maximized;

        // Etiketter sparas så att sidomenyn kan fällas ihop till enbart ikoner
        foreach (var b in new[] { NavHome, NavEditor, NavSites, NavSettings, NavAbout })
            _navItems.Add((b, b.Content as string ?? ""));
        // Runs in the constructor so the sidebar already has its compact or full layout when the
        // window first appears.
        ApplySidebar();

        // Some handlers prepare the editor and then show it; others show it first and then switch
        // the editor's mode. The picker handlers switch pages only when the pick returns true.
        HomePage.TemplateChosen += t =>
        {
            EditorPage.NewFromTemplate(t);
            ShowEditor();
        };
        HomePage.OpenFileRequested += () => { if (EditorPage.PickFile()) ShowEditor(); };
        HomePage.OpenFolderRequested += () => { if (EditorPage.PickFolder()) ShowEditor(); };
        HomePage.NewSiteRequested += () => { ShowEditor(); EditorPage.CreateSiteFromTemplate(); };
        HomePage.SitesRequested += () => { ShowEditor(); EditorPage.ShowRemoteMode(); };
        HomePage.RecentFileChosen += p => { EditorPage.OpenFile(p); ShowEditor(); };
        HomePage.RecentFolderChosen += p => { EditorPage.OpenFolder(p); ShowEditor(); };

        EditorPage.StatusMessage += ShowStatus;
        EditorPage.StateChanged += UpdateStatusBar;
        // Checking the radio button raises Nav_Checked, which performs the page switch.
        EditorPage.RequestSettings += () => NavSettings.IsChecked = true;
        EditorPage.FocusModeRequested += ToggleFocusMode;

        _statusTimer.Tick += (_, _) => { _statusTimer.Stop(); StatusLeft.Text = "Klar"; };
        Loaded += MainWindow_Loaded;
    }

    private void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // The update check starts eight seconds after load, is skipped if the window is no longer
        // visible by then, and is not awaited by the Loaded handler.
        _ = Dispatcher.InvokeAsync(async () =>
        {
            await Task.Delay(TimeSpan.FromSeconds(8));
            if (IsVisible) await UpdateWindow.CheckAsync(this, quiet: true);
        });

        bool opened = false;

        // Återställ förra sessionen
        var s = SettingsService.Current;
        if (s.RestoreSession)
        {
            if (!string.IsNullOrEmpty(s.SessionFolder) && Directory.Exists(s.SessionFolder))
            {
                EditorPage.OpenFolder(s.SessionFolder);
                opened = true;
            }
            // Each session file is activated as it opens, so the last one ends up active unless a
            // command-line file follows.
            foreach (var f in s.SessionFiles.Where(File.Exists).ToList())
            {
                EditorPage.OpenFile(f);
                opened = true;
            }
        }

        // Filer/mappar som skickats med vid start har företräde
        foreach (var arg in Environment.GetCommandLineArgs().Skip(1))
        {
            // A path is opened as a file if a file exists there, otherwise as a folder; paths
            // matching neither are skipped without a message.
            if (File.Exists(arg)) { EditorPage.OpenFile(arg); opened = true; }
            else if (Directory.Exists(arg)) { EditorPage.OpenFolder(arg); opened = true; }
        }

        // Only a successful open switches to the editor.
        if (opened) ShowEditor();   // annars är startsidan kvar

        ShowStatus("Välkommen till WebForge");
        UpdateStatusBar();
    }

    private void ShowEditor() => NavEditor.IsChecked = true;

    private void ShowQuickOpen()
    {
        // The record with-expression copies each item and replaces its Run; the lambda calls
        // i.Run, which is still the original action, so the editor is shown first and the original
        // command runs after it.
        var items = EditorPage.QuickOpenItems().Select(i => i with
        {
            Run = () => { ShowEditor(); i.Run(); }
        }).ToList();
        new PickerWindow(this, "Snabböppna fil – skriv del av filnamnet (öppna en projektmapp för att se alla filer)", items).Show();
    }

    private void ShowCommandPalette()
    {
        // Entries wrapped in Go switch to the editor before they act. Save, save-as and close-tab
        // call the editor without changing page, and the settings, about and new-file entries just
        // check their radio button.
        var items = new List<PickerItem>
        {
            new("Snabböppna fil", "Ctrl+P", "\uE8E5", ShowQuickOpen),
            new("Ny fil från mall", "Ctrl+N", "\uE710", () => NavHome.IsChecked = true),
            new("Ny webbplats från mall", "", "\uE710", Go(EditorPage.CreateSiteFromTemplate)),
            new("Dela editorn (två filer sida vid sida)", "", "\uE8A9", Go(EditorPage.ToggleSplit)),
            new("Uppdatera återanvändbara delar på alla sidor", "", "\uE895", Go(() => EditorPage.UpdatePartsEverywhere(quiet: false))),
            new("Gör återanvändbar del av markeringen", "", "\uE8F1", Go(EditorPage.CreatePartFromSelection)),
            new("Öppna fil", "Ctrl+O", "\uE8E5", () => { if (EditorPage.PickFile()) ShowEditor(); }),
            new("Öppna mapp", "Ctrl+Shift+O", "\uE838", () => { if (EditorPage.PickFolder()) ShowEditor(); }),
            new("Spara", "Ctrl+S", "\uE74E", EditorPage.SaveActive),
            new("Spara som", "Ctrl+Shift+S", "\uE792", EditorPage.SaveActiveAs),
            new("Stäng flik", "Ctrl+W", "\uE711", EditorPage.CloseActive),
            new("Kör / uppdatera förhandsgranskning", "F5", "\uE768", Go(() => _ = EditorPage.RunAsync())),
            new("Sök i filen", "Ctrl+F", "\uE721", Go(EditorPage.OpenFind)),
            new("Sök och ersätt i projekt", "Ctrl+Shift+F", "\uE71E", Go(EditorPage.ShowProjectSearch)),
            new("Infoga bild, tabell, länk …", "Ctrl+I", "\uE710", Go(EditorPage.OpenInsertPanel)),
            new("Formatera dokument", "Shift+Alt+F", "\uE8E4", Go(EditorPage.FormatDocument)),
            new("Välj färg", "", "\uE790", Go(EditorPage.PickColorAtCaret)),
            new("Historik för filen", "", "\uE81C", Go(EditorPage.ShowHistory)),
            new("Webbplatskontroll (länkar, bilder, SEO, tillgänglighet)", "", "\uE9D5", Go(EditorPage.ShowSiteCheck)),
            new("Optimera bilder", "", "\uE91B", Go(() => EditorPage.ShowImageOptimizer())),
            new("Skapa favicon", "", "\uE7C3", Go(EditorPage.CreateFavicon)),
            new("Git – versionshantering", "", "\uE81C", Go(EditorPage.ShowGit)),
            new("Skapa sitemap.xml och robots.txt", "", "\uE8A5", Go(EditorPage.CreateSitemap)),
            new("Fokusläge", "F11", "\uE740", ToggleFocusMode),
            new("Visa/dölj utforskaren", "Ctrl+B", "\uE8B7", Go(EditorPage.ToggleExplorer)),
            new("Visa/dölj förhandsgranskning", "", "\uE890", Go(EditorPage.TogglePreviewPanel)),
            new("Förhandsgranskning i eget fönster", "", "\uE8A7", Go(EditorPage.OpenPreviewWindow)),
            new("Webbplatser (FTP/SFTP)", "", "\uE774", Go(EditorPage.ShowRemoteMode)),
            new("Inställningar", "", "\uE713", () => NavSettings.IsChecked = true),
            new("Byt tema (ljust/mörkt)", "", "\uE793", () =>
            {
                // The new theme is the opposite of the one currently applied. It is saved before
                // being applied, so the choice survives a restart.
                SettingsService.Current.Theme = ThemeManager.IsDark ? "Light" : "Dark";
                SettingsService.Save();
                ThemeManager.Apply();
            }),
            new("Om WebForge", "", "\uE946", () => NavAbout.IsChecked = true),
        };
        new PickerWindow(this, "Kommandon – skriv vad du vill göra", items).Show();
    }

    /// <summary>Visar editorn och kör kommandot.</summary>
    private Action Go(Action a) => () => { ShowEditor(); a(); };

    private void ApplySidebar()
    {
        // Focus mode overrides the compact setting. Leaving focus mode runs this method again,
        // which restores whichever layout the setting holds.
        if (_focusMode)
        {
            SidebarColumn.Width = new GridLength(0);
            Sidebar.Visibility = Visibility.Collapsed;
            return;
        }
        bool compact = SettingsService.Current.SidebarCollapsed;
        Sidebar.Visibility = Visibility.Visible;
        // The compact column is 72 px and fits icons only; the full column is 212 px and shows
        // labels.
        SidebarColumn.Width = new GridLength(compact ? 72 : 212);
        LogoRow.Margin = compact ? new Thickness(16, 22, 16, 26) : new Thickness(20, 22, 16, 26);
        SidebarTitle.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
        SidebarFooter.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
        CollapseText.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
        CollapseGlyph.Text = compact ? "\uE76C" : "\uE76B";
        CollapseButton.ToolTip = compact ? "Visa hela menyn" : "Fäll in menyn (bara ikoner)";
        CollapseButton.Margin = compact ? new Thickness(10, 0, 10, 14) : new Thickness(12, 0, 12, 10);

        foreach (var (btn, label) in _navItems)
        {
            // In compact mode the label moves from Content to ToolTip, so hovering still shows it;
            // full mode reverses the swap.
            btn.Content = compact ? null : label;
            btn.ToolTip = compact ? label : null;
            btn.Margin = compact ? new Thickness(8, 2, 8, 2) : new Thickness(10, 2, 10, 2);
        }
    }

    private void Collapse_Click(object sender, RoutedEventArgs e)
    {
        // The toggle is saved immediately and then applied to the layout.
        SettingsService.Current.SidebarCollapsed = !SettingsService.Current.SidebarCollapsed;
        SettingsService.Save();
        ApplySidebar();
    }

    private void ToggleFocusMode()
    {
        _focusMode = !_focusMode;
        // Entering focus mode always brings the editor forward; leaving it keeps whatever page is
        // shown.
        if (_focusMode) ShowEditor();
        ApplySidebar();
        EditorPage.SetFocusMode(_focusMode);
        ShowStatus(_focusMode ? "Fokusläge – tryck F11 för att avsluta" : "Fokusläge avslutat");
    }

    private void ShowStatus(string message)
    {
        StatusLeft.Text = message;
        // Stopping before starting resets the countdown, so each new message gets the full five
        // seconds.
        _statusTimer.Stop();
        _statusTimer.Start();
        UpdateStatusBar();
    }

    private void UpdateStatusBar() => StatusRight.Text = EditorPage.StatusInfo;

    private void Nav_Checked(object sender, RoutedEventArgs e)
    {
        // Checked can fire during InitializeComponent before every named page has been assigned;
        // this guard ignores those early calls.
        if (HomePage == null || EditorPage == null || SettingsPage == null || AboutPage == null)
            return;
        // NavSites never becomes the visible page. Checking NavEditor re-enters this handler to
        // show the editor, and remote mode then opens inside it.
        if (sender == NavSites)
        {
            // Webbplatsläget finns inuti editorn
            NavEditor.IsChecked = true;
            EditorPage.ShowRemoteMode();
            return;
        }
        // Visibility is taken from each button's IsChecked rather than from sender, so every call
        // sets all four pages from the current radio states.
        HomePage.Visibility = NavHome.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        EditorPage.Visibility = NavEditor.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        SettingsPage.Visibility = NavSettings.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        AboutPage.Visibility = NavAbout.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
    }

    private async Task CloseAfterUploadsAsync()
    {
        // Close raises Window_Closing again, which re-runs the confirmation and upload checks
        // before saving the session.
        await EditorPage.WaitForUploadsAsync();
        Close();
    }

    private void Window_SourceInitialized(object sender, EventArgs e) => NativeMethods.ApplyTitleBar(this);

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Alt combinations arrive as Key.System with the real key in SystemKey; without this,
        // Shift+Alt+F would not match.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
        bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;

        // The first matching shortcut handles the key and returns, so order matters. For example,
        // Ctrl+Shift+Alt+F reaches the Shift+Alt+F check before the Ctrl+Shift+F one and formats
        // the document.
        if (ctrl && key == Key.S) { if (shift) EditorPage.SaveActiveAs(); else EditorPage.SaveActive(); e.Handled = true; return; }
        if (ctrl && !shift && key == Key.P) { ShowQuickOpen(); e.Handled = true; return; }
        if (ctrl && shift && key == Key.P) { ShowCommandPalette(); e.Handled = true; return; }
        if (shift && (Keyboard.Modifiers & ModifierKeys.Alt) != 0 && key == Key.F) { ShowEditor(); EditorPage.FormatDocument(); e.Handled = true; return; }
        if (ctrl && shift && key == Key.F) { ShowEditor(); EditorPage.ShowProjectSearch(); e.Handled = true; return; }
        // Ctrl+Shift+O picks a folder and Ctrl+O picks a file; the editor is shown only if the
        // pick returns true.
        if (ctrl && key == Key.O) { if (shift ? EditorPage.PickFolder() : EditorPage.PickFile()) ShowEditor(); e.Handled = true; return; }
        if (ctrl && key == Key.N) { NavHome.IsChecked = true; e.Handled = true; return; }
        // Close-tab, tab cycling, insert and explorer shortcuts act only while the editor page is
        // checked; on other pages the key passes through unhandled.
        if (ctrl && key == Key.W && NavEditor.IsChecked == true) { EditorPage.CloseActive(); e.Handled = true; return; }
        if (ctrl && (key == Key.Tab) && NavEditor.IsChecked == true) { EditorPage.NextTab(shift); e.Handled = true; return; }
        // F11 and F5 are matched whatever modifiers are held, and on any page.
        if (key == Key.F11) { ToggleFocusMode(); e.Handled = true; return; }
        if (ctrl && !shift && key == Key.I && NavEditor.IsChecked == true) { EditorPage.OpenInsertPanel(); e.Handled = true; return; }
        if (ctrl && key == Key.B && NavEditor.IsChecked == true) { EditorPage.ToggleExplorer(); e.Handled = true; return; }
        if (key == Key.F5) { ShowEditor(); _ = EditorPage.RunAsync(); e.Handled = true; return; }
    }

    private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        // If ConfirmCloseAll returns false, closing is cancelled and no session state is written.
        if (!EditorPage.ConfirmCloseAll()) { e.Cancel = true; return; }

        // Pågående uppladdning får gå klart först.
        if (EditorPage.PendingUploads > 0)
        {
            // The close is cancelled for now; CloseAfterUploadsAsync tries again once the editor's
            // uploads complete.
            e.Cancel = true;
            ShowStatus("Väntar på att uppladdningen blir klar…");
            _ = CloseAfterUploadsAsync();
            return;
        }

        var s = SettingsService.Current;
        // The open files and folder are stored so the next start can reopen them when
        // RestoreSession is on.
        s.SessionFiles = EditorPage.OpenFilePaths.ToList();
        s.SessionFolder = EditorPage.OpenFolderPath;
        s.Maximized = WindowState == WindowState.Maximized;
        // When the window is maximized or minimized, RestoreBounds holds its normal-state size.
        // The saved width and height are therefore the size it returns to, not the maximized size.
        var b = WindowState == WindowState.Normal ? new Rect(Left, Top, Width, Height) : RestoreBounds;
        s.WindowWidth = b.Width;
        s.WindowHeight = b.Height;
        SettingsService.Save();
        EditorPage.Shutdown();
        // The application is shut down explicitly after the settings are saved and the editor has
        // been shut down.
        Application.Current.Shutdown();
    }
}
