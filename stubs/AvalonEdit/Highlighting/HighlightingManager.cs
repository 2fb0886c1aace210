// Part of a plain stand-in for the editor control package (ICSharpCode.AvalonEdit), which no registry here serves.
namespace ICSharpCode.AvalonEdit.Highlighting;

/// <summary>A syntax definition; the stand-in keeps its name and shows no colours.</summary>
public interface IHighlightingDefinition
{
    string Name { get; }
}

/// <summary>The registry of syntax definitions by name and by file extension.</summary>
public class HighlightingManager
{
    private readonly Dictionary<string, IHighlightingDefinition> _byName = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, IHighlightingDefinition> _byExtension = new(StringComparer.OrdinalIgnoreCase);

    public static HighlightingManager Instance { get; } = new();

    public void RegisterHighlighting(string name, string[]? extensions, IHighlightingDefinition highlighting)
    {
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(highlighting);
        lock (_byName)
        {
            _byName[name] = highlighting;
            foreach (var extension in extensions ?? [])
                _byExtension[extension] = highlighting;
        }
    }

    public IHighlightingDefinition? GetDefinition(string name)
    {
        lock (_byName)
            return _byName.GetValueOrDefault(name);
    }

    /// <summary>The definition registered for an extension such as ".html".</summary>
    public IHighlightingDefinition? GetDefinitionByExtension(string extension)
    {
        lock (_byName)
            return _byExtension.GetValueOrDefault(extension);
    }
}
