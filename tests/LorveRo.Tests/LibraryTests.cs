/*
 * Exercises the track store and the library view over it, each test using a fresh database file
 * inside its own temporary folder. LibraryStoreTests writes through Insert, Touch and Flush,
 * Delete and the key-value calls, then opens the same file again through Reload to check what was
 * really stored. LibraryViewTests seeds four tracks in its constructor and queries them through
 * MusicLibrary.View and Count. Its Dispose releases the library, then the store, then the
 * temporary folder.
 */
using LorveRo.Library;
using LorveRo.Model;

namespace LorveRo.Tests;

public class LibraryStoreTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temporary folder, so rows never carry over from one test to
    /// the next.
    /// </summary>
    readonly TempDir _dir = new();
    string Db => _dir.File("kho_nhac.db");
    public void Dispose() => _dir.Dispose();

    /// <summary>
    /// Builds a minimal analysed track from one word: Song("a") gives path /nhac/a.mp3, file a.mp3
    /// and name a.
    /// </summary>
    static Track Song(string name) => new()
    {
        FilePath = "/nhac/" + name + ".mp3", FileName = name + ".mp3", Name = name, Analyzed = true,
    };

    /// <summary>
    /// Opens a second store on the same file and closes it after loading, so asserts see stored
    /// rows rather than the in-memory Track objects.
    /// </summary>
    List<Track> Reload() { using var s = LibraryStore.Open(Db); return s.LoadAll(); }

    [Fact]
    public void Insert_assigns_ids_and_LoadAll_gives_every_stored_field_back()
    {
        // Every stored field gets a value other than its default, so any column that is lost or
        // swapped on the round trip causes a mismatch.
        var full = new Track
        {
            FilePath = "/nhac/Hà Nội.mp3", FileName = "Hà Nội.mp3", Name = "Hà Nội", Tags = ["g1", "g2"], Fav = true,
            Dur = 215.5, Lufs = -14.2, TruePeakDb = -0.8, InPoint = 1.25, OutP = 200, FadeIn = 2, FadeOut = 3, Vol = -4.5,
            Warn = 15, Loud = false, Note = "ghi chú", Edited = true, Junk = true, AutoTrim = true,
            LastPlayed = 1_700_000_000_000, Imported = 1_690_000_000_000, QuickHash = "ABC", WatchRoot = "/nhac",
            Wave = [0f, 0.5f, 1.5f, -0.2f], Analyzed = true,
            Missing = true, Analyzing = true,      // memory only
        };
        // Optional fields are left unset to check that they reload as null or empty rather than as
        // zero.
        var bare = new Track { FilePath = "/x.wav", FileName = "x.wav", Name = "x" };
        // Insert writes the new ids back onto the Track objects passed in, and the store is closed
        // before anything is reloaded.
        using (var s = LibraryStore.Open(Db)) s.Insert([full, bare]);
        Assert.True(full.Id > 0);
        Assert.NotEqual(full.Id, bare.Id);

        // Keyed by id because the tests do not depend on load order.
        var back = Reload().ToDictionary(t => t.Id);
        var a = back[full.Id];
        Assert.Equal(
            (full.FilePath, full.FileName, full.Name, full.Fav, full.Dur, full.Lufs, full.TruePeakDb, full.InPoint, full.OutP),
            (a.FilePath, a.FileName, a.Name, a.Fav, a.Dur, a.Lufs, a.TruePeakDb, a.InPoint, a.OutP));
        Assert.Equal(
            (full.FadeIn, full.FadeOut, full.Vol, full.Warn, full.Loud, full.Note, full.Edited, full.Junk, full.AutoTrim),
            (a.FadeIn, a.FadeOut, a.Vol, a.Warn, a.Loud, a.Note, a.Edited, a.Junk, a.AutoTrim));
        Assert.Equal(
            (full.LastPlayed, full.Imported, full.QuickHash, full.WatchRoot, full.Analyzed),
            (a.LastPlayed, a.Imported, a.QuickHash, a.WatchRoot, a.Analyzed));
        Assert.Equal(new[] { "g1", "g2" }, a.Tags);
        // The wave is kept in steps of 1/255, clamped to 0..1.
        Assert.Equal(new[] { 0f, 128 / 255f, 1f, 0f }, a.Wave);
        // Missing and Analyzing were set on the original but are not stored, so they reload as
        // false.
        Assert.False(a.Missing || a.Analyzing);

        var b = back[bare.Id];
        Assert.Equal((null as double?, null as double?, null as double?, null as string, null as float[]),
            (b.Lufs, b.TruePeakDb, b.OutP, b.WatchRoot, b.Wave));
        Assert.Empty(b.Tags);
    }

    [Fact]
    public void Touch_then_Flush_writes_the_latest_values()
    {
        var t = Song("a");
        using (var s = LibraryStore.Open(Db))
        {
            s.Insert([t]);
            // Two Touch calls on one track before a single Flush; both edits must reach the row.
            t.Name = "b"; s.Touch(t);
            t.Note = "c"; s.Touch(t);
            s.Flush();
            s.Insert([Song("after")]);      // writes run in order: the update is done
            Assert.Equal(("b", "c"), s.LoadAll().Where(x => x.Id == t.Id).Select(x => (x.Name, x.Note)).Single());
        }
    }

    [Fact]
    public void Dispose_writes_pending_touches_and_a_touch_before_insert_is_dropped()
    {
        var t = Song("a");
        var early = Song("early");
        using (var s = LibraryStore.Open(Db))
        {
            s.Touch(early);         // not inserted yet: nothing to update, and it stays dropped
            s.Flush();
            s.Insert([t, early]);
            // This Touch comes after the insert and is written only by the Dispose at the end of
            // the using block.
            t.Fav = true; s.Touch(t);
            // This change has no Touch after it, so nothing writes it and the stored value stays
            // false.
            early.Fav = true;
        }
        var back = Reload().ToDictionary(x => x.Name);
        Assert.True(back["a"].Fav);
        Assert.False(back["early"].Fav);
    }

    [Fact]
    public void Delete_removes_only_the_given_ids()
    {
        var t = new[] { Song("a"), Song("b"), Song("c") };
        using (var s = LibraryStore.Open(Db))
        {
            s.Insert(t);
            // No row has id 999; Delete must pass over it without affecting the real ids.
            s.Delete([t[0].Id, t[2].Id, 999]);
        }
        Assert.Equal(new[] { "b" }, Reload().Select(x => x.Name));
    }

    // As the window deletes: Detach at once, Reattach on undo, Delete once the undo has passed.
    [Fact]
    public async Task Delete_with_undo_detaches_reattaches_then_deletes_the_rows_and_only_a_copied_file()
    {
        // MusicDir must exist before a file can be written into it; Delete removes files in that
        // folder from disk but leaves outside files alone.
        AppPaths.Ensure();
        // The temporary folder's name keeps the file name unique inside the shared MusicDir.
        string copied = Path.Combine(AppPaths.MusicDir, $"chep-{Path.GetFileName(_dir.Path)}.mp3"), outside = _dir.File("ngoai.mp3");
        File.WriteAllText(copied, "x");
        File.WriteAllText(outside, "x");
        using (var s = LibraryStore.Open(Db))
        {
            s.Insert([.. new[] { copied, outside }.Select(p => new Track
            {
                FilePath = p, FileName = Path.GetFileName(p), Name = Path.GetFileNameWithoutExtension(p), Analyzed = true,
            })]);
            using var lib = new MusicLibrary(s, null);
            var all = lib.View("", "all");
            lib.Detach(all);
            Assert.Empty(lib.View("", "all"));
            // Reattach returns the tracks it restored, here the same list in the same order.
            Assert.Equal(all, lib.Reattach(all));
            Assert.Equal(all, lib.View("", "all"));
            lib.Detach(all);
            // The delete is awaited inside the using block so it completes before the store
            // closes.
            await lib.Delete(all);
        }
        Assert.Empty(Reload());
        Assert.False(File.Exists(copied));
        Assert.True(File.Exists(outside));
    }

    [Fact]
    public void Kv_stores_replaces_and_reads_missing_keys_as_null()
    {
        using (var s = LibraryStore.Open(Db))
        {
            s.SetKv("k", "1");
            // Setting k a second time replaces the first value; the read happens after reopening,
            // so the replacement was stored.
            s.SetKv("k", "2");
            s.SetKv("j", "x");
        }
        using var again = LibraryStore.Open(Db);
        Assert.Equal("2", again.GetKv("k"));
        Assert.Equal("x", again.GetKv("j"));
        Assert.Null(again.GetKv("none"));
    }
}

