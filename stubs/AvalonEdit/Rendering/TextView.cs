// Part of a plain stand-in for the editor control package (ICSharpCode.AvalonEdit), which no registry here serves.
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;

namespace ICSharpCode.AvalonEdit.Rendering;

public enum KnownLayer
{
    Background,
    Selection,
    Text,
    Caret,
}

/// <summary>Draws behind the text. The stand-in keeps renderers but never paints them.</summary>
public interface IBackgroundRenderer
{
    KnownLayer Layer { get; }
    void Draw(TextView textView, DrawingContext drawingContext);
}

/// <summary>A visible line of the text box.</summary>
public sealed class VisualLine
{
    internal VisualLine(DocumentLine line)
    {
        FirstDocumentLine = line;
        LastDocumentLine = line;
    }

    public DocumentLine FirstDocumentLine { get; }
    public DocumentLine LastDocumentLine { get; }
}

/// <summary>The view side of the text area: scrolling, visible lines and the colours the callers set.</summary>
public class TextView
{
    private readonly TextArea _area;
    private ReadOnlyCollection<VisualLine>? _visualLines;

    internal TextView(TextArea area)
    {
        _area = area;
    }

    public IList<IBackgroundRenderer> BackgroundRenderers { get; } = new List<IBackgroundRenderer>();
    public TextDocument Document => _area.Document;
    public Brush? CurrentLineBackground { get; set; }
    public Pen? CurrentLineBorder { get; set; }
    public Brush? LinkTextForegroundBrush { get; set; }
    public Vector ScrollOffset => new(_area.HorizontalOffset, _area.VerticalOffset);
    public bool VisualLinesValid => _visualLines is not null;

    public event EventHandler? ScrollOffsetChanged;

    public ReadOnlyCollection<VisualLine> VisualLines
    {
        get
        {
            EnsureVisualLines();
            return _visualLines!;
        }
    }

    /// <summary>Collects the document lines that the text box shows now.</summary>
    public void EnsureVisualLines()
    {
        if (_visualLines is not null)
            return;
        var lines = new List<VisualLine>();
        var first = _area.GetFirstVisibleLineIndex();
        var last = _area.GetLastVisibleLineIndex();
        if (first >= 0 && last >= first)
        {
            var document = Document;
            var length = document.TextLength;
            var from = document.GetLineByOffset(Math.Clamp(_area.GetCharacterIndexFromLineIndex(first), 0, length)).LineNumber;
            var to = document.GetLineByOffset(Math.Clamp(_area.GetCharacterIndexFromLineIndex(last), 0, length)).LineNumber;
            for (var number = from; number <= to; number++)
                lines.Add(new VisualLine(document.GetLineByNumber(number)));
        }
        _visualLines = lines.AsReadOnly();
    }

    public void Redraw()
    {
        _visualLines = null;
        _area.InvalidateVisual();
    }

    internal void OnScrollChanged()
    {
        _visualLines = null;
        ScrollOffsetChanged?.Invoke(this, EventArgs.Empty);
    }
}

/// <summary>Rectangles of a segment on screen; the stand-in does not paint, so it gives none.</summary>
public static class BackgroundGeometryBuilder
{
    public static IEnumerable<Rect> GetRectsForSegment(TextView textView, ISegment segment, bool extendToFullWidthAtLineEnd = false)
        => Enumerable.Empty<Rect>();
}
