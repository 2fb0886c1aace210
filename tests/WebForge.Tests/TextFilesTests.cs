/*
 * Tests TextFiles: which project files are enumerated, how reading detects the encoding, and how
 * atomic writes keep the BOM and CRLF line endings of the existing file.
 */
using System.Text;
using WebForge.Services;
using Xunit;

namespace WebForge.Tests;

public class TextFilesTests
{
    [Fact]
    public void EnumerateProjectFiles_SkipsHiddenEntries()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(root, ".git"));
        Directory.CreateDirectory(Path.Combine(root, "css"));
        File.WriteAllText(Path.Combine(root, ".git", "config"), "");
        File.WriteAllText(Path.Combine(root, ".wf-preview-index.php"), "");
        File.WriteAllText(Path.Combine(root, "index.html"), "");
        File.WriteAllText(Path.Combine(root, "css", "site.css"), "");

        var files = TextFiles.EnumerateProjectFiles(root).Select(f => Path.GetRelativePath(root, f)).ToList();

        // Dot-named folders and files are skipped, and root files come before subfolder files.
        Assert.Equal(new[] { "index.html", Path.Combine("css", "site.css") }, files);
    }

    /// <summary>
    /// Written ahead of the body in the BOM case; the test then checks the first three bytes for
    /// it.
    /// </summary>
    private static readonly byte[] Bom = { 0xEF, 0xBB, 0xBF };

    [Fact]
    public void ReadText_HonoursAUtf16Bom()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "a.txt");
        // Encoding.Unicode writes a UTF-16 BOM, which ReadText has to detect and report as the
        // same code page.
        File.WriteAllText(path, "åäö", Encoding.Unicode);

        var (text, encoding) = TextFiles.ReadText(path);

        Assert.Equal("åäö", text);
        Assert.Equal(Encoding.Unicode.CodePage, encoding.CodePage);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void WriteTextAtomic_KeepsTheBomOfWhatWasRead(bool bom)
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "a.css");
        var body = Encoding.UTF8.GetBytes("a{}");
        File.WriteAllBytes(path, bom ? Bom.Concat(body).ToArray() : body);
        var (_, encoding) = TextFiles.ReadText(path);

        // The encoding that ReadText returned is passed back, which is how the BOM, or its
        // absence, carries over.
        TextFiles.WriteTextAtomic(path, "b{}", encoding);

        var written = File.ReadAllBytes(path);
        Assert.Equal(bom, written.Take(3).SequenceEqual(Bom));
        Assert.Equal("b{}", TextFiles.ReadText(path).Text);
        // No *.webforge-tmp file is left, so the write's temp file was either moved into place or
        // removed.
        Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(path)!, "*.webforge-tmp"));
    }

    /// <summary>
    /// An existing CRLF file makes every line ending CRLF, an LF file leaves the text unchanged,
    /// and a missing file writes the text as given.
    /// </summary>
    [Theory]
    [InlineData("x\r\ny", "a\nb\r\nc", "a\r\nb\r\nc")]
    [InlineData("x\ny", "a\nb\r\nc", "a\nb\r\nc")]
    [InlineData(null, "a\nb", "a\nb")]
    public void WriteTextAtomic_KeepsCrlfOfTheExistingFile(string? existing, string text, string expected)
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "a.html");
        if (existing is not null) File.WriteAllText(path, existing);

        // An encoding without a BOM keeps the read-back compare to the text alone.
        TextFiles.WriteTextAtomic(path, text, new UTF8Encoding(false));

        Assert.Equal(expected, File.ReadAllText(path));
    }
}
