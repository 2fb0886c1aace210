using System.ComponentModel;

namespace WebForge.Services;

/// <summary>One file to upload or download in the sync window.</summary>
public sealed class SyncItem : INotifyPropertyChanged
{
    private bool _isChecked = true;

    /// <summary>"/"-separated, below the site root and the local folder.</summary>
    public string RelativePath { get; init; } = "";
    public string LocalPath { get; init; } = "";
    public string RemotePath { get; init; } = "";
    /// <summary>0 when the file is not on the server.</summary>
    public long RemoteSize { get; init; }
    /// <summary>Why the file is listed, in Swedish.</summary>
    public string Status { get; init; } = "";

    public bool IsChecked
    {
        get => _isChecked;
        set
        {
            if (_isChecked == value)
                return;
            _isChecked = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
