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

        Assert.Equal(new[] { "index.html", Path.Combine("css", "site.css") }, files);
    }
}
