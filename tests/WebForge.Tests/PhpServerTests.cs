using WebForge.Services;
using Xunit;

namespace WebForge.Tests;

public sealed class PhpServerTests : IDisposable
{
    private readonly PhpServer _server = new();
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(10) };
    /// <summary>
    /// When no php is found, construction throws and every test fails.
    /// </summary>
    private readonly string _php = ToolLocator.FindPhp("") ?? throw new InvalidOperationException("php saknas");

    public void Dispose()
    {
        _server.Dispose();
        _http.Dispose();
    }

    private static string Site(string page)
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(root, "index.php"), page);
        return root;
    }

    [Fact]
    public async Task ServesTheRoot_AndRestartsForAnotherRoot()
    {
        await _server.EnsureRunningAsync(_php, Site("<?php echo 6 * 7;"));
        Assert.True(_server.IsRunning);
        Assert.Equal("42", await _http.GetStringAsync($"http://127.0.0.1:{_server.Port}/index.php"));

        // Calling again with another root serves the new root's index.php.
        await _server.EnsureRunningAsync(_php, Site("<?php echo 'två';"));
        Assert.Equal("två", await _http.GetStringAsync($"http://127.0.0.1:{_server.Port}/index.php"));

        // Dispose stops the server. The class's Dispose calls it again, so a second call must do
        // no harm.
        _server.Dispose();
        Assert.False(_server.IsRunning);
    }

    [Fact]
    public async Task StartFailure_ThrowsWithPhpsMessage()
    {
        var missing = Path.Combine(Directory.CreateTempSubdirectory().FullName, "saknas");
        // A root that does not exist makes the start fail. The exception carries php's own
        // message, and the server is left not running.
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => _server.EnsureRunningAsync(_php, missing));
        Assert.Contains("does not exist", ex.Message);
        Assert.False(_server.IsRunning);
    }
}
