/*
 * Runs Updates.CheckAsync and Updates.DownloadAsync against an HttpListener that the test class
 * starts on a free loopback port. The listener serves bytes from a dictionary keyed by request
 * path. Each test fills that dictionary before calling Updates, and the constructor points
 * AppInfo.UpdateManifestUrl at the served update.json. Keys must therefore start with a slash to
 * match the request's AbsolutePath. Every awaited call is capped at twenty seconds, so a hung
 * request fails the test.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using WebForge.Services;
using Xunit;

namespace WebForge.Tests;

/// <summary>Update check and download against an HTTP server of the test's own on loopback.</summary>
public sealed class UpdatesTests : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Dictionary<string, byte[]> _files = new();
    private readonly string _baseUrl;

    public UpdatesTests()
    {
        // Binding to port 0 lets the system pick a free port, which is then released so the
        // HttpListener can take it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _baseUrl = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(_baseUrl);
        _listener.Start();
        // The serve loop runs in the background and is never awaited; it ends when Dispose closes
        // the listener.
        _ = Task.Run(ServeAsync);
        AppInfo.UpdateManifestUrl = _baseUrl + "update.json";
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            // Once the listener is closed, GetContextAsync throws and the loop returns quietly.
            try { context = await _listener.GetContextAsync(); }
            catch { return; }
            // Paths not in the dictionary get a 404, which is how the null-body error case sees a
            // missing manifest.
            if (_files.TryGetValue(context.Request.Url!.AbsolutePath, out var body))
            {
                context.Response.ContentLength64 = body.Length;
                await context.Response.OutputStream.WriteAsync(body);
            }
            else context.Response.StatusCode = 404;
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();

    private void ServeManifest(string version) =>
        _files["/update.json"] = Encoding.UTF8.GetBytes(
            $"{{\"version\": \"{version}\", \"notes\": \"Nytt\", \"url\": \"setup.exe\"}}");

    private static Version Current => Version.Parse(AppInfo.Version);

    /// <summary>
    /// WaitAsync throws a TimeoutException after twenty seconds, turning a hang into a test
    /// failure.
    /// </summary>
    private static async Task<T> Bounded<T>(Task<T> task) => await task.WaitAsync(TimeSpan.FromSeconds(20));

    [Fact]
    public async Task CheckAsync_ReturnsNewerVersion()
    {
        // Raises only the build part, so a current version of 1.4.2 yields 1.4.3.
        string newer = $"{Current.Major}.{Current.Minor}.{Current.Build + 1}";
        ServeManifest(newer);

        var manifest = await Bounded(Updates.CheckAsync());

        Assert.NotNull(manifest);
        Assert.Equal(newer, manifest.Version);
        Assert.Equal("Nytt", manifest.Notes);
    }

    [Theory]
    [InlineData("same")]
    [InlineData("same-short")]
    public async Task CheckAsync_EqualOrOlderGivesNull(string which)
    {
        var v = Current;
        // When the build part is not zero, the short case falls to the default arm and serves the
        // version with a "v" prefix, and null is still expected.
        ServeManifest(which switch
        {
            "same" => AppInfo.Version,
            // "1.0" is the same version as "1.0.0"
            "same-short" when v.Build == 0 => $"{v.Major}.{v.Minor}",
            _ => "v" + AppInfo.Version,
        });

        Assert.Null(await Bounded(Updates.CheckAsync()));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("not json")]
    [InlineData("{\"version\": \"ny\", \"url\": \"setup.exe\"}")]
    [InlineData("{\"version\": \"99.0\"}")]
    public async Task CheckAsync_NetworkAndFormatErrorsThrow(string? body)
    {
        // The bodies cover an unparseable document, a non-numeric version and a manifest without a
        // url, and each must make CheckAsync throw.
        if (body is not null) _files["/update.json"] = Encoding.UTF8.GetBytes(body);

        await Assert.ThrowsAnyAsync<Exception>(() => Bounded(Updates.CheckAsync()));
    }

    private sealed class Recorder : IProgress<double>
    {
        public readonly List<double> Values = new();
        /// <summary>
        /// The lock guards the list because Report may be called from a thread other than the
        /// test's.
        /// </summary>
        public void Report(double value) { lock (Values) Values.Add(value); }
    }

    [Fact]
    public async Task DownloadAsync_ReportsProgressAndReturnsServedBytes()
    {
        var bytes = RandomNumberGenerator.GetBytes(300_000);
        _files["/files/setup.exe"] = bytes;
        var progress = new Recorder();
        // Relative to the manifest's address; the hash is given in lower case as sha256sum writes it.
        var manifest = new UpdateManifest("9.9.9", null, "files/setup.exe", Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant());

        string path = await Bounded(Updates.DownloadAsync(manifest, progress));

        // The download's whole folder is removed afterwards, whatever the asserts give.
        try
        {
            Assert.Equal("setup.exe", Path.GetFileName(path));
            Assert.Equal(bytes, File.ReadAllBytes(path));
            // Progress must come in more than two steps, never go down, and run from exactly 0 to
            // 1.
            Assert.True(progress.Values.Count > 2);
            Assert.Equal(progress.Values.Order(), progress.Values);
            Assert.Equal(0, progress.Values[0]);
            Assert.Equal(1, progress.Values[^1]);
        }
        finally { Directory.Delete(Path.GetDirectoryName(path)!, true); }
    }

    [Fact]
    public async Task DownloadAsync_WrongShaThrowsAndLeavesNoInstaller()
    {
        // A unique file name keeps the leftover search below from matching files left by other
        // runs.
        string name = $"setup-{Guid.NewGuid():N}.exe";
        _files["/" + name] = Encoding.UTF8.GetBytes("installer");
        // Unlike the relative url in the test above, this one is absolute.
        var manifest = new UpdateManifest("9.9.9", null, _baseUrl + name, new string('0', 64));

        await Assert.ThrowsAsync<InvalidDataException>(() => Bounded(Updates.DownloadAsync(manifest, null)));

        // Looks through every WebForge-update-* folder in the temp directory for a file with this
        // name.
        var left = Directory.GetDirectories(Path.GetTempPath(), "WebForge-update-*")
            .SelectMany(d => Directory.GetFiles(d, name));
        Assert.Empty(left);
    }
}
