using System.Diagnostics;
using System.Text;

namespace WebForge.Services;

/// <summary>What a finished run gave: standard output and error together, in the order read.</summary>
public sealed record ProcessResult(string Output, int ExitCode, bool TimedOut, TimeSpan Elapsed);

public static class ProcessRunner
{
    /// <summary>
    /// Runs a program to its end, or until the timeout, when the program and its children are
    /// ended. Standard input is closed at once, so a program waiting for input gets end of file.
    /// </summary>
    public static async Task<ProcessResult> RunAsync(string file, IEnumerable<string> args,
        string workingDirectory, TimeSpan timeout, IDictionary<string, string>? environment = null)
    {
        var psi = new ProcessStartInfo(file)
        {
            WorkingDirectory = workingDirectory,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };
        foreach (var a in args) psi.ArgumentList.Add(a);
        if (environment != null)
            foreach (var (key, value) in environment) psi.Environment[key] = value;

        var watch = Stopwatch.StartNew();
        using var process = Process.Start(psi)!;
        process.StandardInput.Close();
        var output = new StringBuilder();
        var readers = Task.WhenAll(Pump(process.StandardOutput, output), Pump(process.StandardError, output));

        bool timedOut = false;
        using (var cts = new CancellationTokenSource(timeout))
        {
            try
            {
                await process.WaitForExitAsync(cts.Token);
            }
            catch (OperationCanceledException)
            {
                timedOut = true;
                try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
                await process.WaitForExitAsync();
            }
        }
        // A grandchild that escaped the kill can keep the pipes open; the output is not waited
        // for beyond a few seconds then.
        await Task.WhenAny(readers, Task.Delay(TimeSpan.FromSeconds(5)));
        watch.Stop();
        string text;
        lock (output) text = output.ToString();
        return new ProcessResult(text, timedOut ? -1 : process.ExitCode, timedOut, watch.Elapsed);
    }

    private static async Task Pump(StreamReader reader, StringBuilder output)
    {
        var buffer = new char[4096];
        int n;
        while ((n = await reader.ReadAsync(buffer)) > 0)
            lock (output) output.Append(buffer, 0, n);
    }
}