public class LibraryViewTests : IDisposable
{
    readonly TempDir _dir = new();
    readonly LibraryStore _store;
    readonly MusicLibrary _lib;
    /// <summary>
    /// Taken once, so the import times below are measured from the same moment.
    /// </summary>
    static readonly long Now = DateTimeOffset.Now.ToUnixTimeMilliseconds();

    public LibraryViewTests()
    {
        _store = LibraryStore.Open(_dir.File("kho_nhac.db"));
        // Tags are split on spaces with empty entries dropped, so the default "" gives a track
        // with no tags.
        Track T(string name, string tags = "", bool fav = false, long played = 0, long imported = 0) => new()
        {
            FilePath = "/nhac/" + name, FileName = name, Name = name, Tags = [.. tags.Split(' ', StringSplitOptions.RemoveEmptyEntries)],
            Fav = fav, LastPlayed = played, Imported = imported, Analyzed = true,
        };
        // Only two tracks have LastPlayed (30 and 50), so recent lists Mùa xuân before Hà Nội mùa
        // thu. New lists the imports from 1000 and 5000 ms ago, newest first, and leaves out the
        // one from 90,000,000 ms (25 hours) ago. Mùa xuân is the only track without tags, so none
        // returns just that track.
        _store.Insert([
            T("Hà Nội mùa thu", "g1", played: 30),
            T("Đêm Hà Nội", "g1 g2", fav: true, imported: Now - 1000),
            T("Mùa xuân", played: 50, imported: Now - 90_000_000),
            T("Xuân và tuổi trẻ", "g2", imported: Now - 5000),
        ]);
        _lib = new MusicLibrary(_store, null);
    }

