using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;

namespace WebForge.Services.Remote;

/// <summary>A saved site (FTP, FTPS or SFTP), as the settings hold it.</summary>
public sealed class SiteProfile
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    /// <summary>"FTPS", "SFTP" or "FTP".</summary>
    public string Protocol { get; set; } = "FTPS";
    public string Host { get; set; } = "";
    /// <summary>0 means the protocol's default port.</summary>
    public int Port { get; set; }
    public string User { get; set; } = "";

    /// <summary>Plain in memory; settings.json holds it encrypted for the Windows account (ProtectedPassword).</summary>
    [JsonIgnore]
    public string Password { get; set; } = "";

    public string ProtectedPassword
    {
        get
        {
            if (Password.Length == 0 || !OperatingSystem.IsWindows()) return Password;
            return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(Password), null, DataProtectionScope.CurrentUser));
        }
        set
        {
            try
            {
                Password = value.Length > 0 && OperatingSystem.IsWindows()
                    ? Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(value), null, DataProtectionScope.CurrentUser))
                    : value;
            }
            catch (Exception ex) when (ex is CryptographicException or FormatException) { Password = ""; }
        }
    }

    /// <summary>The start folder on the server, as typed.</summary>
    public string RemoteRoot { get; set; } = "/";
    public string SiteUrl { get; set; } = "";
    public string LocalFolder { get; set; } = "";
    public bool MinifyCss { get; set; }
    public bool AcceptAnyCertificate { get; set; }
    public string HostKeyFingerprint { get; set; } = "";

    /// <summary>RemoteRoot normalised: leading "/", no trailing "/", "/" for the top.</summary>
    [JsonIgnore]
    public string Root
    {
        get
        {
            return "/" + (RemoteRoot ?? "").Trim().Replace('\\', '/').Trim('/');
        }
    }

    [JsonIgnore]
    public string Display => $"{Protocol} · {User}@{Host}" + (Port > 0 ? $":{Port}" : "");

    /// <summary>Adds https:// where no scheme is given and drops a trailing "/"; null for empty or invalid text.</summary>
    public static string? NormalizeUrl(string? text)
    {
        var t = (text ?? "").Trim();
        if (t.Length == 0) return null;
        if (!t.Contains("://")) t = "https://" + t;
        if (!Uri.TryCreate(t, UriKind.Absolute, out var uri) || string.IsNullOrEmpty(uri.Host)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)) return null;
        return t.TrimEnd('/');
    }

    /// <summary>The web address of a server path below Root; null without a SiteUrl or outside Root.</summary>
    public string? UrlFor(string remotePath)
    {
        var baseUrl = NormalizeUrl(SiteUrl);
        if (baseUrl == null) return null;
        var root = Root;
        string rel;
        if (root == "/") rel = remotePath.TrimStart('/');
        else if (remotePath == root) rel = "";
        else if (remotePath.StartsWith(root + "/", StringComparison.Ordinal)) rel = remotePath[(root.Length + 1)..];
        else return null;
        var escaped = string.Join("/", rel.Split('/').Select(Uri.EscapeDataString));
        return rel.Length == 0 ? baseUrl + "/" : baseUrl + "/" + escaped;
    }
}
