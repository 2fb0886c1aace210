/*
 * Starts the FTP and SSH servers as child processes, once per test class that uses them as a class
 * fixture. It writes the certificate, the script, the host key and the sshd config into one temp
 * folder. The constructor returns only when both ports accept connections. Site hands out profiles
 * that point at these servers, and Dispose kills the processes and deletes the folders.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using WebForge.Services;
using WebForge.Services.Remote;

namespace WebForge.Tests;

/// <summary>
/// Real servers on loopback for the remote tests: Debian's pyftpdlib (plain FTP and explicit TLS on
/// one port, self-signed certificate) and Debian's sshd with its own config and host key, for the
/// system user wftest that .ci/run creates.
/// </summary>
public sealed class RemoteServers : IDisposable
{
    /// <summary>
    /// Python script for pyftpdlib that takes the port, the home folder and the certificate path as
    /// arguments, in the order Start passes them, and serves one user on loopback.
    /// </summary>
    private const string FtpScript = """
        import sys
        from pyftpdlib.authorizers import DummyAuthorizer
        from pyftpdlib.handlers import TLS_FTPHandler
        from pyftpdlib.servers import FTPServer
        port, home, cert = int(sys.argv[1]), sys.argv[2], sys.argv[3]
        auth = DummyAuthorizer()
        auth.add_user("wf", "wf-pass", home, perm="elradfmwMT")
        TLS_FTPHandler.certfile = cert
        TLS_FTPHandler.authorizer = auth
        FTPServer(("127.0.0.1", port), TLS_FTPHandler).serve_forever()
        """;

    /// <summary>
    /// Holds the certificate, the script, the host key, the sshd config and the FTP home, all of
    /// which Dispose deletes.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("wf-servers").FullName;
    private readonly List<Process> _processes = [];
    /// <summary>
    /// Collects the output lines of both servers and is shown only when a server fails to start. It
    /// is locked because the lines arrive on reader threads.
    /// </summary>
    private readonly List<string> _log = [];
    private readonly int _ftpPort;
    private readonly int _sshPort;

    /// <summary>The FTP user's home on disk ("/" on the server).</summary>
    public string FtpHome { get; }
    /// <summary>A fresh folder in wftest's home, as a server path (the same path on disk).</summary>
    public string SshRoot { get; } = "/home/wftest/wf-" + Guid.NewGuid().ToString("N");
    /// <summary>The host key's SHA-256 fingerprint as ssh-keygen prints it, without "SHA256:".</summary>
    public string HostKeyFingerprint { get; }

    public RemoteServers()
    {
        FtpHome = Directory.CreateDirectory(Path.Combine(_dir, "ftp")).FullName;
        // The certificate is valid from one day before now to one day after. Its PEM and the
        // private key go into the one file that the script uses as certfile.
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest("CN=webforge-test", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var cert = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        File.WriteAllText(Path.Combine(_dir, "cert.pem"), cert.ExportCertificatePem() + "\n" + rsa.ExportPkcs8PrivateKeyPem() + "\n");
        File.WriteAllText(Path.Combine(_dir, "ftp.py"), FtpScript);
        _ftpPort = PhpServer.FreePort();
        Start("/usr/bin/python3", Path.Combine(_dir, "ftp.py"), _ftpPort.ToString(), FtpHome, Path.Combine(_dir, "cert.pem"));

        string key = Path.Combine(_dir, "host_ed25519");
        // An empty passphrase lets sshd read the host key without a prompt.
        Run("ssh-keygen", "-q", "-t", "ed25519", "-N", "", "-f", key);
        // ssh-keygen -l prints the bit count, then "SHA256:" with the hash, then more fields. The
        // second space-separated field with the prefix cut off gives, for example, "256 SHA256:abc
        // user (ED25519)" → "abc".
        HostKeyFingerprint = Run("ssh-keygen", "-l", "-E", "sha256", "-f", key + ".pub").Split(' ')[1]["SHA256:".Length..];
        // sshd expects this privilege separation folder to exist before it starts.
        Directory.CreateDirectory("/run/sshd");
        _sshPort = PhpServer.FreePort();
        // Password login for wftest only, no PAM and no pid file; internal-sftp serves SFTP inside
        // sshd itself.
        File.WriteAllText(Path.Combine(_dir, "sshd_config"), $"""
            ListenAddress 127.0.0.1
            Port {_sshPort}
            HostKey {key}
            PasswordAuthentication yes
            KbdInteractiveAuthentication no
            UsePAM no
            PidFile none
            AllowUsers wftest
            Subsystem sftp internal-sftp
            """);
        // -D keeps sshd in the foreground so it stays the killable child process, and -e sends its
        // log to stderr, which Start captures.
        Start("/usr/sbin/sshd", "-D", "-e", "-f", Path.Combine(_dir, "sshd_config"));

        // Both servers are started before either wait, so they start up at the same time.
        WaitForPort(_ftpPort);
        WaitForPort(_sshPort);
    }

    /// <summary>A site on these servers whose root is a fresh folder.</summary>
    public SiteProfile Site(string protocol) => protocol == "SFTP"
        ? new SiteProfile { Name = "Test", Protocol = protocol, Host = "127.0.0.1", Port = _sshPort, User = "wftest", Password = "wftest-pass", RemoteRoot = SshRoot + "/" + Guid.NewGuid().ToString("N") }
        : new SiteProfile { Name = "Test", Protocol = protocol, Host = "127.0.0.1", Port = _ftpPort, User = "wf", Password = "wf-pass", RemoteRoot = "/" + Guid.NewGuid().ToString("N"), AcceptAnyCertificate = true };

    /// <summary>
    /// ArgumentList passes each argument as it is, with no quoting. Both streams are read
    /// asynchronously into _log so that full pipes never block a server.
    /// </summary>
    private void Start(string file, params string[] args)
    {
        var info = new ProcessStartInfo(file) { RedirectStandardError = true, RedirectStandardOutput = true };
        foreach (var a in args) info.ArgumentList.Add(a);
        var process = Process.Start(info)!;
        process.ErrorDataReceived += (_, e) => { lock (_log) _log.Add(e.Data ?? ""); };
        process.OutputDataReceived += (_, e) => { lock (_log) _log.Add(e.Data ?? ""); };
        process.BeginErrorReadLine();
        process.BeginOutputReadLine();
        _processes.Add(process);
    }

    /// <summary>
    /// Reads all of stdout before waiting so the child cannot stall on a full pipe. It throws if
    /// the child runs past 15 seconds or exits with a non-zero code.
    /// </summary>
    private static string Run(string file, params string[] args)
    {
        var info = new ProcessStartInfo(file) { RedirectStandardOutput = true };
        foreach (var a in args) info.ArgumentList.Add(a);
        using var process = Process.Start(info)!;
        string output = process.StandardOutput.ReadToEnd();
        if (!process.WaitForExit(15000) || process.ExitCode != 0)
            throw new InvalidOperationException(file + " failed: " + output);
        return output;
    }

    /// <summary>
    /// Tries a TCP connect every 100 ms for up to 15 seconds, and stops early as soon as any server
    /// process has exited.
    /// </summary>
    private void WaitForPort(int port)
    {
        var deadline = DateTime.UtcNow.AddSeconds(15);
        while (DateTime.UtcNow < deadline && _processes.All(p => !p.HasExited))
        {
            try
            {
                using var client = new TcpClient();
                client.Connect(IPAddress.Loopback, port);
                return;
            }
            catch (SocketException)
            {
                Thread.Sleep(100);
            }
        }
        // The failure comes from the constructor, so no fixture instance exists for xUnit to
        // dispose; the cleanup runs here before the throw.
        Dispose();
        // The lock keeps reader threads from adding lines while the log is being joined.
        lock (_log) throw new InvalidOperationException($"Server on port {port} did not start:\n" + string.Join("\n", _log));
    }

    public void Dispose()
    {
        foreach (var process in _processes)
        {
            // Kill throws InvalidOperationException for a process that has already exited, and
            // that is ignored so every process still gets disposed.
            try { process.Kill(entireProcessTree: true); process.WaitForExit(5000); } catch (InvalidOperationException) { }
            process.Dispose();
        }
        _processes.Clear();
        try { Directory.Delete(_dir, true); } catch (IOException) { }
        // SshRoot is removed as well, since the SFTP tests write under it through the server.
        try { if (Directory.Exists(SshRoot)) Directory.Delete(SshRoot, true); } catch (IOException) { }
    }
}
