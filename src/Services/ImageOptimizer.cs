using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace WebForge.Services;

/// <summary>One JPEG or PNG image of the project, as the optimiser window lists it.</summary>
public sealed class ImageCandidate : INotifyPropertyChanged
{
    private bool _isChecked = true;
    private string? _result;

    public ImageCandidate(string path, string relativePath, long size)
    {
        Path = path;
        RelativePath = relativePath;
        Size = size;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Path { get; }
    public string RelativePath { get; }
    public long Size { get; }

    public bool IsChecked
    {
        get => _isChecked;
        set { _isChecked = value; OnChanged(); }
    }

    /// <summary>The outcome shown next to the image, e.g. "→ 210 kB (−60 %)"; starts as the size.</summary>
    public string? Result
    {
        get => _result ?? Format(Size);
        set { _result = value; OnChanged(); }
    }

    /// <summary>A byte count as people read it: "812 B", "512 kB", "3,1 MB".</summary>
    public static string Format(long bytes)
    {
        var sv = CultureInfo.GetCultureInfo("sv-SE");
        if (bytes < 1024) return bytes.ToString(sv) + " B";
        if (bytes < 1024 * 1024) return Math.Round(bytes / 1024.0).ToString("0", sv) + " kB";
        return (bytes / (1024.0 * 1024)).ToString("0.0", sv) + " MB";
    }

    private void OnChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

/// <summary>Finds a project's images and compresses them, keeping a backup of each original.</summary>
public static class ImageOptimizer
{
    public static string BackupRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WebForge", "Bildbackup");

    private static readonly string[] Extensions = [".jpg", ".jpeg", ".png"];

    /// <summary>The JPEG and PNG files of the project (TextFiles.EnumerateProjectFiles), by relative path.</summary>
    public static List<ImageCandidate> Scan(string root)
    {
        return TextFiles.EnumerateProjectFiles(root)
            .Where(f => Extensions.Contains(Path.GetExtension(f).ToLowerInvariant()))
            .Select(f => new ImageCandidate(f, Path.GetRelativePath(root, f).Replace('\\', '/'), new FileInfo(f).Length))
            .OrderBy(c => c.RelativePath, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Scales the image down to maxWidth when wider and encodes it again (JPEG at quality, PNG as
    /// PNG). The new file replaces the old one only when smaller, after the original is copied to
    /// BackupRoot; returns the new size, or -1 when the file was left as it was.
    /// </summary>
    public static long Optimize(string path, int maxWidth, int quality)
    {
        var original = File.ReadAllBytes(path);
        BitmapSource image;
        using (var input = new MemoryStream(original))
            image = BitmapDecoder.Create(input, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
        if (image.PixelWidth > maxWidth)
        {
            double scale = (double)maxWidth / image.PixelWidth;
            image = new TransformedBitmap(image, new ScaleTransform(scale, scale));
        }

        bool png = Path.GetExtension(path).Equals(".png", StringComparison.OrdinalIgnoreCase);
        BitmapEncoder encoder = png ? new PngBitmapEncoder() : new JpegBitmapEncoder { QualityLevel = Math.Clamp(quality, 1, 100) };
        encoder.Frames.Add(BitmapFrame.Create(image));
        using var output = new MemoryStream();
        encoder.Save(output);
        if (output.Length >= original.Length) return -1;

        var backupDir = Path.Combine(BackupRoot, DateTime.Now.ToString("yyyy-MM-dd"));
        Directory.CreateDirectory(backupDir);
        // Two images with the same name in one second get numbered backups instead of one overwriting the other.
        var backup = Path.Combine(backupDir, DateTime.Now.ToString("HHmmss-") + Path.GetFileName(path));
        for (int n = 2; File.Exists(backup); n++)
            backup = Path.Combine(backupDir, $"{DateTime.Now:HHmmss}-{n}-{Path.GetFileName(path)}");
        File.WriteAllBytes(backup, original);
        File.WriteAllBytes(path, output.ToArray());
        return output.Length;
    }
}
