/*
 * Start page that lists templates, recent files and recent folders. It opens nothing itself: each
 * click raises an event, and the host decides what to do with it. The recent lists are rebuilt
 * whenever the view becomes visible, and also when the settings report a change while it is
 * showing.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using WebForge.Models;
using WebForge.Services;

namespace WebForge.Views;

/// <summary>Startside med mallar och senast använda filer/mappar.</summary>
public partial class StartView : UserControl
{
    public event Action<TemplateInfo>? TemplateChosen;
    public event Action? OpenFileRequested;
    public event Action? OpenFolderRequested;
    public event Action? SitesRequested;
    public event Action? NewSiteRequested;
    public event Action<string>? RecentFileChosen;
    public event Action<string>? RecentFolderChosen;

    public StartView()
    {
        InitializeComponent();
        TemplateList.ItemsSource = Templates.All;
        IsVisibleChanged += (_, _) => { if (IsVisible) LoadRecent(); };
        // The IsVisible guard skips rebuilding while hidden, and IsVisibleChanged catches up once
        // the view is shown again.
        SettingsService.RecentChanged += () => { if (IsVisible) LoadRecent(); };
        LoadRecent();
    }

    private void LoadRecent()
    {
        // Paths that no longer exist are dropped before Take(8), so up to eight existing entries
        // show even when earlier ones are gone, in the stored order.
        var files = SettingsService.Current.RecentFiles
            .Where(File.Exists)
            .Take(8)
            .Select(p =>
            {
                var kind = LanguageInfo.FromPath(p);
                return new RecentItem(p, Path.GetFileName(p), Path.GetDirectoryName(p) ?? "",
                    LanguageInfo.Badge(kind), LanguageInfo.BadgeBrush(kind));
            })
            .ToList();
        RecentFilesList.ItemsSource = files;
        NoRecentFiles.Visibility = files.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        var folders = SettingsService.Current.RecentFolders
            .Where(Directory.Exists)
            .Take(8)
            .Select(p =>
            {
                // Trimming is needed because a path ending in a separator has an empty file name:
                // "C:\Sites\blog\" gives "blog". A drive root such as "C:\" still yields an empty
                // name, so the full path is shown instead.
                var name = Path.GetFileName(p.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                return new RecentItem(p, name.Length > 0 ? name : p,
                    Path.GetDirectoryName(p.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)) ?? "",
                    "MAPP", LanguageInfo.FolderBrush);
            })
            .ToList();
        RecentFoldersList.ItemsSource = folders;
        NoRecentFolders.Visibility = folders.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Template_Click(object sender, RoutedEventArgs e)
    {
        // The Tag holds the bound item; clicks on anything without one are ignored.
        if ((sender as FrameworkElement)?.Tag is TemplateInfo t) TemplateChosen?.Invoke(t);
    }

    private void RecentFile_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is RecentItem item) RecentFileChosen?.Invoke(item.Path);
    }

    private void RecentFolder_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is RecentItem item) RecentFolderChosen?.Invoke(item.Path);
    }

    private void OpenFile_Click(object sender, RoutedEventArgs e) => OpenFileRequested?.Invoke();
    private void OpenFolder_Click(object sender, RoutedEventArgs e) => OpenFolderRequested?.Invoke();
    private void Sites_Click(object sender, RoutedEventArgs e) => SitesRequested?.Invoke();
    private void NewSite_Click(object sender, RoutedEventArgs e) => NewSiteRequested?.Invoke();
}
