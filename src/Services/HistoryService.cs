using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace WebForge.Services;

/// <summary>One stored version of a file: its time, why it was stored, and where its text lies.</summary>
public sealed class HistoryEntry
{
    public required string Path { get; init; }
    public DateTime Time { get; init; }
    public string Reason { get; init; } = "";

    /// <summary>Date, time and the reason in Swedish, as the history list shows it.</summary>
    public string TimeText => Time.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " – " +
                              (HistoryService.ReasonText.TryGetValue(Reason, out var text) ? text : Reason);
}

/// <summary>
/// Keeps earlier versions of files in the user's local application data. Each file (or server
/// file) has a folder named by its key; each version is a file named by its time and reason.
/// </summary>
public static class HistoryService
{
    const string Stamp = "yyyyMMdd-HHmmss-fffffff";

    internal static readonly Dictionary<string, string> ReasonText = new()
    {
        ["oppnad"] = "öppnad",
        ["sparad"] = "sparad",
        ["fore-ersattning"] = "före ersättning",
        ["fore-delar"] = "före uppdatering av delar",
        ["fore-aterstallning"] = "före återställning",
        ["server-fore-synk"] = "serverns version före synk",
        ["fore-synk"] = "före synk",
        ["server-fore-uppladdning"] = "serverns version före uppladdning",
    };

    public static string Root => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WebForge", "historik");

    public static string KeyForFile(string path) =>
        MakeKey(Path.GetFileName(path), "fil|" + Path.GetFullPath(path).Replace('\\', '/'));

    public static string KeyForRemote(string siteId, string remotePath) =>
        MakeKey(Path.GetFileName(remotePath.TrimEnd('/')), "server|" + siteId + "|" + remotePath);

    public static string FolderFor(string key) => Path.Combine(Root, key);

    /// <summary>Stores text as the newest version, unless it equals the newest stored version.</summary>
    public static void Record(string key, string displayName, string text, string reason)
    {
        var entries = List(key);
        if (entries.Count > 0 && Read(entries[0]) == text) return;

        // The new time is kept after the newest one, so the order holds even on a coarse clock.
        var time = DateTime.Now;
        if (entries.Count > 0 && time <= entries[0].Time) time = entries[0].Time.AddTicks(1);
        var folder = FolderFor(key);
        Directory.CreateDirectory(folder);
        var name = time.ToString(Stamp, CultureInfo.InvariantCulture) + "_" + reason + "_" + SafeName(displayName);
        TextFiles.WriteTextAtomic(Path.Combine(folder, name), text, new UTF8Encoding(false));
    }

    /// <summary>The stored versions, newest first.</summary>
    public static List<HistoryEntry> List(string key)
    {
        var folder = FolderFor(key);
        if (!Directory.Exists(folder)) return new();
        var entries = new List<HistoryEntry>();
        foreach (var file in Directory.GetFiles(folder))
        {
            var parts = Path.GetFileName(file).Split('_', 3);
            if (parts.Length == 3 && DateTime.TryParseExact(parts[0], Stamp, CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var time))
                entries.Add(new HistoryEntry { Path = file, Time = time, Reason = parts[1] });
        }
        return entries.OrderByDescending(e => e.Time).ToList();
    }

    public static string Read(HistoryEntry entry) => TextFiles.ReadText(entry.Path).Text;

    /// <summary>
    /// The file name (for a readable folder) and a hash of the lower-cased full name, so the key is
    /// the same however the path is cased and safe as a folder name.
    /// </summary>
    static string MakeKey(string fileName, string identity)
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(identity.ToLowerInvariant()));
        return SafeName(fileName.ToLowerInvariant()) + "-" + Convert.ToHexString(hash, 0, 8).ToLowerInvariant();
    }

    static string SafeName(string name)
    {
        var safe = new string(name.Select(c => char.IsLetterOrDigit(c) || c is '.' or '-' ? c : '-').ToArray());
        return safe.Length == 0 ? "fil" : safe.Length > 60 ? safe[..60] : safe;
    }
}
