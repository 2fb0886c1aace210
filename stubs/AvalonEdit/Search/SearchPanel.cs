// Part of a plain stand-in for the editor control package (ICSharpCode.AvalonEdit), which no registry here serves.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace ICSharpCode.AvalonEdit.Search;

/// <summary>
/// A plain find box over the editor, opened by ApplicationCommands.Find (Ctrl+F) on the text area.
/// Enter selects the next match, Shift+Enter the previous one, Escape closes. Case is ignored.
/// The box lives in the window's adorner layer, so its keys do not pass through the editor's handlers.
/// </summary>
public class SearchPanel
{
    private readonly TextEditor _editor;
    private readonly Border _box;
    private readonly TextBox _input = new() { Width = 200, VerticalContentAlignment = VerticalAlignment.Center };
    private readonly TextBlock _status = new() { Margin = new Thickness(6, 0, 2, 0), VerticalAlignment = VerticalAlignment.Center };
    private FindAdorner? _adorner;

    private SearchPanel(TextEditor editor)
    {
        _editor = editor;
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        panel.Children.Add(_input);
        panel.Children.Add(_status);
        panel.Children.Add(MakeButton("↑", "Föregående träff (Skift+Enter)", () => Find(false)));
        panel.Children.Add(MakeButton("↓", "Nästa träff (Enter)", () => Find(true)));
        panel.Children.Add(MakeButton("✕", "Stäng (Esc)", Close));
        _box = new Border
        {
            Child = panel,
            Padding = new Thickness(4),
            BorderThickness = new Thickness(1),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Visibility = Visibility.Collapsed,
        };
        _input.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
                Find(Keyboard.Modifiers != ModifierKeys.Shift);
            else if (e.Key == Key.Escape)
                Close();
            else
                return;
            e.Handled = true;
        };
        // Searching as you type starts at the current match, so it grows in place.
        _input.TextChanged += (_, _) => Find(true, _editor.SelectionStart);
        // Adorners stay on screen when their element is hidden, so the box closes with the editor.
        editor.TextArea.IsVisibleChanged += (_, e) =>
        {
            if (!(bool)e.NewValue)
                _box.Visibility = Visibility.Collapsed;
        };
        editor.TextArea.CommandBindings.Add(new CommandBinding(ApplicationCommands.Find, (_, e) =>
        {
            Open();
            e.Handled = true;
        }));
    }

    public static SearchPanel Install(TextEditor editor) => new(editor);

    /// <summary>Shows the box; a selection on one line becomes the search text.</summary>
    public void Open()
    {
        if (_adorner is null)
        {
            if (AdornerLayer.GetAdornerLayer(_editor.TextArea) is not { } layer)
                return;
            _adorner = new FindAdorner(_editor.TextArea, _box);
            layer.Add(_adorner);
        }
        // The editor's colours are read on each opening, so the box follows theme changes.
        _box.Background = _editor.TryFindResource(SystemColors.ControlBrushKey) as Brush ?? _editor.Background;
        _box.BorderBrush = _editor.TryFindResource(SystemColors.ControlDarkBrushKey) as Brush;
        _status.Foreground = _editor.Foreground;
        var selection = _editor.SelectedText;
        if (selection.Length > 0 && selection.IndexOfAny(['\r', '\n']) < 0)
            _input.Text = selection;
        _status.Text = "";
        _box.Visibility = Visibility.Visible;
        _input.Dispatcher.InvokeAsync(() =>
        {
            _input.Focus();
            _input.SelectAll();
        }, System.Windows.Threading.DispatcherPriority.Input);
    }

    public void Close()
    {
        _box.Visibility = Visibility.Collapsed;
        _editor.TextArea.Focus();
    }

    private void Find(bool forward) => Find(forward, null);

    private void Find(bool forward, int? from)
    {
        var pattern = _input.Text;
        _status.Text = "";
        if (pattern.Length == 0)
            return;
        var text = _editor.Document.Text;
        var start = from ?? (forward ? _editor.SelectionStart + _editor.SelectionLength : _editor.SelectionStart);
        int index;
        if (forward)
        {
            index = text.IndexOf(pattern, Math.Min(start, text.Length), StringComparison.OrdinalIgnoreCase);
            if (index < 0)
                index = text.IndexOf(pattern, StringComparison.OrdinalIgnoreCase);
        }
        else
        {
            // The match must start before the selection, so it ends by start - 1 + pattern length.
            var last = Math.Min(start - 1 + pattern.Length - 1, text.Length - 1);
            index = last >= 0 ? text.LastIndexOf(pattern, last, StringComparison.OrdinalIgnoreCase) : -1;
            if (index < 0)
                index = text.LastIndexOf(pattern, StringComparison.OrdinalIgnoreCase);
        }
        if (index < 0)
        {
            _status.Text = "Inga träffar";
            return;
        }
        _editor.Select(index, pattern.Length);
        var location = _editor.Document.GetLocation(index);
        _editor.ScrollTo(location.Line, location.Column);
    }

    private static Button MakeButton(string glyph, string tip, Action action)
    {
        var button = new Button
        {
            Content = glyph,
            ToolTip = tip,
            Margin = new Thickness(2, 0, 0, 0),
            Padding = new Thickness(6, 0, 6, 0),
            Focusable = false,
        };
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>Holds the find box at the top right of the text area.</summary>
    private sealed class FindAdorner : Adorner
    {
        private readonly Border _box;

        public FindAdorner(UIElement adornedElement, Border box) : base(adornedElement)
        {
            _box = box;
            AddVisualChild(box);
        }

        protected override int VisualChildrenCount => 1;

        protected override Visual GetVisualChild(int index) => _box;

        protected override Size MeasureOverride(Size constraint)
        {
            _box.Measure(constraint);
            return AdornedElement.RenderSize;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            // Kept clear of the vertical scroll bar.
            var size = _box.DesiredSize;
            _box.Arrange(new Rect(Math.Max(0, finalSize.Width - size.Width - 22), 0, size.Width, size.Height));
            return finalSize;
        }
    }
}
