namespace WebForge.Services.Remote;

/// <summary>What an open remote document remembers: its site and its path on the server.</summary>
public sealed record RemoteFile(string SiteId, string SiteName, string RemotePath);
