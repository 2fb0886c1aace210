using Renci.SshNet;
using Renci.SshNet.Common;

namespace WebForge.Services.Remote;

/// <summary>SFTP through SSH.NET, with the server's host key checked against the site's fingerprint.</summary>
public sealed class SftpRemoteClient : IRemoteClient
{
    private readonly SftpClient _sftp;
    private string? _serverKey;
    private bool _keyChanged;

    public SiteProfile Site { get; }

    public SftpRemoteClient(SiteProfile site)
    {
        Site = site;
        _sftp = new SftpClient(site.Host, site.Port > 0 ? site.Port : 22, site.User, site.Password);
        _sftp.HostKeyReceived += (_, e) =>
        {
            // An empty fingerprint (a new or edited site) takes the server's key; any other key
            // than the stored one is refused.
            _serverKey = e.FingerPrintSHA256;
            _keyChanged = site.HostKeyFingerprint.Length > 0 && site.HostKeyFingerprint != _serverKey;
            e.CanTrust = !_keyChanged;
        };
    }

    public async Task ConnectAsync()
    {
        try
        {
            await _sftp.ConnectAsync(CancellationToken.None);
        }
        catch (Exception ex) when (_keyChanged)
        {
            throw new InvalidOperationException(
                $"Serverns nyckel har ändrats sedan du senast anslöt till {Site.Host}. Det kan betyda att någon utger sig för att vara servern, " +
                "så anslutningen avbröts. Har webbhotellet bytt nyckel: redigera webbplatsen och spara, så godkänns den nya nyckeln.", ex);
        }
        if (Site.HostKeyFingerprint.Length == 0 && _serverKey != null)
        {
            Site.HostKeyFingerprint = _serverKey;
            SettingsService.Save();
        }
    }

    public async Task<IReadOnlyList<RemoteEntry>> ListAsync(string folder)
    {
        var list = new List<RemoteEntry>();
        try
        {
            await foreach (var f in _sftp.ListDirectoryAsync(folder, CancellationToken.None))
            {
                if (f.Name is "." or "..")
                    continue;
                list.Add(new RemoteEntry(RemoteClientFactory.Combine(folder, f.Name), f.Name, f.IsDirectory,
                    f.IsDirectory ? 0 : f.Length, f.LastWriteTimeUtc));
            }
        }
        catch (SftpPathNotFoundException ex)
        {
            throw RemoteClientFactory.MissingFolder(folder, ex);
        }
        return list;
    }

    public async Task DownloadAsync(string remotePath, string localPath)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(localPath))!);
        // Written beside the target first, so a failed download leaves no half file behind.
        string part = localPath + ".part";
        try
        {
            await using (var stream = File.Create(part))
                await _sftp.DownloadFileAsync(remotePath, stream);
            File.Move(part, localPath, overwrite: true);
        }
        finally
        {
            File.Delete(part);
        }
    }

    public async Task UploadAsync(string localPath, string remotePath)
    {
        await EnsureFolderAsync(RemoteClientFactory.Parent(remotePath));
        await using var stream = File.OpenRead(localPath);
        await _sftp.UploadFileAsync(stream, remotePath, true, null, CancellationToken.None);
    }

    public Task CreateDirectoryAsync(string path) => EnsureFolderAsync(path);

    /// <summary>Creates the folder and any missing parents.</summary>
    private async Task EnsureFolderAsync(string path)
    {
        if (path == "/" || await _sftp.ExistsAsync(path))
            return;
        await EnsureFolderAsync(RemoteClientFactory.Parent(path));
        await _sftp.CreateDirectoryAsync(path);
    }

    public Task RenameAsync(string from, string to) => _sftp.RenameFileAsync(from, to, CancellationToken.None);

    public Task DeleteFileAsync(string path) => _sftp.DeleteFileAsync(path, CancellationToken.None);

    public async Task DeleteDirectoryAsync(string path)
    {
        // SFTP removes only empty folders, so the contents go first.
        foreach (var entry in await ListAsync(path))
        {
            if (entry.IsDirectory) await DeleteDirectoryAsync(entry.FullPath);
            else await DeleteFileAsync(entry.FullPath);
        }
        await _sftp.DeleteDirectoryAsync(path, CancellationToken.None);
    }

    public void Dispose() => _sftp.Dispose();
}
