namespace WebForge.Services.Remote;

/// <summary>A file or folder on the server; Size and Modified (UTC) are what the server reports.</summary>
public sealed record RemoteEntry(string FullPath, string Name, bool IsDirectory, long Size, DateTime Modified);
