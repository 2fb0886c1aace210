/*
 * Runs a site check over a root folder and shows the issues it finds, with one toggle per category
 * for hiding rows. A check starts when the window loads and again on each Run click. Each run
 * snapshots the editor's open texts, runs SiteChecker on a worker thread, and stores the result in
 * _issues. BuildFilters and ApplyFilter then rebuild the toggles and the visible list from that
 * result. Activating a row sends its file to the editor, or to Shell.Reveal for files that are not
 * text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using WebForge.Models;
using WebForge.Services;

namespace WebForge.Views;

public partial class SiteCheckWindow : Window
{
    private readonly EditorView _editor;
    private readonly string _root;
    /// <summary>
    /// Replaced on each successful run; the filter toggles and the list are rebuilt from it.
    /// </summary>
    private List<SiteIssue> _issues = [];
    /// <summary>
    /// Kept for the life of the window, so categories hidden before a rerun stay hidden afterwards.
    /// </summary>
    private readonly HashSet<string> _hiddenCategories = [];

    public SiteCheckWindow(EditorView editor, string root)
    {
        InitializeComponent();
        _editor = editor;
        _root = root;
        FolderText.Text = root;
        Loaded += async (_, _) => await RunAsync();
    }

    private async void Run_Click(object sender, RoutedEventArgs e) => await RunAsync();

    private async Task RunAsync()
    {
        // Disabled for the whole run so a click cannot start a second, overlapping check; the
        // finally block turns it back on even when the check throws.
        RunButton.IsEnabled = false;
        StatusText.Text = "Kontrollerar webbplatsen…";
        IssueList.ItemsSource = null;
        try
        {
            // Read on the UI thread before moving to the worker, so the background check works
            // only on this snapshot and never touches the editor.
            var openTexts = _editor.SnapshotOpenTexts();
            _issues = await Task.Run(() => SiteChecker.Run(_root, openTexts, CancellationToken.None));
            BuildFilters();
            ApplyFilter();
            var errors = _issues.Count(i => i.Severity == IssueSeverity.Fel);
            var warnings = _issues.Count(i => i.Severity == IssueSeverity.Varning);
            var tips = _issues.Count(i => i.Severity == IssueSeverity.Tips);
            StatusText.Text = $"{errors} fel, {warnings} varningar, {tips} tips. Dubbelklicka på en rad för att gå dit.";
        }
        catch (Exception ex)
        {
            StatusText.Text = $"Kontrollen misslyckades: {ex.Message}";
        }
        finally
        {
            RunButton.IsEnabled = true;
        }
    }

    private void BuildFilters()
    {
        Filters.Children.Clear();
        // Counts include hidden issues: three issues in one category give the label "Category (3)"
        // whether or not that category is shown.
        foreach (var group in _issues.GroupBy(i => i.Category).OrderBy(g => g.Key))
        {
            var category = group.Key;
            var toggle = new ToggleButton
            {
                Content = $"{category} ({group.Count()})",
                IsChecked = !_hiddenCategories.Contains(category),
                Style = (Style)FindResource("ToolToggle"),
                Margin = new Thickness(0, 0, 6, 6),
                Padding = new Thickness(12, 5, 12, 5)
            };
            toggle.Click += (_, _) =>
            {
                // Runs after the toggle has already flipped, so checked means the category should
                // be visible.
                if (toggle.IsChecked == true) _hiddenCategories.Remove(category);
                else _hiddenCategories.Add(category);
                ApplyFilter();
            };
            Filters.Children.Add(toggle);
        }
    }

    private void ApplyFilter()
    {
        var filtered = _issues.Where(i => !_hiddenCategories.Contains(i.Category)).ToList();
        IssueList.ItemsSource = filtered;
        EmptyText.Visibility = filtered.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Tells apart a run with no issues at all from one whose rows are all hidden by the
        // filters.
        EmptyText.Text = _issues.Count == 0 ? "✓ Inga problem hittades – snyggt jobbat!" : "Inga rader att visa med valda filter.";
    }

    private void IssueList_MouseDoubleClick(object sender, MouseButtonEventArgs e) => GoToSelected();

    private void IssueList_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) { GoToSelected(); e.Handled = true; }
    }

    private void GoToSelected()
    {
        if (IssueList.SelectedItem is not SiteIssue issue) return;
        // Text files open in the editor with the caret at the issue's offset and zero length; any
        // other file goes to Shell.Reveal.
        if (TextFiles.IsTextFile(issue.File))
            _editor.OpenAt(issue.File, issue.Offset, 0);
        else
            Shell.Reveal(issue.File);
    }

    private void Window_SourceInitialized(object? sender, EventArgs e) => NativeMethods.ApplyTitleBar(this);
}
