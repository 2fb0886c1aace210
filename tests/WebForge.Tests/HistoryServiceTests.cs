/*
 * Checks HistoryService, which stores text versions per key in a folder under HistoryService.Root.
 * Record adds a version unless it equals the newest, List returns versions newest first with
 * reason and time, and Read returns a version's text.
 */
using WebForge.Services;
using Xunit;

namespace WebForge.Tests;

public class HistoryServiceTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory().FullName;
    /// <summary>
    /// Every key handed out is remembered so Dispose can delete the history folder that FolderFor
    /// gives for it, apart from _dir.
    /// </summary>
    readonly List<string> _keys = new();

    string Key(string name)
    {
        var key = HistoryService.KeyForFile(Path.Combine(_dir, name));
        _keys.Add(key);
        return key;
    }

    public void Dispose()
    {
        foreach (var key in _keys)
            if (Directory.Exists(HistoryService.FolderFor(key))) Directory.Delete(HistoryService.FolderFor(key), true);
        Directory.Delete(_dir, true);
    }

    [Fact]
    public void Record_KeepsVersionsNewestFirst_AndSkipsTextEqualToNewest()
    {
        var key = Key("index.html");

        // The second "ett" is skipped because it equals the newest. The fourth is kept because by
        // then the newest is "två\r\nrader", which leaves three versions.
        HistoryService.Record(key, "index.html", "ett", "oppnad");
        HistoryService.Record(key, "index.html", "ett", "sparad");
        HistoryService.Record(key, "index.html", "två\r\nrader", "sparad");
        HistoryService.Record(key, "index.html", "ett", "fore-ersattning");

        var entries = HistoryService.List(key);
        Assert.Equal(new[] { "ett", "två\r\nrader", "ett" }, entries.Select(HistoryService.Read));
        Assert.Equal(new[] { "fore-ersattning", "sparad", "oppnad" }, entries.Select(e => e.Reason));
        // Times strictly decrease, so records made in quick succession still get distinct times.
        Assert.True(entries[0].Time > entries[1].Time && entries[1].Time > entries[2].Time);
        // TimeText is the time as yyyy-MM-dd HH:mm followed by readable text for the reason code,
        // here "före ersättning" for "fore-ersattning".
        Assert.EndsWith("före ersättning", entries[0].TimeText);
        Assert.StartsWith(entries[0].Time.ToString("yyyy-MM-dd HH:mm"), entries[0].TimeText);
        Assert.StartsWith(HistoryService.Root, HistoryService.FolderFor(key));
    }

    /// <summary>
    /// Keys ignore case and differ by folder, by site, and between local and remote files. They
    /// contain only letters, digits, dots and hyphens, even when the path holds characters such as
    /// : * ? &lt; &gt; | ".
    /// </summary>
    [Fact]
    public void Keys_IgnoreCase_SeparateFilesAndSites_AndAreSafeFolderNames()
    {
        var lower = HistoryService.KeyForFile(Path.Combine(_dir, "sida.html"));
        Assert.Equal(lower, HistoryService.KeyForFile(Path.Combine(_dir, "SIDA.HTML")));
        Assert.NotEqual(lower, HistoryService.KeyForFile(Path.Combine(_dir, "sub", "sida.html")));

        var remote = HistoryService.KeyForRemote("site1", "/www/Sida.html");
        Assert.Equal(remote, HistoryService.KeyForRemote("site1", "/www/sida.html"));
        Assert.NotEqual(remote, HistoryService.KeyForRemote("site2", "/www/sida.html"));
        Assert.NotEqual(remote, lower);

        var odd = HistoryService.KeyForRemote("s", "/a:b*c?<d>|e\"f.html");
        Assert.All(new[] { lower, remote, odd }, k =>
            Assert.True(k.All(c => char.IsLetterOrDigit(c) || c is '.' or '-'), k));
    }

    [Fact]
    public void List_OfUnknownKey_IsEmpty_AndStrayFilesAreIgnored()
    {
        var key = Key("tom.html");
        Assert.Empty(HistoryService.List(key));

        // A file placed in the history folder by hand is not listed as a version.
        Directory.CreateDirectory(HistoryService.FolderFor(key));
        File.WriteAllText(Path.Combine(HistoryService.FolderFor(key), "anteckning.txt"), "x");
        HistoryService.Record(key, "tom.html", "text", "sparad");

        Assert.Equal("text", HistoryService.Read(Assert.Single(HistoryService.List(key))));
    }
}
