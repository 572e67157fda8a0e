/*
 * Tests reading and writing playlists. Covered cases are exporting tracks and FX pads into a zip
 * package and reading it back, refusing or cleaning up bad package manifests, parsing M3U lists,
 * and decoding text in several encodings. Write and Package create input files under a temporary
 * folder owned by each instance. Package builds a zip with an optional playlist.json and empty
 * entries, so manifests can be tested without real audio. In these tests Read handles both
 * packages and M3U files, while ReadPackage and ParseM3u are called directly for narrower cases.
 */
using System.IO.Compression;
using System.Text;
using LorveRo.Library;
using LorveRo.Model;

namespace LorveRo.Tests;

public class PlaylistTests : IDisposable
{
    readonly TempDir _dir = new();
    public void Dispose() => _dir.Dispose();

    string Write(string name, string text)
    {
        string p = _dir.File(name);
        // Creates subfolders such as list/sub before the file is written.
        Directory.CreateDirectory(Path.GetDirectoryName(p)!);
        File.WriteAllText(p, text);
        return p;
    }

    /// <summary>A package holding the given manifest (null: none) and empty entries.</summary>
    string Package(string? manifest, params string[] entries)
    {
        // Six random hex characters let a single test build several packages without name clashes.
        string p = _dir.File(Guid.NewGuid().ToString("N")[..6] + ".gsl");
        using var zip = ZipFile.Open(p, ZipArchiveMode.Create);
        foreach (var e in entries) zip.CreateEntry(e);
        // With a null manifest the zip has no playlist.json, which ReadPackage rejects as a
        // foreign list.
        if (manifest != null)
        {
            using var s = zip.CreateEntry("playlist.json").Open();
            s.Write(Encoding.UTF8.GetBytes(manifest));
        }
        return p;
    }

    [Fact]
    public void Export_then_Read_gives_back_the_list_and_its_files()
    {
        // a sets every per-track parameter and appears twice in the export list.
        var a = new Track
        {
            FilePath = Write("Song A.MP3", "aaa"), FileName = "Song A.MP3", Name = "Bài A", QuickHash = "H1",
            Dur = 180, Lufs = -12, InPoint = 2.5, OutP = 170, FadeIn = 1, FadeOut = 2, Vol = -3, Warn = 20, Loud = false,
            Note = "ghi chú", AutoTrim = true,
        };
        var b = new Track { FilePath = Write("b.wav", "bbbb"), FileName = "b.wav", Name = "B", Dur = 60 };
        var c = new Track { FilePath = Write("c.wav", "c"), FileName = "c.wav", Name = "C" };   // not analysed yet
        // Pads at indexes 1, 4 and 6: one empty, one with a real file, and one whose file does not
        // exist.
        FxSlot[] fx =
        [
            new() { Index = 1 },
            new() { Index = 4, FilePath = Write("Hit.WAV", "fx"), Name = "Vỗ tay", Dur = 2, Color = "gold" },
            new() { Index = 6, FilePath = _dir.File("gone.wav"), Name = "Mất", Dur = 1, Color = "red" },
        ];
        string dest = _dir.File("out.gsl");
        PlaylistIO.Export(dest, "Tiệc cưới", [a, b, a, c], fx, null, CancellationToken.None, new PlaylistGroup("Đám cưới", "#A1B2C3"));
        // Export must leave no .tmp file next to the destination.
        Assert.False(File.Exists(dest + ".tmp"));

        var pl = PlaylistIO.Read(dest);
        Assert.True(pl.IsPackage);
        Assert.Equal("Tiệc cưới", pl.Name);
        Assert.NotNull(pl.Exported);
        // The group colour reads back in lower case.
        Assert.Equal(new PlaylistGroup("Đám cưới", "#a1b2c3"), pl.Group);
        Assert.Equal(4, pl.Items.Count);
        var x = pl.Items[0];
        // The first entry is numbered 000001 and keeps the source extension in lower case, so .MP3
        // becomes .mp3.
        Assert.Equal(("Bài A", "Song A.MP3", "music/000001.mp3", "H1", 180.0, 2.5, (double?)170, -12.0 as double?),
            (x.Name, x.File, x.Entry, x.Hash, x.Dur, x.InP, x.OutP, x.Lufs));
        Assert.Equal((1.0, 2.0, -3.0, 20, false, "ghi chú", true), (x.FadeIn, x.FadeOut, x.Vol, x.Warn, x.Loud, x.Note, x.AutoTrim));
        Assert.True(PlaylistIO.SameParams(a, x));
        // An out point at the end reads back as "to the end"; a repeated track shares its file.
        Assert.Equal(("music/000002.wav", null as double?, null as double?), (pl.Items[1].Entry, pl.Items[1].OutP, pl.Items[1].Lufs));
        Assert.Equal("music/000001.mp3", pl.Items[2].Entry);
        Assert.Null(pl.Items[3].OutP);   // exported before analysis: still "to the end"
        // Empty pads are left out; each effect keeps its key; a pad whose file is gone keeps its label without a file.
        Assert.Equal(new (string, string, string, double, string?)[] { ("5", "Vỗ tay", "gold", 2.0, "fx/05.wav"), ("7", "Mất", "red", 1.0, "") },
            pl.Effects!.Select(e => (e.Key, e.Name, e.Color, e.Dur, e.Entry)));

        string back = _dir.File("back.mp3");
        PlaylistIO.Extract(dest, [(x.Entry!, back)], null, CancellationToken.None);
        Assert.Equal("aaa", File.ReadAllText(back));
        // Extracting onto a file that already exists throws IOException instead of overwriting it.
        Assert.Throws<IOException>(() => PlaylistIO.Extract(dest, [(x.Entry!, back)], null, CancellationToken.None));
    }

