/*
 * Editor features that each work on the active document (`_active`) and the AvalonEdit control
 * (`Editor`). Emmet abbreviations are expanded in HTML and PHP. A colour at the caret can be
 * picked and replaced. Hovering over an image reference shows a preview tooltip. The whole
 * document can be re-indented, the preview and find commands are forwarded, a quick-open list is
 * assembled, and a language-filtered insert popup is built. Hover previews share `_imageTip`, so
 * only one tooltip is open at a time. The insert popup is rebuilt from `InsertItem` records each
 * time it opens, and each tile runs its action after the popup has closed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Folding;
using ICSharpCode.AvalonEdit.Rendering;
using ICSharpCode.AvalonEdit.Search;
using ICSharpCode.AvalonEdit.Highlighting;
using ICSharpCode.AvalonEdit.Highlighting.Xshd;
using Microsoft.Win32;
using WebForge.Highlighting;
using WebForge.Models;
using WebForge.Services;
using WebForge.Services.Remote;

namespace WebForge.Views;

/// <summary>
/// The code-editor tab.
/// </summary>
public partial class EditorView : UserControl
{
    #region HTML helpers

    /// <summary>Expand an emmet abbreviation in front of the caret.</summary>
    private bool TryExpandEmmet()
    {
        // Expansion is limited to HTML and PHP files with no selection. A false result means the
        // text was left untouched.
        if (_active?.Language is not (LanguageKind.Html or LanguageKind.Php) || Editor.SelectionLength > 0)
        {
            return false;
        }
        // Only a window of text before the caret (400 is passed as the limit) is examined, which
        // keeps the backward scans below short on long files.
        var before = TextBeforeCaret(400);
        // Inside CSS, JavaScript or PHP code the same characters mean something else, so no
        // abbreviation is looked for there.
        if (InsideBlock(before, "style") || InsideBlock(before, "script") || InsidePhp(before))
        {
            return false;
        }
        // Don't hijack ordinary new lines inside a tag, e.g. <a href="x" |
        if (OpenTagName(before, out _) is not null)
        {
            return false;
        }
        // Walk left from the caret to find where the abbreviation starts. `index` always holds the
        // leftmost character accepted so far. Example: for "<div>ul>li*3" the '>' after "ul" is
        // not a tag end and is kept, but the '>' after "div" closes a tag, so the scan stops and
        // the abbreviation is "ul>li*3".
        var index = before.Length;
        var bracket = 0;
        for (var i = before.Length - 1; i >= 0; i--)
        {
            var c = before[i];
            // Brackets are counted from the right, so whitespace inside an attribute list or text
            // block does not end the abbreviation. In "p{Hello world}", `bracket` is 1 while the
            // space is passed.
            if (c is ']' or '}')
            {
                bracket++;
            }
            else if (c is '[' or '{')
            {
                bracket--;
            }
            else if (bracket == 0 && (char.IsWhiteSpace(c) || (c == '>' && i > 0 && IsTagEnd(before, i))))
            {
                break;
            }
            index = i;
        }
        var abbreviation = before[index..];
        // Nothing typed, or text that begins with '<', is a hand-written tag rather than an
        // abbreviation.
        if (abbreviation.Length == 0 || abbreviation.StartsWith('<'))
        {
            return false;
        }
        var expansion = Emmet.Expand(abbreviation);
        // `Emmet.Expand` yields null for text it cannot turn into markup, and the key press is
        // then left alone.
        if (expansion is null)
        {
            return false;
        }
        // Selecting the abbreviation first lets `InsertSnippet` replace it. Emmet's caret marker
        // is swapped for this view's `CaretMarker` before insertion.
        Editor.Select(Editor.CaretOffset - abbreviation.Length, abbreviation.Length);
        InsertSnippet(expansion.Replace(Emmet.CaretMarker, CaretMarker), true);
        return true;
    }

    /// <summary>
    /// True when the '&gt;' at `index` closes a tag. The nearest '&lt;' at or before `index` must
    /// come after the last '&gt;' before `index`. In "&lt;div&gt;" the '&gt;' at 4 finds '&lt;' at
    /// 0 and no earlier '&gt;', so the result is true.
    /// </summary>
    private static bool IsTagEnd(string text, int index) =>
        text.LastIndexOf('<', index) is var open && open >= 0 && text.LastIndexOf('>', index - 1) < open;

    #endregion
    #region Color picker

    /// <summary>Replace the colour right under the caret (on the current line), or insert one.</summary>
    public void PickColorAtCaret()
    {
        if (_active is null)
        {
            return;
        }
        // Matching works on the caret's line only, so colours are found by their position within
        // that line.
        var line = Editor.Document.GetLineByOffset(Editor.CaretOffset);
        var text = Editor.Document.GetText(line.Offset, line.Length);
        var column = Editor.CaretOffset - line.Offset;
        // Both ends are inclusive, so a caret just after "#ff0000" still hits it. `column` then
        // equals `Index + Length`.
        var hit = ColorUnderlineRenderer.ColorRegex.Matches(text).FirstOrDefault(m => column >= m.Index && column <= m.Index + m.Length);
        // Without a hit, the dialog starts at white and "#ffffff" is the text passed to `Format`
        // with the chosen colour.
        var current = Colors.White;
        var currentText = "#ffffff";
        if (hit is not null && ColorUnderlineRenderer.TryParse(hit.Value, out var parsed))
        {
            current = parsed;
            currentText = hit.Value;
        }
        var dialog = new ColorPickerWindow(current) { Owner = Window.GetWindow(this) };
        // `ShowDialog` returns a nullable bool, and only an explicit true applies the colour.
        // Cancel or close leaves the document unchanged.
        if (dialog.ShowDialog() != true)
        {
            return;
        }
        var replacement = ColorUnderlineRenderer.Format(dialog.SelectedColor, currentText);
        if (hit is not null)
        {
            // `hit.Index` is relative to the line, so the line's offset is added to get a document
            // offset.
            Editor.Document.Replace(line.Offset + hit.Index, hit.Length, replacement);
        }
        else
        {
            Editor.Document.Insert(Editor.CaretOffset, replacement);
        }
        // Focus returns to the text area after the modal dialog closes.
        Editor.TextArea.Focus();
    }

    #endregion
    #region Hover preview

    private void Editor_MouseHover(object sender, MouseEventArgs e)
    {
        if (_active is null)
        {
            return;
        }
        // `GetPositionFromPoint` returns null when the pointer is not over text, for example below
        // the last line.
        var position = Editor.GetPositionFromPoint(e.GetPosition(Editor));
        if (position is null)
        {
            return;
        }
        var line = Editor.Document.GetLineByNumber(position.Value.Line);
        var text = Editor.Document.GetText(line.Offset, line.Length);
        // AvalonEdit columns start at 1, while regex match indexes start at 0.
        var column = position.Value.Column - 1;
        // Group 1 captures a quoted `src`, `href` or `poster` value. Group 2 captures a CSS
        // `url(...)` argument with optional quotes. The alternation guarantees exactly one of the
        // two groups succeeds.
        var matches = System.Text.RegularExpressions.Regex.Matches(
            text, "(?:src|href|poster)\\s*=\\s*[\"']([^\"']+)[\"']|url\\(\\s*[\"']?([^\"')]+)[\"']?\\s*\\)");
        foreach (System.Text.RegularExpressions.Match match in matches)
        {
            // Inclusive bounds, as in the colour picker, so the pointer on either quote still
            // counts as inside the match.
            if (column < match.Index || column > match.Index + match.Length)
            {
                continue;
            }
            var reference = match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Value;
            // Query and fragment are cut off before taking the extension, so "logo.png?v=2" gives
            // ".png".
            var extension = Path.GetExtension(reference.Split('?', '#')[0]).ToLowerInvariant();
            // The first match under the pointer decides the outcome. If it is not an image, the
            // handler ends without looking at later matches.
            if (Array.IndexOf(ImageFileExtensions, extension) < 0)
            {
                return;
            }
            // The tooltip is shown even when no local path is found, because it then explains why
            // the image is missing.
            ShowImageTip(reference, ResolveLocalReference(reference));
            return;
        }
    }

    /// <summary>Turn an src/href value into a path on this computer, or null if it's remote or unknown.</summary>
    private string? ResolveLocalReference(string reference)
    {
        // The "http" prefix also covers "https". Remote URLs and data URIs have no file on this
        // computer.
        if (reference.StartsWith("http", StringComparison.OrdinalIgnoreCase) ||
            reference.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        var document = _active;
        // An unsaved document has no folder to resolve relative references against.
        if (document?.FilePath is null)
        {
            return null;
        }
        // Percent-escapes are decoded after cutting query and fragment, so "min%20bild.png"
        // becomes "min bild.png".
        var clean = Uri.UnescapeDataString(reference.Split('?', '#')[0]);
        try
        {
            if (clean.StartsWith('/'))
            {
                // Root relative, e.g. /bilder/logo.png: relative to the project
                var root = document.IsRemote ? null : ProjectRootFor(document);
                // For a remote document, the root-relative path is appended to the site's root and
                // looked up in the local cache. Example: root "/www/" and "/img/a.png" give
                // "/www/img/a.png". If the site or cached file is missing, the result is null.
                if (document.IsRemote)
                {
                    var site = FindSite(document.Remote!.SiteId);
                    if (site is not null)
                    {
                        var remote = site.Root.TrimEnd('/') + clean;
                        var cached = CachePath(site, remote);
                        return File.Exists(cached) ? cached : null;
                    }
                }
                // The leading '/' is trimmed because `Path.Combine` would otherwise discard the
                // project root and return a rooted path.
                return root is null ? null : Path.GetFullPath(Path.Combine(root, clean.TrimStart('/')));
            }
            // Other references resolve from the document's own folder. `GetFullPath` collapses
            // segments such as "../".
            return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(document.FilePath)!, clean));
        }
        catch
        {
            // Paths with invalid characters make the path APIs throw, and they count as
            // unresolvable.
            return null;
        }
    }

    private void ShowImageTip(string reference, string? file)
    {
        // Any previous tooltip is closed first, so hovering again replaces it instead of stacking
        // tips.
        CloseImageTip();
        var stack = new StackPanel { MaxWidth = 280 };
        // SVG files go to the text branch, because WPF's bitmap decoders cannot read SVG.
        if (file is not null && File.Exists(file) && !file.EndsWith(".svg", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                // `OnLoad` reads the whole file during `EndInit`, so the image does not keep the
                // file open afterwards.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.UriSource = new Uri(file);
                // Decoding at 260 px wide keeps memory small for large photos and fits the panel's
                // 280 px maximum width.
                bitmap.DecodePixelWidth = 260;
                bitmap.EndInit();
                // Freezing makes the bitmap read-only.
                bitmap.Freeze();
                stack.Children.Add(new Image
                {
                    Source = bitmap,
                    MaxHeight = 220,
                    Stretch = Stretch.Uniform,
                    Margin = new Thickness(0, 0, 0, 6)
                });
                var info = new FileInfo(file);
                // Below 1 MiB the size is shown in kB, otherwise in MB, each with up to one
                // decimal. 524288 bytes gives "512 kB" and 3145728 bytes gives "3 MB".
                var size = info.Length < 1_048_576 ? $"{info.Length / 1024.0:0.#} kB" : $"{info.Length / 1048576.0:0.#} MB";
                // DelayCreation reads only the header for the pixel size, not the full image; the
                // stream closes with this block, so the file is not left locked.
                using var stream = File.OpenRead(file);
                var frame = BitmapFrame.Create(stream, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None);
                stack.Children.Add(new TextBlock { Text = $"{frame.PixelWidth} × {frame.PixelHeight} px · {size}", FontSize = 11 });
            }
            catch
            {
                // Any failure while decoding or reading the header ends in a short message instead
                // of an image.
                stack.Children.Add(new TextBlock { Text = "Kunde inte visa bilden." });
            }
        }
        else
        {
            // Three cases: no resolved path (remote or unsaved), an existing SVG, or a resolved
            // path with no file behind it.
            stack.Children.Add(new TextBlock
            {
                Text = file is null ? "Bilden finns inte på datorn (extern adress eller osparad fil)." :
                    (File.Exists(file) ? "SVG-bild" : "Bilden hittades inte!"),
                TextWrapping = TextWrapping.Wrap
            });
        }
        // The raw reference is always shown last, dimmed and trimmed with an ellipsis if it is too
        // long.
        stack.Children.Add(new TextBlock { Text = reference, FontSize = 11, Opacity = 0.7, TextTrimming = TextTrimming.CharacterEllipsis });
        // The tooltip is opened directly at the mouse instead of through the `ToolTip` property.
        // It is kept in `_imageTip` so `CloseImageTip` can close it.
        _imageTip = new ToolTip
        {
            Content = stack,
            PlacementTarget = Editor,
            Placement = PlacementMode.Mouse,
            IsOpen = true
        };
    }

    private void CloseImageTip()
    {
        if (_imageTip is null)
        {
            return;
        }
        // Clearing the field afterwards makes repeated calls harmless no-ops.
        _imageTip.IsOpen = false;
        _imageTip = null;
    }

    #endregion
    #region Formatting

    /// <summary>Re-indent the whole document for its language; undoable.</summary>
    public void FormatDocument()
    {
        // Documents of the `Other` language have no indentation rules and are left untouched.
        if (_active is null || _active.Language == LanguageKind.Other)
        {
            return;
        }
        var document = Editor.Document;
        // The newline style is taken from the document's first line ending. A single-line document
        // has none, so "\r\n" is used.
        var newline = document.LineCount > 1 ? TextUtilities.GetNewLineFromDocument(document, 1) : "\r\n";
        var formatted = CodeFormatter.Reindent(document.Text, _active.Language, Editor.Options.IndentationString, newline);
        // An unchanged result only reports a status message and adds nothing to the undo history.
        if (formatted == document.Text)
        {
            StatusMessage?.Invoke("Indraget ser redan bra ut.");
            return;
        }
        // Replacing the whole text moves the caret, so its line is remembered and restored. It is
        // clamped because re-indenting may change the line count.
        var line = Editor.TextArea.Caret.Line;
        // One `Replace` over the full text is a single change, which is why a single Ctrl+Z
        // restores the original.
        document.Replace(0, document.TextLength, formatted);
        Editor.TextArea.Caret.Line = Math.Min(line, document.LineCount);
        Editor.ScrollToLine(Editor.TextArea.Caret.Line);
        StatusMessage?.Invoke("Dokumentet är formaterat (Ctrl+Z ångrar).");
    }

    #endregion
    #region Preview and find

    /// <summary>Show or hide the preview panel.</summary>
    public void TogglePreviewPanel()
    {
        // While the preview is detached into its own window, the toggle's state is not flipped,
        // and the click handler runs with the current state.
        if (_previewWindow is null)
        {
            PreviewToggle.IsChecked = !PreviewToggle.IsChecked.GetValueOrDefault();
        }
        // The button's click handler is reused so keyboard and button share one code path.
        PreviewToggle_Click(PreviewToggle, new RoutedEventArgs());
    }

    /// <summary>The preview as its own window.</summary>
    public void OpenPreviewWindow() => DetachPreviewAsync();

    /// <summary>Open the find window.</summary>
    public void OpenFind() => Search_Click(this, new RoutedEventArgs());

    #endregion
    #region Quick open

    /// <summary>Everything worth jumping to: open tabs first, then project files and recents on disk.</summary>
    public List<PickerItem> QuickOpenItems()
    {
        var items = new List<PickerItem>();
        // One case-insensitive set removes duplicates across all three sources. An open tab is
        // never listed again as a project or recent file.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var document in Documents)
        {
            // Untitled tabs have no path, so their id makes a key that cannot clash with a file
            // path.
            var key = document.FilePath ?? "untitled:" + document.Id;
            seen.Add(key);
            items.Add(new PickerItem(document.Title,
                document.Remote is not null ? document.Remote.SiteName + ": " + document.Remote.RemotePath : "Öppen flik",
                "\uE8A5", () => Activate(document, false)));
        }
        if (OpenFolderPath is not null)
        {
            // At most 5000 project files are listed, which bounds the work for very large folders.
            foreach (var file in TextFiles.EnumerateProjectFiles(OpenFolderPath).Take(5000))
            {
                // `HashSet.Add` returns false for a path already listed, which skips it.
                if (seen.Add(file))
                {
                    items.Add(new PickerItem(Path.GetFileName(file), Path.GetRelativePath(OpenFolderPath, file), "\uE8B7", () => OpenFile(file, true, null)));
                }
            }
        }
        // Recent files are filtered by existence each time the list is built, so deleted files
        // drop out.
        foreach (var file in SettingsService.Current.RecentFiles.Where(File.Exists))
        {
            if (seen.Add(file))
            {
                items.Add(new PickerItem(Path.GetFileName(file), file, "\uE81C", () => OpenFile(file, true, null)));
            }
        }
        return items;
    }

    #endregion
    #region Insert tab

    private void Insert_Click(object sender, RoutedEventArgs e)
    {
        if (_active is null)
        {
            return;
        }
        // The panel is rebuilt on every open, so it always matches the active document's language.
        BuildInsertPanel(_active.Language);
        InsertPopup.IsOpen = true;
    }

    private void BuildInsertPanel(LanguageKind language)
    {
        // Tiles from the previous build are removed before the new ones are added.
        InsertGroups.Children.Clear();
        InsertTitle.Text = "INFOGA I " + LanguageInfo.DisplayName(language).ToUpperInvariant();
        var items = GetInsertItems(language);
        // Languages without items get a short message instead of an empty popup.
        if (items.Count == 0)
        {
            InsertGroups.Children.Add(new TextBlock
            {
                Text = "Det finns inga byggblock för den här filtypen.",
                Foreground = (Brush)FindResource("DimBrush"),
                Margin = new Thickness(0, 8, 0, 4)
            });
            return;
        }
        // LINQ `GroupBy` keeps groups in order of first appearance. The order of the `Add...Items`
        // calls therefore sets the order of the sections, and items with the same group string end
        // up together.
        foreach (var group in items.GroupBy(item => item.Group))
        {
            InsertGroups.Children.Add(new TextBlock
            {
                Text = group.Key.ToUpperInvariant(),
                Style = (Style)FindResource("SectionHeader"),
                Margin = new Thickness(2, 12, 0, 6)
            });
            var tiles = new WrapPanel();
            foreach (var item in group)
            {
                var stackTile = new StackPanel();
                stackTile.Children.Add(new TextBlock { Text = item.Glyph, Style = (Style)FindResource("Glyph"), FontSize = 18, HorizontalAlignment = HorizontalAlignment.Center, Foreground = (Brush)FindResource("AccentBrush") });
                stackTile.Children.Add(new TextBlock { Text = item.Label, FontSize = 12, Margin = new Thickness(0, 6, 0, 0), TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap });
                var tile = new Button { Content = stackTile, ToolTip = item.Tip, Style = (Style)FindResource("TileButton") };
                // The popup is closed first. `InvokeAsync` then queues the action to run after the
                // click handler returns, when the popup is already gone.
                tile.Click += (_, _) =>
                {
                    InsertPopup.IsOpen = false;
                    Dispatcher.InvokeAsync(item.Run);
                };
                tiles.Children.Add(tile);
            }
            InsertGroups.Children.Add(tiles);
        }
    }

    /// <summary>
    /// `Group` is the section heading the tile is listed under and must match exactly for tiles to
    /// share a section. `Run` is what the tile does when clicked.
    /// </summary>
    private sealed record InsertItem(string Group, string Glyph, string Label, string Tip, Action Run);

    /// <summary>The menu is filtered on the file's language so HTML is not suggested for CSS files.</summary>
    private List<InsertItem> GetInsertItems(LanguageKind language)
    {
        var items = new List<InsertItem>();
        // PHP files get the PHP items first, then the HTML ones, so the PHP sections lead the
        // panel. Languages not listed here get an empty list and the message in
        // `BuildInsertPanel`.
        switch (language)
        {
            case LanguageKind.Html:
                AddHtmlItems(items);
                AddPartItems(items);
                break;
            case LanguageKind.Php:
                AddPhpItems(items);
                AddHtmlItems(items);
                AddPartItems(items);
                break;
            case LanguageKind.Css:
                AddCssItems(items);
                break;
            case LanguageKind.JavaScript:
                AddJsItems(items);
                break;
            case LanguageKind.Java:
                AddJavaItems(items);
                break;
        }
        return items;
    }

    private void AddHtmlItems(List<InsertItem> items)
    {
        // Text
        items.Add(new InsertItem("Text", "\uE8D2", "Rubrik 1", "<h1> – sidans huvudrubrik", () => InsertSnippet("<h1>{sel:Rubrik}§</h1>", true)));
        items.Add(new InsertItem("Text", "\uE8D2", "Rubrik 2", "<h2> – underrubrik", () => InsertSnippet("<h2>{sel:Underrubrik}§</h2>", true)));
        items.Add(new InsertItem("Text", "\uE8D2", "Rubrik 3", "<h3>", () => InsertSnippet("<h3>{sel:Rubrik}§</h3>", true)));
        items.Add(new InsertItem("Text", "\uE8A5", "Stycke", "<p> – textstycke", () => InsertSnippet("<p>{sel:Text}§</p>", true)));
        items.Add(new InsertItem("Text", "\uE8DD", "Fet", "<strong>", () => InsertSnippet("<strong>{sel:fet text}§</strong>", true)));
        items.Add(new InsertItem("Text", "\uE8DB", "Kursiv", "<em>", () => InsertSnippet("<em>{sel:kursiv text}§</em>", true)));
        // Items such as `InsertLink` and `InsertTable` are passed as method groups and run without
        // arguments when their tile is clicked.
        items.Add(new InsertItem("Text", "\uE71B", "Länk…", "Länk till en annan sida eller webbplats", InsertLink));
        items.Add(new InsertItem("Text", "\uE8BD", "Citat", "<blockquote>", () => InsertSnippet("<blockquote>\n    <p>{sel:Citat}§</p>\n    <cite>Källa</cite>\n</blockquote>", true)));
        items.Add(new InsertItem("Text", "\uE943", "Kodblock", "<pre><code>", () => InsertSnippet("<pre><code>{sel:kod}§</code></pre>", true)));
        // Lists and tables
        items.Add(new InsertItem("Listor och tabeller", "\uE8FD", "Punktlista", "<ul> med tre punkter", () => InsertSnippet("<ul>\n    <li>§Första</li>\n    <li>Andra</li>\n    <li>Tredje</li>\n</ul>", true)));
        items.Add(new InsertItem("Listor och tabeller", "\uE8FD", "Numrerad lista", "<ol> med tre punkter", () => InsertSnippet("<ol>\n    <li>§Första</li>\n    <li>Andra</li>\n    <li>Tredje</li>\n</ol>", true)));
        items.Add(new InsertItem("Listor och tabeller", "\uE80A", "Tabell…", "Välj antal rader och kolumner", InsertTable));
        // Media and embeds
        items.Add(new InsertItem("Bilder och media", "\uE8B9", "Bild…", "Välj en bild – kopieras till mappen bilder om den ligger utanför projektet", () => InsertImages(false)));
        items.Add(new InsertItem("Bilder och media", "\uE8B9", "Bildgalleri…", "Välj flera bilder – visas i ett rutnät", () => InsertImages(true)));
        items.Add(new InsertItem("Bilder och media", "\uE714", "Video…", "Välj en videofil (mp4, webm)", InsertVideo));
        items.Add(new InsertItem("Bilder och media", "\uE774", "YouTube…", "Bädda in en YouTube-video", InsertYouTube));
        items.Add(new InsertItem("Bilder och media", "\uE707", "Karta", "Inbäddad karta (OpenStreetMap)", () => InsertSnippet("<iframe title=\"Karta\" src=\"https://www.openstreetmap.org/export/embed.html?bbox=11.90%2C57.68%2C12.02%2C57.73&amp;layer=mapnik\"\r\n        style=\"width: 100%; height: 360px; border: 0; border-radius: 12px;\" loading=\"lazy\"></iframe>§", true)));
        // Site parts
        items.Add(new InsertItem("Sidans delar", "\uE700", "Meny", "Sidhuvud med logotyp och navigering", () => InsertSnippet(
            "<header class=\"sidhuvud\">\r\n    <a class=\"logga\" href=\"index.html\">§Min sida</a>\r\n    <nav>\r\n        <a href=\"index.html\">Hem</a>\r\n        <a href=\"om.html\">Om</a>\r\n        <a href=\"kontakt.html\">Kontakt</a>\r\n    </nav>\r\n</header>\r\n<style>\r\n    .sidhuvud { display: flex; justify-content: space-between; align-items: center; padding: 16px 24px; background: #1d2433; }\r\n    .sidhuvud a { color: #fff; text-decoration: none; }\r\n    .sidhuvud .logga { font-weight: 700; font-size: 1.2rem; }\r\n    .sidhuvud nav { display: flex; gap: 20px; }\r\n    .sidhuvud nav a:hover { opacity: .75; }\r\n</style>", true)));
        items.Add(new InsertItem("Sidans delar", "\uE8A1", "Hero", "Stort startblock med rubrik och knapp", () => InsertSnippet(
            "<section class=\"hero\">\r\n    <h1>§Välkommen!</h1>\r\n    <p>En kort och lockande beskrivning av vad sidan handlar om.</p>\r\n    <a class=\"hero-knapp\" href=\"#\">Kom igång</a>\r\n</section>\r\n<style>\r\n    .hero { padding: 96px 24px; text-align: center; color: #fff; background: linear-gradient(135deg, #5b8cff, #a06bff); }\r\n    .hero h1 { font-size: clamp(2rem, 5vw, 3.2rem); margin: 0 0 12px; }\r\n    .hero p { font-size: 1.15rem; opacity: .9; margin: 0 0 28px; }\r\n    .hero-knapp { display: inline-block; padding: 12px 26px; border-radius: 999px; background: #fff; color: #5b5bd6; font-weight: 600; text-decoration: none; }\r\n</style>", true)));
        items.Add(new InsertItem("Sidans delar", "\uE80A", "Kort (3 st)", "Tre kort i ett responsivt rutnät", () => InsertSnippet(
            "<div class=\"kort-rutnat\">\r\n    <article class=\"kort\">\r\n        <h3>§Första</h3>\r\n        <p>Beskrivning av det första kortet.</p>\r\n    </article>\r\n    <article class=\"kort\">\r\n        <h3>Andra</h3>\r\n        <p>Beskrivning av det andra kortet.</p>\r\n    </article>\r\n    <article class=\"kort\">\r\n        <h3>Tredje</h3>\r\n        <p>Beskrivning av det tredje kortet.</p>\r\n    </article>\r\n</div>\r\n<style>\r\n    .kort-rutnat { display: grid; grid-template-columns: repeat(auto-fit, minmax(240px, 1fr)); gap: 18px; }\r\n    .kort { background: #fff; border-radius: 14px; padding: 22px; box-shadow: 0 10px 30px rgba(20, 30, 60, .08); }\r\n    .kort h3 { margin-top: 0; }\r\n</style>", true)));
        items.Add(new InsertItem("Sidans delar", "\uE89A", "Två kolumner", "Text och bild sida vid sida", () => InsertSnippet(
            "<section class=\"tva-kolumner\">\r\n    <div>\r\n        <h2>§Rubrik</h2>\r\n        <p>Text till vänster. På mobil hamnar bilden under texten.</p>\r\n    </div>\r\n    <img src=\"https://picsum.photos/600/400\" alt=\"Exempelbild\">\r\n</section>\r\n<style>\r\n    .tva-kolumner { display: grid; grid-template-columns: 1fr 1fr; gap: 32px; align-items: center; }\r\n    .tva-kolumner img { width: 100%; border-radius: 14px; }\r\n    @media (max-width: 768px) { .tva-kolumner { grid-template-columns: 1fr; } }\r\n</style>", true)));
        items.Add(new InsertItem("Sidans delar", "\uE8A5", "Sektion", "<section> med rubrik", () => InsertSnippet("<section>\n    <h2>§Rubrik</h2>\n    <p>Text</p>\n</section>", true)));
        items.Add(new InsertItem("Sidans delar", "\uE7C9", "Knapp", "Länk som ser ut som en knapp", () => InsertSnippet(
            "<a class=\"knapp\" href=\"#\">§Klicka här</a>\r\n<style>\r\n    .knapp { display: inline-block; padding: 10px 20px; border-radius: 10px; background: #5b8cff; color: #fff; font-weight: 600; text-decoration: none; transition: transform .15s, box-shadow .15s; }\r\n    .knapp:hover { transform: translateY(-2px); box-shadow: 0 8px 20px rgba(91, 140, 255, .35); }\r\n</style>", true)));
        items.Add(new InsertItem("Sidans delar", "\uE738", "Avdelare", "<hr> – vågrät linje", () => InsertSnippet("<hr>\n§", true)));
        items.Add(new InsertItem("Sidans delar", "\uE8A5", "Sidfot", "<footer> med kontaktuppgifter", () => InsertSnippet(
            "<footer class=\"sidfot\">\r\n    <p>© 2026 §Mitt namn · <a href=\"mailto:namn@exempel.se\">namn@exempel.se</a></p>\r\n</footer>\r\n<style>\r\n    .sidfot { padding: 28px 24px; text-align: center; background: #1d2433; color: #c9d1e0; }\r\n    .sidfot a { color: #fff; }\r\n</style>", true)));
        // Forms
        items.Add(new InsertItem("Formulär", "\uE715", "Kontaktformulär", "Namn, e-post, meddelande och skicka-knapp", () => InsertSnippet(
            "<form class=\"kontakt\" action=\"kontakt.php\" method=\"post\">\r\n    <label>Namn\r\n        <input type=\"text\" name=\"namn\" required>\r\n    </label>\r\n    <label>E-post\r\n        <input type=\"email\" name=\"epost\" required>\r\n    </label>\r\n    <label>Meddelande\r\n        <textarea name=\"meddelande\" rows=\"5\" required></textarea>\r\n    </label>\r\n    <button type=\"submit\">§Skicka</button>\r\n</form>\r\n<style>\r\n    .kontakt { display: grid; gap: 14px; max-width: 480px; }\r\n    .kontakt label { display: grid; gap: 6px; font-weight: 600; }\r\n    .kontakt input, .kontakt textarea { font: inherit; padding: 10px 12px; border: 1px solid #ccd3e0; border-radius: 8px; }\r\n    .kontakt button { justify-self: start; padding: 10px 22px; border: 0; border-radius: 8px; background: #5b8cff; color: #fff; font-weight: 600; cursor: pointer; }\r\n</style>", true)));
        items.Add(new InsertItem("Formulär", "\uE8AC", "Textfält", "Etikett och textfält", () => InsertSnippet("<label>\n    §Namn\n    <input type=\"text\" name=\"namn\" placeholder=\"Skriv här\">\n</label>", true)));
        items.Add(new InsertItem("Formulär", "\uE73E", "Kryssruta", "Kryssruta med etikett", () => InsertSnippet("<label>\n    <input type=\"checkbox\" name=\"val\"> §Jag godkänner\n</label>", true)));
        items.Add(new InsertItem("Formulär", "\uE70D", "Rullista", "<select> med alternativ", () => InsertSnippet("<select name=\"val\">\n    <option>§Alternativ 1</option>\n    <option>Alternativ 2</option>\n</select>", true)));
    }

    #endregion
}
