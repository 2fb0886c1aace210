// Part of a plain stand-in for the editor control package (ICSharpCode.AvalonEdit), which no registry here serves.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Highlighting;

[assembly: XmlnsDefinition("http://icsharpcode.net/sharpdevelop/avalonedit", "ICSharpCode.AvalonEdit")]
[assembly: XmlnsPrefix("http://icsharpcode.net/sharpdevelop/avalonedit", "avalonedit")]

namespace ICSharpCode.AvalonEdit;

/// <summary>Editing options. Only the indentation ones change behaviour in the stand-in.</summary>
public class TextEditorOptions
{
    public int IndentationSize { get; set; } = 4;
    public bool ConvertTabsToSpaces { get; set; }
    public string IndentationString => ConvertTabsToSpaces ? new string(' ', IndentationSize) : "\t";
    public bool HighlightCurrentLine { get; set; }
    public bool EnableRectangularSelection { get; set; } = true;
    public bool CutCopyWholeLine { get; set; } = true;
}

/// <summary>A position in the view (1-based line and column).</summary>
public readonly record struct TextViewPosition(int Line, int Column)
{
    public TextViewPosition(TextLocation location) : this(location.Line, location.Column)
    {
    }

    public TextLocation Location => new(Line, Column);
}

/// <summary>The editor control: a TextArea (a text box) showing a TextDocument.</summary>
public class TextEditor : Control
{
    private readonly DispatcherTimer _hoverTimer;
    private TextDocument _document;
    private Point _hoverPoint;
    private bool _hovering;

    static TextEditor()
    {
        // No theme style or template: the text area is the only child. Focus goes straight to it.
        DefaultStyleKeyProperty.OverrideMetadata(typeof(TextEditor), new FrameworkPropertyMetadata(typeof(TextEditor)));
        FocusableProperty.OverrideMetadata(typeof(TextEditor), new FrameworkPropertyMetadata(false));
    }

    public TextEditor()
    {
        TextArea = new TextArea();
        foreach (var property in new[] { BackgroundProperty, ForegroundProperty, PaddingProperty,
                     BorderBrushProperty, BorderThicknessProperty, ContextMenuProperty })
            TextArea.SetBinding(property, new Binding(property.Name) { Source = this });
        SetResourceReference(BackgroundProperty, SystemColors.WindowBrushKey);
        SetResourceReference(ForegroundProperty, SystemColors.WindowTextBrushKey);
        AddVisualChild(TextArea);
        AddLogicalChild(TextArea);

        _document = TextArea.Document;
        _document.TextChanged += OnDocumentTextChanged;

        _hoverTimer = new DispatcherTimer { Interval = SystemParameters.MouseHoverTime };
        _hoverTimer.Tick += OnHoverTick;
        TextArea.MouseMove += OnAreaMouseMove;
        TextArea.MouseLeave += (_, e) =>
        {
            _hoverTimer.Stop();
            StopHover(e);
        };
    }

    /// <summary>Raised after every change of the text, and when another document is shown.</summary>
    public event EventHandler? TextChanged;

    /// <summary>Raised when the mouse rests over the text.</summary>
    public event MouseEventHandler? MouseHover;

    public event MouseEventHandler? MouseHoverStopped;

    public TextArea TextArea { get; }

