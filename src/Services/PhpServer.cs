using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace WebForge.Services;

/// <summary>
/// PHP's built-in web server (php -S) for the preview root, on 127.0.0.1 and a free port.
/// </summary>
public sealed class PhpServer : IDisposable
{
    private static readonly TimeSpan StartTimeout = TimeSpan.FromSeconds(10);
    private readonly SemaphoreSlim _gate = new(1, 1);
    private Process? _process;
    private string? _php, _root;

    public bool IsRunning => _process is { HasExited: false };
    public int Port { get; private set; }

    /// <summary>
    /// Returns once the server answers. A server already running for the same program and root
    /// is kept; otherwise it is restarted. Throws with what PHP wrote when it cannot start.
    /// </summary>
    public async Task EnsureRunningAsync(string php, string root)
    {
        await _gate.WaitAsync();
        try
        {
            if (IsRunning && _php == php && _root == root) return;
            Stop();

            Port = FreePort();
            var psi = new ProcessStartInfo(php)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
            };
            foreach (var a in new[] { "-S", $"127.0.0.1:{Port}", "-t", root }) psi.ArgumentList.Add(a);

            // The output is kept until the server answers, for the error message; after that it
            // is only drained (PHP logs every request).
            var output = new StringBuilder();
            bool started = false;
            DataReceivedEventHandler collect = (_, e) =>
            {
                if (e.Data == null) return;
                lock (output) if (!started) output.AppendLine(e.Data);
            };
            var process = Process.Start(psi)!;
            process.OutputDataReceived += collect;
            process.ErrorDataReceived += collect;
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            _process = process;
            _php = php;
            _root = root;

            var watch = Stopwatch.StartNew();
            while (!await AnswersAsync(Port))
            {
                if (process.HasExited || watch.Elapsed > StartTimeout)
                {
                    int? exitCode = null;
                    if (process.HasExited)
                    {
                        process.WaitForExit(); // lets the last output lines arrive
                        exitCode = process.ExitCode;
                    }
                    Stop();
                    string text;
                    lock (output) text = output.ToString().Trim();
                    throw new InvalidOperationException(
                        (exitCode != null ? $"PHP avslutades med kod {exitCode}." : "PHP-servern svarade inte inom 10 sekunder.")
                        + (text.Length > 0 ? "\n" + text : ""));
                }
                await Task.Delay(100);
            }
            lock (output) started = true;
        }
        finally
        {
            _gate.Release();
        }
    }

    public void Dispose() => Stop();

    private void Stop()
    {
        var process = _process;
        _process = null;
        if (process == null) return;
        try
        {
            if (!process.HasExited)
            {
                process.Kill(entireProcessTree: true);
                process.WaitForExit(5000);
            }
        }
        catch (InvalidOperationException) { }
        process.Dispose();
    }

    internal static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static async Task<bool> AnswersAsync(int port)
    {
        using var client = new TcpClient();
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(1));
        try
        {
            await client.ConnectAsync(IPAddress.Loopback, port, cts.Token);
            return true;
        }
        catch (Exception ex) when (ex is SocketException or OperationCanceledException)
        {
            return false;
        }
    }
}