    // Files that are not ours, from a newer release, empty or broken are refused with a message.
    [Theory]
    [InlineData(null, "không phải danh sách của LorveRo")]
    [InlineData("""{"app":"Other","items":[{"name":"a"}]}""", "không phải danh sách của LorveRo")]
    [InlineData("""{"app":"LorveRo","format":2,"items":[{"name":"a"}]}""", "mới hơn")]
    [InlineData("""{"app":"LorveRo","items":[{"type":"fadeall","name":"x"},{"file":"","name":""},5]}""", "trống")]
    [InlineData("""{"app":"LorveRo","items":[""", "bị hỏng")]
    public void ReadPackage_refuses_hostile_manifests(string? manifest, string message)
    {
        // Each row's text must appear in the thrown PlaylistException message.
        var e = Assert.Throws<PlaylistException>(() => PlaylistIO.ReadPackage(Package(manifest)));
        Assert.Contains(message, e.Message);
    }

    [Fact]
    public void ReadPackage_refuses_a_file_that_is_not_a_zip()
    {
        var e = Assert.Throws<PlaylistException>(() => PlaylistIO.ReadPackage(Write("x.gsl", "not a zip")));
        Assert.Contains("bị hỏng", e.Message);
    }

    [Fact]
    public void ReadPackage_clamps_values_and_keeps_only_file_names()
    {
        // Eleven effects are added after the empty-named one, and only eight are read back.
        string fx = string.Join(",", Enumerable.Repeat("""{"name":"Fx","color":"purple","dur":9999}""", 11));
        string p = Package($$"""
            {"app":"LorveRo","name":"","group":{"name":"G","color":"red"},
             "items":[
              {"file":"..\\..\\x\\a.mp3","dur":180,"inP":-5,"outP":500,"fadeIn":99,"fadeOut":"abc","vol":-100,
               "warn":7.9,"autoTrim":true,"lufs":"x","entry":"music/none.mp3"},
              {"name":"b","dur":100,"inP":10,"outP":5,"warn":1000,"entry":"music/000002.mp3"}],
             "effects":[{"name":"","color":"red"},{{fx}}]}
            """, "music/000002.mp3");
        var pl = PlaylistIO.ReadPackage(p);
        // An empty list name falls back to the package file name.
        Assert.Equal(Path.GetFileNameWithoutExtension(p), pl.Name);
        // The group colour "red" is not kept; the first palette colour replaces it.
        Assert.Equal(Catalog.GroupColors[0], pl.Group!.Color);

        var a = pl.Items[0];
        // The ..\..\x\ path is cut down to a.mp3, the name is taken from the file stem, and the
        // missing entry music/none.mp3 becomes null.
        Assert.Equal(("a", "a.mp3", null as string), (a.Name, a.File, a.Entry));
        // inP -5 becomes 0, outP 500 past dur 180 becomes null (to the end), fadeIn 99 becomes 30,
        // non-numeric fadeOut becomes 0, vol -100 becomes -40, warn 7.9 becomes 7, autoTrim reads
        // false, and non-numeric lufs becomes -16.
        Assert.Equal((0.0, null as double?, 30.0, 0.0, -40.0, 7, false, -16.0 as double?),
            (a.InP, a.OutP, a.FadeIn, a.FadeOut, a.Vol, a.Warn, a.AutoTrim, a.Lufs));
        var b = pl.Items[1];
        // An out point of 5, below the in point of 10, becomes 10.1; warn 1000 is capped at 60;
        // the entry is kept because it exists in the zip.
        Assert.Equal((10.1, 60, "music/000002.mp3"), (b.OutP!.Value, b.Warn, b.Entry));

        Assert.Equal(8, pl.Effects!.Count);
        // The red and purple colours become green, and dur 9999 is capped at 600.
        Assert.All(pl.Effects, e => Assert.Equal(("green", 600.0), (e.Color, e.Dur)));
    }

