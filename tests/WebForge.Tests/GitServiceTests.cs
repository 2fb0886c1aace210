/*
 * Runs GitService against real repositories in temporary folders. RunAsync passes git arguments
 * and returns the exit code, StatusAsync gives the branch, upstream text and changed files with
 * descriptions such as "Ny" and "Ändrad", and LogAsync gives commits.
 */
using WebForge.Services;
using Xunit;

namespace WebForge.Tests;

public class GitServiceTests
{
    /// <summary>
    /// Creates a fresh repository on branch main with a local name and email and with signing off,
    /// so commit succeeds whatever the machine's global git settings are.
    /// </summary>
    private static async Task<GitService> NewRepoAsync(string folder)
    {
        var git = GitService.Create(folder);
        Assert.NotNull(git);
        Assert.Equal(0, (await git.RunAsync("init", "-b", "main")).ExitCode);
        await git.RunAsync("config", "user.name", "Test");
        await git.RunAsync("config", "user.email", "test@example.com");
        await git.RunAsync("config", "commit.gpgsign", "false");
        return git;
    }

    [Fact]
    public async Task Init_Status_Commit_Log()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var git = await NewRepoAsync(dir);
        Assert.True(await git.IsRepositoryAsync());
        // The non-ASCII name checks that the path comes back exactly as it was written.
        File.WriteAllText(Path.Combine(dir, "å.html"), "<p>hej</p>");

        var (branch, tracking, changes) = await git.StatusAsync();
        Assert.Equal("main", branch);
        Assert.Equal("", tracking);
        var change = Assert.Single(changes);
        Assert.Equal("å.html", change.Path);
        Assert.Equal("Ny", change.Description);

        await git.RunAsync("add", "-A");
        Assert.Equal(0, (await git.RunAsync("commit", "-m", "Första sidan")).ExitCode);
        File.WriteAllText(Path.Combine(dir, "å.html"), "<p>ändrad</p>");
        Assert.Equal("Ändrad", Assert.Single((await git.StatusAsync()).Changes).Description);

        // The one commit has the message as given, a lowercase hex hash of at least 7 characters,
        // and its time in yyyy-MM-dd HH:mm.
        var commit = Assert.Single(await git.LogAsync(40));
        Assert.Equal("Första sidan", commit.Message);
        Assert.Matches("^[0-9a-f]{7,}$", commit.Hash);
        Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d$", commit.When);
    }

    /// <summary>
    /// The bare repository acts as origin. After push -u sets the upstream, one more commit makes
    /// tracking read "origin/main · 1 före", with no file changes.
    /// </summary>
    [Fact]
    public async Task Status_ShowsHowFarAheadOfUpstream()
    {
        var remote = Directory.CreateTempSubdirectory().FullName;
        var dir = Directory.CreateTempSubdirectory().FullName;
        Assert.Equal(0, (await GitService.Create(remote)!.RunAsync("init", "--bare")).ExitCode);
        var git = await NewRepoAsync(dir);
        await git.RunAsync("commit", "--allow-empty", "-m", "ett");
        await git.RunAsync("remote", "add", "origin", remote);
        Assert.Equal(0, (await git.RunAsync("push", "-u", "origin", "HEAD")).ExitCode);
        await git.RunAsync("commit", "--allow-empty", "-m", "två");

        var (branch, tracking, changes) = await git.StatusAsync();
        Assert.Equal("main", branch);
        Assert.Equal("origin/main · 1 före", tracking);
        Assert.Empty(changes);
    }

    /// <summary>
    /// A folder that is not a repository gives false, empty branch and tracking, and empty lists
    /// rather than an exception.
    /// </summary>
    [Fact]
    public async Task FolderWithoutRepository_IsNoneAndHasNoStatus()
    {
        var git = GitService.Create(Directory.CreateTempSubdirectory().FullName);
        Assert.NotNull(git);

        Assert.False(await git.IsRepositoryAsync());
        var (branch, tracking, changes) = await git.StatusAsync();
        Assert.Equal(("", ""), (branch, tracking));
        Assert.Empty(changes);
        Assert.Empty(await git.LogAsync(40));
    }
}
