/*
 * Tests SyncService's comparison of a local folder with a remote listing and a manifest of the
 * last sync. It also tests the recursive listing on the real FTP server. Remote builds entries
 * under /www with the fixed time Then, which matches the site's RemoteRoot, and the site's
 * LocalFolder is the test's temp folder.
 */
using WebForge.Services;
using WebForge.Services.Remote;
using Xunit;

namespace WebForge.Tests;

public class SyncServiceTests : IClassFixture<RemoteServers>, IDisposable
{
    private static readonly DateTime Then = new(2024, 5, 1, 12, 0, 0, DateTimeKind.Utc);
    private readonly RemoteServers _servers;
    private readonly string _local = Directory.CreateTempSubdirectory("wf-sync").FullName;
    private readonly SiteProfile _site;

    public SyncServiceTests(RemoteServers servers)
    {
        _servers = servers;
        // The comparison tests need no server, because Compare takes the listing as a list.
        _site = new SiteProfile { RemoteRoot = "/www", LocalFolder = _local };
    }

    public void Dispose() => Directory.Delete(_local, true);

    private void Local(string rel, string text)
    {
        var path = Path.Combine(_local, rel);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    /// <summary>
    /// The modified time defaults to Then, so two entries differ only in size unless a time is
    /// given.
    /// </summary>
    private static RemoteEntry Remote(string rel, long size, DateTime? modified = null)
        => new("/www/" + rel, Path.GetFileName(rel), false, size, modified ?? Then);

    private static string[] Names(List<SyncItem> items) => items.Select(i => i.RelativePath).ToArray();

    [Fact]
    public void FirstCompareSendsOneSidedFilesAcrossAndTransfersLeaveNothingToDo()
    {
        Local("a.html", "aaaa");
        Local("c.txt", "cc");
        Local("d.txt", "ddd");
        // The folder entry and the file outside /www are not compared. c.txt has the same size on
        // both sides and is the one unchanged file.
        var remote = new List<RemoteEntry>
        {
            Remote("css/b.css", 4), Remote("c.txt", 2), Remote("d.txt", 5),
            new("/www/css", "css", true, 0, Then), new("/annat/x.txt", "x.txt", false, 1, Then)
        };
        var manifest = SyncService.LoadManifest(_site);

        var first = SyncService.Compare(_site, _local, remote, manifest);

        // a.html exists only locally and b.css only remotely. d.txt is 3 bytes locally and 5
        // remotely, and with no manifest it lands in Uploads unchecked.
        Assert.Equal(new[] { "a.html", "d.txt" }, Names(first.Uploads));
        Assert.Equal(new[] { "css/b.css" }, Names(first.Downloads));
        Assert.Equal(1, first.Unchanged);
        var a = first.Uploads[0];
        Assert.Equal(("/www/a.html", Path.Combine(_local, "a.html"), true), (a.RemotePath, a.LocalPath, a.IsChecked));
        // Same file, other size, and no earlier sync: which one is newer is not known.
        var d = first.Uploads[1];
        Assert.StartsWith("Skiljer sig", d.Status);
        Assert.Equal((5L, false), (d.RemoteSize, d.IsChecked));

        // a.html went up minified (3 bytes), d.txt went up, b.css came down.
        SyncService.MarkUploaded(manifest, a, 3);
        SyncService.MarkUploaded(manifest, d, 3);
        // The local copy is written first, as a real download would leave it, before it is marked.
        Local("css/b.css", "bbbb");
        SyncService.MarkDownloaded(manifest, first.Downloads[0]);
        SyncService.SaveManifest(_site, manifest);

        var after = new List<RemoteEntry> { Remote("a.html", 3, Then.AddHours(1)), Remote("css/b.css", 4), Remote("c.txt", 2), Remote("d.txt", 3, Then.AddHours(1)) };
        // The manifest is reloaded from disk, so this also checks that SaveManifest and
        // LoadManifest round-trip.
        var next = SyncService.Compare(_site, _local, after, SyncService.LoadManifest(_site));
        Assert.Empty(next.Uploads);
        Assert.Empty(next.Downloads);
        Assert.Equal(4, next.Unchanged);
    }

    [Fact]
    public void ChangesSinceTheLastSyncGoTheirWayAndChangesOnBothSidesAreAConflict()
    {
        foreach (var name in new[] { "lokal.txt", "server.txt", "bada.txt", "lika.txt" })
            Local(name, "1234");
        var remote = new List<RemoteEntry> { Remote("lokal.txt", 4), Remote("server.txt", 4), Remote("bada.txt", 4), Remote("lika.txt", 4) };
        var manifest = new Dictionary<string, SyncRecord>();
        // The same dictionary is passed to the second Compare, which can tell the two sides apart
        // only through what this first call recorded.
        Assert.Equal(4, SyncService.Compare(_site, _local, remote, manifest).Unchanged);

        Local("lokal.txt", "123456");
        Local("bada.txt", "12345");
        // lokal changed only on disk, server only in time on the server, and bada on both sides;
        // lika is left as it was.
        remote = [Remote("lokal.txt", 4), Remote("server.txt", 4, Then.AddMinutes(5)), Remote("bada.txt", 9), Remote("lika.txt", 4)];
        var result = SyncService.Compare(_site, _local, remote, manifest);

        Assert.Equal(new[] { "bada.txt", "lokal.txt" }, Names(result.Uploads));
        Assert.StartsWith("Ändrad på båda", result.Uploads[0].Status);
        Assert.False(result.Uploads[0].IsChecked);
        Assert.StartsWith("Ändrad på datorn", result.Uploads[1].Status);
        Assert.Equal(new[] { "server.txt" }, Names(result.Downloads));
        Assert.StartsWith("Ändrad på webbplatsen", result.Downloads[0].Status);
        Assert.Equal(1, result.Unchanged);
    }

    [Fact]
    public async Task ListRemoteAsyncFindsEveryFileBelowTheRootOnARealServer()
    {
        var site = _servers.Site("FTP");
        site.LocalFolder = _local;
        // .htaccess syncs; the live preview's copy of an unsaved page is listed but never synced.
        foreach (var rel in new[] { "index.html", "css/site.css", "css/img/logo.png", ".git/config", ".htaccess", "css/.wf-preview-x.php" })
        {
            // Each file is written straight into the FTP home under the site root and also locally
            // with the same text, so the sizes match.
            var path = Path.Combine(_servers.FtpHome, site.Root.TrimStart('/'), rel);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, rel);
            Local(rel, rel);
        }
        using var client = RemoteClientFactory.Create(site);
        await client.ConnectAsync();

        var files = await SyncService.ListRemoteAsync(client, site.Root, null, CancellationToken.None);

        // .git is not listed, while the preview copy is; ordinal sorting makes the order fixed.
        Assert.Equal(new[] { "/.htaccess", "/css/.wf-preview-x.php", "/css/img/logo.png", "/css/site.css", "/index.html" }.Select(p => site.Root + p),
            files.Select(f => f.FullPath).Order(StringComparer.Ordinal));
        var result = SyncService.Compare(site, _local, files, new Dictionary<string, SyncRecord>());
        // Four unchanged means the preview copy is skipped by Compare, while .htaccess is
        // compared.
        Assert.Equal((0, 0, 4), (result.Uploads.Count, result.Downloads.Count, result.Unchanged));
    }
}
