using System.Text;
using System.Security.Cryptography;
using LorveRo.Audio;
using LorveRo.Model;

namespace LorveRo.Library;

/// <summary>
/// Kho bài hát: tìm, nhập (1 bài hay cả thư mục — đệ quy) và phân tích trên luồng nền.
/// </summary>
public sealed class MusicLibrary : IDisposable
{
    public const int WavePoints = 1200;

    private readonly LibraryStore _store;
    private readonly SynchronizationContext? _ui;
    public readonly List<Track> Tracks = [];
    private readonly Dictionary<string, Track> _byHash = [];

    private readonly Queue<Track> _analysisQueue = [];
    private readonly object _lock = new();
    private readonly AutoResetEvent _wake = new(false);
    private volatile bool _quit;
    private readonly Thread _analyzer;

    /// <summary>Thông báo kho vừa đổi (nhập/xóa/phân tích xong) để view vẽ lại.</summary>
    public event Action? Updated;

    public int AnalysisTotal { get; private set; }
    public int AnalysisDone { get; private set; }
    public event Action? AnalysisProgress;

    public MusicLibrary(LibraryStore store, SynchronizationContext? ui)
    {
        _store = store;
        _ui = ui;
        Tracks.AddRange(store.LoadAll());
        foreach (var t in Tracks)
        {
            // Tracks with an empty hash are left out of _byHash, so they never match as
            // duplicates.
            if (t.QuickHash.Length > 0) _byHash[t.QuickHash] = t;
            if (!t.Analyzed) EnqueueAnalysis(t);
        }
        _analyzer = new Thread(AnalyzerLoop) { IsBackground = true, Name = "PhanTichNhac", Priority = ThreadPriority.BelowNormal };
        _analyzer.Start();
    }

    void Post(Action a)
    {
        if (_ui != null) _ui.Post(_ => a(), null);
        else a(); // không có luồng UI
    }

    public Track? FindById(long id) => Tracks.FirstOrDefault(t => t.Id == id);
    public Track? FindByHash(string hash) => _byHash.GetValueOrDefault(hash);

    // MARK: filter

    public List<Track> View(string query, string chip, IReadOnlyList<long>? groupOrder = null)
    {
        var words = Text.RemoveDiacritics(query.Trim()).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var pool = Tracks.Where(t => InChip(t, chip));
        // Search is diacritic-free and ordinal. Every word must appear somewhere in SearchKey.
        if (words.Length > 0) pool = pool.Where(t => words.All(w => t.SearchKey.Contains(w, StringComparison.Ordinal)));
        switch (chip)
        {
            // The recent and new chips always sort by time, ignoring search rank and groupOrder.
            case "recent": return pool.OrderByDescending(t => t.LastPlayed).ToList();
            case "new": return pool.OrderByDescending(t => t.Imported).ThenBy(t => t.SearchKey, StringComparer.Ordinal).ToList();
        }
        // groupOrder applies only when there are no search words. With words, tracks whose key
        // starts with the first word come first.
        if (groupOrder != null && words.Length == 0) return GroupOrder.Sort(pool, groupOrder);
        if (words.Length > 0)
        {
            string first = words[0];
            return pool.OrderBy(t => t.SearchKey.StartsWith(first, StringComparison.Ordinal) ? 0 : 1).ThenBy(t => t.SearchKey, StringComparer.Ordinal).ToList();
        }
        return pool.OrderBy(t => t.SearchKey, StringComparer.Ordinal).ToList();
    }

    public static bool InChip(Track t, string k) => k switch
    {
        "all" => true,
        "none" => t.Tags.Count == 0,
        "fav" => t.Fav,
        "recent" => t.LastPlayed > 0,
        "new" => t.Imported > 0 && DateTimeOffset.Now.ToUnixTimeMilliseconds() - t.Imported < 86_400_000L,
        _ => t.Tags.Contains(k),
    };

    public int Count(string chip) => Tracks.Count(t => InChip(t, chip));

    // MARK: import/replace

