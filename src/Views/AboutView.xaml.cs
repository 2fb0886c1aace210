using System.Windows;
using System.Windows.Controls;
using WebForge.Services;

namespace WebForge.Views;

/// <summary>Om WebForge: version, länkar och en knapp som söker efter uppdateringar.</summary>
public partial class AboutView : UserControl
{
    public AboutView()
    {
        InitializeComponent();
        VersionText.Text = "Version " + AppInfo.Version;
        WebsiteText.Text = AppInfo.WebsiteUrl;
        RepoText.Text = AppInfo.RepoUrl;
    }

    private void Website_Click(object sender, RoutedEventArgs e) => Shell.Open(AppInfo.WebsiteUrl);

    private void Repo_Click(object sender, RoutedEventArgs e) => Shell.Open(AppInfo.RepoUrl);

    private async void Update_Click(object sender, RoutedEventArgs e)
    {
        if (Window.GetWindow(this) is not { } owner) return;
        // Disabled while the check runs, so a second click does not start another one.
        UpdateButton.IsEnabled = false;
        try
        {
            await UpdateWindow.CheckAsync(owner, quiet: false);
        }
        finally
        {
            UpdateButton.IsEnabled = true;
        }
    }
}
