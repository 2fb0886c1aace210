using System.IO;
using System.Text;

namespace WebForge.Services;

/// <summary>
/// Text file helpers that retry on IOException, so a file briefly locked by another process does
/// not fail the first attempt.
/// </summary>
public static class TextFiles
{
    public static (string Text, Encoding Encoding) ReadText(string path)
    {
        string resultText = "";
        Encoding resultEnc = Encoding.UTF8;
        WithRetry(() =>
        {
            using var stream = OpenShared(path, FileMode.Open, FileAccess.Read);
            // A byte order mark overrides UTF-8; without one the file is read as UTF-8 and
            // CurrentEncoding reports UTF-8 without a BOM, so saving does not add one.
            using var reader = new StreamReader(stream, new UTF8Encoding(false), detectEncodingFromByteOrderMarks: true);
            resultText = reader.ReadToEnd();
            resultEnc = reader.CurrentEncoding;
        });
        return (resultText, resultEnc);
    }

    public static void WriteTextAtomic(string path, string text, Encoding encoding)
    {
        WithRetry(() =>
        {
            // Samma rad-ändelser som innan ändringen (ersättning kan blanda in \n).
            bool crlf = File.Exists(path) && new FileInfo(path).Length > 0 &&
                        File.ReadAllText(path).Contains("\r\n");
            if (crlf) text = text.Replace("\r\n", "\n").Replace("\n", "\r\n");

            string tmp = path + ".webforge-tmp";
            // The BOM is written only when the given encoding is UTF-8 with a BOM; every other code
            // page is still written as UTF-8, without a BOM.
            File.WriteAllText(tmp, text, new UTF8Encoding(encoding.CodePage == Encoding.UTF8.CodePage && encoding.GetPreamble().Length > 0));
            // Writing to a side file and then moving it over the target means a failed write never
            // leaves the target half written.
            File.Move(tmp, path, overwrite: true);
        });
    }

    static readonly HashSet<string> TextExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".html", ".htm", ".xhtml", ".php", ".phtml", ".inc", ".css", ".scss", ".less", ".js", ".mjs", ".cjs",
        ".ts", ".json", ".xml", ".svg", ".java", ".txt", ".md", ".markdown", ".csv", ".ini", ".htaccess",
        ".yml", ".yaml", ".webmanifest", ".sql", ".log", ".py", ".sh", ".bat", ".cs", ".rkt"
    };

    /// <summary>True for the text formats the editor opens, by extension.</summary>
    public static bool IsTextFile(string path)
    {
        var ext = Path.GetExtension(path);
        // ".htaccess" has no name before the dot, so the extension is the whole name.
        return TextExtensions.Contains(ext.Length > 0 ? ext : Path.GetFileName(path));
    }

    /// <summary>
    /// Every file under a project folder, lazily, skipping hidden folders and files (names that
    /// start with a dot, such as .git and the .wf-preview- copies) and folders that can't be read.
    /// </summary>
    public static IEnumerable<string> EnumerateProjectFiles(string root)
    {
        var pending = new Stack<string>();
        pending.Push(root);
        while (pending.Count > 0)
        {
            var dir = pending.Pop();
            string[] files, dirs;
            try
            {
                files = Directory.GetFiles(dir);
                dirs = Directory.GetDirectories(dir);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { continue; }
            Array.Sort(files, StringComparer.OrdinalIgnoreCase);
            foreach (var f in files)
                if (!IsHidden(f)) yield return f;
            Array.Sort(dirs, StringComparer.OrdinalIgnoreCase);
            for (int i = dirs.Length - 1; i >= 0; i--)
                if (!IsHidden(dirs[i])) pending.Push(dirs[i]);
        }
    }

    static bool IsHidden(string path)
    {
        if (Path.GetFileName(path).StartsWith('.')) return true;
        try { return (File.GetAttributes(path) & FileAttributes.Hidden) != 0; }
        catch { return false; }
    }

    static FileStream OpenShared(string path, FileMode mode, FileAccess access) =>
        new(path, mode, access, FileShare.ReadWrite | FileShare.Delete);

    /// <summary>
    /// Six tries with growing pauses of 50, 100, … 300 ms, about 1 s in all; only IOException is
    /// retried, and the last one is rethrown.
    /// </summary>
    static void WithRetry(Action action)
    {
        const int attempts = 6;
        IOException? last = null;
        for (int i = 0; i < attempts; i++)
        {
            try { action(); return; }
            catch (IOException ex) { last = ex; Thread.Sleep(50 * (i + 1)); }
        }
        throw last!;
    }
}
