namespace WebForge.Services;

/// <summary>A git command's exit code and its standard output and error together.</summary>
public sealed record RunResult(int ExitCode, string Output);

/// <summary>Runs git in one folder, never waiting for input from a terminal.</summary>
public sealed class GitService
{
    // Push and pull over a slow network get time; a hung command is still ended.
    private static readonly TimeSpan Timeout = TimeSpan.FromMinutes(5);
    private static readonly Dictionary<string, string> GitEnvironment = new()
    {
        ["GIT_TERMINAL_PROMPT"] = "0",
        ["GCM_INTERACTIVE"] = "never",
        // English messages, which the window looks in ("no upstream", "user.email").
        ["LANGUAGE"] = "en",
    };

    private readonly string _git;
    private readonly string _folder;

    private GitService(string git, string folder)
    {
        _git = git;
        _folder = folder;
    }

    /// <summary>A service for the folder, or null when git is not installed.</summary>
    public static GitService? Create(string folder)
    {
        var git = ToolLocator.FindOnPath("git");
        if (git == null && OperatingSystem.IsWindows())
        {
            var installed = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Git", "cmd", "git.exe");
            if (File.Exists(installed)) git = installed;
        }
        return git == null ? null : new GitService(git, folder);
    }

    public async Task<RunResult> RunAsync(params string[] args)
    {
        // Paths with å, ä, ö come unquoted, as UTF-8.
        var r = await ProcessRunner.RunAsync(_git, new[] { "-c", "core.quotepath=false" }.Concat(args),
            _folder, Timeout, GitEnvironment);
        return r.TimedOut
            ? new RunResult(-1, r.Output + "\nAvbröts efter 5 minuter.")
            : new RunResult(r.ExitCode, r.Output);
    }

    public async Task<bool> IsRepositoryAsync()
    {
        var r = await RunAsync("rev-parse", "--is-inside-work-tree");
        return r.ExitCode == 0 && r.Output.Trim() == "true";
    }

    /// <summary>
    /// Branch, tracking text such as "origin/main · 1 före" (empty without upstream) and the
    /// changed files with their porcelain codes. Outside a repository all are empty.
    /// </summary>
    public async Task<(string Branch, string Tracking, IReadOnlyList<GitChange> Changes)> StatusAsync()
    {
        var r = await RunAsync("status", "--porcelain=v1", "--branch", "-z");
        string branch = "", tracking = "";
        var changes = new List<GitChange>();
        if (r.ExitCode != 0) return (branch, tracking, changes);

        var entries = r.Output.Split('\0', StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i < entries.Length; i++)
        {
            var e = entries[i];
            if (e.StartsWith("## ", StringComparison.Ordinal))
                (branch, tracking) = ParseBranch(e[3..]);
            else if (e.Length > 3)
            {
                changes.Add(new GitChange(e[..2], e[3..]));
                // A rename or copy is followed by the old path.
                if (e[0] is 'R' or 'C') i++;
            }
        }
        return (branch, tracking, changes);
    }

    /// <summary>The newest commits; none in a repository without commits.</summary>
    public async Task<IReadOnlyList<GitCommit>> LogAsync(int count)
    {
        var r = await RunAsync("log", "-n", count.ToString(), "--date=format-local:%Y-%m-%d %H:%M",
            "--format=%h%x1f%ad%x1f%s");
        if (r.ExitCode != 0) return Array.Empty<GitCommit>();
        return r.Output.Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(line => line.Split('\u001f'))
            .Where(f => f.Length == 3)
            .Select(f => new GitCommit(f[0], f[1], f[2].TrimEnd('\r')))
            .ToList();
    }

    /// <summary>
    /// Reads "main...origin/main [ahead 1, behind 2]", "No commits yet on main" and "main".
    /// </summary>
    private static (string Branch, string Tracking) ParseBranch(string line)
    {
        foreach (var prefix in new[] { "No commits yet on ", "Initial commit on " })
            if (line.StartsWith(prefix, StringComparison.Ordinal))
                return (line[prefix.Length..], "");

        int dots = line.IndexOf("...", StringComparison.Ordinal);
        if (dots < 0) return (line, "");
        var rest = line[(dots + 3)..];
        int bracket = rest.IndexOf(" [", StringComparison.Ordinal);
        var parts = new List<string> { bracket < 0 ? rest : rest[..bracket] };
        if (bracket >= 0)
            foreach (var item in rest[(bracket + 2)..].TrimEnd(']').Split(", "))
                parts.Add(item.Split(' ') switch
                {
                    ["ahead", var n] => n + " före",
                    ["behind", var n] => n + " efter",
                    ["gone"] => "borttagen",
                    _ => item,
                });
        return (line[..dots], string.Join(" · ", parts));
    }
}
