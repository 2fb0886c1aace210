// Part of a plain stand-in for the editor control package (ICSharpCode.AvalonEdit), which no registry here serves.
using System.Windows;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Editing;

namespace ICSharpCode.AvalonEdit.Folding;

/// <summary>A fold region produced by a folding strategy.</summary>
public class NewFolding
{
    public NewFolding(int start, int end)
    {
        StartOffset = start;
        EndOffset = end;
    }

    public int StartOffset { get; }
    public int EndOffset { get; }
}

/// <summary>Takes the fold regions of a document; the stand-in shows no fold markers, so it keeps none.</summary>
public class FoldingManager
{
    public static FoldingManager Install(TextArea textArea) => new();

    public static void Uninstall(FoldingManager manager)
    {
    }

    public void UpdateFoldings(IEnumerable<NewFolding> newFoldings, int firstErrorOffset)
    {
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
