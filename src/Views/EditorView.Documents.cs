/*
 * Handles the life of each open document in the editor: opening files and folders, saving locally
 * or to a remote server, closing, switching tabs, running or previewing the active document, and
 * setting up the editor's look and typing aids. OpenFile reads a file into a new EditorDocument,
 * adds it to Documents and calls Activate, which swaps the editor's TextDocument, highlighting and
 * foldings, then refreshes the buttons and the preview. Save and SaveAs call each other: Save with
 * no path goes to SaveAs, and SaveAs sets the path and then calls Save. The shared fields _active,
 * _running, _switching and _completion tie these steps together, and text changes restart the
 * folding and preview timers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.CodeCompletion;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Folding;
using ICSharpCode.AvalonEdit.Search;
using WebForge.Highlighting;
using WebForge.Models;
using WebForge.Services;
using WebForge.Services.Remote;

namespace WebForge.Views;

/// <summary>
/// Vy med editor, flikar, filträd och förhandsgranskning samt körning av dokument.
/// </summary>
public partial class EditorView : UserControl
{
    #region Öppna och spara

    /// <summary>Öppnar en fil. Om den redan är öppen byts fliken i stället.</summary>
    /// <param name="remote">Fjärransluten post när filen hämtats från en FTP-/SFTP-server (annars null).</param>
    public void OpenFile(string path, bool addToRecent = true, RemoteFile? remote = null)
    {
        // The path is made absolute first, so a relative path and an absolute path to the same
        // file match the open document. This call sits outside the try block.
        path = Path.GetFullPath(path);

        // Documents without a path (new, unsaved ones) never match. Paths are compared
        // case-insensitively. An already open file is only brought forward and is not read from
        // disk again.
        var existing = Documents.FirstOrDefault(d =>
            d.FilePath != null && string.Equals(d.FilePath, path, StringComparison.OrdinalIgnoreCase));
        if (existing != null)
        {
            Activate(existing);
            return;
        }

        try
        {
            var info = new FileInfo(path);
            if (!info.Exists)
            {
                StatusMessage?.Invoke($"Filen finns inte: {path}");
                return;
            }
            // The size is checked before the file is read, so a file that is too large is never
            // loaded into memory.
            if (info.Length > MaxFileSize)
            {
                MessageBox.Show(Window.GetWindow(this),
                    "Filen är för stor för att öppnas i editorn (max 20 MB).",
                    "WebForge", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The encoding that was detected is kept on the document, so Save writes the file back
            // with the same encoding.
            var (text, encoding) = TextFiles.ReadText(path);
            if (text.Contains('\0'))
            {
                // Troligen en binärfil, som det inte finns mycket meningsfullt att redigera
                MessageBox.Show(Window.GetWindow(this),
                    $"\"{info.Name}\" verkar vara en binärfil och kan inte redigeras som text.",
                    "WebForge", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var doc = new EditorDocument(path, text, LanguageInfo.FromPath(path))
            {
                Encoding = encoding,
                Remote = remote,
            };

            // HistoryKey can be null, and then no history is kept. Otherwise the opened text is
            // stored as a snapshot labelled "oppnad", alongside the "sparad" snapshots written by
            // Save.
            var historyKey = HistoryKey(doc);
            if (historyKey != null)
            {
                HistoryService.Record(historyKey, doc.Title, text, "oppnad");
            }

            // The document is added to Documents before it is activated, so its tab exists when
            // Activate updates the UI.
            Documents.Add(doc);
            Activate(doc);
            // Only local files go into the recent list. Files fetched from a server are never
            // added.
            if (addToRecent && remote == null)
            {
                SettingsService.AddRecentFile(path);
            }
        }
        catch (Exception ex)
        {
            // Any failure while reading the file or building the document ends here as a warning,
            // and no document is added.
            MessageBox.Show(Window.GetWindow(this), $"Kunde inte öppna filen:\n{ex.Message}",
                "WebForge", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>Öppnar en mapp i filvyn.</summary>
    public void OpenFolder(string path)
    {
        // A folder that does not exist only produces a status message, and OpenFolderPath keeps
        // its old value.
        if (!Directory.Exists(path))
        {
            StatusMessage?.Invoke($"Mappen finns inte: {path}");
            return;
        }

        // The absolute folder path is also used as the starting folder in PickFile and SaveAs, and
        // SaveAs uses it to decide whether to refresh the tree.
        OpenFolderPath = Path.GetFullPath(path);
        RefreshTree(null);
        UpdateExplorerState();

        // Att öppna en mapp visar också filvyn
        if (ExplorerToggle.IsChecked != true)
        {
            // The panel layout is applied and saved only when the toggle actually changes.
            ExplorerToggle.IsChecked = true;
            ApplyPanelVisibility();
            SavePanelSettings();
        }

        SettingsService.AddRecentFolder(OpenFolderPath);
        StatusMessage?.Invoke($"Öppnade mappen {OpenFolderPath}");
        // The preview refresh is started without waiting for it to finish.
        UpdatePreviewAsync();
    }

    public bool PickFile()
    {
        // The first filter groups all the web file types and is selected by default. With several
        // files chosen, each goes through OpenFile in turn, so the last one ends up active.
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "Webbfiler|*.html;*.htm;*.php;*.phtml;*.js;*.mjs;*.css;*.java|HTML (*.html, *.htm)|*.html;*.htm|PHP (*.php)|*.php;*.phtml|JavaScript (*.js)|*.js;*.mjs|CSS (*.css)|*.css|Java (*.java)|*.java|Alla filer (*.*)|*.*",
            Multiselect = true,
            Title = "Öppna fil",
        };
        if (OpenFolderPath != null)
        {
            dialog.InitialDirectory = OpenFolderPath;
        }

        // Returns false when the dialog is not confirmed, so the caller knows nothing was opened.
        if (!ShowDialog(dialog))
        {
            return false;
        }

        foreach (var file in dialog.FileNames)
        {
            OpenFile(file);
        }
        return true;
    }

    public bool PickFolder()
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog { Title = "Öppna mapp" };
        if (!ShowDialog(dialog))
        {
            return false;
        }
        OpenFolder(dialog.FolderName);
        return true;
    }

    public void SaveActive()
    {
        // Saves FocusedDocument, which can differ from _active. SaveActiveAs and CloseActive act
        // on _active.
        var doc = FocusedDocument;
        if (doc != null && Save(doc))
        {
            // AfterSaveAsync is started without being awaited, and it does nothing unless the
            // document is still _active.
            AfterSaveAsync(doc);
        }
    }

    public void SaveActiveAs()
    {
        if (_active != null && SaveAs(_active))
        {
            AfterSaveAsync(_active);
        }
    }

    public void CloseActive()
    {
        if (_active != null)
        {
            CloseDocument(_active);
        }
    }

    public void NextTab(bool backwards)
    {
        if (Documents.Count < 2 || _active == null)
        {
            return;
        }
        var index = Documents.IndexOf(_active);
        // Adding Count keeps the sum non-negative before the modulo, so the index wraps around.
        // With 3 tabs and index 0 going backwards: (0 - 1 + 3) % 3 = 2, the last tab.
        index = (index + (backwards ? -1 : 1) + Documents.Count) % Documents.Count;
        Activate(Documents[index]);
    }

    /// <summary>Frågar om osparade dokument ska sparas. Returnerar false om stängningen avbröts.</summary>
    public bool ConfirmCloseAll()
    {
        // The dirty documents are collected before any dialog is shown. Each one is activated so
        // the user sees it while answering. No moves on without saving. Cancel, or a save that
        // fails, stops with false, and the documents saved before that point stay saved.
        foreach (var doc in Documents.Where(d => d.IsDirty).ToList())
        {
            Activate(doc);
            var result = MessageBox.Show(Window.GetWindow(this),
                $"Vill du spara ändringarna i \"{doc.Title}\"?",
                "WebForge", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            if (result == MessageBoxResult.Cancel)
            {
                return false;
            }
            if (result == MessageBoxResult.Yes && !Save(doc))
            {
                return false;
            }
        }
        return true;
    }

    public void Shutdown()
    {
        // The flag is set and both timers are stopped first, so no preview or folding tick runs
        // while things are being torn down.
        _shuttingDown = true;
        _previewTimer.Stop();
        _foldingTimer.Stop();

        if (_previewWindow != null)
        {
            // The flag is set before Close is called on the preview window.
            _previewWindow.ClosingForShutdown = true;
            _previewWindow.Close();
        }

        // Temporary files are removed for every open document. A copy of the list is iterated.
        foreach (var doc in Documents.ToList())
        {
            DeleteTempFile(doc);
        }

        // The field is cleared before Dispose, so any code that reads _remote afterwards sees null
        // rather than a disposed connection.
        var remote = _remote;
        _remote = null;
        remote?.Dispose();

        _php.Dispose();
    }
    #endregion

    #region Dokument och förhandsgranskning
    /// <summary>Kör dokumentet i fokus: HTML och CSS uppdateras, PHP, JavaScript och Java körs.</summary>
    public async Task RunAsync()
    {
        // The document is captured once, so the awaits below keep working on the same document
        // even if the user switches tabs. _running blocks a second run while one is in progress.
        var doc = _active;
        if (doc == null || _running)
        {
            return;
        }

        // Visar förhandsgranskningen, antingen i det egna fönstret eller i panelen
        if (_previewWindow != null)
        {
            // If there is a separate preview window it is restored from minimized. Otherwise the
            // preview panel is switched on and the setting is saved.
            if (_previewWindow.WindowState == WindowState.Minimized)
            {
                _previewWindow.WindowState = WindowState.Normal;
            }
        }
        else if (PreviewToggle.IsChecked != true)
        {
            PreviewToggle.IsChecked = true;
            ApplyPanelVisibility();
            SavePanelSettings();
        }

        // _running and the button state are reset in finally, so they are also reset after an
        // early return or an exception.
        _running = true;
        RunButton.IsEnabled = false;
        try
        {
            // The preview pane must be ready before any navigation or run below.
            await Pane.EnsureReadyAsync();
            if (doc.IsRemote)
            {
                ForgetFetchedAssets();
            }

            switch (doc.Language)
            {
                case LanguageKind.Php:
                    // For a remote document Save starts an upload. The return statements inside
                    // try still pass through finally.
                    if (doc.IsRemote)
                    {
                        // Det som körs är filen som ligger på servern, så ändringar sparas
                        // ner till den innan PHP-skriptet körs
                        if (doc.IsDirty && !Save(doc))
                        {
                            return;
                        }
                        // Uppladdningen måste vara klar innan den aktuella versionen hämtas
                        await WaitForUploadAsync(doc);
                        await PreviewRemoteUrlAsync(doc);
                        return;
                    }
                    // A new document with no path goes through Save to the Save As dialog. If that
                    // is cancelled or fails, nothing runs.
                    if (doc.IsDirty || doc.FilePath == null)
                    {
                        // PHP kräver att filen finns på disk, så ändringarna sparas först
                        if (!Save(doc))
                        {
                            return;
                        }
                    }
                    await PreviewPhpAsync(doc, useSavedFile: true);
                    break;
                case LanguageKind.JavaScript:
                    // The script runs from the editor's current text, not from disk, so unsaved
                    // edits are included. The key is built from the document's Id, one key per
                    // document.
                    await Pane.NavigateHtmlAsync(PreviewPages.JsConsole(doc.Document.Text, doc.Title),
                        null, null, $"js:{doc.Id}");
                    break;
                case LanguageKind.Java:
                    await RunJavaAsync(doc);
                    break;
                // HTML, CSS, plain text and any other language just refresh the preview.
                default:
                    await UpdatePreviewAsync();
                    break;
            }
        }
        finally
        {
            _running = false;
            // The button is enabled again only if some document is active, because the active
            // document may have been closed during the run.
            RunButton.IsEnabled = _active != null;
            StateChanged?.Invoke();
        }
    }

    private void Activate(EditorDocument? doc, bool force = false)
    {
        // Activating the current document again does nothing unless force is set. CloseDocument
        // needs force when the last tab closes: _active is already null and doc is null, but the
        // editor must still be reset.
        if (ReferenceEquals(doc, _active) && !force)
        {
            return;
        }

        // Sparar aktuell markering och scrollposition i dokumentet som lämnas
        if (_active != null && Documents.Contains(_active))
        {
            _active.CaretOffset = Editor.CaretOffset;
            _active.VerticalOffset = Editor.VerticalOffset;
            _active.IsActive = false;
        }

        // An open completion window belongs to the old text, so it is closed.
        _completion?.Close();
        _active = doc;

        // While _switching is true, Editor_TextChanged ignores the change of Editor.Document, so
        // switching tabs does not count as an edit or restart the timers.
        _switching = true;
        try
        {
            if (_foldingManager != null)
            {
                // The folding manager is tied to the text area and the current text. It is removed
                // and installed again on every switch, so foldings from the old document never
                // show on the new one.
                FoldingManager.Uninstall(_foldingManager);
                _foldingManager = null;
            }

            if (doc == null)
            {
                // With no document, the editor gets an empty TextDocument and no highlighting.
                Editor.Document = new TextDocument();
                Editor.SyntaxHighlighting = null;
            }
            else
            {
                doc.IsActive = true;
                Editor.Document = doc.Document;
                Editor.SyntaxHighlighting = LanguageInfo.GetHighlighting(doc.Language);
                _foldingManager = FoldingManager.Install(Editor.TextArea);
                UpdateFoldings();

                // The stored caret is clamped to the text length. For example, a stored caret of
                // 500 in a 320-character text becomes 320.
                Editor.CaretOffset = Math.Min(doc.CaretOffset, doc.Document.TextLength);
                var offset = doc.VerticalOffset;
                // Scrolling is deferred to Loaded priority so it runs after layout for the new
                // document. The offset is copied to a local first.
                Dispatcher.InvokeAsync(() =>
                {
                    Editor.ScrollToVerticalOffset(offset);
                    Editor.TextArea.Focus();
                }, DispatcherPriority.Loaded);
            }
        }
        finally
        {
            _switching = false;
        }

        UpdateDocumentUi();
        StateChanged?.Invoke();
        // Förhandsgranskningen följer alltid det som visas i editorn
        UpdatePreviewAsync();
    }

    /// <summary>True om dokumentet förhandsgranskas automatiskt vid varje ändring.</summary>
    private bool IsLive(EditorDocument? doc)
    {
        var settings = SettingsService.Current;
        // HTML and CSS are live whenever LivePreview is on. PHP is live only when LivePhp is also
        // on and the file is local and has a path. For example, a remote PHP file is never live.
        return settings.LivePreview && doc != null && (
            doc.Language is LanguageKind.Html or LanguageKind.Css ||
            (doc.Language == LanguageKind.Php && settings.LivePhp && doc.FilePath != null && !doc.IsRemote));
    }

    /// <summary>Allt som beror av vilket dokument som visas: knappar, körtext och live-märket.</summary>
    private void UpdateDocumentUi()
    {
        var doc = _active;
        EmptyState.Visibility = doc == null ? Visibility.Visible : Visibility.Collapsed;
        RunButton.IsEnabled = doc != null && !_running;
        SaveButton.IsEnabled = doc != null;
        SaveAsButton.IsEnabled = doc != null;
        // History needs a file path, so this button stays disabled for new, unsaved documents.
        HistoryButton.IsEnabled = doc?.FilePath != null;
        InsertButton.IsEnabled = doc != null;
        // No document, or a language not listed here, falls back to the generic label.
        RunText.Text = doc?.Language switch
        {
            LanguageKind.Html or LanguageKind.Css => "Uppdatera",
            LanguageKind.Php => "Kör PHP",
            LanguageKind.JavaScript => "Kör JS",
            LanguageKind.Java => "Kör Java",
            _ => "Kör",
        };
        LiveBadge.Visibility = IsLive(doc) ? Visibility.Visible : Visibility.Collapsed;
        // The separate preview window gets the same title and live state as the badge.
        _previewWindow?.SetFile(doc?.Title, IsLive(doc));
    }

    /// <summary>Stänger ett dokument. Returnerar false om användaren avbröt.</summary>
    private bool CloseDocument(EditorDocument doc)
    {
        if (doc.IsDirty)
        {
            // A dirty document is activated before the question, so the user sees what they are
            // asked about.
            if (!ReferenceEquals(doc, _active))
            {
                Activate(doc);
            }
            var result = MessageBox.Show(Window.GetWindow(this),
                $"Vill du spara ändringarna i \"{doc.Title}\"?",
                "WebForge", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            if (result == MessageBoxResult.Cancel)
            {
                return false;
            }
            if (result == MessageBoxResult.Yes && !Save(doc))
            {
                return false;
            }
        }

        // Cleanup happens only after the user has agreed to close. A split view that shows this
        // document is closed as well.
        DeleteTempFile(doc);
        if (ReferenceEquals(doc, _splitDoc))
        {
            CloseSplit();
        }

        // The index is read before removal and is used to pick a neighbour. With 4 tabs, closing
        // index 3 gives Min(3, 2) = 2, the new last tab. Closing index 1 activates the tab that
        // was to its right.
        var index = Documents.IndexOf(doc);
        Documents.Remove(doc);
        if (ReferenceEquals(doc, _active))
        {
            // _active is cleared and force is passed, so Activate does not save the caret of the
            // removed document and always resets the editor.
            _active = null;
            Activate(Documents.Count == 0 ? null : Documents[Math.Min(index, Documents.Count - 1)], force: true);
        }
        return true;
    }

    /// <summary>Sparar dokumentet. Saknas sökväg frågas efter en.</summary>
    private bool Save(EditorDocument doc)
    {
        // SaveAs sets the path and then calls back into this method. If the dialog is cancelled,
        // it returns false.
        if (doc.FilePath == null)
        {
            return SaveAs(doc);
        }

        try
        {
            var text = doc.Document.Text;
            // The text is written with the encoding found when the file was opened.
            File.WriteAllText(doc.FilePath, text, doc.Encoding);
            // The temporary file is removed only after the write has succeeded.
            DeleteTempFile(doc);

            var historyKey = HistoryKey(doc);
            if (historyKey != null)
            {
                HistoryService.Record(historyKey, doc.Title, text, "sparad");
            }

            // A remote document returns as soon as its upload has started. MarkSaved, the status
            // message and AfterLocalSave are skipped on this path.
            if (doc.IsRemote)
            {
                StartUpload(doc);
                return true;
            }

            doc.MarkSaved();
            StatusMessage?.Invoke($"Sparade {doc.Title}");
            AfterLocalSave(doc);
            return true;
        }
        catch (Exception ex)
        {
            // Returning false makes the callers (close, run, confirm close) stop instead of going
            // on.
            MessageBox.Show(Window.GetWindow(this), $"Kunde inte spara filen:\n{ex.Message}",
                "WebForge", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
    }

    private bool SaveAs(EditorDocument doc)
    {
        // The filter index follows the document's language. The file name is the current name, or
        // the suggested name for a new document.
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Spara som",
            Filter = "HTML (*.html)|*.html|PHP (*.php)|*.php|JavaScript (*.js)|*.js|CSS (*.css)|*.css|Java (*.java)|*.java|Alla filer (*.*)|*.*",
            FilterIndex = LanguageInfo.SaveFilterIndex(doc.Language),
            FileName = doc.FilePath != null ? Path.GetFileName(doc.FilePath) : doc.SuggestedName,
            AddExtension = true,
        };
        // The dialog starts in the document's own folder, or else in the open folder.
        var folder = doc.FilePath != null ? Path.GetDirectoryName(doc.FilePath) : OpenFolderPath;
        if (folder != null)
        {
            dialog.InitialDirectory = folder;
        }

        if (!ShowDialog(dialog))
        {
            return false;
        }

        var oldLanguage = doc.Language;
        // SetPath can change the language from the new extension. Highlighting and UI are
        // refreshed only when the language changed and the document is the one shown.
        doc.SetPath(dialog.FileName);
        if (ReferenceEquals(doc, _active) && doc.Language != oldLanguage)
        {
            Editor.SyntaxHighlighting = LanguageInfo.GetHighlighting(doc.Language);
            UpdateDocumentUi();
        }

        // The path is already changed at this point even if the write that follows fails. The UI
        // is refreshed in either case.
        var saved = Save(doc);
        UpdateDocumentUi();
        if (saved)
        {
            SettingsService.AddRecentFile(dialog.FileName);
            // The file tree is reloaded only when the new file lies inside the open folder.
            if (OpenFolderPath != null && IsUnder(dialog.FileName, OpenFolderPath))
            {
                RefreshTree(null);
            }
            StateChanged?.Invoke();
        }
        return saved;
    }

    /// <summary>Uppdaterar förhandsgranskningen eller kör om skriptet efter att dokumentet i fokus sparats.</summary>
    private async Task AfterSaveAsync(EditorDocument doc)
    {
        // Only the document shown in the editor triggers a refresh. Java and other languages do
        // nothing here after a save.
        if (!ReferenceEquals(doc, _active))
        {
            return;
        }

        switch (doc.Language)
        {
            case LanguageKind.Html:
            case LanguageKind.Php:
            case LanguageKind.Css:
                await UpdatePreviewAsync();
                break;
            case LanguageKind.JavaScript:
                await RunAsync();
                break;
        }
    }

    #endregion

    #region Uppsättning och stil

    /// <summary>Kopplar in sökning, färger, redigeringsval och händelser i editorn.</summary>
    private void SetupEditor()
    {
        SearchPanel.Install(Editor);
        InitAssist();

        var area = Editor.TextArea;
        // A null selection foreground keeps the syntax colours visible inside a selection.
        area.SelectionForeground = null;
        area.SelectionBorder = null;
        area.SelectionCornerRadius = 2;

        ApplyThemeColors();
        // Colours are applied now and again each time the theme changes.
        ThemeManager.Changed += ApplyThemeColors;

        Editor.Options.HighlightCurrentLine = true;
        Editor.Options.EnableRectangularSelection = true;
        Editor.Options.CutCopyWholeLine = true;

        Editor.TextChanged += Editor_TextChanged;
        // Every caret move raises StateChanged.
        area.Caret.PositionChanged += (_, _) => StateChanged?.Invoke();
        area.TextEntering += TextArea_TextEntering;
        area.TextEntered += TextArea_TextEntered;
        Editor.PreviewKeyDown += Editor_PreviewKeyDown;
        Editor.PreviewMouseWheel += Editor_PreviewMouseWheel;
        // DragEnter and DragOver share one handler.
        Editor.PreviewDragEnter += Editor_PreviewDragOver;
        Editor.PreviewDragOver += Editor_PreviewDragOver;
        Editor.PreviewDrop += Editor_PreviewDrop;
    }

    /// <summary>
    /// Läser in editorns och trädens färger från det aktuella temat.
    /// </summary>
    private void ApplyThemeColors()
    {
        // FindResource throws if a key is missing, so every key below must exist in the theme.
        Brush S(string key) => (Brush)FindResource(key);
        var area = Editor.TextArea;

        area.SelectionBrush = S("EditorSelectionBrush");
        area.Caret.CaretBrush = S("EditorCaretBrush");
        area.TextView.CurrentLineBackground = S("EditorCurrentLineBrush");
        area.TextView.CurrentLineBorder = new Pen(S("EditorCurrentLineBorderBrush"), 1);
        area.TextView.LinkTextForegroundBrush = S("EditorLinkBrush");

        Editor.SetValue(FoldingMargin.FoldingMarkerBrushProperty, S("FoldMarkerBrush"));
        Editor.SetValue(FoldingMargin.FoldingMarkerBackgroundBrushProperty, S("FoldMarkerBgBrush"));
        Editor.SetValue(FoldingMargin.SelectedFoldingMarkerBrushProperty, S("FoldSelectedBrush"));
        Editor.SetValue(FoldingMargin.SelectedFoldingMarkerBackgroundBrushProperty, S("FoldSelectedBgBrush"));
        Editor.Resources[SystemColors.ControlBrushKey] = S("EditorBgBrush");

        // Markeringen i filvyn följer samma tema som i textrutorna
        FileTree.Resources[SystemColors.HighlightBrushKey] = S("TreeSelectBrush");
        FileTree.Resources[SystemColors.HighlightTextBrushKey] = S("TextBrush");
        FileTree.Resources[SystemColors.InactiveSelectionHighlightBrushKey] = S("TreeSelectInactiveBrush");
        FileTree.Resources[SystemColors.InactiveSelectionHighlightTextBrushKey] = S("TextBrush");

        // The remote tree copies the same four selection brushes from the file tree, so both trees
        // look alike.
        foreach (var key in new object[] { SystemColors.HighlightBrushKey, SystemColors.HighlightTextBrushKey,
            SystemColors.InactiveSelectionHighlightBrushKey, SystemColors.InactiveSelectionHighlightTextBrushKey })
        {
            RemoteTree.Resources[key] = FileTree.Resources[key];
        }

        // Assigning the same definition again would not count as a change. Going through null
        // makes the editor apply the highlighting again with the new theme colours.
        var highlighting = Editor.SyntaxHighlighting;
        Editor.SyntaxHighlighting = null;
        Editor.SyntaxHighlighting = highlighting;

        Editor.TextArea.TextView.Redraw();
        // An open split view gets the same colours.
        if (_splitDoc != null)
        {
            ApplySplitSettings();
        }
    }

    /// <summary>Läser in stil och redigeringsval från inställningarna.</summary>
    private void ApplySettings()
    {
        var settings = SettingsService.Current;
        try
        {
            // An empty name falls back to Consolas, and so does a name the FontFamily constructor
            // rejects (caught below).
            Editor.FontFamily = new FontFamily(
                string.IsNullOrWhiteSpace(settings.FontFamily) ? "Consolas" : settings.FontFamily);
        }
        catch
        {
            Editor.FontFamily = new FontFamily("Consolas");
        }
        // Values are clamped into range. For example, a font size of 50 becomes 40, a tab size of
        // 0 becomes 1, and a preview delay of 50 ms becomes 100 ms.
        Editor.FontSize = Math.Clamp(settings.FontSize, 8, 40);
        Editor.WordWrap = settings.WordWrap;
        Editor.ShowLineNumbers = settings.ShowLineNumbers;
        Editor.Options.IndentationSize = Math.Clamp(settings.TabSize, 1, 8);
        Editor.Options.ConvertTabsToSpaces = settings.UseSpaces;

        _previewTimer.Interval = TimeSpan.FromMilliseconds(Math.Clamp(settings.PreviewDelayMs, 100, 3000));

        if (_splitDoc != null)
        {
            ApplySplitSettings();
        }

        UpdateDocumentUi();
    }
    #endregion

    #region Editor: hopfällning, automatisk stängning och kodförslag

    private void Editor_TextChanged(object? sender, EventArgs e)
    {
        // Changes made while switching documents, or with no document open, are ignored.
        if (_switching || _active == null)
        {
            return;
        }

        // Stop and Start restart the timer, so foldings are recomputed only after a pause in
        // typing.
        _foldingTimer.Stop();
        _foldingTimer.Start();

        // The preview is restarted only for live documents. Other documents wait until they are
        // run or saved.
        if (IsLive(_active))
        {
            _previewTimer.Stop();
            _previewTimer.Start();
        }
    }

    private void UpdateFoldings()
    {
        // Plain text gets no foldings, and nothing happens without a manager or an active
        // document.
        if (_foldingManager is { } manager && _active is { Language: not LanguageKind.PlainText })
        {
            _folding.UpdateFoldings(manager, Editor.Document);
        }
    }

    private void TextArea_TextEntering(object sender, TextCompositionEventArgs e)
    {
        if (e.Text.Length == 0)
        {
            return;
        }
        var ch = e.Text[0];

        if (_completion != null && !char.IsLetterOrDigit(ch) && ch != '-' && ch != '_')
        {
            // Bokstäver, siffror och bindestreck fortsätter att filtrera förslaget i stället
            if (ch == '>')
            {
                // With a list open, ">" inserts the selected item. Any other non-word character
                // closes the list.
                _completion.CompletionList.RequestInsertion(e);
            }
            else
            {
                _completion.Close();
            }
        }

        // Med automatisk stängning skrivs ett redan befintligt stängande tecken över i stället för att läggas till
        if (SettingsService.Current.AutoClose && ch is ')' or ']' or '}')
        {
            var offset = Editor.CaretOffset;
            // Typing a closing bracket just before the same bracket moves the caret past it, and
            // marking the event handled stops the insert. For example, typing ")" in "foo(|)"
            // gives "foo()|". This does not happen when text is selected.
            if (offset < Editor.Document.TextLength && Editor.Document.GetCharAt(offset) == ch
                && Editor.SelectionLength == 0)
            {
                Editor.CaretOffset = offset + 1;
                e.Handled = true;
            }
        }
    }

    private void TextArea_TextEntered(object sender, TextCompositionEventArgs e)
    {
        if (_active == null || e.Text.Length == 0)
        {
            return;
        }
        var ch = e.Text[0];
        // Only HTML and PHP get closing tags after ">".
        bool markup = _active.Language is LanguageKind.Html or LanguageKind.Php;

        if (SettingsService.Current.AutoClose)
        {
            switch (ch)
            {
                case '(':
                    InsertAfterCaret(")");
                    break;
                case '[':
                    InsertAfterCaret("]");
                    break;
                case '{':
                    InsertAfterCaret("}");
                    break;
                case '>' when markup:
                    TryCloseTag();
                    break;
            }
        }

        // A new completion list is started only when none is open.
        if (_completion == null)
        {
            HandleCompletionTrigger(ch);
        }
    }

    private void InsertAfterCaret(string text)
    {
        // Used both for brackets and for closing tags.
        var offset = Editor.CaretOffset;
        Editor.Document.Insert(offset, text);
        Editor.CaretOffset = offset; // Markören stannar innanför klammerparet
    }

    /// <summary>Stänger automatiskt senast öppnade HTML-taggen efter att ">" skrivits.</summary>
    private void TryCloseTag()
    {
        var offset = Editor.CaretOffset;
        // At most the last 300 characters before the caret are searched. Near the start of the
        // text the window starts at 0.
        var start = Math.Max(0, offset - 300);
        var text = Editor.Document.GetText(start, offset - start);

        var lt = text.LastIndexOf('<');
        // The last "<" must be at least 3 characters from the end of the searched text. "<>" gives
        // 2 and is skipped; "<b>" gives 3 and goes on.
        if (lt < 0 || text.Length - lt < 3)
        {
            return;
        }

        // Sluttaggar, kommentarer, direktiv, självstängande taggar och redan stängda taggar hoppas över
        var tag = text.Substring(lt + 1, text.Length - lt - 2);
        if (tag.Length == 0 || tag[0] is '/' or '!' or '?' || tag.EndsWith('/') || tag.Contains('>'))
        {
            return;
        }

        // Only the leading name is kept, so "div class=\"a\"" gives "div".
        var match = Regex.Match(tag, @"^([a-zA-Z][a-zA-Z0-9\-]*)");
        if (!match.Success)
        {
            return;
        }

        var name = match.Groups[1].Value;
        // Names found in WebData.VoidTags get no closing tag.
        if (WebData.VoidTags.Contains(name))
        {
            return;
        }

        var closing = $"</{name}>";
        // At the end of the text the length is 0 and the result is empty. A closing tag that
        // already follows the caret, in any letter case, is not inserted a second time.
        var rest = Editor.Document.GetText(offset, Math.Min(closing.Length, Editor.Document.TextLength - offset));
        if (string.Equals(rest, closing, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        InsertAfterCaret(closing);
    }

    private void ShowTagCompletion()
    {
        // Only one completion window exists at a time.
        _completion?.Close();

        var window = new CompletionWindow(Editor.TextArea)
        {
            Width = 220,
            Background = (Brush)FindResource("PopupBrush"),
            BorderBrush = (Brush)FindResource("LineBrush"),
            BorderThickness = new Thickness(1),
            Foreground = (Brush)FindResource("TextBrush"),
        };
        foreach (var tag in WebData.HtmlTags)
        {
            // Each entry pairs a tag name with the text "<name>".
            window.CompletionList.CompletionData.Add(new SmartCompletion(tag, $"<{tag}>"));
        }
        // The list box exists only once the window has loaded, so its colours are set in this
        // handler.
        window.Loaded += delegate
        {
            if (window.CompletionList.ListBox is { } list)
            {
                list.Background = (Brush)FindResource("PopupBrush");
                list.Foreground = (Brush)FindResource("TextBrush");
                list.BorderThickness = new Thickness(0);
            }
        };
        // _completion is cleared only if it still points to this window, so closing an old window
        // never drops a newer one. TextEntering and TextEntered check this field.
        window.Closed += delegate { if (_completion == window) _completion = null; };
        _completion = window;
        window.Show();
    }
    #endregion
}
