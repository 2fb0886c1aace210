/*
 * Keeps one shared AppSettings instance in Current and stores it as indented JSON in a WebForge
 * folder under the user's application-data directory. Load replaces Current from that file. Save
 * writes it back and raises Changed unless told not to. Reset and the recent-list helpers both
 * change Current and then save it. Recent-list updates save without raising Changed and raise
 * RecentChanged instead, so listeners can tell the two kinds of change apart.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace WebForge.Services;

public static class SettingsService
{
    private const int MaxRecent = 12;
    private static readonly string SettingsDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WebForge");
    private static readonly string SettingsFile = Path.Combine(SettingsDir, "settings.json");
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public static AppSettings Current { get; private set; } = new();

    public static event Action? Changed;
    public static event Action? RecentChanged;

    public static void Load()
    {
        try
        {
            // When the file is missing, Current keeps its existing value. A file holding JSON null
            // gives fresh defaults, and unreadable or invalid JSON is caught below and also gives
            // defaults.
            if (File.Exists(SettingsFile))
                Current = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsFile)) ?? new AppSettings();
        }
        catch { Current = new AppSettings(); }
    }

    public static void Save(bool notify = true)
    {
        try
        {
            // Write errors are swallowed, so Changed is still raised even when nothing reached
            // disk.
            Directory.CreateDirectory(SettingsDir);
            File.WriteAllText(SettingsFile, JsonSerializer.Serialize(Current, JsonOptions));
        }
        catch { }
        if (notify) Changed?.Invoke();
    }

    public static void Reset()
    {
        // Recent lists, session, theme, sites and window and preview geometry are captured so they
        // survive the reset, and every other setting returns to its AppSettings default.
        var recent = (Current.RecentFiles, Current.RecentFolders, Current.SessionFiles, Current.SessionFolder);
        var size = (Current.WindowWidth, Current.WindowHeight, Current.Maximized);
        var preview = (Current.PreviewLeft, Current.PreviewTop, Current.PreviewWidth, Current.PreviewHeight, Current.PreviewMaximized, Current.PreviewDetached);
        Current = new AppSettings
        {
            RecentFiles = recent.RecentFiles,
            RecentFolders = recent.RecentFolders,
            SessionFiles = recent.SessionFiles,
            SessionFolder = recent.SessionFolder,
            Theme = Current.Theme,
            Sites = Current.Sites,
            WindowWidth = size.WindowWidth,
            WindowHeight = size.WindowHeight,
            Maximized = size.Maximized,
            PreviewLeft = preview.PreviewLeft,
            PreviewTop = preview.PreviewTop,
            PreviewWidth = preview.PreviewWidth,
            PreviewHeight = preview.PreviewHeight,
            PreviewMaximized = preview.PreviewMaximized,
            PreviewDetached = preview.PreviewDetached
        };
        // Saves with notification, so Changed listeners see the restored defaults.
        Save();
    }

    public static void AddRecentFile(string path) => AddRecent(Current.RecentFiles, path);
    public static void AddRecentFolder(string path) => AddRecent(Current.RecentFolders, path);

    private static void AddRecent(List<string> list, string path)
    {
        // Removing any match first, ignoring case, moves an existing path to the front instead of
        // duplicating it.
        list.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
        list.Insert(0, path);
        // With 12 entries and a new path, the insert makes 13 and RemoveRange(12, 1) drops the
        // oldest.
        if (list.Count > MaxRecent) list.RemoveRange(MaxRecent, list.Count - MaxRecent);
        Save(notify: false);
        RecentChanged?.Invoke();
    }
}
