/*
 * Hands paths or URLs to the operating system's default handler and shows items in Explorer. Open
 * reports a failure in a warning dialog, while Reveal ignores failures.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;

namespace WebForge.Services;

public static class Shell
{
    public static void Open(string target)
    {
        try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); }
        catch (Exception ex)
        {
            MessageBox.Show("Kunde inte öppna:\n" + target + "\n\n" + ex.Message, "WebForge", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// Öppna Utforskaren med fokus på filen (eller själva mappen).
    public static void Reveal(string path)
    {
        try
        {
            // A folder is opened directly, and a file is opened in its parent folder with /select
            // highlighting it. The quotes keep paths containing spaces as one argument.
            var arg = Directory.Exists(path) ? $"\"{path}\"" : $"/select,\"{path}\"";
            Process.Start("explorer.exe", arg);
        }
        catch { }
    }
}
