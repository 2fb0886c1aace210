using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using ICSharpCode.AvalonEdit.Document;
using Microsoft.Win32;
using WebForge.Models;
using WebForge.Services;

namespace WebForge.Views;

/// <summary>Infoga-panelens block, snuttar, paneler och små hjälpare som de andra delarna använder.</summary>
public partial class EditorView
{
    /// <summary>HTML-attribut som skrivs utan värde.</summary>
    private static readonly HashSet<string> BooleanAttributes = new(StringComparer.OrdinalIgnoreCase)
    {
        "allowfullscreen", "async", "autofocus", "autoplay", "checked", "controls", "default", "defer",
        "disabled", "formnovalidate", "hidden", "inert", "ismap", "loop", "multiple", "muted", "nomodule",
        "novalidate", "open", "playsinline", "readonly", "required", "reversed", "selected",
    };

    /// <summary>Filändelser som räknas som bilder (gemener, med punkt).</summary>
    private static readonly string[] ImageFileExtensions =
        { ".png", ".jpg", ".jpeg", ".gif", ".webp", ".svg", ".avif", ".bmp", ".ico" };

    #region Snuttar

    /// <summary>
    /// Ersätter markeringen med text: {sel:X} blir den markerade texten (eller X), § är var markören
    /// hamnar. Radbrytningar följer dokumentets; med indent får följande rader radens indrag.
    /// </summary>
    private void InsertSnippet(string text, bool indent)
    {
        var doc = Editor.Document;
        int start = Editor.SelectionStart;
        int length = Editor.SelectionLength;
        string selected = Editor.SelectedText;
        var line = doc.GetLineByOffset(start);
        string eol = TextUtilities.GetNewLineFromDocument(doc, line.LineNumber);
        string lead = indent ? doc.GetText(TextUtilities.GetLeadingWhitespace(doc, line)) : "";

        var sb = new StringBuilder();
        int caret = -1;
        void AppendLiteral(string part)
        {
            for (int i = 0; i < part.Length; i++)
            {
                char c = part[i];
                // Only the first marker places the caret; any others are dropped.
                if (c == '§') { if (caret < 0) caret = sb.Length; }
                else if (c == '\r' && i + 1 < part.Length && part[i + 1] == '\n') { }
                else if (c is '\r' or '\n') sb.Append(eol).Append(lead);
                else sb.Append(c);
            }
        }

        int pos = 0;
        // The selection itself is inserted as it stands: it is document text and already indented.
        foreach (Match m in Regex.Matches(text, @"\{sel:([^}]*)\}"))
        {
            AppendLiteral(text[pos..m.Index]);
            if (selected.Length > 0) sb.Append(selected);
            else AppendLiteral(m.Groups[1].Value);
            pos = m.Index + m.Length;
        }
        AppendLiteral(text[pos..]);

        // One Replace is one undo step.
        doc.Replace(start, length, sb.ToString());
        Editor.Select(start + (caret >= 0 ? caret : sb.Length), 0);
        Editor.TextArea.Focus();
    }

    /// <summary>Radbrytningar som CRLF.</summary>
    private static string NormalizeNewlines(string text) => Regex.Replace(text, "\r\n|\r|\n", "\r\n");

    #endregion

    #region Infoga-panelens block

    private void InsertLink()
    {
        var form = new FormDialog("Infoga länk",
                "Länka till en sida i projektet (t.ex. om.html), en annan webbplats eller en e-postadress (mailto:namn@exempel.se).", "Infoga")
            .Text("url", "Adress", "")
            .Text("text", "Länktext", Editor.SelectedText.Contains('\n') ? "" : Editor.SelectedText)
            .Check("blank", "Öppna i en ny flik", false);
        if (!form.Ask(Window.GetWindow(this))) return;
        string url = form.GetText("url");
        if (url.Length == 0) return;
        string text = form.GetText("text");
        string target = form.GetBool("blank") ? " target=\"_blank\" rel=\"noopener\"" : "";
        InsertSnippet($"<a href=\"{WebUtility.HtmlEncode(url)}\"{target}>{WebUtility.HtmlEncode(text.Length > 0 ? text : url)}</a>§", false);
    }

