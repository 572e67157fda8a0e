using System.Collections.Concurrent;
using LorveRo.Library;
using LorveRo.Model;

namespace LorveRo.Tests;

/// <summary>Import, analysis, replace and video conversion through MusicLibrary on the stand-in engine.</summary>
public sealed class ImportTests : IDisposable
{
    readonly TempDir _dir = new();
    LibraryStore? _store;
    MusicLibrary? _lib;

    public ImportTests() { AppPaths.Ensure(); _store = LibraryStore.Open(_dir.File("kho.db")); }
    /// <summary>
    /// Built on first use, so a test can insert rows into the store first and the library loads
    /// them when it is created.
    /// </summary>
    MusicLibrary Lib => _lib ??= new MusicLibrary(_store!, null);
    /// <summary>Unique per test: extracted .m4a files all land in the one shared AppPaths.MusicDir.</summary>
    string Tag => System.IO.Path.GetFileName(_dir.Path);

    /// <summary>
    /// The library goes before the store it was built on, and the store before the folder, so the
    /// database file is closed when the folder is removed.
    /// </summary>
    public void Dispose() { _lib?.Dispose(); _store?.Dispose(); _dir.Dispose(); }

    internal static async Task Until(Func<bool> done, double seconds = 10)
    {
        // The condition is checked before each 20 ms wait, so one that already holds returns at
        // once; the assert fails with "timed out" only after the full time.
        for (var end = DateTime.UtcNow.AddSeconds(seconds); !done(); await Task.Delay(20))
            Assert.True(DateTime.UtcNow < end, "timed out");
    }
    /// <summary>The analysis counters go back to 0/0 once every queued track is analysed.</summary>
    internal static Task Analysed(MusicLibrary lib) => Until(() => lib.AnalysisTotal == 0);

    async Task<Track> ImportOne(string path)
    {
        // Single fails if the file came back as a duplicate or bad; analysis is awaited so Dur,
        // loudness and trim are set.
        var t = Assert.Single((await Lib.ImportAsync([path])).Added);
        await Analysed(Lib);
        return t;
    }

    [Fact]
    public async Task Importing_a_folder_adds_the_wav_once_and_analysis_fills_duration_loudness_wave_and_auto_trim()
    {
        string music = Directory.CreateDirectory(_dir.File("nhac")).FullName;
        string song = Wav.Write(Path.Combine(music, "Bai hat.wav"), 2, silenceS: 0.5, amp: 0.1);
        // Same bytes under another name: counted as a duplicate, so matching goes by content, not
        // by name.
        File.Copy(song, Path.Combine(music, "Bai hat (2).wav"));
        File.WriteAllText(Path.Combine(music, "ghi chu.txt"), "x");   // in a folder: dropped, not counted
        File.WriteAllText(_dir.File("loi.txt"), "x");                  // named on its own: counted as bad

        var r = await Lib.ImportAsync([music, _dir.File("loi.txt")]);

        var t = Assert.Single(r.Added);
        Assert.Equal((1, 1), (r.Duplicates, r.Bad));
        Assert.Empty(r.NoAudio);
        Assert.Same(t, Assert.Single(Lib.Tracks));
        await Analysed(Lib);
        Assert.True(t.Analyzed);
        // 2 s of tone after 0.5 s of leading silence.
        Assert.Equal(2.5, t.Dur, 0.01);
        Assert.Equal(-20, t.Lufs!.Value, 0.5);        // a 997 Hz sine at 0.1 on both channels reads -20 LUFS
        // A peak of 0.1 is 20·log10(0.1) = -20 dB.
        Assert.Equal(-20, t.TruePeakDb!.Value, 0.5);
        Assert.Equal(MusicLibrary.WavePoints, t.Wave!.Length);
        Assert.All(t.Wave, v => Assert.InRange(v, 0f, 1f));
        // The points between 230 and 250 are left unchecked because they straddle the end of the
        // silence.
        Assert.All(t.Wave[..230], v => Assert.True(v < 0.01));   // the first fifth is the silence
        Assert.All(t.Wave[250..], v => Assert.True(v > 0.01));
        // The in point lands where the tone starts, and AutoTrim marks it as set by analysis.
        Assert.Equal((0.5, true), (t.InPoint, t.AutoTrim));
    }

