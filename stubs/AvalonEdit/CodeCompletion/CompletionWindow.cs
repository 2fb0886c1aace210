// Part of a plain stand-in for the editor control package (ICSharpCode.AvalonEdit), which no registry here serves.
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;

namespace ICSharpCode.AvalonEdit.CodeCompletion;

/// <summary>One entry of a completion list.</summary>
public interface ICompletionData
{
    string Text { get; }
    object Content { get; }
    object Description { get; }
    double Priority { get; }
    void Complete(TextArea textArea, ISegment completionSegment, EventArgs insertionRequestEventArgs);
}

/// <summary>The entries and the list box that shows those matching the typed text.</summary>
public class CompletionList
{
    public CompletionList()
    {
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetBinding(ContentPresenter.ContentProperty, new Binding
        {
            Path = new PropertyPath("(0)", typeof(ICompletionData).GetProperty(nameof(ICompletionData.Content))),
        });
        ListBox = new ListBox
        {
            Focusable = false,
            MaxHeight = 260,
            ItemTemplate = new DataTemplate { VisualTree = content },
        };
    }

    public IList<ICompletionData> CompletionData { get; } = new List<ICompletionData>();
    public ListBox ListBox { get; }
    public ICompletionData? SelectedItem => ListBox.SelectedItem as ICompletionData;

    public event EventHandler? InsertionRequested;

    /// <summary>Asks the window to complete with the selected entry.</summary>
    public void RequestInsertion(EventArgs e) => InsertionRequested?.Invoke(this, e);

    /// <summary>Shows the entries containing the text and selects the best match (exact, then prefix, then priority).</summary>
    public void SelectItem(string text)
    {
        var shown = CompletionData.Where(d => d.Text.Contains(text, StringComparison.OrdinalIgnoreCase)).ToList();
        ListBox.ItemsSource = shown;
        var best = shown
            .OrderByDescending(d => d.Text == text ? 3
                : d.Text.StartsWith(text, StringComparison.Ordinal) ? 2
                : d.Text.StartsWith(text, StringComparison.OrdinalIgnoreCase) ? 1 : 0)
            .ThenByDescending(d => d.Priority)
            .FirstOrDefault();
        ListBox.SelectedItem = best;
        if (best is not null)
            ListBox.ScrollIntoView(best);
    }
}

/// <summary>
/// A small window under the caret listing completions. It never takes focus: typing goes on in
/// the text area and filters the list by the text from StartOffset to the caret. Enter, Tab or a
/// double click completes over StartOffset..caret; Escape closes.
/// </summary>
public class CompletionWindow : Window
{
    private readonly ContentControl _description = new() { Margin = new Thickness(6, 3, 6, 4), Visibility = Visibility.Collapsed };
    private bool _closed;

    public CompletionWindow(TextArea textArea)
    {
        TextArea = textArea;
        StartOffset = textArea.Caret.Offset;
        CompletionList = new CompletionList();
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        ShowActivated = false;
        SizeToContent = SizeToContent.Height;
        Owner = GetWindow(textArea);

        var panel = new DockPanel();
        DockPanel.SetDock(_description, Dock.Bottom);
        panel.Children.Add(_description);
        panel.Children.Add(CompletionList.ListBox);
        Content = panel;

        CompletionList.InsertionRequested += OnInsertionRequested;
        CompletionList.ListBox.SelectionChanged += (_, _) =>
        {
            var description = CompletionList.SelectedItem?.Description;
            _description.Content = description;
            _description.Visibility = description is null or "" ? Visibility.Collapsed : Visibility.Visible;
        };
        CompletionList.ListBox.PreviewMouseLeftButtonDown += OnListMouseDown;
        TextArea.PopupKeyDown += OnKeyDown;
        TextArea.Caret.PositionChanged += OnCaretMoved;
        TextArea.LostKeyboardFocus += OnAreaLostFocus;
        SourceInitialized += (_, _) =>
        {
            MakeNonActivating();
            PlaceAtCaret();
            CompletionList.SelectItem(TypedText() ?? "");
        };
    }

