/*
 * Checks that a directory FileNode shows one placeholder child until it is expanded. It then lists
 * folders before files, sorted by name ignoring case, leaves out dot-named entries, and reads the
 * disk again only when LoadChildren(true) is called.
 */
using WebForge.Models;
using Xunit;

namespace WebForge.Tests;

public class FileNodeTests
{
    [Fact]
    public void Expanding_ListsFoldersFirstByName_WithoutHidden_AndRefreshReadsAgain()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(root, "b.html"), "");
        File.WriteAllText(Path.Combine(root, "A.css"), "");
        File.WriteAllText(Path.Combine(root, ".hidden"), "");
        Directory.CreateDirectory(Path.Combine(root, "zbilder"));
        Directory.CreateDirectory(Path.Combine(root, ".git"));
        var node = new FileNode(root, isDirectory: true);

        Assert.True(Assert.Single(node.Children).IsPlaceholder);
        node.IsExpanded = true;
        Assert.Equal(new[] { "zbilder", "A.css", "b.html" }, node.Children.Select(c => c.Name));
        Assert.True(node.Children[0].IsDirectory);

        File.WriteAllText(Path.Combine(root, "c.js"), "");
        // Collapsing and expanding again keeps the earlier list, so c.js does not appear until the
        // forced reload.
        node.IsExpanded = false;
        node.IsExpanded = true;
        Assert.Equal(3, node.Children.Count);
        node.LoadChildren(true);
        Assert.Equal(new[] { "zbilder", "A.css", "b.html", "c.js" }, node.Children.Select(c => c.Name));
        Directory.Delete(root, true);
    }
}