    [Fact]
    public async Task A_video_imports_as_its_extracted_m4a_and_one_without_sound_is_reported_in_NoAudio()
    {
        // Tag goes in the name because the extracted .m4a takes the video's base name in the
        // shared MusicDir.
        string clip = Wav.Video(_dir.File($"clip-{Tag}.mp4"), sound: true);
        string mute = Wav.Video(_dir.File("mute.mp4"), sound: false);

        var r = await Lib.ImportAsync([clip, mute]);

        var t = Assert.Single(r.Added);
        // NoAudio holds file names, not paths, and a video with no sound is not counted as Bad.
        Assert.Equal(["mute.mp4"], r.NoAudio);
        Assert.Equal(0, r.Bad);
        Assert.Equal(Path.Combine(AppPaths.MusicDir, $"clip-{Tag}.m4a"), t.FilePath);
        Assert.True(File.Exists(t.FilePath));
        await Analysed(Lib);
        Assert.Equal(1, t.Dur, 0.1);
    }

    [Fact]
    public async Task A_file_with_an_unreadable_name_takes_its_title_tag()
    {
        string f = Wav.Ffmpeg(_dir.File("20240518_093012.m4a"), "-f lavfi -i sine=frequency=440:duration=1 -c:a aac -metadata", "title=Em ơi Hà Nội phố");
        var t = await ImportOne(f);
        // The file name gives no title, so the title tag is used and the track is not Junk.
        Assert.Equal(("Em ơi Hà Nội phố", false), (t.Name, t.Junk));
        Assert.Equal(1, t.Dur, 0.1);   // decoded through ffmpeg
    }

    // As the Zalo/USB preview imports: typed names and groups; a line left as it is keeps its file name and stays Junk.
    [Fact]
    public async Task Typed_names_and_groups_go_to_the_tracks_and_a_named_file_is_no_longer_Junk()
    {
        string named = Wav.Write(_dir.File("AUD-230101-WA0003.wav"), 0.5), unnamed = Wav.Write(_dir.File("0042.wav"), 0.6);
        var typed = new Dictionary<string, string> { [named] = "Bài hát mới" };

        var r = await Lib.ImportAsync([named, unnamed], new MusicLibrary.ImportOptions
        {
            NameOverride = p => typed.GetValueOrDefault(p, Path.GetFileNameWithoutExtension(p)),
            TagOverride = p => typed.ContainsKey(p) ? ["g1"] : [],
        });

        // The unnamed file's name override returns its own base name, so it stays Junk with no
        // group; results follow input order.
        Assert.Equal(new (string, bool, string)[] { ("Bài hát mới", false, "g1"), ("0042", true, "") },
            r.Added.Select(t => (t.Name, t.Junk, string.Join(' ', t.Tags))));
    }

    [Fact]
    public async Task Analysis_marks_a_file_the_engine_cannot_decode_missing()
    {
        // A .wav name with text inside: import accepts it by its name, and only analysis finds
        // that it cannot be decoded.
        File.WriteAllText(_dir.File("hong.wav"), string.Concat(Enumerable.Repeat("not a sound file ", 500)));
        var t = await ImportOne(_dir.File("hong.wav"));
        Assert.True(t.Missing);
        Assert.False(t.Analyzed);
    }

    [Fact]
    public async Task Importing_a_moved_file_relinks_its_missing_track()
    {
        var t = await ImportOne(Wav.Write(_dir.File("a.wav"), 1));
        string moved = _dir.File("b.wav");
        File.Move(t.FilePath, moved);
        // The count of tracks whose file is gone.
        Assert.Equal(1, await Lib.CheckMissingAsync());

        var r = await Lib.ImportAsync([moved]);

        // The moved file matches the missing track, so it counts as a duplicate, and that track
        // takes the new path and is no longer Missing.
        Assert.Equal((0, 1), (r.Added.Count, r.Duplicates));
        Assert.Equal((moved, false), (t.FilePath, t.Missing));
    }

    [Fact]
    public async Task ReplaceFileAsync_puts_the_new_file_under_the_track_and_resets_its_settings_from_the_new_analysis()
    {
        var t = await ImportOne(Wav.Write(_dir.File("cu.wav"), 2, silenceS: 0.5));
        string oldHash = t.QuickHash;
        // Hand-set values that the replace must clear.
        t.FadeIn = 1; t.Vol = 3; t.OutP = 1.5; t.Edited = true;
        string moi = Wav.Write(_dir.File("Bai moi.wav"), 3, silenceS: 1);

        // Null means the replace went through; a refusal returns a message instead.
        Assert.Null(await Lib.ReplaceFileAsync(t, moi));

        Assert.Equal((moi, "Bai moi"), (t.FilePath, t.Name));
        // 3 s of tone after 1 s of silence; the in point moves to 1.0.
        Assert.Equal(4, t.Dur, 0.01);
        Assert.Equal((1.0, true), (t.InPoint, t.AutoTrim));
        Assert.Equal((null, 0.0, 0.0, false), (t.OutP, t.FadeIn, t.Vol, t.Edited));
        Assert.Same(t, Lib.FindByHash(t.QuickHash));
        // The hash lookup follows the new file: the old hash no longer finds the track.
        Assert.Null(Lib.FindByHash(oldHash));
    }

