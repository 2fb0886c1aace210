namespace WebForge.Services;

/// <summary>
/// Finds php and java: a path given (the settings box) or, with no argument, the saved one; else
/// the program on PATH; else the usual install places. Returns the full path, or null.
/// </summary>
public static class ToolLocator
{
    public static string? FindPhp(string? path = null)
    {
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var programs = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        // windows.php.net zip unpacked to C:\php or Program Files, and winget's link and package
        // folders (PHP.PHP.8.4_…).
        return Find(path, SettingsService.Current.PhpPath, "php", () => new[]
        {
            @"C:\php",
            Path.Combine(programs, "PHP"),
            Path.Combine(local, "Microsoft", "WinGet", "Links"),
        }.Concat(Folders(Path.Combine(local, "Microsoft", "WinGet", "Packages"), "PHP.PHP*")));
    }

    public static string? FindJava(string? path = null)
    {
        var programs = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        // JAVA_HOME first, then Eclipse Temurin and other JDKs, newest version first.
        return Find(path, SettingsService.Current.JavaPath, "java", () =>
            Folders(Path.Combine(programs, "Eclipse Adoptium"), "jdk*")
                .Concat(Folders(Path.Combine(programs, "Java"), "jdk*"))
                .Prepend(Environment.GetEnvironmentVariable("JAVA_HOME") ?? "")
                .Select(home => Path.Combine(home, "bin")));
    }

    /// <summary>The program on PATH, with .exe on Windows; null when it is not there.</summary>
    internal static string? FindOnPath(string name) =>
        InFolders(ExeName(name), (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator));

    private static string? Find(string? given, string saved, string name, Func<IEnumerable<string>> windowsPlaces)
    {
        // A given path that names no file falls through to the search, as the run would.
        var first = given ?? saved;
        if (!string.IsNullOrWhiteSpace(first) && File.Exists(first))
            return Path.GetFullPath(first);
        return FindOnPath(name)
            ?? (OperatingSystem.IsWindows() ? InFolders(ExeName(name), windowsPlaces()) : null);
    }

    private static string ExeName(string name) => OperatingSystem.IsWindows() ? name + ".exe" : name;

    private static string? InFolders(string exe, IEnumerable<string> folders)
    {
        foreach (var folder in folders)
        {
            var dir = folder.Trim().Trim('"');
            if (dir.Length == 0) continue;
            try
            {
                var full = Path.Combine(dir, exe);
                if (File.Exists(full)) return Path.GetFullPath(full);
            }
            catch (ArgumentException) { }
        }
        return null;
    }

    private static IEnumerable<string> Folders(string parent, string pattern) =>
        Directory.Exists(parent)
            ? Directory.GetDirectories(parent, pattern).OrderByDescending(MajorVersion)
            : Enumerable.Empty<string>();

    /// <summary>The first number in a folder name: jdk-21.0.2 gives 21, PHP.PHP.8.4_… gives 8.</summary>
    private static int MajorVersion(string folder)
    {
        var digits = Path.GetFileName(folder).SkipWhile(c => !char.IsDigit(c)).TakeWhile(char.IsDigit);
        return int.TryParse(new string(digits.ToArray()), out var v) ? v : 0;
    }
}
