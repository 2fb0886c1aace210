// Part of a plain stand-in for the editor control package (ICSharpCode.AvalonEdit), which no registry here serves.
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Documents;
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

/// <summary>Draws with the text. The stand-in paints every renderer over the text box, whatever its layer.</summary>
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
    private RendererAdorner? _adorner;

    internal TextView(TextArea area)
    {
        _area = area;
        // The renderers paint on an adorner over the box, which lives while the box is in a window.
        area.Loaded += (_, _) =>
        {
            if (_adorner is null && AdornerLayer.GetAdornerLayer(area) is { } layer)
                layer.Add(_adorner = new RendererAdorner(this, area));
        };
        area.Unloaded += (_, _) =>
        {
            if (_adorner is not null)
                (VisualTreeHelper.GetParent(_adorner) as AdornerLayer)?.Remove(_adorner);
            _adorner = null;
        };
    }

    internal TextArea Area => _area;

    public IList<IBackgroundRenderer> BackgroundRenderers { get; } = new List<IBackgroundRenderer>();
    public TextDocument Document => _area.Document;
    public Brush? CurrentLineBackground { get; set; }
    public Pen? CurrentLineBorder { get; set; }
    public Brush? LinkTextForegroundBrush { get; set; }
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
        _adorner?.InvalidateVisual();
    }

    internal void OnScrollChanged()
    {
        Redraw();
        ScrollOffsetChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Lets every background renderer draw; the visible lines are collected afresh, as the box may have been resized.</summary>
    internal void Render(DrawingContext drawingContext)
    {
        _visualLines = null;
        foreach (var renderer in BackgroundRenderers)
            renderer.Draw(this, drawingContext);
    }

    /// <summary>Paints the background renderers over the text box, clipped to it.</summary>
    private sealed class RendererAdorner : Adorner
    {
        private readonly TextView _view;

        internal RendererAdorner(TextView view, UIElement area) : base(area)
        {
            _view = view;
            IsHitTestVisible = false;
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            drawingContext.PushClip(new RectangleGeometry(new Rect(AdornedElement.RenderSize)));
            _view.Render(drawingContext);
            drawingContext.Pop();
        }
    }
}

/// <summary>Rectangles of a segment on screen, in the text box's coordinates.</summary>
public static class BackgroundGeometryBuilder
{
    /// <summary>The rectangle of a segment on one visual line, from the box's character positions; other segments give none.</summary>
    public static IEnumerable<Rect> GetRectsForSegment(TextView textView, ISegment segment)
    {
        if (segment.Length <= 0)
            return [];
        var start = textView.Area.GetRectFromCharacterIndex(segment.Offset);
        // The trailing edge of the last character stays on that character's line, also where the box wraps.
        var end = textView.Area.GetRectFromCharacterIndex(segment.EndOffset - 1, true);
        if (start.IsEmpty || end.IsEmpty || Math.Abs(start.Top - end.Top) > 0.5 || end.Left < start.Left)
            return [];
        return [new Rect(start.Left, start.Top, end.Left - start.Left, start.Height)];
    }
}