    public TextDocument Document
    {
        get => _document;
        set
        {
            value ??= new TextDocument();
            if (ReferenceEquals(value, _document))
                return;
            _document.TextChanged -= OnDocumentTextChanged;
            _document = value;
            _document.TextChanged += OnDocumentTextChanged;
            TextArea.Document = value;
            TextChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>Setting the text puts the caret at the start.</summary>
    public string Text
    {
        get => Document.Text;
        set
        {
            Document.Text = value ?? "";
            TextArea.CaretIndex = 0;
        }
    }

    /// <summary>Kept for the callers; the stand-in shows no colours.</summary>
    public IHighlightingDefinition? SyntaxHighlighting { get; set; }

    public TextEditorOptions Options => TextArea.Options;

    public bool IsReadOnly
    {
        get => TextArea.IsReadOnly;
        set => TextArea.IsReadOnly = value;
    }

    /// <summary>Kept for the callers; the stand-in draws no line number margin.</summary>
    public bool ShowLineNumbers { get; set; }

    public bool WordWrap
    {
        get => TextArea.TextWrapping != TextWrapping.NoWrap;
        set => TextArea.TextWrapping = value ? TextWrapping.Wrap : TextWrapping.NoWrap;
    }

    public ScrollBarVisibility HorizontalScrollBarVisibility
    {
        get => TextArea.HorizontalScrollBarVisibility;
        set => TextArea.HorizontalScrollBarVisibility = value;
    }

    public ScrollBarVisibility VerticalScrollBarVisibility
    {
        get => TextArea.VerticalScrollBarVisibility;
        set => TextArea.VerticalScrollBarVisibility = value;
    }

    public int CaretOffset
    {
        get => TextArea.Caret.Offset;
        set => TextArea.Caret.Offset = value;
    }

    public int SelectionStart => TextArea.SelectionStart;

    public int SelectionLength => TextArea.SelectionLength;

    public string SelectedText => TextArea.SelectedText;

    public double VerticalOffset => TextArea.VerticalOffset;

    public void Select(int start, int length)
    {
        start = Math.Clamp(start, 0, Document.TextLength);
        TextArea.Select(start, Math.Clamp(length, 0, Document.TextLength - start));
    }

    public void ScrollToHome() => TextArea.ScrollToHome();

    public void ScrollToVerticalOffset(double offset) => TextArea.ScrollToVerticalOffset(offset);

    /// <summary>Scrolls the 1-based line into view.</summary>
    public void ScrollToLine(int line) => TextArea.ScrollToOffset(Document.GetOffset(line, 1), false);

    /// <summary>Scrolls the 1-based line and column into view.</summary>
    public void ScrollTo(int line, int column) => TextArea.ScrollToOffset(Document.GetOffset(line, column), true);

    public bool Undo() => TextArea.Undo();

    public bool Redo() => TextArea.Redo();

    /// <summary>The text position under a point relative to the editor, or null outside the text.</summary>
    public TextViewPosition? GetPositionFromPoint(Point point)
    {
        var p = TranslatePoint(point, TextArea);
        if (p.X < 0 || p.Y < 0 || p.X > TextArea.ActualWidth || p.Y > TextArea.ActualHeight)
            return null;
        var index = TextArea.GetCharacterIndexFromPoint(p, true);
        if (index < 0 || index > Document.TextLength)
            return null;
        // Snapping maps points below the last line onto it; those are outside the text.
        var rect = TextArea.GetRectFromCharacterIndex(index);
        if (!rect.IsEmpty && p.Y > rect.Bottom)
            return null;
        return new TextViewPosition(Document.GetLocation(index));
    }

    protected override int VisualChildrenCount => 1;

    protected override Visual GetVisualChild(int index) => TextArea;

    protected override System.Collections.IEnumerator LogicalChildren => new object[] { TextArea }.GetEnumerator();

    private void OnDocumentTextChanged(object? sender, EventArgs e) => TextChanged?.Invoke(this, e);

    private void OnAreaMouseMove(object sender, MouseEventArgs e)
    {
        var p = e.GetPosition(TextArea);
        var still = Math.Abs(p.X - _hoverPoint.X) <= SystemParameters.MouseHoverWidth
                    && Math.Abs(p.Y - _hoverPoint.Y) <= SystemParameters.MouseHoverHeight;
        if (still && (_hovering || _hoverTimer.IsEnabled))
            return;
        StopHover(e);
        _hoverPoint = p;
        _hoverTimer.Stop();
        _hoverTimer.Start();
    }

    private void OnHoverTick(object? sender, EventArgs e)
    {
        _hoverTimer.Stop();
        if (!TextArea.IsMouseOver)
            return;
        _hovering = true;
        MouseHover?.Invoke(this, new MouseEventArgs(Mouse.PrimaryDevice, Environment.TickCount));
    }

    private void StopHover(MouseEventArgs e)
    {
        if (!_hovering)
            return;
        _hovering = false;
        MouseHoverStopped?.Invoke(this, e);
    }
}
