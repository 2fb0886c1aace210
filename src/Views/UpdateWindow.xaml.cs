/*
 * Shows an available update and installs it. CheckAsync asks Updates for a manifest, records the
 * time of each successful check and opens this window only when a manifest comes back. In quiet
 * mode it stays silent on errors and skips when checking is turned off, when the last check was
 * under 20 hours ago, or when the version was marked as skipped. Installing downloads the
 * installer with progress, hands it to Updates.StartInstallerAfterExit, then closes this window
 * and its owner and shuts the application down.
 */
using System.Windows;
using WebForge.Services;

namespace WebForge.Views;

/// <summary>Visar en ny version, laddar ner den och startar den nya installationen.</summary>
public partial class UpdateWindow : Window
{
    private readonly UpdateManifest _manifest;

    public UpdateWindow(UpdateManifest manifest)
    {
        InitializeComponent();
        _manifest = manifest;
        TitleText.Text = "WebForge " + manifest.Version + " finns";
        SubText.Text = "Du har version " + AppInfo.Version + ".";
        NotesText.Text = string.IsNullOrWhiteSpace(manifest.Notes) ? "Förbättringar och rättningar." : manifest.Notes.Trim();
    }

    /// <summary>Söker – i bakgrunden vid start (quiet) eller direkt från Hjälp-menyn.</summary>
    public static async Task CheckAsync(Window owner, bool quiet)
    {
        var settings = SettingsService.Current;
        // Manual checks always run; quiet ones need auto-check on and, e.g., a last check 21 hours
        // ago rather than 19.
        if (quiet && (!settings.AutoUpdateCheck || (DateTime.Now - settings.LastUpdateCheck).TotalHours < 20))
            return;
        UpdateManifest? manifest;
        try
        {
            manifest = await Updates.CheckAsync();
            // Stamped only after a successful check, so a failed quiet check is retried at the
            // next start.
            settings.LastUpdateCheck = DateTime.Now;
            SettingsService.Save();
        }
        catch (Exception ex)
        {
            if (!quiet)
                MessageBox.Show(owner, "Det gick inte att söka efter uppdateringar. " +
                    "Kontrollera internetanslutningen och försök igen.\n\n" + ex.Message,
                    "Uppdateringar", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // A null manifest means there is no newer version to offer.
        if (manifest is null)
        {
            if (!quiet)
                MessageBox.Show(owner, "Du har den senaste versionen (" + AppInfo.Version + ").",
                    "Uppdateringar", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // A skipped version is suppressed only in quiet mode; a manual check still shows it.
        if (quiet && manifest.Version == settings.SkippedVersion)
            return;
        new UpdateWindow(manifest) { Owner = owner }.ShowDialog();
    }

    private void Skip_Click(object sender, RoutedEventArgs e)
    {
        // CheckAsync compares against this stored version during quiet checks.
        SettingsService.Current.SkippedVersion = _manifest.Version;
        SettingsService.Save();
        Close();
    }

    private void Later_Click(object sender, RoutedEventArgs e) => Close();

    private async void Install_Click(object sender, RoutedEventArgs e)
    {
        // Låt öppna filer spara sig (eller bestämma) först – installationen stänger programmet.
        if (Owner is MainWindow mainWindow && !mainWindow.EditorPage.ConfirmCloseAll())
            return;
        // All buttons stay disabled during the download so it cannot be started twice.
        InstallButton.IsEnabled = LaterButton.IsEnabled = SkipButton.IsEnabled = false;
        Progress.Visibility = Visibility.Visible;
        InfoText.Text = "Hämtar uppdateringen…";
        try
        {
            // p is a fraction formatted as a percentage, e.g. 0.42 shows as 42 %.
            var progress = new Progress<double>(p =>
            {
                Progress.Value = p;
                InfoText.Text = $"Hämtar uppdateringen… {p:P0}";
            });
            string installer = await Updates.DownloadAsync(_manifest, progress);
            Updates.StartInstallerAfterExit(installer);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Uppdateringen misslyckades.\n\n" + ex.Message,
                "Uppdatering", MessageBoxButton.OK, MessageBoxImage.Warning);
            // On failure the buttons come back so the user can retry, skip or close.
            InstallButton.IsEnabled = LaterButton.IsEnabled = SkipButton.IsEnabled = true;
            Progress.Visibility = Visibility.Collapsed;
            InfoText.Text = "Försök igen senare, eller ladda ner från ralrodex.se/program/webforge.";
            return;
        }
        // Installationen ska ersätta exe-filen – ge den fri ingång direkt.
        InfoText.Text = "Installerar – WebForge startar om strax…";
        // The owner is kept in a local so it can be closed after this window, before the
        // application shuts down.
        var main = Owner;
        Close();
        main?.Close();
        Application.Current.Shutdown();
    }

    private void Window_SourceInitialized(object? sender, EventArgs e) => NativeMethods.ApplyTitleBar(this);
}
