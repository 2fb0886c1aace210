/*
 * Drives RemoteNode's lazy loading through the static Loader hook. A new folder holds one
 * placeholder child, and the first expansion calls Loader. Later expansions load again only after
 * Invalidate or after a load error. The loader here counts its calls and answers with one file,
 * then an error, then an empty list.
 */
using WebForge.Services.Remote;
using Xunit;

namespace WebForge.Tests;

public class RemoteNodeTests
{
    [Fact]
    public void FolderLoadsOnFirstExpansionAndAgainAfterInvalidateOrError()
    {
        int loads = 0;
        bool placeholderWhileLoading = false;
        // Loader is static and so applies to every RemoteNode. It fills the node synchronously and
        // returns a completed task, so the asserts can follow the expansions directly.
        RemoteNode.Loader = node =>
        {
            placeholderWhileLoading = node.Children.Single().IsPlaceholder;
            if (++loads == 2) node.SetError("Kunde inte läsa mappen");
            else node.SetChildren(loads == 1 ? [new RemoteNode("/www/a.txt", "a.txt", false, 1)] : []);
            return Task.CompletedTask;
        };
        var folder = new RemoteNode("/www", "www", true, 0);
        Assert.True(folder.Children.Single().IsPlaceholder);

        folder.IsExpanded = true;
        folder.IsExpanded = false;
        // Collapsing and expanding again does not reload, so loads is still 1 afterwards.
        folder.IsExpanded = true;
        Assert.True(placeholderWhileLoading);
        Assert.Equal((1, "a.txt"), (loads, folder.Children.Single().Name));

        // Invalidate on an expanded folder loads at once; after an error the next expansion tries again.
        folder.Invalidate();
        Assert.Equal((2, "Kunde inte läsa mappen"), (loads, folder.Children.Single().Name));
        folder.IsExpanded = false;
        folder.IsExpanded = true;
        // An empty result turns into a placeholder child with the "(tom mapp)" text.
        Assert.Equal((3, "(tom mapp)"), (loads, folder.Children.Single().Name));
        Assert.True(folder.Children.Single().IsPlaceholder);
    }
}