    private void InsertTable()
    {
        var form = new FormDialog("Infoga tabell", "Tabellen får en rubrikrad och så många rader och kolumner du väljer.", "Infoga")
            .Text("rows", "Antal rader (utöver rubrikraden)", "3")
            .Text("cols", "Antal kolumner", "3")
            .Check("head", "Rubrikrad", true);
        if (!form.Ask(Window.GetWindow(this))) return;
        int rows = int.TryParse(form.GetText("rows"), out int r) ? Math.Clamp(r, 1, 100) : 3;
        int cols = int.TryParse(form.GetText("cols"), out int c) ? Math.Clamp(c, 1, 20) : 3;

        var sb = new StringBuilder("<table>\n");
        if (form.GetBool("head"))
        {
            sb.Append("    <thead>\n        <tr>\n");
            for (int col = 1; col <= cols; col++)
                sb.Append("            <th>").Append(col == 1 ? CaretMarker : "").Append("Rubrik ").Append(col).Append("</th>\n");
            sb.Append("        </tr>\n    </thead>\n");
        }
        sb.Append("    <tbody>\n");
        for (int row = 1; row <= rows; row++)
        {
            sb.Append("        <tr>\n");
            for (int col = 1; col <= cols; col++)
                sb.Append("            <td>").Append(row == 1 && col == 1 ? CaretMarker : "").Append("</td>\n");
            sb.Append("        </tr>\n");
        }
        sb.Append("    </tbody>\n</table>");
        InsertSnippet(sb.ToString(), true);
    }

    private void InsertImages(bool gallery)
    {
        if (_active == null) return;
        var dialog = new OpenFileDialog
        {
            Title = gallery ? "Välj bilder till galleriet" : "Välj en bild",
            Filter = "Bilder|*.png;*.jpg;*.jpeg;*.gif;*.webp;*.svg;*.avif|Alla filer (*.*)|*.*",
            Multiselect = gallery,
        };
        if (ProjectRootFor(_active) is { } root) dialog.InitialDirectory = root;
        if (!ShowDialog(dialog)) return;
        InsertImageFiles(dialog.FileNames, gallery);
    }

    /// <summary>Infogar bilderna som img (flera eller gallery: ett rutnät).</summary>
    private void InsertImageFiles(IReadOnlyList<string> files, bool gallery)
    {
        var tags = new List<string>();
        foreach (string file in files)
        {
            string? src = MediaSource(file, "bilder");
            if (src == null) return;
            string alt = WebUtility.HtmlEncode(Path.GetFileNameWithoutExtension(file).Replace('-', ' ').Replace('_', ' '));
            tags.Add($"<img src=\"{src}\" alt=\"{alt}{(tags.Count == 0 ? CaretMarker : "")}\" loading=\"lazy\">");
        }
        if (tags.Count == 0) return;
        if (!gallery && tags.Count == 1)
        {
            InsertSnippet(tags[0], true);
            return;
        }
        InsertSnippet("<div class=\"galleri\">\n    " + string.Join("\n    ", tags) + "\n</div>\n<style>\n" +
            "    .galleri { display: grid; grid-template-columns: repeat(auto-fill, minmax(200px, 1fr)); gap: 12px; }\n" +
            "    .galleri img { width: 100%; height: 200px; object-fit: cover; border-radius: 10px; }\n</style>", true);
    }