    [Fact]
    public void M3u_reads_titles_resolves_relative_paths_and_skips_urls()
    {
        Write("list/sub/one.mp3", "");
        Write("list/three x.mp3", "");
        string m3u = Write("list/Đêm nhạc.m3u8", string.Join("\r\n",
            "#EXTM3U",
            "#EXTINF:215,Ca sĩ - Bài một", "sub/one.mp3",
            "#EXTINF:10,Radio", "http://radio.example/stream", @"C:\Music\two.mp3",
            "#EXTINF:abc,Hỏng", "three%20x.mp3",
            "#EXTINF:-1 tvg-id=\"x\",Sống", "file:///nowhere/four.mp3"));

        var pl = PlaylistIO.Read(m3u);
        Assert.Equal("Đêm nhạc", pl.Name);
        Assert.False(pl.IsPackage);
        Assert.Equal(new (string, string, double, string?)[]
        {
            ("Ca sĩ - Bài một", "one.mp3", 215, _dir.File("list/sub/one.mp3")),
            ("two", "two.mp3", 0, null),
            ("three x", "three x.mp3", 0, _dir.File("list/three x.mp3")),
            ("Sống", "four.mp3", 0, null),
        }, pl.Items.Select(i => (i.Name, i.File, i.Dur, i.ResolvedPath)));
        // Every item read from an M3U list is marked Plain.
        Assert.All(pl.Items, i => Assert.True(i.Plain));
    }

    [Fact]
    public void M3u_without_a_track_is_refused()
        => Assert.Throws<PlaylistException>(() => PlaylistIO.ParseM3u("#EXTM3U\n#EXTINF:1,x\nhttps://a/b\n", "x.m3u", null));

    // UTF-8 and UTF-16 LE byte order marks, plain UTF-8, then the Vietnamese Windows code page.
    [Theory]
    [InlineData("EFBBBF C491 61", "đa")]
    [InlineData("FFFE 1101 6100", "đa")]
    [InlineData("C491 61", "đa")]
    [InlineData("F0 E0", "đà")]
    public void DecodeText_reads_boms_utf8_and_falls_back_to_cp1258(string hex, string expected)
        => Assert.Equal(expected, PlaylistIO.DecodeText(Convert.FromHexString(hex.Replace(" ", ""))));
}
