namespace WebForge.Services.Remote;

public static class RemoteClientFactory
{
    /// <summary>The client for the site's protocol: SFTP, or FTP/FTPS for anything else.</summary>
    public static IRemoteClient Create(SiteProfile site)
        => string.Equals(site.Protocol, "SFTP", StringComparison.OrdinalIgnoreCase)
            ? new SftpRemoteClient(site)
            : new FtpRemoteClient(site);

    /// <summary>The folder of a server path: "/a/b.txt" gives "/a", "/a" gives "/".</summary>
    public static string Parent(string path)
    {
        var trimmed = path.TrimEnd('/');
        int slash = trimmed.LastIndexOf('/');
        return slash <= 0 ? "/" : trimmed[..slash];
    }

    public static string Combine(string folder, string name)
        => folder.TrimEnd('/') + "/" + name.Trim('/');

    /// <summary>The entry for a server path, or null when it (or its folder) is not there.</summary>
    public static async Task<RemoteEntry?> GetEntryAsync(IRemoteClient client, string path)
    {
        string name = path.TrimEnd('/');
        name = name[(name.LastIndexOf('/') + 1)..];
        try
        {
            var entries = await client.ListAsync(Parent(path));
            return entries.FirstOrDefault(e => e.Name == name);
        }
        catch (DirectoryNotFoundException)
        {
            return null;
        }
    }

    /// <summary>The error the clients throw for a folder that does not exist.</summary>
    internal static DirectoryNotFoundException MissingFolder(string folder, Exception inner)
        => new("Mappen finns inte på servern: " + folder, inner);
}