    public void Dispose() { _lib.Dispose(); _store.Dispose(); _dir.Dispose(); }

    /// <summary>
    /// Joins names with | so that a whole ordered result compares as one string.
    /// </summary>
    string View(string q, string chip, IReadOnlyList<long>? order = null) => string.Join("|", _lib.View(q, chip, order).Select(t => t.Name));

    // The search runs over the stored tracks without diacritics or case; every word must match and
    // names that start with the first word come first.
    [Theory]
    [InlineData("ha noi", "all", "Hà Nội mùa thu|Đêm Hà Nội")]
    [InlineData("  NỘI   đêm ", "all", "Đêm Hà Nội")]
    public void Search_matches_every_word_without_diacritics(string q, string chip, string expected)
        => Assert.Equal(expected, View(q, chip));

    // With no words: chips filter; recent and new sort by time, the rest by name.
    [Theory]
    [InlineData("all", "Đêm Hà Nội|Hà Nội mùa thu|Mùa xuân|Xuân và tuổi trẻ")]
    [InlineData("none", "Mùa xuân")]
    [InlineData("fav", "Đêm Hà Nội")]
    [InlineData("g2", "Đêm Hà Nội|Xuân và tuổi trẻ")]
    [InlineData("recent", "Mùa xuân|Hà Nội mùa thu")]
    [InlineData("new", "Đêm Hà Nội|Xuân và tuổi trẻ")]
    public void Chips_filter_the_stored_tracks(string chip, string expected)
    {
        Assert.Equal(expected, View("", chip));
        // Count for a chip must agree with the number of tracks View returns for it.
        Assert.Equal(expected.Split('|').Length, _lib.Count(chip));
    }

    [Fact]
    public void Group_order_applies_only_without_search_words()
    {
        var ids = _lib.Tracks.ToDictionary(t => t.Name, t => t.Id);
        long[] order = [ids["Xuân và tuổi trẻ"], ids["Đêm Hà Nội"]];
        Assert.Equal("Xuân và tuổi trẻ|Đêm Hà Nội", View("", "g2", order));
        // With the search word "a", the given group order is ignored and the normal search
        // ordering applies.
        Assert.Equal("Đêm Hà Nội|Xuân và tuổi trẻ", View("a", "g2", order));
    }
}
