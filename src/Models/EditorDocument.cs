using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text;
using ICSharpCode.AvalonEdit.Document;
using WebForge.Services.Remote;

namespace WebForge.Models;

/// <summary>One open tab: the text, where it came from and whether it has unsaved changes.</summary>
public sealed class EditorDocument : INotifyPropertyChanged
{
    private static int _nextId;

    private string? _filePath;
    private string _untitledName = "Namnlös";
    private bool _isDirty;
    private bool _isActive;

    public EditorDocument(string? filePath, string text, LanguageKind language)
    {
        _filePath = filePath;
        Language = language;
        Document = new TextDocument(text);
        // Every change of the text after opening marks the tab as changed until MarkSaved.
        Document.TextChanged += (_, _) => IsDirty = true;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public int Id { get; } = Interlocked.Increment(ref _nextId);
    public TextDocument Document { get; }
    public LanguageKind Language { get; private set; }

    /// <summary>New documents are written as UTF-8 without a BOM; opened files keep their own encoding.</summary>
    public Encoding Encoding { get; set; } = new UTF8Encoding(false);

    /// <summary>The server file this tab edits (its working copy is FilePath), or null for a local file.</summary>
    public RemoteFile? Remote { get; set; }
    public bool IsRemote => Remote != null;

    /// <summary>Size and modification time of the server's file when it was last read or written.</summary>
    public (long Size, DateTime? Modified)? RemoteStamp { get; set; }

    /// <summary>The file name offered by Save As for a new document.</summary>
    public string? SuggestedName { get; set; }

    public int CaretOffset { get; set; }
    public double VerticalOffset { get; set; }

    public string? FilePath
    {
        get => _filePath;
        private set { _filePath = value; OnChanged(); OnChanged(nameof(Title)); }
    }

    public string UntitledName
    {
        get => _untitledName;
        set { _untitledName = value; OnChanged(); OnChanged(nameof(Title)); }
    }

    public string Title => _filePath != null ? Path.GetFileName(_filePath) : _untitledName;

    public bool IsDirty
    {
        get => _isDirty;
        private set { if (_isDirty != value) { _isDirty = value; OnChanged(); } }
    }

    public bool IsActive
    {
        get => _isActive;
        set { if (_isActive != value) { _isActive = value; OnChanged(); } }
    }

    public void MarkSaved() => IsDirty = false;

    /// <summary>After Save As: the new path, and the language that its extension gives.</summary>
    public void SetPath(string path)
    {
        FilePath = path;
        Language = LanguageInfo.FromPath(path);
        OnChanged(nameof(Language));
    }

    private void OnChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
