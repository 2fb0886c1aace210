// Part of a plain stand-in for the editor control package (ICSharpCode.AvalonEdit), which no registry here serves.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Rendering;

namespace ICSharpCode.AvalonEdit.Editing;

/// <summary>
/// The editing surface: a text box kept in step with its TextDocument both ways. Typing and undo
/// in the box are copied into the document; document edits are copied into the box (undoably).
/// </summary>
public class TextArea : TextBox
{
    private TextDocument _document = new();
    private bool _applying;
    private bool _pushing;
    private string? _typing;
    private bool _typed;

    public TextArea()
    {
        AcceptsReturn = true;
        AcceptsTab = true;
        TextWrapping = TextWrapping.NoWrap;
        HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        IsInactiveSelectionHighlightEnabled = true;
        Caret = new Caret(this);
        TextView = new TextView(this);
        _document.Changed += OnDocumentChanged;
        SelectionChanged += (_, _) =>
        {
            if (!_applying)
                Caret.OnPositionChanged();
        };
        AddHandler(PreviewTextInputEvent, new TextCompositionEventHandler(OnPreviewText));
        // Handled events too: the box marks the input handled once it has inserted it.
        AddHandler(TextInputEvent, new TextCompositionEventHandler(OnText), true);
        AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler((_, _) => TextView.OnScrollChanged()));
    }

    public TextDocument Document
    {
        get => _document;
        internal set
        {
            _document.Changed -= OnDocumentChanged;
            _document = value;
            _document.Changed += OnDocumentChanged;
            _applying = true;
            try
            {
                Text = value.Text;
                CaretIndex = 0;
            }
            finally
            {
                _applying = false;
            }
            // Turning undo off and on clears it, so Ctrl+Z cannot bring back another document's text.
            IsUndoEnabled = false;
            IsUndoEnabled = true;
            TextView.Redraw();
            Caret.OnPositionChanged();
        }
    }

    public TextEditorOptions Options { get; } = new();
    public Caret Caret { get; }
    public TextView TextView { get; }
    public Brush? SelectionForeground { get; set; }
    public Pen? SelectionBorder { get; set; }
    public double SelectionCornerRadius { get; set; } = 3;

    /// <summary>Raised before typed text is inserted; setting Handled keeps it out.</summary>
    public event TextCompositionEventHandler? TextEntering;

    /// <summary>Raised after typed text was inserted.</summary>
    public event TextCompositionEventHandler? TextEntered;

    /// <summary>Keys offered first to an open completion window.</summary>
    internal event KeyEventHandler? PopupKeyDown;

    private static bool IsTyped(string text) => text.Length > 0 && !char.IsControl(text[0]);

    private void OnPreviewText(object sender, TextCompositionEventArgs e)
    {
        _typing = null;
        _typed = false;
        if (e.Handled || IsReadOnly || !IsTyped(e.Text))
            return;
        TextEntering?.Invoke(this, e);
        if (!e.Handled)
            _typing = e.Text;
    }

    private void OnText(object sender, TextCompositionEventArgs e)
    {
        var inserted = _typing is not null && _typed;
        _typing = null;
        _typed = false;
        if (inserted)
            TextEntered?.Invoke(this, e);
    }

    protected override void OnTextChanged(TextChangedEventArgs e)
    {
        if (!_applying)
        {
            if (_typing is not null)
                _typed = true;
            PushToDocument();
        }
        base.OnTextChanged(e);
    }

    /// <summary>Copies an edit made in the box into the document as one replacement.</summary>
    private void PushToDocument()
    {
        string now = Text, old = _document.Text;
        if (now == old)
            return;
        var start = 0;
        var shorter = Math.Min(now.Length, old.Length);
        while (start < shorter && now[start] == old[start])
            start++;
        int oldEnd = old.Length, newEnd = now.Length;
        while (oldEnd > start && newEnd > start && now[newEnd - 1] == old[oldEnd - 1])
        {
            oldEnd--;
            newEnd--;
        }
        // The document's first Changed after this point is this edit; later nested edits (from
        // TextChanged handlers) are applied to the box as usual.
        _pushing = true;
        try
        {
            _document.Replace(start, oldEnd - start, now.Substring(start, newEnd - start));
        }
        finally
        {
            _pushing = false;
        }
    }

    /// <summary>Copies a document edit into the box and moves caret and selection along.</summary>
    private void OnDocumentChanged(object? sender, DocumentChangeEventArgs e)
    {
        if (_pushing)
        {
            _pushing = false;
            TextView.Redraw();
            return;
        }
        int start = SelectionStart, end = start + SelectionLength, caret = CaretIndex;
        int Map(int position) => position < e.Offset ? position
            : position >= e.Offset + e.RemovalLength ? position - e.RemovalLength + e.InsertionLength
            : e.Offset + e.InsertionLength;

        _applying = true;
        try
        {
            Select(e.Offset, e.RemovalLength);
            SelectedText = e.InsertedText;
            // A read-only box may refuse the edit; the whole text is then copied.
            if (Text != _document.Text)
                Text = _document.Text;
            if (end > start)
                Select(Map(start), Map(end) - Map(start));
            else
                CaretIndex = Map(caret);
        }
        finally
        {
            _applying = false;
        }
        TextView.Redraw();
        Caret.OnPositionChanged();
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        if (!e.Handled)
            PopupKeyDown?.Invoke(this, e);
        if (!e.Handled)
            base.OnPreviewKeyDown(e);
        if (e.Handled || IsReadOnly || Keyboard.Modifiers != ModifierKeys.None)
            return;
        if (e.Key == Key.Tab)
        {
            ReplaceSelection(Options.IndentationString);
            e.Handled = true;
        }
        else if (e.Key == Key.Enter)
        {
            // A new line keeps the indentation of the current one, and the document's line break.
            var line = _document.GetLineByOffset(SelectionStart);
            var indent = _document.GetText(TextUtilities.GetLeadingWhitespace(_document, line));
            indent = indent[..Math.Min(indent.Length, SelectionStart - line.Offset)];
            ReplaceSelection(TextUtilities.GetNewLineFromDocument(_document, line.LineNumber) + indent);
            e.Handled = true;
        }
        else if (e.Key == Key.Space)
        {
            // The box inserts a space without text input events, so it is typed here like other text.
            var args = new TextCompositionEventArgs(Keyboard.PrimaryDevice, new TextComposition(InputManager.Current, this, " "));
            TextEntering?.Invoke(this, args);
            if (!args.Handled)
            {
                ReplaceSelection(" ");
                TextEntered?.Invoke(this, args);
            }
            e.Handled = true;
        }
    }

    private void ReplaceSelection(string text)
    {
        var start = SelectionStart;
        _document.Replace(start, SelectionLength, text);
        CaretIndex = start + text.Length;
    }

    /// <summary>Scrolls the offset into view, centring it when it was out of view.</summary>
    internal void ScrollToOffset(int offset, bool horizontal)
    {
        if (!IsLoaded)
            return;
        try
        {
            offset = Math.Clamp(offset, 0, _document.TextLength);
            UpdateLayout();
            var rect = GetRectFromCharacterIndex(offset);
            if (rect.IsEmpty || rect.Top < 0 || rect.Bottom > ViewportHeight)
            {
                var lineIndex = GetLineIndexFromCharacterIndex(offset);
                if (lineIndex >= 0)
                    ScrollToLine(lineIndex);
                UpdateLayout();
                rect = GetRectFromCharacterIndex(offset);
                if (!rect.IsEmpty)
                    ScrollToVerticalOffset(Math.Max(0, VerticalOffset + rect.Top - ViewportHeight / 2));
            }
            if (horizontal && !rect.IsEmpty && (rect.Left < 0 || rect.Right > ViewportWidth))
                ScrollToHorizontalOffset(Math.Max(0, HorizontalOffset + rect.Left - ViewportWidth / 2));
        }
        catch (InvalidOperationException)
        {
            // The box has no layout yet (hidden page); there is nothing to scroll.
        }
    }
}

/// <summary>The caret of a text area, in document terms.</summary>
public class Caret
{
    private readonly TextArea _area;

    internal Caret(TextArea area)
    {
        _area = area;
    }

    public int Offset
    {
        get => Math.Min(_area.CaretIndex, _area.Document.TextLength);
        set => _area.CaretIndex = Math.Clamp(value, 0, _area.Document.TextLength);
    }

    public TextLocation Location
    {
        get => _area.Document.GetLocation(Offset);
        set => Offset = _area.Document.GetOffset(value);
    }

    public int Line
    {
        get => Location.Line;
        set => Location = new TextLocation(value, Column);
    }

    public int Column => Location.Column;

    public Brush CaretBrush
    {
        get => _area.CaretBrush;
        set => _area.CaretBrush = value;
    }

    public event EventHandler? PositionChanged;

    internal void OnPositionChanged() => PositionChanged?.Invoke(this, EventArgs.Empty);
}
