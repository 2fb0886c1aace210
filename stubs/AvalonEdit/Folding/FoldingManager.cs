// Part of a plain stand-in for the editor control package (ICSharpCode.AvalonEdit), which no registry here serves.
using System.Windows;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;

namespace ICSharpCode.AvalonEdit.Folding;

/// <summary>A fold region produced by a folding strategy.</summary>
public class NewFolding
{
    public NewFolding()
    {
    }

    public NewFolding(int start, int end)
    {
        StartOffset = start;
        EndOffset = end;
    }

    public int StartOffset { get; set; }
    public int EndOffset { get; set; }
    public string? Name { get; set; }
}

/// <summary>A fold region held by the manager.</summary>
public sealed class FoldingSection
{
    internal FoldingSection(int startOffset, int endOffset, string? title)
    {
        StartOffset = startOffset;
        EndOffset = endOffset;
        Title = title;
    }

    public int StartOffset { get; }
    public int EndOffset { get; }
    public int Length => EndOffset - StartOffset;
    public string? Title { get; }
    public bool IsFolded { get; set; }
}

/// <summary>Keeps the fold regions of a document; the stand-in does not draw or collapse them, and
/// regions keep their offsets until the next update.</summary>
public class FoldingManager
{
    private List<FoldingSection> _foldings = new();

    public FoldingManager(TextDocument document)
    {
        Document = document;
    }

    public TextDocument Document { get; }
    public IReadOnlyList<FoldingSection> AllFoldings => _foldings;

    public static FoldingManager Install(TextArea textArea) => new(textArea.Document);

    public static void Uninstall(FoldingManager manager) => manager._foldings = new List<FoldingSection>();

    /// <summary>
    /// Replaces the regions with the new ones, keeping the folded state of regions that stay.
    /// Old regions from firstErrorOffset on are kept (-1: none are).
    /// </summary>
    public void UpdateFoldings(IEnumerable<NewFolding> newFoldings, int firstErrorOffset)
    {
        var old = _foldings;
        var result = new List<FoldingSection>();
        foreach (var folding in newFoldings)
        {
            if (folding.StartOffset < 0 || folding.EndOffset > Document.TextLength || folding.EndOffset <= folding.StartOffset)
                continue;
            var section = new FoldingSection(folding.StartOffset, folding.EndOffset, folding.Name);
            section.IsFolded = old.Any(o => o.IsFolded && o.StartOffset == section.StartOffset && o.EndOffset == section.EndOffset);
            result.Add(section);
        }
        if (firstErrorOffset >= 0)
            result.AddRange(old.Where(o => o.StartOffset >= firstErrorOffset
                && !result.Any(n => n.StartOffset == o.StartOffset && n.EndOffset == o.EndOffset)));
        result.Sort((a, b) => a.StartOffset.CompareTo(b.StartOffset));
        _foldings = result;
    }
}

/// <summary>The fold marker colours; set on the editor, inherited down. Nothing is painted.</summary>
public class FoldingMargin : FrameworkElement
{
    public static readonly DependencyProperty FoldingMarkerBrushProperty = Register("FoldingMarkerBrush", Brushes.Gray);
    public static readonly DependencyProperty FoldingMarkerBackgroundBrushProperty = Register("FoldingMarkerBackgroundBrush", Brushes.White);
    public static readonly DependencyProperty SelectedFoldingMarkerBrushProperty = Register("SelectedFoldingMarkerBrush", Brushes.Black);
    public static readonly DependencyProperty SelectedFoldingMarkerBackgroundBrushProperty = Register("SelectedFoldingMarkerBackgroundBrush", Brushes.White);

    private static DependencyProperty Register(string name, Brush defaultValue) => DependencyProperty.RegisterAttached(
        name, typeof(Brush), typeof(FoldingMargin),
        new FrameworkPropertyMetadata(defaultValue, FrameworkPropertyMetadataOptions.Inherits));
}
