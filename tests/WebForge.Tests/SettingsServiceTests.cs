/*
 * Tests SettingsService against the real settings.json in the user's application data folder. It
 * covers the save/load round trip, loading a broken or missing file, Reset, and the recent-file
 * and recent-folder lists. Fresh overwrites the file with "null" and reloads, so every test starts
 * from defaults. The "Settings" collection keeps other classes that use the static Current from
 * running at the same time.
 */
using WebForge.Services;
using WebForge.Services.Remote;
using Xunit;

namespace WebForge.Tests;

[Collection("Settings")]
public class SettingsServiceTests
{
    /// <summary>
    /// Has to be the same path SettingsService uses, since the tests write that file directly.
    /// </summary>
    private static readonly string SettingsFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WebForge", "settings.json");

    /// <summary>Starts from default settings: a file holding null loads as fresh defaults.</summary>
    private static AppSettings Fresh()
    {
        // The folder is created first so the write also works where the app has never run.
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile)!);
        File.WriteAllText(SettingsFile, "null");
        SettingsService.Load();
        return SettingsService.Current;
    }

    [Fact]
    public void SaveAndLoad_RoundTrip()
    {
        var s = Fresh();
        s.FontSize = 18;
        s.Theme = "Dark";
        s.LastUpdateCheck = new DateTime(2024, 5, 1, 12, 0, 0);
        s.SessionFiles.Add("/p/index.html");
        s.Sites.Add(new SiteProfile { Name = "Min sida", Protocol = "SFTP", Host = "example.org", Password = "hemligt" });
        SettingsService.Save();
        // This change comes after Save, so the reload must not keep it.
        s.FontSize = 9;

        SettingsService.Load();

        var loaded = SettingsService.Current;
        // Load replaces Current with a new object and does not refill the old one.
        Assert.NotSame(s, loaded);
        Assert.Equal(18, loaded.FontSize);
        Assert.Equal("Dark", loaded.Theme);
        Assert.Equal(new DateTime(2024, 5, 1, 12, 0, 0), loaded.LastUpdateCheck);
        Assert.Equal(new[] { "/p/index.html" }, loaded.SessionFiles);
        var site = Assert.Single(loaded.Sites);
        Assert.Equal(("Min sida", "SFTP", "example.org", "hemligt"), (site.Name, site.Protocol, site.Host, site.Password));
    }

    [Theory]
    [InlineData("{ not json")]
    [InlineData("null")]
    [InlineData(null)]
    public void Load_BrokenFileGivesDefaultsAndMissingFileKeepsCurrent(string? content)
    {
        // FontSize 20 is set in memory only, and the file still holds "null". Unreadable JSON or
        // null then loads the default of 14, while a deleted file leaves Current at 20.
        Fresh().FontSize = 20;
        if (content is null) File.Delete(SettingsFile);
        else File.WriteAllText(SettingsFile, content);

        SettingsService.Load();

        Assert.Equal(content is null ? 20 : 14, SettingsService.Current.FontSize);
    }

    [Fact]
    public void Reset_KeepsRecentSessionThemeSitesAndLayout_AndResetsTheRest()
    {
        var s = Fresh();
        s.RecentFiles.Add("/a.html");
        s.RecentFolders.Add("/site");
        s.SessionFiles.Add("/site/b.css");
        s.SessionFolder = "/site";
        s.Theme = "Dark";
        s.Sites.Add(new SiteProfile { Name = "x" });
        (s.WindowWidth, s.WindowHeight, s.Maximized) = (900, 600, true);
        (s.PreviewLeft, s.PreviewTop, s.PreviewWidth, s.PreviewHeight) = (1, 2, 300, 400);
        (s.PreviewMaximized, s.PreviewDetached) = (true, true);
        (s.FontSize, s.TabSize, s.UseSpaces, s.AutoUpdateCheck, s.Device, s.SkippedVersion) = (20, 2, false, false, "Mobile", "2.0");
        // The static event is unsubscribed in finally so the counter never outlives this test.
        int changed = 0;
        Action onChanged = () => changed++;
        SettingsService.Changed += onChanged;

        try { SettingsService.Reset(); }
        finally { SettingsService.Changed -= onChanged; }

        var r = SettingsService.Current;
        // Reset raises Changed exactly once, however many fields it resets.
        Assert.Equal(1, changed);
        Assert.Equal(new[] { "/a.html" }, r.RecentFiles);
        Assert.Equal(new[] { "/site" }, r.RecentFolders);
        Assert.Equal(new[] { "/site/b.css" }, r.SessionFiles);
        Assert.Equal(("/site", "Dark", 1), (r.SessionFolder, r.Theme, r.Sites.Count));
        Assert.Equal((900.0, 600.0, true), (r.WindowWidth, r.WindowHeight, r.Maximized));
        Assert.Equal((1.0, 2.0, 300.0, 400.0, true, true),
            (r.PreviewLeft, r.PreviewTop, r.PreviewWidth, r.PreviewHeight, r.PreviewMaximized, r.PreviewDetached));
        // The values are compared with a new AppSettings instead of literals, so the test follows
        // any change to the defaults.
        var d = new AppSettings();
        Assert.Equal((d.FontSize, d.TabSize, d.UseSpaces, d.AutoUpdateCheck, d.Device, d.SkippedVersion),
            (r.FontSize, r.TabSize, r.UseSpaces, r.AutoUpdateCheck, r.Device, r.SkippedVersion));
        // Reset saves: what is loaded next is the reset settings.
        SettingsService.Load();
        Assert.Equal((d.FontSize, "Dark"), (SettingsService.Current.FontSize, SettingsService.Current.Theme));
    }

    [Fact]
    public void AddRecent_NewestFirstOnceIgnoringCaseAndAtMostTwelve()
    {
        Fresh();
        int changed = 0, recentChanged = 0;
        Action onChanged = () => changed++, onRecent = () => recentChanged++;
        SettingsService.Changed += onChanged;
        SettingsService.RecentChanged += onRecent;
        try
        {
            // Thirteen additions go past the cap of twelve and push page1 out. Re-adding page5 in
            // capitals matches the old entry ignoring case, removes it and puts the new spelling
            // first.
            for (int i = 1; i <= 13; i++) SettingsService.AddRecentFile($"/site/page{i}.html");
            SettingsService.AddRecentFile("/SITE/PAGE5.html");
            SettingsService.AddRecentFolder("/a");
            SettingsService.AddRecentFolder("/b");
            SettingsService.AddRecentFolder("/A");
        }
        finally
        {
            SettingsService.Changed -= onChanged;
            SettingsService.RecentChanged -= onRecent;
        }

        var files = SettingsService.Current.RecentFiles;
        Assert.Equal(12, files.Count);
        Assert.Equal(new[] { "/SITE/PAGE5.html", "/site/page13.html", "/site/page12.html" }, files.Take(3));
        Assert.DoesNotContain("/site/page1.html", files);
        Assert.DoesNotContain("/site/page5.html", files);
        // "/A" replaces "/a" and moves to the front.
        Assert.Equal(new[] { "/A", "/b" }, SettingsService.Current.RecentFolders);
        // 13 + 1 + 3 additions give 17 RecentChanged events, and Changed is never raised for them.
        Assert.Equal((0, 17), (changed, recentChanged));
        // Each addition is saved.
        SettingsService.Load();
        Assert.Equal(files, SettingsService.Current.RecentFiles);
    }
}
