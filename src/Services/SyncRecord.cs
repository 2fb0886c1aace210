namespace WebForge.Services;

/// <summary>What a file looked like on both sides at the last sync.</summary>
public sealed class SyncRecord
{
    public long LocalSize { get; set; }
    public DateTime LocalModified { get; set; }
    public long RemoteSize { get; set; }
    /// <summary>Null after a transfer (the server's time is not known then); the next comparison fills it in.</summary>
    public DateTime? RemoteModified { get; set; }
}
