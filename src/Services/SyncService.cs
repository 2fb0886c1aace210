using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using WebForge.Services.Remote;

namespace WebForge.Services;

/// <summary>The result of a comparison: what to upload, what to download, and how many files are equal.</summary>
public sealed record SyncComparison(List<SyncItem> Uploads, List<SyncItem> Downloads, int Unchanged);

/// <summary>
/// Compares a local folder with a site's files, using a manifest of how each file looked on both
/// sides at the last sync. Nothing is ever deleted.
/// </summary>
public static class SyncService
{
    private const string Conflict = "Ändrad på båda ställena sedan förra synken – webbplatsens version skrivs över";
    private const string Differs = "Skiljer sig från webbplatsens version – ingen tidigare synk visar vilken som är nyast";
    // The PHP live preview's temporary copies of unsaved pages are left out on both sides.
    private const string PreviewCopy = ".wf-preview-";

    /// <summary>Every file below root on the server, recursively (.git folders are left out).</summary>
    public static async Task<List<RemoteEntry>> ListRemoteAsync(IRemoteClient client, string root, IProgress<string>? progress, CancellationToken token)
    {
        var files = new List<RemoteEntry>();
        var folders = new Queue<string>([root]);
        while (folders.Count > 0)
        {
            token.ThrowIfCancellationRequested();
            string folder = folders.Dequeue();
            progress?.Report($"Läser {folder} på webbplatsen… ({files.Count} filer hittills)");
            foreach (var entry in await client.ListAsync(folder))
            {
                if (!entry.IsDirectory) files.Add(entry);
                else if (entry.Name != ".git") folders.Enqueue(entry.FullPath);
            }
        }
        return files;
    }

    // One manifest per site, local folder and server root: another folder starts afresh.
    private static string ManifestPath(SiteProfile site)
    {
        var key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(site.LocalFolder + "|" + site.Root)))[..12];
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "WebForge", "Synk", site.Id + "-" + key + ".json");
    }

    public static Dictionary<string, SyncRecord> LoadManifest(SiteProfile site)
    {
        try
        {
            var path = ManifestPath(site);
            if (File.Exists(path))
                return JsonSerializer.Deserialize<Dictionary<string, SyncRecord>>(File.ReadAllText(path)) ?? new();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
        return new();
    }

    public static void SaveManifest(SiteProfile site, Dictionary<string, SyncRecord> manifest)
    {
        var path = ManifestPath(site);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(manifest));
        File.Move(path + ".tmp", path, overwrite: true);
    }

    /// <summary>Sorts every file into upload, download or equal; equal files are recorded in the manifest.</summary>
    public static SyncComparison Compare(SiteProfile site, string localRoot, IEnumerable<RemoteEntry> remote, Dictionary<string, SyncRecord> manifest)
    {
        var local = new Dictionary<string, FileInfo>();
        var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.System };
        foreach (var path in Directory.EnumerateFiles(localRoot, "*", options))
        {
            var rel = Path.GetRelativePath(localRoot, path).Replace('\\', '/');
            if (!rel.Split('/').Contains(".git") && !Path.GetFileName(path).StartsWith(PreviewCopy, StringComparison.Ordinal))
                local[rel] = new FileInfo(path);
        }
        var onServer = new Dictionary<string, RemoteEntry>();
        foreach (var entry in remote.Where(e => !e.IsDirectory && !e.Name.StartsWith(PreviewCopy, StringComparison.Ordinal)))
        {
            if (site.Root == "/") onServer[entry.FullPath.TrimStart('/')] = entry;
            else if (entry.FullPath.StartsWith(site.Root + "/", StringComparison.Ordinal)) onServer[entry.FullPath[(site.Root.Length + 1)..]] = entry;
        }

        var uploads = new List<SyncItem>();
        var downloads = new List<SyncItem>();
        int unchanged = 0;
        foreach (var rel in local.Keys.Union(onServer.Keys).Order(StringComparer.OrdinalIgnoreCase))
        {
            local.TryGetValue(rel, out var file);
            onServer.TryGetValue(rel, out var entry);
            manifest.TryGetValue(rel, out var record);
            SyncItem Item(string status, bool check = true) => new()
            {
                RelativePath = rel,
                LocalPath = Path.Combine(localRoot, rel.Replace('/', Path.DirectorySeparatorChar)),
                RemotePath = RemoteClientFactory.Combine(site.Root, rel),
                RemoteSize = entry?.Size ?? 0,
                Status = status,
                IsChecked = check
            };

            if (entry == null) { uploads.Add(Item("Finns bara på datorn")); continue; }
            if (file == null) { downloads.Add(Item("Finns bara på webbplatsen")); continue; }

            bool localChanged = record == null || record.LocalSize != file.Length || record.LocalModified != file.LastWriteTimeUtc;
            // A null RemoteModified (just transferred) compares by size only.
            bool remoteChanged = record == null || record.RemoteSize != entry.Size
                                 || (record.RemoteModified is { } time && time != entry.Modified);
            // Without a record the sizes are all there is to go on: equal sizes count as equal.
            if (record == null ? file.Length == entry.Size : !localChanged && !remoteChanged)
            {
                manifest[rel] = new SyncRecord { LocalSize = file.Length, LocalModified = file.LastWriteTimeUtc, RemoteSize = entry.Size, RemoteModified = entry.Modified };
                unchanged++;
            }
            else if (record == null) uploads.Add(Item(Differs, false));
            else if (localChanged && remoteChanged) uploads.Add(Item(Conflict, false));
            else if (localChanged) uploads.Add(Item("Ändrad på datorn sedan förra synken"));
            else downloads.Add(Item("Ändrad på webbplatsen sedan förra synken"));
        }
        // Records of files gone from both sides are dropped.
        foreach (var gone in manifest.Keys.Where(k => !local.ContainsKey(k) && !onServer.ContainsKey(k)).ToList())
            manifest.Remove(gone);
        return new SyncComparison(uploads, downloads, unchanged);
    }

    /// <summary>After an upload of size bytes: the file compares as unchanged next time.</summary>
    public static void MarkUploaded(Dictionary<string, SyncRecord> manifest, SyncItem item, long size)
    {
        var file = new FileInfo(item.LocalPath);
        manifest[item.RelativePath] = new SyncRecord { LocalSize = file.Length, LocalModified = file.LastWriteTimeUtc, RemoteSize = size };
    }

    /// <summary>After a download: the local copy is the server's file.</summary>
    public static void MarkDownloaded(Dictionary<string, SyncRecord> manifest, SyncItem item)
    {
        var file = new FileInfo(item.LocalPath);
        manifest[item.RelativePath] = new SyncRecord { LocalSize = file.Length, LocalModified = file.LastWriteTimeUtc, RemoteSize = file.Length };
    }
}