    public static string QuickHash(string path)
    {
        // ReadWrite and Delete sharing let the file be hashed while another process, such as a
        // player, still holds it open.
        using var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 4096);
        long size = f.Length;
        using var h = IncrementalHash.CreateHash(HashAlgorithmName.SHA1);
        // The identity is the file size plus the first and last 64 KiB. Files with equal size and
        // equal head and tail hash the same and are treated as duplicates.
        h.AppendData(BitConverter.GetBytes(size));
        var buf = new byte[65536];
        int n = f.Read(buf, 0, buf.Length);
        h.AppendData(buf, 0, n);
        if (size > 65536)
        {
            // The tail read never starts before 65536, so the head and tail blocks never overlap.
            // A 100,000-byte file reads its tail from 65536 (34,464 bytes). A 1,000,000-byte file
            // reads from 934,464.
            f.Seek(Math.Max(65536L, size - 65536), SeekOrigin.Begin);
            n = f.Read(buf, 0, buf.Length);
            h.AppendData(buf, 0, n);
        }
        return Convert.ToHexString(h.GetHashAndReset());
    }

    /// <summary>
    /// Gom thư mục → file nhạc (đệ quy). File lẻ không phải nhạc, hoặc thư mục không đọc được, tính vào "bỏ qua".
    /// </summary>
    public static (List<string> audio, int skipped) Expand(IEnumerable<string> paths)
    {
        var audio = new List<string>(); int skipped = 0;
        foreach (var p in paths)
        {
            // An unreadable directory counts as one skip. Non-audio files inside directories are
            // dropped without counting. A path that is neither a file nor a directory is neither
            // added nor counted.
            if (Directory.Exists(p))
            {
                try
                {
                    foreach (var f in Directory.EnumerateFiles(p, "*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true }))
                        if (Catalog.IsAudio(f)) audio.Add(f);
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { skipped++; }
            }
            else if (File.Exists(p)) { if (Catalog.IsAudio(p)) audio.Add(p); else skipped++; }
        }
        return (audio, skipped);
    }

    // Nhập: mỗi file nhạc (hoặc file trong thư mục, qua Expand) → 1 Track mới.
    public async Task<ImportResult> ImportAsync(IEnumerable<string> paths, ImportOptions? opts = null)
    {
        opts ??= new ImportOptions();
        var input = paths.ToList();
        var (cleanAudio, cleanSkipped) = await Task.Run(() =>
        {
            var (audio, skipped) = Expand(input);
            var clean = new List<(string path, string hash, bool missing, string? meta)>();
            // Paths differing only in letter case are imported once. An unreadable file is flagged
            // so it is counted as skipped.
            foreach (var path in audio.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                try
                {
                    string? meta = Text.CleanName(Path.GetFileName(path)).Unusable ? AudioEngine.ReadTitle(path) : null;
                    clean.Add((path, QuickHash(path), false, meta));
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { clean.Add((path, "", true, null)); }
            }
            return (clean, skipped);
        });

        var added = new List<Track>();
        int duplicates = 0, skipped = cleanSkipped;
        bool relinked = false;
        var seen = new HashSet<string>(); // 2 đường dẫn khác nhau mà cùng nội dung — nhận 1 lần
        long now = DateTimeOffset.Now.ToUnixTimeMilliseconds();
        foreach (var x in cleanAudio)
        {
            if (x.missing) { skipped++; continue; }
            // A hash already in the library always counts as a duplicate, including when its track
            // is relinked to the new path. A failed video extraction leaves the existing track
            // untouched.
            if (_byHash.TryGetValue(x.hash, out var existing))
            {
                duplicates++;
                // Bài đã có nhưng mất file: trỏ lại sang file vừa nhập (video thì tách tiếng trước).
                if (!existing.Missing && File.Exists(existing.FilePath)) continue;
                bool ok = true;
                if (Catalog.IsVideo(x.path))
                {
                    ok = await Task.Run(() => ExtractInto(existing, x.path)) == 0;
                }
                else existing.FilePath = x.path;
                if (ok)
                {
                    existing.Missing = false; _store.Touch(existing); relinked = true;
                    if (!existing.Analyzed && !existing.Analyzing) EnqueueAnalysis(existing);
                }
                continue;
            }
            // This catches the same content arriving under two paths in one batch. Only the first
            // path is kept.
            if (!seen.Add(x.hash)) { duplicates++; continue; }

            var (name, junk) = Text.CleanName(Path.GetFileName(x.path));
            if (junk && !string.IsNullOrEmpty(x.meta)) { name = x.meta; junk = false; }
            // Tên/tag có thể do người gọi đặt; mặc định là tên file.
            string finalName = opts.NameOverride?.Invoke(x.path) ?? name;
            var tags = opts.TagOverride?.Invoke(x.path) ?? [];
            added.Add(new Track
            {
                FilePath = x.path, FileName = Path.GetFileName(x.path),
                Name = finalName, Tags = tags, Junk = junk && finalName == name,
                Imported = now, QuickHash = x.hash, WatchRoot = opts.WatchRoot,
                Dur = 0, Analyzing = true
            });
        }
        // Extraction runs before the copy step. The extracted .m4a already sits in MusicDir, so it
        // is not copied again.
        var videoOnly = new List<string>();
        if (added.Any(t => Catalog.IsVideo(t.FilePath)))
        {
            // Video: tách phần tiếng ra file riêng; không tách được thì không nhận.
            var failed = await Task.Run(() => added.Where(t => Catalog.IsVideo(t.FilePath))
                .Select(t => (track: t, rc: ExtractInto(t, t.FilePath))).Where(v => v.rc != 0).ToList());
            foreach (var (track, rc) in failed)
            {
                added.Remove(track);
                // A return code of ErrNoAudio means a video with no audio track. It is reported separately
                // instead of counted as skipped.
                if (rc == AudioEngine.ErrNoAudio) videoOnly.Add(track.FileName); // video chỉ có hình
                else skipped++;
            }
        }
        if (opts.CopyToLibrary && added.Count > 0)
        {
            // Chép file vào thư viện trước khi nhận (file chọn ngoài AppPaths.MusicDir).
            await Task.Run(() =>
            {
                foreach (var t in added)
                {
                    if (!AppPaths.IsInside(t.FilePath, AppPaths.MusicDir))
                        try { string dest = UniquePath(AppPaths.MusicDir, Text.SafeFileName(t.FileName)); File.Copy(t.FilePath, dest); t.FilePath = dest; }
                        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
                }
            });
        }
        if (added.Count > 0)
        {
            // The store insert comes before the tracks join Tracks and _byHash.
            await Task.Run(() => _store.Insert(added));
            foreach (var t in added) { Tracks.Add(t); _byHash[t.QuickHash] = t; EnqueueAnalysis(t); }
        }
        if (added.Count > 0 || relinked) Updated?.Invoke();
        return new ImportResult(added, duplicates, skipped, videoOnly);
    }

    public sealed record ImportOptions
    {
        public bool CopyToLibrary { get; init; }
        public string? WatchRoot { get; init; }
        public Func<string, string>? NameOverride { get; init; }
        public Func<string, List<string>>? TagOverride { get; init; }
    }

    /// <summary>
    /// Thay file gốc của một bài. Trả về null nếu xong, ngược lại là thông báo lỗi.
    /// </summary>
    public async Task<string?> ReplaceFileAsync(Track t, string path)
    {
        if (!File.Exists(path) || !Catalog.IsAudio(path)) return "File này không phải nhạc";
        string hash;
        string? title;
        try
        {
            (hash, title) = await Task.Run(() =>
                (QuickHash(path), Text.CleanName(Path.GetFileName(path)).Unusable ? AudioEngine.ReadTitle(path) : null));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return "Không đọc được file này"; }
        // Both duplicate checks run before any video extraction or analysis.
        if (hash == t.QuickHash) return "Đây chính là file đang dùng của bài này";
        if (_byHash.TryGetValue(hash, out var other) && other != t) return "Bài này đã có trong kho: “" + other.Name + "”";

        var holder = new Track { FilePath = path, FileName = Path.GetFileName(path) };
        if (Catalog.IsVideo(path))
        {
            int xrc = await Task.Run(() => ExtractInto(holder, path));
            if (xrc == AudioEngine.ErrNoAudio) return "Video này chỉ có hình, không có tiếng";
            if (xrc != 0) return "Không lấy được phần tiếng của video này";
        }
        var wave = new float[WavePoints];
        // The file is analyzed into a holder, so a failure returns before t is touched.
        var (rc, r) = await Task.Run(() => { int code = AudioEngine.Analyze(holder.FilePath, out var rr, wave); return (code, rr); });
        if (rc != 0) return "File này hỏng hoặc không phát được";

        var (rename, junk) = Text.CleanName(Path.GetFileName(path));
        if (junk && !string.IsNullOrEmpty(title)) { rename = title!; junk = false; }

        // Đặt lại toàn bộ vùng xử lý (cắt intro/end) vì audio khác hẳn.
        if (t.QuickHash.Length > 0) _byHash.Remove(t.QuickHash);
        _byHash[hash] = t;
        t.QuickHash = hash; t.FilePath = holder.FilePath; t.FileName = holder.FileName;
        t.Name = rename; t.Junk = junk;
        // Trim, fade and volume are reset to defaults, so ApplyAnalysis can set a fresh auto-trim
        // for the new audio.
        t.InPoint = 0; t.OutP = null; t.FadeIn = 0; t.FadeOut = 0; t.Vol = 0;
        t.Edited = false; t.AutoTrim = false; t.Missing = false; t.Analyzing = false;
        ApplyAnalysis(t, r, wave);
        _store.Touch(t);
        Updated?.Invoke();
        return null;
    }

    /// <summary>
    /// Tách phần tiếng của video ra file .m4a trong thư mục nhạc; xong thì trỏ bài sang file mới.
    /// Trả về mã lỗi của <c>ExtractAudio</c> (0 = xong).
    /// </summary>
    static int ExtractInto(Track t, string videoPath)
    {
        string dest = UniquePath(AppPaths.MusicDir, Text.SafeFileName(Path.GetFileNameWithoutExtension(videoPath)) + ".m4a");
        int rc = AudioEngine.ExtractAudio(videoPath, dest);
        // t changes only when extraction succeeds.
        if (rc != 0) return rc;
        t.FilePath = dest;
        t.FileName = Path.GetFileName(dest);
        return 0;
    }

    /// <summary>
    /// Tách các bài video (còn file) ra file tiếng nằm trong thư viện.
    /// </summary>
    public async Task ConvertVideosAsync()
    {
        var videos = Tracks.Where(t => Catalog.IsVideo(t.FilePath) && File.Exists(t.FilePath)).ToList();
        foreach (var t in videos)
        {
            string path = t.FilePath;
            // The video file stays on disk. Only the track is repointed to the extracted audio.
            if (await Task.Run(() => ExtractInto(t, path)) == 0) _store.Touch(t);
        }
    }

    public static string UniquePath(string dir, string fileName)
    {
        string dest = Path.Combine(dir, fileName);
        string stem = Path.GetFileNameWithoutExtension(fileName), ext = Path.GetExtension(fileName);
        // If "song.m4a" exists, this tries "song (2).m4a", then "song (3).m4a", and so on.
        for (int i = 2; File.Exists(dest); i++) dest = Path.Combine(dir, $"{stem} ({i}){ext}");
        return dest;
    }

    // MARK: analysis

    private void EnqueueAnalysis(Track t)
    {
        t.Analyzing = true;
        lock (_lock) { _analysisQueue.Enqueue(t); AnalysisTotal++; }
        _wake.Set();
    }

    private void AnalyzerLoop()
    {
        while (!_quit)
        {
            Track? item = null;
            lock (_lock) { if (_analysisQueue.Count > 0) item = _analysisQueue.Dequeue(); }
            // The one-second timeout makes the loop re-check _quit even if no Set arrives.
            if (item == null) { _wake.WaitOne(1000); continue; }
            var t = item;
            var wave = new float[WavePoints];
            int rc = -1; var r = default(AnalysisResult);
            if (File.Exists(t.FilePath)) rc = AudioEngine.Analyze(t.FilePath, out r, wave);
            bool missing = !File.Exists(t.FilePath);
            // Analysis runs on this thread, but the Track fields change only inside Post. Without
            // a UI context that means on this thread as well.
            Post(() =>
            {
                t.Analyzing = false;
                if (rc == 0) ApplyAnalysis(t, r, wave);
                else t.Missing = missing || rc != 0;
                _store.Touch(t);
                // When the done count catches up with the total, both reset to zero, so the next
                // batch reports progress from 0. For example, three queued tracks show 1/3, 2/3,
                // then 0/0.
                lock (_lock) { if (++AnalysisDone >= AnalysisTotal) { AnalysisDone = 0; AnalysisTotal = 0; } }
                AnalysisProgress?.Invoke();
                Updated?.Invoke();
            });
        }
    }

    private static void ApplyAnalysis(Track t, AnalysisResult r, float[]? wave)
    {
        t.Dur = r.DurationS;
        // Loudness at or below -69.9 LUFS is stored as no reading (null).
        t.Lufs = r.Lufs > -69.9 ? r.Lufs : null;
        t.TruePeakDb = r.TruePeakDb;
        t.Wave = wave;
        t.Analyzed = true;
        // Chưa sửa gì mà đầu bài im từ 0.3s trở lên: tự cắt đoạn im đó (AutoTrim),
        // mốc làm tròn đến 2 chữ số thập phân.
        if (!t.Edited && t.InPoint == 0 && r.SilenceHeadS >= 0.3 && r.SilenceHeadS < r.DurationS - 1)
        {
            t.InPoint = Math.Round(r.SilenceHeadS, 2);
            t.AutoTrim = true;
        }
        else if (!t.AutoTrim && t.InPoint > 0 && Math.Abs(t.InPoint - Math.Round(r.SilenceHeadS, 2)) < 0.015)
        {
            // Chỗ vào bài trùng khoảng im đầu bài = điểm tự cắt trước đây,
            // không coi là người dùng sửa.
            t.AutoTrim = true;
        }
    }

    // MARK: lưu — chỉnh/xóa ghi thẳng vào DB
    public void Save(Track t) => _store.Touch(t);
    public void Flush() => _store.Flush();

    /// <summary>
    /// Gỡ bài khỏi danh sách trong bộ nhớ nhưng KHÔNG xóa khỏi DB và KHÔNG xóa file (dùng cho hoàn tác).
    /// </summary>
    public void Detach(IEnumerable<Track> tracks)
    {
        var set = tracks.ToHashSet();
        if (set.Count == 0) return;
        Tracks.RemoveAll(set.Contains);
        // Chỉ bỏ hash nếu nó vẫn trỏ đúng bài đang gỡ.
        foreach (var t in set)
            if (t.QuickHash.Length > 0 && _byHash.GetValueOrDefault(t.QuickHash) == t)
                _byHash.Remove(t.QuickHash);
        Updated?.Invoke();
    }

    /// <summary>
    /// Gắn lại các bài hát sau khi gỡ (để hoàn tác). Không ghi vào DB.
    /// Bỏ qua bài đã có trong danh sách hoặc đã có bài trùng hash.
    /// </summary>
    public List<Track> Reattach(IEnumerable<Track> tracks)
    {
        var kept = new List<Track>();
        foreach (var t in tracks)
        {
            if (Tracks.Contains(t)) continue;
            // A hash already in use blocks reattaching, so two tracks never share one _byHash
            // entry.
            if (t.QuickHash.Length > 0 && _byHash.ContainsKey(t.QuickHash)) continue;
            Tracks.Add(t);
            if (t.QuickHash.Length > 0) _byHash[t.QuickHash] = t;
            kept.Add(t);
        }
        if (kept.Count > 0) Updated?.Invoke();
        return kept;
    }

    public Task Delete(IEnumerable<Track> tracks)
    {
        var set = tracks.ToHashSet();
        if (set.Count == 0) return Task.CompletedTask;
        Tracks.RemoveAll(set.Contains);
        foreach (var t in set) if (t.QuickHash.Length > 0 && _byHash.GetValueOrDefault(t.QuickHash) == t) _byHash.Remove(t.QuickHash);
        // Tracks with Id 0 have no database row to delete.
        _store.Delete(set.Where(t => t.Id != 0).Select(t => t.Id));
        // Xóa khỏi thư viện thì file nằm trong thư mục nhạc cũng xóa theo. Một file còn bài
        // khác trỏ tới thì giữ lại.
        var still = Tracks.Select(t => t.FilePath).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Only files inside MusicDir that no remaining track points to are deleted.
        var files = set.Select(t => t.FilePath).Where(p => AppPaths.IsInside(p, AppPaths.MusicDir) && !still.Contains(p))
                       .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // Updated fires before the files are deleted in the background.
        Updated?.Invoke();
        return files.Count == 0 ? Task.CompletedTask : Task.Run(() => DeleteFiles(files));
    }

    /// <summary>
    /// Xóa file, thử lại tối đa 6 lần (cách nhau 0,5 giây) khi file còn bị giữ; không xóa được thì bỏ qua.
    /// </summary>
    public static void DeleteFiles(List<string> files)
    {
        // Six attempts with five 0.5 s pauses between them wait at most 2.5 s. This method removes
        // entries from the caller's list, and whatever is left could not be deleted.
        for (int attempt = 0; attempt < 6 && files.Count > 0; attempt++)
        {
            if (attempt > 0) Thread.Sleep(500);
            files.RemoveAll(f => { try { File.Delete(f); return true; } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; } });
        }
    }

    // MARK: dò file mất — kiểm tra trên luồng nền rồi cập nhật cờ Missing từng bài.
    public async Task<int> CheckMissingAsync()
    {
        // The background check reads a copy, not the live Tracks list.
        var snapshot = Tracks.ToList();
        var missing = await Task.Run(() => snapshot.Where(t => !File.Exists(t.FilePath)).ToHashSet());
        int n = 0;
        bool changed = false;
        foreach (var t in snapshot)
        {
            bool b = missing.Contains(t);
            if (b) n++;
            if (t.Missing != b) { t.Missing = b; changed = true; } // không gán lại nếu giữ nguyên
        }
        if (changed) Updated?.Invoke();
        // The result counts every missing track, not only newly missing ones.
        return n;
    }

    // MARK: kv
    public string? GetKv(string k) => _store.GetKv(k);
    public void SetKv(string k, string v) => _store.SetKv(k, v);

    public void Dispose()
    {
        _quit = true;
        _wake.Set();
        // The join is capped at 2 s. The thread is a background thread, so an analysis still
        // running does not keep the process alive.
        _analyzer.Join(TimeSpan.FromSeconds(2));
        _wake.Dispose();
    }
}
