using System.Net.Security;
using FluentFTP;
using FluentFTP.Exceptions;

namespace WebForge.Services.Remote;

/// <summary>FTP, or FTPS with explicit TLS, through FluentFTP.</summary>
public sealed class FtpRemoteClient : IRemoteClient
{
    private readonly AsyncFtpClient _ftp;
    // FluentFTP runs one command at a time on its connection, and the editor's tree, the preview and
    // the sync share this client, so every operation waits its turn.
    private readonly SemaphoreSlim _turn = new(1, 1);

    public SiteProfile Site { get; }

    public FtpRemoteClient(SiteProfile site)
    {
        Site = site;
        _ftp = new AsyncFtpClient(site.Host, site.User, site.Password, site.Port > 0 ? site.Port : 21);
        bool tls = string.Equals(site.Protocol, "FTPS", StringComparison.OrdinalIgnoreCase);
        _ftp.Config.EncryptionMode = tls ? FtpEncryptionMode.Explicit : FtpEncryptionMode.None;
        // With AcceptAnyCertificate the handler below is skipped and every certificate is taken.
        _ftp.Config.ValidateAnyCertificate = site.AcceptAnyCertificate;
        _ftp.ValidateCertificate += (_, e) => e.Accept = e.PolicyErrors == SslPolicyErrors.None;
    }

    public Task ConnectAsync() => InTurn(() => _ftp.Connect());

    public async Task<IReadOnlyList<RemoteEntry>> ListAsync(string folder)
    {
        FtpListItem[] items;
        try
        {
            items = await InTurn(() => _ftp.GetListing(folder));
        }
        // 550 is the usual answer for a missing folder; some servers (pyftpdlib) answer 501.
        catch (FtpCommandException ex) when (ex.CompletionCode is "550" or "501")
        {
            throw RemoteClientFactory.MissingFolder(folder, ex);
        }
        return items.Where(i => i.Name is not ("." or ".."))
            .Select(i => new RemoteEntry(RemoteClientFactory.Combine(folder, i.Name), i.Name,
                i.Type == FtpObjectType.Directory, Math.Max(i.Size, 0), i.Modified))
            .ToList();
    }

    public async Task DownloadAsync(string remotePath, string localPath)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(localPath))!);
        if (await InTurn(() => _ftp.DownloadFile(localPath, remotePath, FtpLocalExists.Overwrite)) != FtpStatus.Success)
            throw new IOException("Kunde inte hämta " + remotePath);
    }

    public async Task UploadAsync(string localPath, string remotePath)
    {
        if (await InTurn(() => _ftp.UploadFile(localPath, remotePath, FtpRemoteExists.Overwrite, createRemoteDir: true)) != FtpStatus.Success)
            throw new IOException("Kunde inte ladda upp " + remotePath);
    }

    public Task CreateDirectoryAsync(string path) => InTurn(() => _ftp.CreateDirectory(path, force: true));

    public Task RenameAsync(string from, string to) => InTurn(() => _ftp.Rename(from, to));

    public Task DeleteFileAsync(string path) => InTurn(() => _ftp.DeleteFile(path));

    // FluentFTP removes the folder's contents first.
    public Task DeleteDirectoryAsync(string path) => InTurn(() => _ftp.DeleteDirectory(path));

    public void Dispose() => _ftp.Dispose();

    private async Task<T> InTurn<T>(Func<Task<T>> operation)
    {
        await _turn.WaitAsync();
        try
        {
            return await operation();
        }
        finally
        {
            _turn.Release();
        }
    }

    private Task InTurn(Func<Task> operation) => InTurn(async () =>
    {
        await operation();
        return true;
    });
}
