/*
 * Runs Java source files through ProcessRunner.RunAsync, which takes a program, arguments, a
 * working folder and a time limit. It returns the exit code, the combined output, whether the run
 * timed out and how long it took. The timeout test depends on Linux, since it starts sleep and
 * reads /proc.
 */
using WebForge.Services;
using Xunit;

namespace WebForge.Tests;

public class ProcessRunnerTests
{
    /// <summary>
    /// Makes Java read and write UTF-8 so "åäö" comes through unchanged.
    /// </summary>
    private static readonly string[] Encodings = { "-Dfile.encoding=UTF-8", "-Dstdout.encoding=UTF-8", "-Dstderr.encoding=UTF-8" };

    /// <summary>Runs Main.java the way F5 does: java with the source file, in its folder.</summary>
    private static async Task<ProcessResult> RunJavaAsync(string dir, string body, TimeSpan timeout)
    {
        var file = Path.Combine(dir, "Main.java");
        File.WriteAllText(file, "public class Main { public static void main(String[] a) throws Exception { " + body + " } }");
        var java = ToolLocator.FindJava("");
        Assert.NotNull(java);
        return await ProcessRunner.RunAsync(java, Encodings.Append(file), dir, timeout);
    }

    [Fact]
    public async Task Java_OutputAndErrorAndExitCode()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        // Output holds both stdout and stderr, the exit code is the 3 passed to System.exit, and
        // user.dir shows the program ran in dir.
        var r = await RunJavaAsync(dir,
            "System.out.println(\"Hej åäö \" + System.getProperty(\"user.dir\")); System.err.println(\"fel\"); System.exit(3);",
            TimeSpan.FromSeconds(60));

        Assert.False(r.TimedOut);
        Assert.Equal(3, r.ExitCode);
        Assert.Contains("Hej åäö " + dir, r.Output);
        Assert.Contains("fel", r.Output);
    }

    [Fact]
    public async Task Timeout_EndsTheProgramAndItsChildren()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var r = await RunJavaAsync(dir,
            "Process p = new ProcessBuilder(\"sleep\", \"60\").start(); System.out.println(\"pid=\" + p.pid()); Thread.sleep(60000);",
            TimeSpan.FromSeconds(8));

        Assert.True(r.TimedOut);
        // The run is cut off at 8 seconds, and the upper bound of 20 leaves time to end the
        // process tree.
        Assert.InRange(r.Elapsed, TimeSpan.FromSeconds(8), TimeSpan.FromSeconds(20));
        var pid = r.Output.Split("pid=")[1].Trim();
        // The child is gone (or a zombie nobody reaps) shortly after the cut-off.
        var stat = $"/proc/{pid}/stat";
        // In /proc/<pid>/stat the field after the parenthesised name is the state, and Z means
        // zombie. The loop polls for up to 5 seconds until the child is gone or has become a
        // zombie.
        var deadline = DateTime.UtcNow.AddSeconds(5);
        while (File.Exists(stat) && !File.ReadAllText(stat).Split(") ")[1].StartsWith('Z') && DateTime.UtcNow < deadline)
            await Task.Delay(100);
        Assert.True(!File.Exists(stat) || File.ReadAllText(stat).Split(") ")[1].StartsWith('Z'));
    }
}
