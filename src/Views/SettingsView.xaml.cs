/*
 * A settings page that edits the shared SettingsService.Current object. LoadValues copies the
 * settings into the controls when the view is built and each time it becomes visible, and
 * Save_Click copies them back and saves with notification. Theme changes bypass the save button:
 * they are stored and applied at once. The PHP and Java path boxes show a live found or not-found
 * status from ToolLocator as they are typed in.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WebForge.Services;

namespace WebForge.Views;

public partial class SettingsView : UserControl
{
    /// <summary>
    /// Hides the saved note 2.5 seconds after the last save.
    /// </summary>
    readonly System.Windows.Threading.DispatcherTimer _savedTimer = new()
    {
        Interval = TimeSpan.FromSeconds(2.5)
    };

    public SettingsView()
    {
        InitializeComponent();
        _savedTimer.Tick += (_, _) =>
        {
            _savedTimer.Stop();
            SavedText.Visibility = Visibility.Collapsed;
        };
        // Reloading on each show drops edits left unsaved when the view was hidden.
        IsVisibleChanged += (_, _) => { if (IsVisible) LoadValues(); };
        LoadValues();
    }

    void LoadValues()
    {
        var s = SettingsService.Current;
        // Any theme value other than "Dark" shows as light.
        ThemeLight.IsChecked = s.Theme != "Dark";
        ThemeDark.IsChecked = s.Theme == "Dark";
        FontFamilyBox.Text = s.FontFamily;
        // Clamped to the slider range, so a stored size of 40 shows as 32 and is saved as 32.
        FontSizeSlider.Value = Math.Clamp(s.FontSize, 8, 32);
        // Any tab size other than 2 shows, and is saved, as 4.
        Tab2.IsChecked = s.TabSize == 2;
        Tab4.IsChecked = s.TabSize != 2;
        UseSpacesBox.IsChecked = s.UseSpaces;
        WordWrapBox.IsChecked = s.WordWrap;
        LineNumbersBox.IsChecked = s.ShowLineNumbers;
        AutoCloseBox.IsChecked = s.AutoClose;
        AutoCompleteBox.IsChecked = s.AutoComplete;
        LivePreviewBox.IsChecked = s.LivePreview;
        LivePhpBox.IsChecked = s.LivePhp;
        DelaySlider.Value = Math.Clamp(s.PreviewDelayMs, 100, 2000);
        PhpPathBox.Text = s.PhpPath;
        JavaPathBox.Text = s.JavaPath;
        RestoreSessionBox.IsChecked = s.RestoreSession;
        UpdateToolStatus();
    }

    void Save_Click(object sender, RoutedEventArgs e)
    {
        var s = SettingsService.Current;
        // A blank box falls back to the default font of a new AppSettings.
        s.FontFamily = string.IsNullOrWhiteSpace(FontFamilyBox.Text) ? new AppSettings().FontFamily : FontFamilyBox.Text.Trim();
        s.FontSize = FontSizeSlider.Value;
        s.TabSize = Tab2.IsChecked == true ? 2 : 4;
        s.UseSpaces = UseSpacesBox.IsChecked == true;
        s.WordWrap = WordWrapBox.IsChecked == true;
        s.ShowLineNumbers = LineNumbersBox.IsChecked == true;
        s.AutoClose = AutoCloseBox.IsChecked == true;
        s.AutoComplete = AutoCompleteBox.IsChecked == true;
        s.LivePreview = LivePreviewBox.IsChecked == true;
        s.LivePhp = LivePhpBox.IsChecked == true;
        s.PreviewDelayMs = (int)DelaySlider.Value;
        // Surrounding quotes are stripped, so a pasted quoted path such as "C:\php\php.exe" is
        // stored without them.
        s.PhpPath = PhpPathBox.Text.Trim().Trim('"');
        s.JavaPath = JavaPathBox.Text.Trim().Trim('"');
        s.RestoreSession = RestoreSessionBox.IsChecked == true;

        SettingsService.Save(notify: true);
        SavedText.Visibility = Visibility.Visible;
        // Stopping first restarts the interval, so a repeated save keeps the note for a full 2.5
        // seconds.
        _savedTimer.Stop();
        _savedTimer.Start();
    }

    void Theme_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag holds the theme name; clicking the current theme does nothing. Only the
        // theme is saved here, since other edits still sit in the controls and not in Current.
        if (sender is not RadioButton { Tag: string theme } || SettingsService.Current.Theme == theme) return;
        SettingsService.Current.Theme = theme;
        SettingsService.Save(notify: false);
        ThemeManager.Apply();
        // FindResource reads the brushes at call time, so rerunning the status picks up the new
        // theme's colours.
        UpdateToolStatus();
    }

    void Reset_Click(object sender, RoutedEventArgs e)
    {
        var result = MessageBox.Show(Window.GetWindow(this),
            "Återställa alla inställningar till standard?", "WebForge",
            MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (result != MessageBoxResult.Yes) return;
        SettingsService.Reset();
        ThemeManager.Apply();
        LoadValues();
    }

    void FontSizeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // ValueChanged can fire during InitializeComponent, before the value text block is
        // assigned.
        if (FontSizeValue is null) return;
        FontSizeValue.Text = $"{e.NewValue:0} pt";
    }

    void DelaySlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (DelayValue is null) return;
        DelayValue.Text = $"{e.NewValue:0} ms";
    }

    void ToolPath_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Also fires during InitializeComponent, before both status blocks exist.
        if (PhpStatus is null || JavaStatus is null) return;
        UpdateToolStatus();
    }

    void UpdateToolStatus()
    {
        // Paths are trimmed the same way as in Save_Click, so the status matches what would be
        // stored.
        SetStatus(PhpStatus, ToolLocator.FindPhp(PhpPathBox.Text.Trim().Trim('"')), "php.exe");
        SetStatus(JavaStatus, ToolLocator.FindJava(JavaPathBox.Text.Trim().Trim('"')), "java.exe");
    }

    void SetStatus(TextBlock target, string? found, string exe)
    {
        if (found is not null)
        {
            target.Text = "✓ Hittad: " + found;
            target.Foreground = (Brush)FindResource("SuccessBrush");
            target.ToolTip = found;
        }
        else
        {
            target.Text = "✗ " + exe + " hittades inte";
            target.Foreground = (Brush)FindResource("WarnBrush");
            target.ToolTip = null;
        }
    }

    void BrowsePhp_Click(object sender, RoutedEventArgs e) => Browse(PhpPathBox, "php.exe");
    void BrowseJava_Click(object sender, RoutedEventArgs e) => Browse(JavaPathBox, "java.exe");

    void Browse(TextBox target, string exe)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = $"{exe}|{exe}|Program (*.exe)|*.exe",
            Title = $"Välj {exe}"
        };
        var owner = Window.GetWindow(this);
        // The dialog is owned by the hosting window when there is one.
        if ((owner is not null ? dialog.ShowDialog(owner) : dialog.ShowDialog()) == true)
            target.Text = dialog.FileName;
    }

    void DownloadPhp_Click(object sender, RoutedEventArgs e) => Shell.Open("https://windows.php.net/download/");
    void DownloadJava_Click(object sender, RoutedEventArgs e) => Shell.Open("https://adoptium.net/");
}