    public TextArea TextArea { get; }
    public CompletionList CompletionList { get; }
    public int StartOffset { get; set; }

    protected override void OnClosed(EventArgs e)
    {
        _closed = true;
        TextArea.PopupKeyDown -= OnKeyDown;
        TextArea.Caret.PositionChanged -= OnCaretMoved;
        TextArea.LostKeyboardFocus -= OnAreaLostFocus;
        base.OnClosed(e);
    }

    private void CloseOnce()
    {
        if (!_closed)
            Close();
    }

    private void OnInsertionRequested(object? sender, EventArgs e)
    {
        var item = CompletionList.SelectedItem;
        // Closed first, so a Complete that opens a new completion window is not closed by this one.
        CloseOnce();
        if (item is null)
            return;
        var caret = TextArea.Caret.Offset;
        var start = Math.Min(StartOffset, caret);
        item.Complete(TextArea, new TextSegment { StartOffset = start, EndOffset = caret }, e);
    }

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        var list = CompletionList.ListBox;
        switch (e.Key)
        {
            case Key.Up or Key.Down or Key.PageUp or Key.PageDown:
                if (list.Items.Count > 0)
                {
                    var step = e.Key switch { Key.Up => -1, Key.Down => 1, Key.PageUp => -8, _ => 8 };
                    list.SelectedIndex = Math.Clamp(list.SelectedIndex + step, 0, list.Items.Count - 1);
                    list.ScrollIntoView(list.SelectedItem);
                }
                e.Handled = true;
                break;
            case Key.Enter or Key.Tab when list.SelectedItem is not null && Keyboard.Modifiers == ModifierKeys.None:
                e.Handled = true;
                CompletionList.RequestInsertion(e);
                break;
            case Key.Escape:
                e.Handled = true;
                CloseOnce();
                break;
        }
    }

    /// <summary>The text from StartOffset to the caret, or null when the caret left that line span.</summary>
    private string? TypedText()
    {
        // The box's own text: during typing it can be a step ahead of the document.
        var text = TextArea.Text;
        var caret = TextArea.CaretIndex;
        if (caret < StartOffset || StartOffset > text.Length)
            return null;
        var typed = text.Substring(StartOffset, caret - StartOffset);
        return typed.IndexOfAny(['\r', '\n']) >= 0 ? null : typed;
    }

    private void OnCaretMoved(object? sender, EventArgs e)
    {
        if (_closed)
            return;
        if (TypedText() is { } typed)
            CompletionList.SelectItem(typed);
        else
            CloseOnce();
    }

    private void OnAreaLostFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (e.NewFocus is DependencyObject target && GetWindow(target) == this)
            return;
        CloseOnce();
    }

    /// <summary>A click selects the entry under the mouse without taking focus; a double click completes.</summary>
    private void OnListMouseDown(object sender, MouseButtonEventArgs e)
    {
        var list = CompletionList.ListBox;
        if (e.OriginalSource is not DependencyObject source
            || ItemsControl.ContainerFromElement(list, source) is not ListBoxItem item)
            return;
        e.Handled = true;
        list.SelectedItem = item.DataContext;
        if (e.ClickCount == 2)
            CompletionList.RequestInsertion(e);
    }

    private void PlaceAtCaret()
    {
        if (PresentationSource.FromVisual(TextArea)?.CompositionTarget is not { } target)
            return;
        var rect = TextArea.GetRectFromCharacterIndex(Math.Clamp(StartOffset, 0, TextArea.Text.Length));
        if (rect.IsEmpty)
            return;
        var point = target.TransformFromDevice.Transform(TextArea.PointToScreen(rect.BottomLeft));
        Left = point.X;
        Top = point.Y + 2;
    }

    private void MakeNonActivating()
    {
        const int GwlExStyle = -20, WsExNoActivate = 0x08000000, WsExToolWindow = 0x80;
        var handle = new WindowInteropHelper(this).Handle;
        SetWindowLong(handle, GwlExStyle, GetWindowLong(handle, GwlExStyle) | WsExNoActivate | WsExToolWindow);
    }

    [DllImport("user32.dll")]
    private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

    [DllImport("user32.dll")]
    private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);
}
