using System.Collections.ObjectModel;
using System.ComponentModel;

namespace WebForge.Models;

/// <summary>A file or folder in the local explorer. A folder's children are read when it is expanded.</summary>
public sealed class FileNode : INotifyPropertyChanged
{
    private bool _isExpanded;
    private bool _loaded;

    public FileNode(string fullPath, bool isDirectory)
    {
        FullPath = fullPath;
        IsDirectory = isDirectory;
        Name = Path.GetFileName(fullPath.TrimEnd('\\', '/'));
        // An unread folder holds one placeholder so the tree shows it as expandable.
        if (isDirectory) Children.Add(new FileNode());
    }

    private FileNode()
    {
        FullPath = "";
        Name = "…";
        IsPlaceholder = true;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Name { get; }
    public string FullPath { get; }
    public bool IsDirectory { get; }
    public bool IsPlaceholder { get; }
    public ObservableCollection<FileNode> Children { get; } = new();

    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            if (_isExpanded == value) return;
            _isExpanded = value;
            if (value) LoadChildren(false);
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsExpanded)));
        }
    }

    /// <summary>Reads the folder: folders first, then files, each by name; hidden entries are left out.</summary>
    public void LoadChildren(bool force)
    {
        if (!IsDirectory || (_loaded && !force)) return;
        _loaded = true;
        Children.Clear();
        try
        {
            var entries = new DirectoryInfo(FullPath).EnumerateFileSystemInfos()
                .Where(e => (e.Attributes & (FileAttributes.Hidden | FileAttributes.System)) == 0)
                .OrderBy(e => e is FileInfo)
                .ThenBy(e => e.Name, StringComparer.CurrentCultureIgnoreCase);
            foreach (var e in entries)
                Children.Add(new FileNode(e.FullName, e is DirectoryInfo));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // An unreadable folder is shown empty.
        }
    }
}