    /// <summary>
    /// Adressen till en fil relativt dokumentet; en fil utanför projektet kopieras först in i
    /// projektets mapp <paramref name="folder"/>. Null (med ett meddelande) när dokumentet inte
    /// ligger på datorn.
    /// </summary>
    private string? MediaSource(string file, string folder)
    {
        var doc = _active;
        string? root = ProjectRootFor(doc);
        string? baseDir = doc?.FilePath != null && !doc.IsRemote ? Path.GetDirectoryName(doc.FilePath) : root;
        if (doc == null || root == null || baseDir == null)
        {
            MessageBox.Show(Window.GetWindow(this),
                doc?.IsRemote == true
                    ? "Filer infogas i sidor på datorn. Ladda upp filen till webbplatsen och skriv dess adress i koden."
                    : "Spara sidan i en mapp först, så kan filen länkas relativt till den.",
                "WebForge", MessageBoxButton.OK, MessageBoxImage.Information);
            return null;
        }
        string target = Path.GetFullPath(file);
        try
        {
            if (!IsUnder(target, root))
            {
                string dir = Path.Combine(root, folder);
                Directory.CreateDirectory(dir);
                target = Path.Combine(dir, Path.GetFileName(file));
                // A different file with the same name gets a number; the same file is reused.
                for (int n = 2; File.Exists(target) && !File.ReadAllBytes(target).AsSpan().SequenceEqual(File.ReadAllBytes(file)); n++)
                    target = Path.Combine(dir, $"{Path.GetFileNameWithoutExtension(file)}-{n}{Path.GetExtension(file)}");
                if (!File.Exists(target)) File.Copy(file, target);
                RefreshTree(dir);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(Window.GetWindow(this), "Kunde inte kopiera filen till projektet:\n\n" + ex.Message,
                "WebForge", MessageBoxButton.OK, MessageBoxImage.Warning);
            return null;
        }
        return EscapePath(Path.GetRelativePath(baseDir, target).Replace('\\', '/'));
    }

    private void InsertVideo()
    {
        if (_active == null) return;
        var dialog = new OpenFileDialog { Title = "Välj en videofil", Filter = "Video (*.mp4, *.webm)|*.mp4;*.webm|Alla filer (*.*)|*.*" };
        if (ProjectRootFor(_active) is { } root) dialog.InitialDirectory = root;
        if (!ShowDialog(dialog)) return;
        string? src = MediaSource(dialog.FileName, "video");
        if (src == null) return;
        string type = dialog.FileName.EndsWith(".webm", StringComparison.OrdinalIgnoreCase) ? "video/webm" : "video/mp4";
        InsertSnippet($"<video controls playsinline preload=\"metadata\" style=\"max-width: 100%;\">\n" +
            $"    <source src=\"{src}\" type=\"{type}\">\n    §Din webbläsare kan inte visa videon.\n</video>", true);
    }

    private void InsertYouTube()
    {
        var form = new FormDialog("Bädda in YouTube-video",
                "Klistra in adressen till videon, från webbläsarens adressfält eller från Dela på YouTube.", "Infoga")
            .Text("url", "Adress till videon", "");
        if (!form.Ask(Window.GetWindow(this))) return;
        string? id = YouTubeId(form.GetText("url"));
        if (id == null)
        {
            MessageBox.Show(Window.GetWindow(this), "Hittade ingen YouTube-video i adressen. Den ser ut ungefär som https://www.youtube.com/watch?v=… eller https://youtu.be/….",
                "WebForge", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        InsertSnippet($"<iframe src=\"https://www.youtube-nocookie.com/embed/{id}\" title=\"YouTube-video\"\n" +
            "        style=\"width: 100%; max-width: 720px; aspect-ratio: 16 / 9; border: 0;\" loading=\"lazy\"\n" +
            "        allow=\"accelerometer; autoplay; clipboard-write; encrypted-media; gyroscope; picture-in-picture\" allowfullscreen></iframe>§", true);
    }

    /// <summary>Videons id ur de vanliga adressformerna (watch?v=, youtu.be/, embed/, shorts/, live/) eller ett id för sig.</summary>
    private static string? YouTubeId(string url)
    {
        var m = Regex.Match(url.Trim(), @"(?:youtu\.be/|youtube(?:-nocookie)?\.com/(?:watch\?(?:[^#]*&)?v=|embed/|shorts/|live/|v/))([\w-]{11})");
        if (m.Success) return m.Groups[1].Value;
        return Regex.IsMatch(url.Trim(), @"^[\w-]{11}$") ? url.Trim() : null;
    }

    /// <summary>En ruta per del i projektets delar-mapp, plus att göra en ny del av markeringen.</summary>
    private void AddPartItems(List<InsertItem> items)
    {
        const string group = "Återanvändbara delar";
        items.Add(new InsertItem(group, "\uE8F1", "Ny del av markeringen…", "Gör den markerade koden till en del som kan infogas på andra sidor", CreatePartFromSelection));
        if (OpenFolderPath is not { } root) return;
        string folder = PartsService.PartsFolder(root);
        if (!Directory.Exists(folder)) return;
        foreach (string file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
                     .Where(TextFiles.IsTextFile).OrderBy(f => f, StringComparer.OrdinalIgnoreCase).Take(60))
        {
            string name = Path.GetRelativePath(folder, file).Replace('\\', '/');
            items.Add(new InsertItem(group, "\uE8A5", name, "Infogar delen – sidan uppdateras när du sparar delen", () =>
            {
                // The same loading as when parts are updated on the pages.
                if (PartsService.LoadPart(root, name, new()) is { } text)
                    InsertSnippet(PartsService.BuildBlock(name, text) + CaretMarker, true);
                else
                    StatusMessage?.Invoke("Kunde inte läsa delen " + name);
            }));
        }
    }

    private void AddPhpItems(List<InsertItem> items)
    {
        items.Add(new InsertItem("PHP", "\uE943", "PHP-block", "<?php … ?>", () => InsertSnippet("<?php\n    §\n?>", true)));
        items.Add(new InsertItem("PHP", "\uE8D2", "Skriv ut", "Skriv ut ett värde säkert i HTML", () => InsertSnippet("<?= htmlspecialchars({sel:$text}§) ?>", false)));
        items.Add(new InsertItem("PHP", "\uE8A5", "Inkludera fil", "Hämta in en annan fil, t.ex. en gemensam meny", () => InsertSnippet("<?php include __DIR__ . '/§meny.php'; ?>", false)));
        items.Add(new InsertItem("PHP", "\uE8FD", "Villkor", "if … endif runt HTML", () => InsertSnippet("<?php if (§$villkor): ?>\n    {sel:}\n<?php endif; ?>", true)));
        items.Add(new InsertItem("PHP", "\uE8FD", "Loop", "foreach över en lista", () => InsertSnippet("<?php foreach (§$lista as $sak): ?>\n    <li><?= htmlspecialchars($sak) ?></li>\n<?php endforeach; ?>", true)));
        items.Add(new InsertItem("PHP", "\uE715", "Formulärdata", "Läs ett fält som skickats med POST", () => InsertSnippet("$namn = trim($_POST['§namn'] ?? '');", true)));
        items.Add(new InsertItem("PHP", "\uE787", "Dagens datum", "Skriver ut datumet", () => InsertSnippet("<?= date('Y-m-d') ?>§", false)));
    }

    private void AddCssItems(List<InsertItem> items)
    {
        items.Add(new InsertItem("CSS", "\uE943", "Regel", "Selektor med egenskaper", () => InsertSnippet("{sel:.klass} {\n    §\n}", true)));
        items.Add(new InsertItem("CSS", "\uE8A9", "Flexbox-rad", "Lägger elementen på rad", () => InsertSnippet(".rad {\n    display: flex;\n    gap: 16px;\n    align-items: center;§\n}", true)));
        items.Add(new InsertItem("CSS", "\uE80A", "Rutnät", "Responsivt rutnät (grid)", () => InsertSnippet(".rutnat {\n    display: grid;\n    grid-template-columns: repeat(auto-fit, minmax(240px, 1fr));\n    gap: 18px;§\n}", true)));
        items.Add(new InsertItem("CSS", "\uE8EA", "Mobil", "Regler för smala skärmar (media query)", () => InsertSnippet("@media (max-width: 768px) {\n    §\n}", true)));
        items.Add(new InsertItem("CSS", "\uE790", "Färgvariabler", "Färger som används på flera ställen", () => InsertSnippet(":root {\n    --accent: #5b8cff;§\n    --text: #1d2433;\n    --bakgrund: #f4f6fb;\n}", true)));
        items.Add(new InsertItem("CSS", "\uE8D2", "Typsnitt", "Läsbar grundtext för hela sidan", () => InsertSnippet("body {\n    font-family: system-ui, -apple-system, \"Segoe UI\", Roboto, sans-serif;\n    line-height: 1.6;§\n}", true)));
        items.Add(new InsertItem("CSS", "\uE7C9", "Hover-effekt", "Mjuk övergång när musen är över", () => InsertSnippet("{sel:.knapp} {\n    transition: transform .15s;\n}\n{sel:.knapp}:hover {\n    transform: translateY(-2px);§\n}", true)));
    }

    private void AddJsItems(List<InsertItem> items)
    {
        items.Add(new InsertItem("JavaScript", "\uE943", "Funktion", "function", () => InsertSnippet("function §namn() {\n    {sel:}\n}", true)));
        items.Add(new InsertItem("JavaScript", "\uE7C9", "Klick", "Gör något när en knapp klickas", () => InsertSnippet("document.querySelector('§.knapp').addEventListener('click', () => {\n    \n});", true)));
        items.Add(new InsertItem("JavaScript", "\uE8A5", "När sidan laddats", "Kör koden när HTML är inläst", () => InsertSnippet("document.addEventListener('DOMContentLoaded', () => {\n    §{sel:}\n});", true)));
        items.Add(new InsertItem("JavaScript", "\uE8FD", "Loop", "for … of över en lista", () => InsertSnippet("for (const sak of §lista) {\n    console.log(sak);\n}", true)));
        items.Add(new InsertItem("JavaScript", "\uE896", "Hämta data", "fetch med JSON", () => InsertSnippet("const svar = await fetch('§data.json');\nconst data = await svar.json();", true)));
        items.Add(new InsertItem("JavaScript", "\uE756", "console.log", "Skriv ut i konsolen", () => InsertSnippet("console.log({sel:}§);", false)));
    }

    private void AddJavaItems(List<InsertItem> items)
    {
        items.Add(new InsertItem("Java", "\uE943", "Program", "Klass med main", () => InsertSnippet("public class Main {\n    public static void main(String[] args) {\n        §\n    }\n}", true)));
        items.Add(new InsertItem("Java", "\uE756", "Skriv ut", "System.out.println", () => InsertSnippet("System.out.println({sel:}§);", false)));
        items.Add(new InsertItem("Java", "\uE8A5", "Metod", "static-metod", () => InsertSnippet("static void §metod() {\n    {sel:}\n}", true)));
        items.Add(new InsertItem("Java", "\uE8FD", "for-loop", "Räknande loop", () => InsertSnippet("for (int i = 0; i < §10; i++) {\n    \n}", true)));
        items.Add(new InsertItem("Java", "\uE8FD", "if-sats", "Villkor", () => InsertSnippet("if (§villkor) {\n    {sel:}\n}", true)));
    }

    #endregion

    #region Paneler

    /// <summary>
    /// Visar eller döljer utforskarens och förhandsgranskningens kolumner efter knapparna; i fokusläge
    /// har SetFocusMode redan släckt utforskaren, och med förhandsgranskningen i eget fönster är
    /// den inbäddade dold.
    /// </summary>
    private void ApplyPanelVisibility()
    {
        SetPanel(ExplorerColumn, ExplorerSplitterColumn, ExplorerPanel, ExplorerSplitter,
            ExplorerToggle.IsChecked == true, ref _explorerWidth);
        SetPanel(PreviewColumn, PreviewSplitterColumn, PreviewPanel, PreviewSplitter,
            PreviewToggle.IsChecked == true && _previewWindow == null, ref _previewWidth);
    }

    private static void SetPanel(ColumnDefinition column, ColumnDefinition splitterColumn, UIElement panel, UIElement splitter,
        bool show, ref GridLength width)
    {
        // The width last dragged to is kept, so a panel comes back at the same size.
        if (column.Width.Value > 0) width = column.Width;
        column.Width = show ? width : new GridLength(0);
        splitterColumn.Width = new GridLength(show ? 4 : 0);
        panel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        splitter.Visibility = panel.Visibility;
    }

    private void SavePanelSettings()
    {
        var s = SettingsService.Current;
        s.ShowExplorer = ExplorerToggle.IsChecked == true;
        s.ShowPreview = PreviewToggle.IsChecked == true;
        SettingsService.Save(false);
    }

    /// <summary>En PHP-sida på en webbplats visas från webbplatsens adress.</summary>
    private async Task PreviewRemoteUrlAsync(EditorDocument doc)
    {
        var pane = Pane;
        var site = doc.Remote == null ? null : FindSite(doc.Remote.SiteId);
        string? url = site?.UrlFor(doc.Remote!.RemotePath);
        if (url == null)
        {
            pane.ShowMessage("\uE774", "Webbplatsens adress saknas",
                "PHP körs på servern, så sidan visas från webbplatsens adress. Ange adressen (t.ex. https://minwebbplats.example) " +
                "under Webbplatser → Redigera webbplats.");
            return;
        }
        await pane.NavigateUrlAsync(url, "remote:" + doc.Remote!.SiteId + doc.Remote.RemotePath);
    }

    #endregion

    #region Släpp filer på editorn

    private void Editor_PreviewDragOver(object sender, DragEventArgs e)
    {
        // Text dragged inside the editor is left to the editor itself.
        if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
        e.Effects = DragDropEffects.Copy;
        e.Handled = true;
    }

    private void Editor_PreviewDrop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths) return;
        e.Handled = true;
        // Images dropped into a page are inserted where they land; everything else opens.
        var images = _active?.Language is LanguageKind.Html or LanguageKind.Php
            ? paths.Where(p => File.Exists(p) && ImageFileExtensions.Contains(Path.GetExtension(p).ToLowerInvariant())).ToList()
            : new List<string>();
        if (images.Count > 0)
        {
            if (Editor.GetPositionFromPoint(e.GetPosition(Editor)) is { } pos)
                Editor.Select(Editor.Document.GetOffset(pos.Location), 0);
            InsertImageFiles(images, images.Count > 1);
        }
        foreach (string path in paths.Except(images))
        {
            if (Directory.Exists(path)) OpenFolder(path);
            else OpenFile(path);
        }
    }

    #endregion

    #region Hjälpare

    /// <summary>Visar en fil- eller mappdialog ägd av vyns fönster; true vid OK.</summary>
    private bool ShowDialog(CommonDialog dialog)
    {
        var owner = Window.GetWindow(this);
        return (owner != null ? dialog.ShowDialog(owner) : dialog.ShowDialog()) == true;
    }

    private static T? FindAncestor<T>(DependencyObject? current) where T : DependencyObject
    {
        while (current != null && current is not T)
            current = current is Visual or Visual3D ? VisualTreeHelper.GetParent(current) : LogicalTreeHelper.GetParent(current);
        return current as T;
    }

    /// <summary>Ligger sökvägen inuti mappen (på något djup)?</summary>
    private static bool IsUnder(string path, string folder)
    {
        string root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder)) + Path.DirectorySeparatorChar;
        return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>En relativ sökväg som adress: varje del URL-kodad, snedstrecken kvar.</summary>
    private static string EscapePath(string relativePath)
        => string.Join("/", relativePath.Split('/').Select(Uri.EscapeDataString));

    private Task OpenFileAsync(string path)
    {
        OpenFile(path);
        return Task.CompletedTask;
    }

    #endregion
}