    [Fact]
    public async Task ReplaceFileAsync_refuses_what_it_cannot_use_and_leaves_the_track_as_it_was()
    {
        string cu = Wav.Write(_dir.File("cu.wav"), 1), khac = Wav.Write(_dir.File("khac.wav"), 1.5);
        var r = await Lib.ImportAsync([cu, khac]);
        await Analysed(Lib);
        var t = r.Added.Single(x => x.FilePath == cu);
        File.WriteAllText(_dir.File("x.txt"), "x");
        File.WriteAllText(_dir.File("hong.wav"), string.Concat(Enumerable.Repeat("not a sound file ", 500)));
        string mute = Wav.Video(_dir.File("mute.mp4"), sound: false);

        Assert.Equal("File này không phải nhạc", await Lib.ReplaceFileAsync(t, _dir.File("x.txt")));
        Assert.Equal("Đây chính là file đang dùng của bài này", await Lib.ReplaceFileAsync(t, cu));
        // khac is already another track, so it is refused by name.
        Assert.Equal("Bài này đã có trong kho: “khac”", await Lib.ReplaceFileAsync(t, khac));
        Assert.Equal("File này hỏng hoặc không phát được", await Lib.ReplaceFileAsync(t, _dir.File("hong.wav")));
        Assert.Equal("Video này chỉ có hình, không có tiếng", await Lib.ReplaceFileAsync(t, mute));
        // After every refusal the track still points at the 1 s file.
        Assert.Equal((cu, 1.0), (t.FilePath, Math.Round(t.Dur, 2)));
    }

    [Fact]
    public async Task ConvertVideosAsync_points_a_video_track_at_its_extracted_sound_and_saves_it()
    {
        string clip = Wav.Video(_dir.File($"cu-{Tag}.mp4"), sound: true);
        // Stored as already analysed, so only the video conversion has work to do.
        _store!.Insert([new Track { FilePath = clip, FileName = Path.GetFileName(clip), Name = "cu", Analyzed = true }]);

        await Lib.ConvertVideosAsync();

        var t = Assert.Single(Lib.Tracks);
        Assert.Equal(Path.Combine(AppPaths.MusicDir, $"cu-{Tag}.m4a"), t.FilePath);
        Assert.True(File.Exists(t.FilePath) && File.Exists(clip));   // the video stays
        // Cleared so that Dispose does not dispose it a second time; reopening reads the path from
        // disk rather than from memory.
        _lib!.Dispose(); _lib = null;
        _store.Dispose();
        _store = LibraryStore.Open(_dir.File("kho.db"));
        Assert.Equal(t.FilePath, Assert.Single(_store.LoadAll()).FilePath);
    }

    [Fact]
    public async Task SourceWatcher_reports_a_finished_audio_file_in_a_watched_folder()
    {
        string watched = Directory.CreateDirectory(_dir.File("theo doi")).FullName;
        // ZaloDir names a folder that does not exist; watching still starts.
        using var w = new SourceWatcher(new Settings { ZaloDir = _dir.File("khong co"), WatchFolders = [watched] });
        var seen = new ConcurrentQueue<(string, string)>();
        // Continuations run asynchronously so the awaiting test does not run inline inside the
        // watcher's event handler.
        var first = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        w.WatchedFileReady += (folder, file) => { seen.Enqueue((folder, file)); first.TrySetResult(); };
        w.Start();

        File.WriteAllText(Path.Combine(watched, "ghi chu.txt"), "x");
        string song = Wav.Write(Path.Combine(watched, "moi.wav"), 0.5);
        await first.Task.WaitAsync(TimeSpan.FromSeconds(10));
        await Task.Delay(1200);   // one more settle pass: the text file never comes, the song comes once

        // The folder passed to the handler is the watched root itself.
        Assert.Equal([(watched, song)], seen.ToArray());
    }
}
