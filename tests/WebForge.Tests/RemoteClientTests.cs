/*
 * Runs the FTP, FTPS and SFTP clients against the live loopback servers of the RemoteServers
 * fixture. Each protocol goes through upload, listing, entry lookup, download, rename, folder
 * creation and deletion in a single pass. Every test gets a fresh remote root from Site and its
 * own local temp folder, which Dispose removes. The "Settings" collection keeps these tests from
 * running alongside other tests that read or write the shared saved settings.
 */
using WebForge.Services.Remote;
using Xunit;

namespace WebForge.Tests;

// SFTP stores the server's host key through SettingsService.Save.
[Collection("Settings")]
public class RemoteClientTests : IClassFixture<RemoteServers>, IDisposable
{
    private readonly RemoteServers _servers;
    /// <summary>
    /// xUnit builds a new instance for every test, so each test writes into its own temp folder.
    /// </summary>
    private readonly string _local = Directory.CreateTempSubdirectory("wf-remote").FullName;

    public RemoteClientTests(RemoteServers servers) => _servers = servers;

    public void Dispose() => Directory.Delete(_local, true);

    /// <summary>
    /// Writes the text into the test's temp folder and returns the full path, ready to pass to
    /// UploadAsync.
    /// </summary>
    private string LocalFile(string name, string text)
    {
        var path = Path.Combine(_local, name);
        File.WriteAllText(path, text);
        return path;
    }

    [Theory]
    [InlineData("FTP")]
    [InlineData("FTPS")]
    [InlineData("SFTP")]
    public async Task ClientDoesEveryFileOperationOnARealServer(string protocol)
    {
        var site = _servers.Site(protocol);
        string root = site.Root;
        // The factory picks the client from site.Protocol, and ConnectAsync has to run before any
        // file call.
        using var client = RemoteClientFactory.Create(site);
        await client.ConnectAsync();

        // Upload creates the missing folders, and a second upload overwrites.
        string file = root + "/sub/deep/a.txt";
        await client.UploadAsync(LocalFile("a.txt", "hej"), file);
        // The second content is 8 bytes against the first one's 3, so the size check on the entry
        // below proves that the file was overwritten and not kept.
        await client.UploadAsync(LocalFile("a2.txt", "hej igen"), file);

        var top = await client.ListAsync(root);
        // The listing holds only the direct children of the root, which here is the single "sub"
        // folder; the deeper folders and the file do not appear.
        Assert.Equal(new[] { (root + "/sub", "sub", true) }, top.Select(e => (e.FullPath, e.Name, e.IsDirectory)));
        var entry = await RemoteClientFactory.GetEntryAsync(client, file);
        Assert.NotNull(entry);
        Assert.Equal(8, entry.Size);
        Assert.InRange(entry.Modified, DateTime.UtcNow.AddDays(-1), DateTime.UtcNow.AddDays(1));
        // Null is expected both for a missing file in an existing folder and for a file whose
        // parent folder is missing.
        Assert.Null(await RemoteClientFactory.GetEntryAsync(client, root + "/sub/deep/saknas.txt"));
        Assert.Null(await RemoteClientFactory.GetEntryAsync(client, root + "/saknas/saknas.txt"));

        // Download creates the local folder; a missing file throws.
        string copy = Path.Combine(_local, "ner", "under", "a.txt");
        await client.DownloadAsync(file, copy);
        Assert.Equal("hej igen", File.ReadAllText(copy));
        // The failing download must not leave a partial local file behind, which the next assert
        // checks.
        await Assert.ThrowsAnyAsync<Exception>(() => client.DownloadAsync(root + "/saknas.txt", Path.Combine(_local, "x.txt")));
        Assert.False(File.Exists(Path.Combine(_local, "x.txt")));

        await client.RenameAsync(file, root + "/sub/deep/b.txt");
        // After the rename the old name is gone and only the new one is listed.
        Assert.Equal(new[] { "b.txt" }, (await client.ListAsync(root + "/sub/deep")).Select(e => e.Name));

        await client.CreateDirectoryAsync(root + "/sub/ny");
        Assert.Contains(await client.ListAsync(root + "/sub"), e => e.Name == "ny" && e.IsDirectory);
        await client.UploadAsync(LocalFile("c.txt", "c"), root + "/c.txt");
        await client.DeleteFileAsync(root + "/c.txt");

        // The folder goes with everything in it.
        await client.DeleteDirectoryAsync(root + "/sub");
        // The root is empty only if both the single-file delete and the recursive folder delete
        // worked.
        Assert.Empty(await client.ListAsync(root));
    }

    [Fact]
    public async Task FtpClientTakesOverlappingCallsInTurn()
    {
        // The editor's tree, the preview and the sync share one client and overlap their calls.
        var site = _servers.Site("FTP");
        // Both uploads start before either is awaited, so the one client has to handle two calls
        // at the same time; both files being listed shows that neither was lost.
        using var client = RemoteClientFactory.Create(site);
        await client.ConnectAsync();
        await Task.WhenAll(client.UploadAsync(LocalFile("a.txt", "a"), site.Root + "/a.txt"),
            client.UploadAsync(LocalFile("b.txt", "b"), site.Root + "/b.txt"));
        // The listing is sorted before the compare because the server's order is not relied on.
        Assert.Equal(new[] { "a.txt", "b.txt" }, (await client.ListAsync(site.Root)).Select(e => e.Name).Order());
    }

    [Fact]
    public async Task FtpsRefusesAnUntrustedCertificateUnlessTheSiteAcceptsAny()
    {
        var site = _servers.Site("FTPS");
        // Site turns AcceptAnyCertificate on for FTPS, and turning it off makes the fixture's
        // self-signed certificate fail at connect.
        site.AcceptAnyCertificate = false;
        using (var client = RemoteClientFactory.Create(site))
            await Assert.ThrowsAnyAsync<Exception>(client.ConnectAsync);
    }

    [Fact]
    public async Task SftpStoresTheHostKeyAndRefusesAChangedOne()
    {
        var site = _servers.Site("SFTP");
        // The site starts with no stored fingerprint, so this first connect records the server's
        // fingerprint on the profile.
        using (var client = RemoteClientFactory.Create(site))
            await client.ConnectAsync();
        Assert.Equal(_servers.HostKeyFingerprint, site.HostKeyFingerprint);

        // The stored key still connects.
        using (var client = RemoteClientFactory.Create(site))
            await client.ConnectAsync();

        // Any fingerprint that differs from the server's one acts as a changed host key.
        site.HostKeyFingerprint = "AAAAC3NzaC1lZDI1NTE5AAAAIHRlc3Rub3R0aGVzZXJ2ZXJzb3dua2V5";
        using (var client = RemoteClientFactory.Create(site))
        {
            // The refusal surfaces as InvalidOperationException, and the stored fingerprint is
            // then checked to be left unchanged.
            var ex = await Assert.ThrowsAsync<InvalidOperationException>(client.ConnectAsync);
            Assert.Contains("nyckel har ändrats", ex.Message);
        }
        Assert.Equal("AAAAC3NzaC1lZDI1NTE5AAAAIHRlc3Rub3R0aGVzZXJ2ZXJzb3dua2V5", site.HostKeyFingerprint);
    }
}
