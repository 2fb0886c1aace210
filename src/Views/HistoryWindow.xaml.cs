/*
 * Lists the stored versions of one file, previews the selected one with the given highlighting and
 * the configured font, and hands a chosen version's text back through the restore callback. The
 * key decides which history is listed and which folder is opened.
 */
using System.Windows;
using ICSharpCode.AvalonEdit.Highlighting;
using WebForge.Services;

namespace WebForge.Views;

/// <summary>
/// Visar sparade versioner av en fil med möjlighet att titta på och återställa en äldre
/// version via återställ-callbacken.
/// </summary>
public partial class HistoryWindow : Window
{
    private readonly string _key;
    /// <summary>
    /// Receives the full text of the chosen version; applying it to the editor is up to the caller.
    /// </summary>
    private readonly Action<string> _restore;

    public HistoryWindow(string displayName, string key, IHighlightingDefinition? highlighting,
        Action<string> restore)
    {
        InitializeComponent();
        _key = key;
        _restore = restore;

        HeaderText.Text = "Historik för " + displayName;
        Title = "Historik – " + displayName;
        Preview.SyntaxHighlighting = highlighting;
        try
        {
            Preview.FontFamily = new System.Windows.Media.FontFamily(SettingsService.Current.FontFamily);
        }
        catch { /* Ogiltigt teckensnitt: förhandsgranskningen behåller standardteckensnittet. */ }

        var entries = HistoryService.List(key);
        VersionList.ItemsSource = entries;
        EmptyText.Visibility = entries.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Välj den första versionen så att förhandsgranskningen inte är tom.
        if (entries.Count > 0)
            VersionList.SelectedIndex = 0;
    }

    private void VersionList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // With no selection the preview is emptied and restore is disabled, so there is nothing to
        // restore.
        if (VersionList.SelectedItem is not HistoryEntry entry)
        {
            RestoreButton.IsEnabled = false;
            Preview.Text = "";
            return;
        }
        try
        {
            // A version that cannot be read shows the error in the preview and keeps restore
            // disabled.
            Preview.Text = HistoryService.Read(entry);
            Preview.ScrollToHome();
            RestoreButton.IsEnabled = true;
        }
        catch (Exception ex)
        {
            Preview.Text = "Kunde inte läsa versionen: " + ex.Message;
            RestoreButton.IsEnabled = false;
        }
    }

    private void Restore_Click(object sender, RoutedEventArgs e)
    {
        if (VersionList.SelectedItem is not HistoryEntry entry)
            return;
        if (MessageBox.Show(this,
                "Ersätta innehållet i editorn med versionen från " + entry.TimeText + "?\n\n" +
                "Nuvarande innehåll sparas först i historiken, och du kan ångra med Ctrl+Z. " +
                "Spara sedan som vanligt.",
                "Återställ version", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        // The version is read again from storage instead of taken from the preview, then the
        // window closes.
        _restore(HistoryService.Read(entry));
        Close();
    }

    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        var folder = HistoryService.FolderFor(_key);
        // When this file has no history folder yet, the shared root is opened instead, and it is
        // created first so the shell never gets a missing path.
        if (!Directory.Exists(folder))
            folder = HistoryService.Root;
        Directory.CreateDirectory(folder);
        Shell.Open(folder);
    }

    private void Window_SourceInitialized(object? sender, EventArgs e) => NativeMethods.ApplyTitleBar(this);
}
