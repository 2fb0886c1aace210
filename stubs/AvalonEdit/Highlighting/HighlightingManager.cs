// Part of a plain stand-in for the editor control package (ICSharpCode.AvalonEdit), which no registry here serves.
namespace ICSharpCode.AvalonEdit.Highlighting;

/// <summary>A syntax definition; the stand-in shows no colours.</summary>
public interface IHighlightingDefinition
{
}

/// <summary>The registry of syntax definitions by name.</summary>
public class HighlightingManager
{
    private readonly Dictionary<string, IHighlightingDefinition> _byName = new(StringComparer.OrdinalIgnoreCase);

    public static HighlightingManager Instance { get; } = new();

    public void RegisterHighlighting(string name, string[]? extensions, IHighlightingDefinition highlighting)
    {
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(highlighting);
        lock (_byName)
            _byName[name] = highlighting;
    }

    public IHighlightingDefinition? GetDefinition(string name)
    {
        lock (_byName)
            return _byName.GetValueOrDefault(name);
    }
}
