using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace WebForge.Services;

/// <summary>Makes a site's icon set (favicon.ico, PNG icons, web manifest) from one image.</summary>
public static class FaviconGenerator
{
    /// <summary>
    /// Crops the image square at its centre and writes favicon.ico (16, 32, 48 px), icon-192.png,
    /// icon-512.png, apple-touch-icon.png (180 px) and site.webmanifest into root; returns the paths.
    /// </summary>
    public static List<string> Generate(string image, string root, string siteName)
    {
        BitmapSource source;
        using (var input = new MemoryStream(File.ReadAllBytes(image)))
            source = BitmapDecoder.Create(input, BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames[0];
        source = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
        int side = Math.Min(source.PixelWidth, source.PixelHeight);
        var square = new CroppedBitmap(source,
            new Int32Rect((source.PixelWidth - side) / 2, (source.PixelHeight - side) / 2, side, side));

        var written = new List<string>();
        void Write(string name, byte[] data)
        {
            var path = Path.Combine(root, name);
            File.WriteAllBytes(path, data);
            written.Add(path);
        }

        int[] icoSizes = [16, 32, 48];
        Write("favicon.ico", Ico(icoSizes.Select(size => Png(square, size)).ToList(), icoSizes));
        Write("icon-192.png", Png(square, 192));
        Write("icon-512.png", Png(square, 512));
        Write("apple-touch-icon.png", Png(square, 180));

        var manifest = new
        {
            name = siteName,
            short_name = siteName,
            icons = new[]
            {
                new { src = "/icon-192.png", sizes = "192x192", type = "image/png" },
                new { src = "/icon-512.png", sizes = "512x512", type = "image/png" }
            },
            start_url = "/",
            display = "standalone"
        };
        Write("site.webmanifest", new UTF8Encoding(false).GetBytes(
            JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true })));
        return written;
    }

    private static byte[] Png(BitmapSource square, int size)
    {
        // Scaled a half pixel larger and cropped, so rounding can never leave the icon a pixel short.
        double scale = (size + 0.5) / square.PixelWidth;
        var scaled = new TransformedBitmap(square, new ScaleTransform(scale, scale));
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(new CroppedBitmap(scaled, new Int32Rect(0, 0, size, size))));
        using var output = new MemoryStream();
        encoder.Save(output);
        return output.ToArray();
    }

    /// <summary>An ICO file whose entries are PNG images (accepted by browsers and Windows Vista on).</summary>
    private static byte[] Ico(List<byte[]> images, int[] sizes)
    {
        using var output = new MemoryStream();
        using var w = new BinaryWriter(output);
        w.Write((short)0);             // reserved
        w.Write((short)1);             // type: icon
        w.Write((short)images.Count);
        int offset = 6 + 16 * images.Count;
        for (int i = 0; i < images.Count; i++)
        {
            w.Write((byte)sizes[i]);   // width
            w.Write((byte)sizes[i]);   // height
            w.Write((byte)0);          // colours in the palette
            w.Write((byte)0);          // reserved
            w.Write((short)1);         // colour planes
            w.Write((short)32);        // bits per pixel
            w.Write(images[i].Length);
            w.Write(offset);
            offset += images[i].Length;
        }
        foreach (var image in images) w.Write(image);
        w.Flush();
        return output.ToArray();
    }
}
