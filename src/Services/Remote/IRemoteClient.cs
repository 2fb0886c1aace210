namespace WebForge.Services.Remote;

/// <summary>A connection to one site's server. Paths are "/"-separated server paths.</summary>
public interface IRemoteClient : IDisposable
{
    SiteProfile Site { get; }

    Task ConnectAsync();

    /// <summary>The files and folders directly in the folder (without "." and "..").</summary>
    Task<IReadOnlyList<RemoteEntry>> ListAsync(string folder);

    /// <summary>Downloads to localPath, creating its folder; a missing remote file throws.</summary>
    Task DownloadAsync(string remotePath, string localPath);

    /// <summary>Uploads over any existing file, creating missing remote folders.</summary>
    Task UploadAsync(string localPath, string remotePath);

    Task CreateDirectoryAsync(string path);

    Task RenameAsync(string from, string to);

    Task DeleteFileAsync(string path);

    /// <summary>Deletes the folder with all its contents.</summary>
    Task DeleteDirectoryAsync(string path);
}
