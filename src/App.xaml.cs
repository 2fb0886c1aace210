/*
 * Prepares the application before any window opens: loads settings, sets up highlighting and the
 * theme, and shows unexpected UI-thread exceptions in a dialog.
 */
using System.Windows;
using System.Windows.Threading;
using WebForge.Highlighting;
using WebForge.Services;

namespace WebForge;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
        SettingsService.Load();
        HighlightingSetup.Initialize();
        ThemeManager.Apply();
        DispatcherUnhandledException += (_, args) =>
        {
            MessageBox.Show("Ett oväntat fel inträffade:\n\n" + args.Exception.Message, "WebForge",
                MessageBoxButton.OK, MessageBoxImage.Error);
            // Marking the exception handled keeps the application running after the dialog closes.
            args.Handled = true;
        };
        base.OnStartup(e);
    }
}
