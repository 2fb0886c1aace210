/*
 * Shows a borderless popup over its owner window that lists caller-supplied items, narrows and
 * ranks them as the user types, and runs the chosen item's action. Each text change calls Filter,
 * which scores items with Score and rebinds the list to at most 60 results with the first one
 * selected. Arrow keys move the selection, and Enter or a double-click goes through RunSelected.
 * Every close request passes through SafeClose, so Close is called only once.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace WebForge.Views;

/// <summary>Fuzzy filter here; the caller supplies which items to show.</summary>
public sealed record PickerItem(string Title, string Detail, string Glyph, Action Run);

/// <summary>Floating, fuzzy-filtered chooser — Enter/double-click to run.</summary>
public sealed class PickerWindow : Window
{
    readonly IReadOnlyList<PickerItem> _items;
    readonly TextBox _box = new() { FontSize = 15, Padding = new Thickness(10, 8, 10, 8) };
    readonly ListBox _list = new() { BorderThickness = new Thickness(0), Background = Brushes.Transparent, MaxHeight = 420 };
    /// <summary>
    /// Escape, Enter, double-click and deactivation can all ask to close, and closing a focused
    /// window can itself raise Deactivated, so only the first request may call Close.
    /// </summary>
    bool _closing;

    public PickerWindow(Window owner, string placeholder, IReadOnlyList<PickerItem> items)
    {
        _items = items;
        Owner = owner;
        WindowStyle = WindowStyle.None;
        // WPF allows transparency only with WindowStyle.None, which is set just before it. The
        // transparent background lets the rounded shell and its shadow show without a rectangular
        // frame.
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        // Height follows the content, so the window grows with the list until the list reaches its
        // MaxHeight of 420.
        SizeToContent = SizeToContent.Height;
        Width = 640;
        FontFamily = new("Segoe UI");
        FontSize = 13;
        Foreground = (Brush)Application.Current.FindResource("TextBrush");

        _list.ItemTemplate = BuildTemplate();
        _list.MouseDoubleClick += (_, _) => RunSelected();
        // With horizontal scrolling off, long titles and details are trimmed with an ellipsis by
        // the template instead of widening the list.
        ScrollViewer.SetHorizontalScrollBarVisibility(_list, ScrollBarVisibility.Disabled);

        var stack = new StackPanel();
        stack.Children.Add(new TextBlock
        {
            Text = placeholder,
            FontSize = 12,
            Foreground = (Brush)Application.Current.FindResource("FaintBrush"),
            Margin = new Thickness(4, 0, 0, 8)
        });
        stack.Children.Add(_box);
        stack.Children.Add(new Border { Height = 8 });
        stack.Children.Add(_list);

        // The 16-pixel margin leaves room inside the transparent window for the drop shadow to
        // show.
        var shell = new Border
        {
            Background = (Brush)Application.Current.FindResource("PopupBrush"),
            BorderBrush = (Brush)Application.Current.FindResource("LineBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(12),
            Margin = new Thickness(16),
            Effect = new DropShadowEffect { BlurRadius = 24, ShadowDepth = 4, Opacity = 0.35 },
            Child = stack
        };
        Content = shell;

        _box.TextChanged += (_, _) => Filter();
        PreviewKeyDown += OnKey;
        Deactivated += (_, _) => SafeClose();
        Loaded += (_, _) =>
        {
            // Near the top of the owner, horizontally centred on it.
            Left = owner.Left + (owner.ActualWidth - ActualWidth) / 2;
            Top = owner.Top + 70;
            _box.Focus();
        };

        // An empty query shows the items in their given order, capped at 60.
        Filter();
    }

    void SafeClose()
    {
        if (_closing) { return; }
        _closing = true;
        Close();
    }

    void OnKey(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Escape:
                SafeClose();
                e.Handled = true;
                break;
            case Key.Enter:
                RunSelected();
                e.Handled = true;
                break;
            case Key.Down:
                // From no selection (-1), Down selects row 0. On the last row it stays put, and Up
                // never goes below 0.
                if (_list.Items.Count > 0) { _list.SelectedIndex = Math.Min(_list.Items.Count - 1, _list.SelectedIndex + 1); }
                _list.ScrollIntoView(_list.SelectedItem);
                e.Handled = true;
                break;
            case Key.Up:
                if (_list.Items.Count > 0) { _list.SelectedIndex = Math.Max(0, _list.SelectedIndex - 1); }
                _list.ScrollIntoView(_list.SelectedItem);
                e.Handled = true;
                break;
        }
    }

    void RunSelected()
    {
        // With nothing selected this does nothing and the popup stays open.
        if (_list.SelectedItem is not PickerItem item) { return; }
        SafeClose();
        // The popup closes and the owner is reactivated before the action runs, so the action
        // works against the owner window.
        Owner?.Activate();
        item.Run();
    }

    void Filter()
    {
        var query = _box.Text.Trim();
        IEnumerable<PickerItem> shown = _items;
        if (query.Length > 0)
        {
            shown = _items
                .Select(i => (Item: i, Score: Score(i.Title, query) * 2 + Score(i.Detail, query)))
                .Where(x => x.Score > 0)
                .OrderByDescending(x => x.Score)
                .Select(x => x.Item);
        }

        // ToList evaluates the lazy ranking once, and Take keeps at most 60 rows.
        _list.ItemsSource = shown.Take(60).ToList();
        // Selecting the top row lets Enter run the best match straight away.
        if (_list.Items.Count > 0) { _list.SelectedIndex = 0; }
    }

    /// <summary>In-order character match (VS-Code-ish fuzzy); substring matches score highest.</summary>
    static int Score(string text, string query)
    {
        // An empty Detail adds nothing to an item's total.
        if (text.Length == 0) { return 0; }
        var t = text.ToLowerInvariant();
        var q = query.ToLowerInvariant();

        var sub = t.IndexOf(q, StringComparison.Ordinal);
        // An earlier substring ranks higher: a match at index 3 scores 997. Any substring outranks
        // in-order matches, unless the text is longer than about 1000 characters.
        if (sub >= 0) { return 1000 - sub; }

        var from = 0;
        var score = 0;
        var run = 0;
        foreach (var c in q)
        {
            var idx = t.IndexOf(c, from);
            if (idx < 0) { return 0; }
            // run counts query characters that land directly after the previous match. For "fo" in
            // "file open", 'f' at 0 gives 15 and 'o' at 5 gives 10, for 25 in total. A missing
            // character returns 0, which drops the item.
            run = idx == from ? run + 1 : 0;
            score += 10 + run * 5;
            from = idx + 1;
        }
        return score;
    }

    static DataTemplate BuildTemplate()
    {
        // The icon docks left and the detail docks right. The title must be appended last so that,
        // as the DockPanel's last child, it fills the space between them.
        var row = new FrameworkElementFactory(typeof(DockPanel));
        row.SetValue(MarginProperty, new Thickness(2, 3, 2, 3));

        var icon = new FrameworkElementFactory(typeof(TextBlock));
        icon.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(nameof(PickerItem.Glyph)));
        icon.SetValue(TextBlock.FontFamilyProperty, Application.Current.FindResource("IconFont"));
        icon.SetValue(TextBlock.FontSizeProperty, 14.0);
        icon.SetValue(WidthProperty, 26.0);
        icon.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        icon.SetValue(TextBlock.ForegroundProperty, Application.Current.FindResource("AccentBrush"));
        icon.SetValue(DockPanel.DockProperty, Dock.Left);
        row.AppendChild(icon);

        var detail = new FrameworkElementFactory(typeof(TextBlock));
        detail.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(nameof(PickerItem.Detail)));
        detail.SetValue(TextBlock.ForegroundProperty, Application.Current.FindResource("FaintBrush"));
        detail.SetValue(TextBlock.FontSizeProperty, 12.0);
        detail.SetValue(MarginProperty, new Thickness(12, 0, 0, 0));
        detail.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        detail.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        detail.SetValue(DockPanel.DockProperty, Dock.Right);
        detail.SetValue(MaxWidthProperty, 300.0);
        row.AppendChild(detail);

        var title = new FrameworkElementFactory(typeof(TextBlock));
        title.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(nameof(PickerItem.Title)));
        title.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        title.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        row.AppendChild(title);

        return new DataTemplate(typeof(PickerItem)) { VisualTree = row };
    }
}
