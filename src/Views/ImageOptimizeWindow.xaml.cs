/*
 * Scans a site folder for images on a worker thread, lists them with their sizes and compresses
 * the checked ones one at a time through ImageOptimizer, showing each outcome in the list. An
 * optional single file limits the initial check marks to that image. The chosen maximum width and
 * quality apply to every image in a run, and the status line ends with the total bytes saved.
 */
using System.IO;
using System.Windows;
using WebForge.Services;

namespace WebForge.Views;

/// <summary>
/// Listar webbplatsens bilder med filstorlek och komprimerar markerade.
/// Säkerhetskopiorna kan öppnas från fönstret.
/// </summary>
public partial class ImageOptimizeWindow : Window
{
    private List<ImageCandidate> _images = new();

    public ImageOptimizeWindow(string root, string? onlyFile = null)
    {
        InitializeComponent();

        Loaded += async (_, _) =>
        {
            StatusText.Text = "Letar efter bilder…";
            _images = await Task.Run(() => ImageOptimizer.Scan(root));
            if (onlyFile != null)
                foreach (var image in _images)
                    image.IsChecked = string.Equals(image.Path, onlyFile, StringComparison.OrdinalIgnoreCase);
            ImageList.ItemsSource = _images;
            var total = _images.Sum(i => i.Size);
            StatusText.Text = _images.Count == 0
                ? "Inga JPEG- eller PNG-bilder hittades i mappen."
                : $"{_images.Count} bilder, totalt {ImageCandidate.Format(total)}.";
        };
    }

    private int SelectedMaxWidth()
    {
        foreach (var radio in new[] { W2560, W1920, W1200, W800 })
            if (radio.IsChecked == true && int.TryParse(radio.Tag as string, out var width))
                return width;
        // Falls back to 1920 when no radio button is checked or the checked one's tag is not a
        // number.
        return 1920;
    }

    private async void Optimize_Click(object sender, RoutedEventArgs e)
    {
        var selected = _images.Where(i => i.IsChecked).ToList();
        if (selected.Count == 0)
            return;
        OptimizeButton.IsEnabled = false;

        var maxWidth = SelectedMaxWidth();
        var quality = (int)QualitySlider.Value;
        long saved = 0;
        var done = 0;

        foreach (var image in selected)
        {
            StatusText.Text = $"Optimerar {image.RelativePath} ({done + 1}/{selected.Count})…";
            try
            {
                // Komprimeringen (och ev. storleksändringen) körs i bakgrunden så fönstret inte fryser.
                var newSize = await Task.Run(
                    () => ImageOptimizer.Optimize(image.Path, maxWidth, quality));
                // A negative size means the file was not rewritten, so nothing is added to the
                // savings.
                if (newSize < 0)
                    image.Result = "redan optimal";
                else
                {
                    saved += image.Size - newSize;
                    // Integer percentage of the reduction: 200000 bytes shrunk to 150000 gives 75,
                    // shown as −25 %; Math.Max avoids dividing by a zero size.
                    image.Result = $"→ {ImageCandidate.Format(newSize)} (−{100 - newSize * 100 / Math.Max(1, image.Size)} %)";
                }
            }
            catch (Exception ex)
            {
                image.Result = "fel: " + ex.Message;
            }
            // Processed images, failed ones included, are unchecked so a second click does not
            // repeat them.
            image.IsChecked = false;
            done++;
        }

        StatusText.Text = $"Klart! Sparade {ImageCandidate.Format(saved)}. " +
                          "Kom ihåg att ladda upp bilderna (Synka) om webbplatsen ligger på en server.";
        OptimizeButton.IsEnabled = true;
    }

    private void Backups_Click(object sender, RoutedEventArgs e)
    {
        // The backup folder is created first so opening it works before any backup exists.
        Directory.CreateDirectory(ImageOptimizer.BackupRoot);
        Shell.Open(ImageOptimizer.BackupRoot);
    }

    private void Window_SourceInitialized(object? sender, EventArgs e) => NativeMethods.ApplyTitleBar(this);
}
