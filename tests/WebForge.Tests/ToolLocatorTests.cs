/*
 * Tests how ToolLocator picks a tool path from an argument, the saved setting or a search. It is
 * in the "Settings" collection because one test edits Current.PhpPath.
 */
using WebForge.Services;
using Xunit;

namespace WebForge.Tests;

[Collection("Settings")]
public class ToolLocatorTests
{
    [Fact]
    public void GivenPath_IsUsedWhenItExists_ElseTheProgramOnPath()
    {
        var tool = Path.Combine(Directory.CreateTempSubdirectory().FullName, "java");
        File.WriteAllText(tool, "");

        // A path that exists is returned as given, even for an empty file.
        Assert.Equal(tool, ToolLocator.FindJava(tool));
        // A missing path falls through to the search, which finds the real programs here.
        var php = ToolLocator.FindPhp("/finns/inte/php");
        Assert.NotNull(php);
        Assert.Equal("php", Path.GetFileName(php));
        Assert.True(File.Exists(php));
    }

    [Fact]
    public void NoArgument_ReadsTheSavedPath()
    {
        var tool = Path.Combine(Directory.CreateTempSubdirectory().FullName, "php");
        File.WriteAllText(tool, "");
        // The saved value is restored in finally so the change never reaches other tests.
        var saved = SettingsService.Current.PhpPath;
        try
        {
            SettingsService.Current.PhpPath = tool;
            Assert.Equal(tool, ToolLocator.FindPhp());
            // An empty string does not fall back to the saved path.
            Assert.NotEqual(tool, ToolLocator.FindPhp(""));
        }
        finally
        {
            SettingsService.Current.PhpPath = saved;
        }
    }
}
