/*
 * Asks for one line of text in a modal dialog and returns it, or null when the dialog is not
 * confirmed.
 */
using System.Windows;
using WebForge.Services;

namespace WebForge.Views;

/// <summary>
/// Enkel textfråga.
/// </summary>
public partial class InputDialog : Window
{
    public InputDialog()
    {
        InitializeComponent();
    }

    public static string? Ask(Window? owner, string title, string prompt, string initial)
    {
        var dialog = new InputDialog { Title = title };
        if (owner != null)
            dialog.Owner = owner;
        else
            dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        dialog.PromptText.Text = prompt;
        dialog.InputBox.Text = initial;
        dialog.Loaded += (_, _) =>
        {
            dialog.InputBox.Focus();
            var dot = initial.LastIndexOf('.');
            // Preselects the part before the last dot, so for index.html only index is selected;
            // names without a dot or starting with one are selected whole.
            dialog.InputBox.Select(0, dot > 0 ? dot : initial.Length);
        };
        return dialog.ShowDialog() == true ? dialog.InputBox.Text : null;
    }

    /// <summary>
    /// Setting DialogResult closes the dialog and makes ShowDialog return true.
    /// </summary>
    private void Ok_Click(object sender, RoutedEventArgs e) => DialogResult = true;

    private void Window_SourceInitialized(object? sender, EventArgs e) => NativeMethods.ApplyTitleBar(this);
}
