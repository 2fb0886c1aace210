using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace WebForge.Services;

/// <summary>
/// What the website publishes about the newest version (update.json), e.g.
/// {"version": "1.4.0", "notes": "…", "url": "https://…/WebForgeSetup.exe", "sha256": "…"}.
/// The url may be relative to the manifest's address; sha256 is optional.
/// </summary>
public sealed record UpdateManifest(string Version, string? Notes, string Url, string? Sha256 = null);

/// <summary>Update check, download and start of the installer.</summary>
public static class Updates
{
    private static readonly HttpClient Http = CreateClient();
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    private static HttpClient CreateClient()
    {
        var client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        client.DefaultRequestHeaders.UserAgent.TryParseAdd("WebForge/" + AppInfo.Version);
        return client;
    }

    /// <summary>The manifest when it names a newer version than this one, else null. Network and format errors throw.</summary>
    public static async Task<UpdateManifest?> CheckAsync()
    {
        string json = await Http.GetStringAsync(AppInfo.UpdateManifestUrl);
        var manifest = JsonSerializer.Deserialize<UpdateManifest>(json, JsonOptions);
        if (manifest is null || string.IsNullOrWhiteSpace(manifest.Version) || string.IsNullOrWhiteSpace(manifest.Url))
            throw new InvalidDataException("Uppdateringsinformationen saknar version eller nedladdningsadress.");
        return ParseVersion(manifest.Version) > ParseVersion(AppInfo.Version) ? manifest : null;
    }

    // Missing parts count as 0, so "1.2" equals "1.2.0"; a leading "v" is allowed.
    private static Version ParseVersion(string text)
    {
        var v = Version.Parse(text.Trim().TrimStart('v', 'V'));
        return new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
    }

    /// <summary>
    /// Downloads the installer into a new temp folder, reporting progress from 0 to 1, and checks
    /// its SHA-256 when the manifest gives one. On any failure nothing is left behind.
    /// </summary>
    public static async Task<string> DownloadAsync(UpdateManifest manifest, IProgress<double>? progress = null)
    {
        var uri = new Uri(new Uri(AppInfo.UpdateManifestUrl), manifest.Url);
        string name = Path.GetFileName(uri.LocalPath);
        string dir = Directory.CreateTempSubdirectory("WebForge-update-").FullName;
        string path = Path.Combine(dir, name.Length > 0 ? name : "WebForgeSetup.exe");
        try
        {
            progress?.Report(0);
            using var response = await Http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();
            long? total = response.Content.Headers.ContentLength;
            using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            await using (var source = await response.Content.ReadAsStreamAsync())
            await using (var target = File.Create(path))
            {
                var buffer = new byte[81920];
                long done = 0;
                int read;
                while ((read = await source.ReadAsync(buffer)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read));
                    sha.AppendData(buffer, 0, read);
                    done += read;
                    if (total > 0) progress?.Report(Math.Min(1, (double)done / total.Value));
                }
            }
            if (!string.IsNullOrWhiteSpace(manifest.Sha256) &&
                !string.Equals(Convert.ToHexString(sha.GetHashAndReset()), manifest.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Den hämtade filen är skadad (SHA-256 stämmer inte).");
            progress?.Report(1);
            return path;
        }
        catch
        {
            try { Directory.Delete(dir, recursive: true); } catch { }
            throw;
        }
    }

    /// <summary>Starts the installer; the caller then closes the program so its files can be replaced.</summary>
    public static void StartInstallerAfterExit(string path) =>
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
}
