/*
 * Reads and writes playlists. Export packs a track list's audio and effect files, plus a JSON
 * manifest, into a zip package. ReadPackage and ParseM3u turn a package or M3U text back into a
 * Playlist whose values are clamped and trimmed, and Read chooses between them. Extract copies
 * packaged audio out to chosen paths, while SameParams and ApplyParams compare and copy per-track
 * settings between a Track and an imported PlaylistItem. The entry names Export writes into the
 * manifest are the names ReadPackage checks against the archive.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using LorveRo.Model;
using static LorveRo.Model.Catalog;

namespace LorveRo.Library;

/// <summary>Nhập / xuất danh sách phát.</summary>
public static class PlaylistIO
{
    /// <summary>Phiên bản định dạng của gói (.gsl). Đổi schema thì tăng con số này: bản phần mềm cũ gặp file mới sẽ báo rõ.</summary>
    public const int Format = 1;

    /// <summary>
    /// Written as the manifest's app field, and ReadPackage requires the same text back.
    /// </summary>
    private const string App = "LorveRo";
    /// <summary>
    /// ReadPackage looks up this entry first; a zip without it is rejected as not a playlist.
    /// </summary>
    private const string Manifest = "playlist.json";

    /// <summary>Ước tính dung lượng gói: tổng file nguồn (file chết tính 0). Đồng bộ — gọi từ luồng nền.</summary>
    public static long EstimateBytes(IEnumerable<Track> tracks, IEnumerable<FxSlot> fx)
    {
        long total = 0;
        // Tracks and non-empty effect slots can share a file, so paths are deduplicated
        // case-insensitively before summing, and a path listed twice counts once.
        foreach (var p in tracks.Select(t => t.FilePath).Concat(fx.Where(e => !e.Empty).Select(e => e.FilePath)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // A missing or locked file raises IOException or UnauthorizedAccessException, which is
            // caught, so it adds nothing instead of aborting the estimate.
            try { total += new FileInfo(p).Length; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        return total;
    }

    /// <summary>Xuất ra gói .gsl (nén, không nén lại nhạc). Chỉ xuất file FX còn tồn tại. Ghi file tạm rồi mới thay file đích — lỗi giữa chừng không để lại gói dở dang.</summary>
    public static void Export(string destPath, string name, IReadOnlyList<Track> tracks,
        IReadOnlyList<FxSlot> fx, IProgress<Progress>? progress, CancellationToken ct,
        PlaylistGroup? group = null)
    {
        // The temp file sits beside the destination, so the final File.Move stays within one
        // directory.
        string tmp = destPath + ".tmp";
        try
        {
            // Each distinct path is packed only once, but duplicate tracks still each get their
            // own manifest item pointing at the shared entry through map.
            var items = tracks.DistinctBy(t => t.FilePath, StringComparer.OrdinalIgnoreCase).ToList();
            // Effect slots whose file has disappeared are left out of the archive, and their
            // manifest record below gets a null entry.
            var fxs = fx.Where(e => !e.Empty && File.Exists(e.FilePath)).ToList();
            // The total covers audio and effect copies, so progress runs from 1 to total across
            // both loops.
            int total = items.Count + fxs.Count, done = 0;
            using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.ReadWrite, FileShare.None, 1 << 20))
            using (var zip = new ZipArchive(fs, ZipArchiveMode.Create))
            {
                var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < items.Count; i++)
                {
                    ct.ThrowIfCancellationRequested();
                    // Entries are named by position, not by the source name; for example, the
                    // first track "Song.MP3" becomes "music/000001.mp3".
                    string entry = $"music/{i + 1:000000}{Path.GetExtension(items[i].FilePath).ToLowerInvariant()}";
                    map[items[i].FilePath] = entry;
                    CopyIn(zip, items[i].FilePath, entry, ct);
                    progress?.Report(new Progress(++done, total, $"Đang chép bài {i + 1}/{items.Count}"));
                }
                var fxEntries = new Dictionary<FxSlot, string>();
                for (int i = 0; i < fxs.Count; i++)
                {
                    ct.ThrowIfCancellationRequested();
                    // Named by the slot's Index, not the loop position; for example, Index 2 with
                    // "Hit.WAV" becomes "fx/03.wav".
                    string entry = $"fx/{fxs[i].Index + 1:00}{Path.GetExtension(fxs[i].FilePath).ToLowerInvariant()}";
                    fxEntries[fxs[i]] = entry;
                    CopyIn(zip, fxs[i].FilePath, entry, ct);
                    progress?.Report(new Progress(++done, total, $"Đang chép hiệu ứng {i + 1}/{fxs.Count}"));
                }

                // The manifest is built after the copies, so map and fxEntries already hold every
                // entry name; it walks tracks rather than items, so duplicates keep their place in
                // the order.
                var manifest = new JsonObject
                {
                    ["app"] = App, ["format"] = Format, ["kind"] = "queue", ["name"] = name,
                    ["exported"] = DateTime.Now.ToString("o"), ["withFiles"] = true,
                    ["items"] = new JsonArray(tracks.Select(t => (JsonNode)ItemJson(t, map[t.FilePath])).ToArray()),
                    ["effects"] = new JsonArray(fx.Where(e => !e.Empty).Select(e => (JsonNode)new JsonObject
                    { ["key"] = e.Key, ["name"] = e.Name, ["dur"] = e.Dur, ["color"] = e.Color,
                      ["entry"] = fxEntries.GetValueOrDefault(e) }).ToArray()),
                };
                // The group block is optional, and NormGroup treats its absence as no group.
                if (group is not null)
                    manifest["group"] = new JsonObject { ["name"] = group.Name, ["color"] = group.Color };
                // Stored uncompressed, and the using releases the entry stream before the archive
                // itself is disposed.
                using var s = zip.CreateEntry(Manifest, CompressionLevel.NoCompression).Open();
                s.Write(Encoding.UTF8.GetBytes(manifest.ToJsonString(new JsonSerializerOptions { WriteIndented = true })));
            }
            // Runs only after both using blocks have closed, so the archive is complete on disk
            // before it replaces the destination.
            File.Move(tmp, destPath, overwrite: true);    // cùng thư mục → thay nguyên tử
        }
        finally
        {
            // After success, tmp has already been moved away; after cancellation or an error, this
            // removes the partial archive, and a failed delete is ignored so the original
            // exception still surfaces.
            try { if (File.Exists(tmp)) File.Delete(tmp); }
            catch (IOException) { }
        }
    }

    private static JsonObject ItemJson(Track t, string entry)
    {
        var o = new JsonObject
        {
            ["type"] = "file", ["name"] = t.Name, ["file"] = t.FileName, ["entry"] = entry,
            ["hash"] = t.QuickHash, ["dur"] = t.Dur, ["lufs"] = t.Lufs,
            ["inP"] = t.InPoint, ["outP"] = t.OutP, ["fadeIn"] = t.FadeIn, ["fadeOut"] = t.FadeOut,
            ["vol"] = t.Vol, ["warn"] = t.Warn, ["loud"] = t.Loud, ["note"] = t.Note,
        };
        // autoTrim is written only when it would take effect; NormItem and ApplyParams likewise
        // require InP above zero.
        if (t.AutoTrim && t.InPoint > 0) o["autoTrim"] = true;     // chỉ ghi khi bật
        return o;
    }

    private static void CopyIn(ZipArchive zip, string path, string entry, CancellationToken ct)
    {
        // Audio is stored as is. The source is opened with FileShare.ReadWrite so a file that
        // another process holds open can still be read.
        var e = zip.CreateEntry(entry, CompressionLevel.NoCompression);
        using var src = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1 << 20);
        using var dst = e.Open();
        var buf = new byte[1 << 20];
        int n;
        // Cancellation is checked after each 1 MiB read, so a large file can be abandoned partway
        // through.
        while ((n = src.Read(buf, 0, buf.Length)) > 0) { ct.ThrowIfCancellationRequested(); dst.Write(buf, 0, n); }
    }

    // ---------- Đọc JSON (file từ nguồn không tin được) ----------
    private static double Num(JsonNode? n, double d, double lo, double hi)
    {
        // Only a finite JSON number is accepted, clamped to [lo, hi]; a missing node, string, bool
        // or non-finite value yields d. For example, vol 25 with range -40..12 becomes 12.
        if (n is JsonValue v)
        {
            if (v.TryGetValue(out double x) && double.IsFinite(x)) return Math.Clamp(x, lo, hi);
            if (v.TryGetValue(out long l)) return Math.Clamp(l, lo, hi);
        }
        return d;
    }

    private static string Str(JsonNode? n, int max)
    {
        // Non-string or null values become empty, and longer text is cut to its first max
        // characters.
        string x = n is JsonValue v && v.TryGetValue(out string? s) ? s ?? "" : "";
        return x.Length <= max ? x : x[..max];
    }

    private static PlaylistItem? NormItem(JsonNode? x)
    {
        if (x is not JsonObject o) return null;
        var type = Str(o["type"], 16);
        if (type is "fadeall" or "playlist") return null;     // lệnh trong playlist thường — không nghe
        string file = Str(o["file"], 260), name = Str(o["name"], 200);
        // An item needs a file or a name; with only a name, the name also serves as the file name.
        if (file.Length == 0 && name.Length == 0) return null;
        if (file.Length == 0) file = name;
        file = Path.GetFileName(file.Replace('\\', '/'));     // chỉ giữ tên file, bỏ đường dẫn
        var it = new PlaylistItem
        {
            Name = name.Length > 0 ? name : Path.GetFileNameWithoutExtension(file), File = file,
            Entry = Str(o["entry"], 64), Hash = Str(o["hash"], 64),
            Dur = Num(o["dur"], 0, 0, 24 * 3600),
        };
        // An unknown duration (0) falls back to a 24-hour bound, so the points below are still
        // clamped.
        double d = it.Dur > 0 ? it.Dur : 24 * 3600;
        // InP always leaves at least one second before the end.
        it.InP = Num(o["inP"], 0, 0, Math.Max(0, d - 1));
        if (o["outP"] is not null)
        {
            // outP is forced between InP + 0.1 and d. Within 0.05 s of a known duration it becomes
            // null, meaning play to the end; for example, Dur 180 and outP 179.97 give 179.97 ≥
            // 179.95, so null.
            double p = Num(o["outP"], d, Math.Min(it.InP + 0.1, d), d);
            it.OutP = it.Dur > 0 && p >= it.Dur - 0.05 ? null : p;
        }
        it.FadeIn = Num(o["fadeIn"], 0, 0, 30);
        it.FadeOut = Num(o["fadeOut"], 0, 0, 30);
        it.Vol = Num(o["vol"], 0, -40, 12);
        // Defaults to 10, is clamped to 5..60, then truncated to int.
        it.Warn = (int)Num(o["warn"], 10, 5, 60);
        it.Note = Str(o["note"], 500);
        if (o["loud"] is JsonValue lv && lv.TryGetValue(out bool bl)) it.Loud = bl;
        // AutoTrim is kept only if InP is above zero, matching ItemJson.
        if (o["autoTrim"] is JsonValue at && at.TryGetValue(out bool ab)) it.AutoTrim = ab && it.InP > 0;
        // Set only when present, so an absent lufs keeps the item's own default.
        if (o["lufs"] is not null) it.Lufs = Num(o["lufs"], -16, -70, 6);
        return it;
    }

    private static List<PlaylistFx>? NormFx(JsonNode? a)
    {
        if (a is not JsonArray arr) return null;
        var fx = new List<PlaylistFx>();
        // Only the first nine entries are read; non-objects and nameless records are skipped, and
        // key keeps at most one character.
        foreach (var x in arr.Take(9))
        {
            if (x is not JsonObject o) continue;
            var name = Str(o["name"], 40);
            if (name.Length == 0) continue;
            // A colour name not in FxColors falls back to green.
            var col = Str(o["color"], 16);
            fx.Add(new PlaylistFx
            {
                Key = Str(o["key"], 1), Name = name, Dur = Num(o["dur"], 3, 0.1, 600),
                Color = FxColors.ContainsKey(col) ? col : "green",
                Entry = Str(o["entry"], 64),
            });
        }
        return fx.Count > 0 ? fx : null;    // mảng toàn rác → nhãn FX mặc định
    }

    /// <summary>Đọc nhãn + màu nhóm từ một gói .gsl. Tên rỗng hoặc không có key → bỏ qua.</summary>
    private static PlaylistGroup? NormGroup(JsonNode? n)
    {
        if (n is not JsonObject o) return null;
        // A name that is blank after trimming means no group.
        if (Str(o["name"], 60).Trim() is not { Length: > 0 } name) return null;
        var col = Str(o["color"], 16);
        // Only '#' followed by six hex digits is kept, lowercased (for example "#A0B1C2" becomes
        // "#a0b1c2"); anything else takes the first GroupColors entry.
        return new PlaylistGroup(name, col.Length is 7 && col[0] == '#' && col[1..].All(Uri.IsHexDigit) ? col.ToLowerInvariant() : GroupColors[0]);
    }

    // ---------- Gói .gsl ----------
    public static Playlist ReadPackage(string path)
    {
        string label = Path.GetFileName(path);
        try
        {
            using var zip = ZipFile.OpenRead(path);
            var me = zip.GetEntry(Manifest) ?? throw new PlaylistException($"File “{label}” không phải danh sách của {App}");
            const long CapBytes = 32_000_000;      // playlist của nguồn không tin được — đừng cho nó quyền đòi bao nhiêu trí nhớ cũng được
            // Length is the uncompressed size the archive records, so an oversized manifest is
            // refused before any of it is parsed.
            if (me.Length > CapBytes) throw new PlaylistException($"File “{label}” bị hỏng");
            JsonNode root;
            using (var ms = me.Open())
                root = JsonNode.Parse(ms)!;
            // A literal null JSON document parses to null and fails the JsonObject test here,
            // giving the same error as a foreign file.
            if (root is not JsonObject o || Str(o["app"], 32) != App || o["items"] is not JsonArray arr)
                throw new PlaylistException($"File “{label}” không phải danh sách của {App}");
            // A missing or unreadable format counts as 1; only a number above Format is refused,
            // so older packages still load.
            if (Num(o["format"], 1, 0, 1000) > Format)
                throw new PlaylistException($"File này tạo từ bản {App} mới hơn. Cập nhật phần mềm rồi nhập lại");
            var pl = new Playlist
            {
                Name = Str(o["name"], 120), SourcePath = path, IsPackage = true,
                Items = arr.Select(NormItem).OfType<PlaylistItem>().ToList(),
                Effects = NormFx(o["effects"]), Group = NormGroup(o["group"]),
            };
            if (pl.Name.Length == 0) pl.Name = Path.GetFileNameWithoutExtension(path);
            // The export time is set only when the stored text parses as a date.
            if (DateTime.TryParse(Str(o["exported"], 40), out var exp)) pl.Exported = exp;
            // Checked after filtering, so a list made entirely of unusable records is reported as
            // empty.
            if (pl.Items.Count == 0) throw new PlaylistException("Danh sách trong file này đang trống");
            foreach (var it in pl.Items)
                if (string.IsNullOrEmpty(it.Entry) || zip.GetEntry(it.Entry) is null) it.Entry = null;
            return pl;
        }
        catch (Exception ex) when (ex is InvalidDataException or JsonException)
        {
            // Broken zips and malformed JSON become one readable error; a PlaylistException thrown
            // above passes through unchanged.
            throw new PlaylistException($"File “{label}” bị hỏng hoặc không phải danh sách phát");
        }
    }

    /// <summary>Giải mã văn bản: UTF-8 có BOM, UTF-16 LE có BOM hoặc UTF-8; UTF-8 strict thất bại thì rơi về CP1258.</summary>
    public static string DecodeText(byte[] b)
    {
        // The UTF-8 BOM is skipped rather than decoded, so it never appears as a leading
        // character.
        if (b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF) return Encoding.UTF8.GetString(b, 3, b.Length - 3);
        if (b.Length >= 2 && b[0] == 0xFF && b[1] == 0xFE) return Encoding.Unicode.GetString(b, 2, b.Length - 2);
        try { return new UTF8Encoding(false, true).GetString(b); }                  // strict: byte lạ → ném ngay
        catch (DecoderFallbackException)
        {
            // Registration is required before code page 1258 can be requested from
            // Encoding.GetEncoding.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);          // .NET Core không có sẵn code page Windows
            return Encoding.GetEncoding(1258).GetString(b);
        }
    }

    /// <summary>m3u / m3u8. Dòng URL http(s) bị bỏ qua.</summary>
    public static Playlist ParseM3u(string text, string fileName, string? baseDir)
    {
        var pl = new Playlist { Name = Path.GetFileNameWithoutExtension(fileName), SourcePath = fileName };
        (double Dur, string Title)? ext = null;
        // Splitting on '\n' leaves a trailing '\r' on CRLF lines, and the Trim below removes it.
        foreach (string raw0 in text.Split('\n'))
        {
            string line = raw0.Trim();
            if (line.Length == 0) continue;
            if (line.StartsWith("#EXTINF:", StringComparison.OrdinalIgnoreCase))
            {
                // For example, "#EXTINF:123.5 x=1,Title" gives 123.5 and "Title"; c > 8 requires
                // text between the colon and the comma.
                int c = line.IndexOf(',');
                // Cleared first, so a malformed EXTINF never leaves an earlier title pending.
                ext = null;
                if (c > 8 && double.TryParse(line[8..c].Split(' ')[0], System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out double d))
                    ext = (Math.Max(0, d), line[(c + 1)..].Trim());
            }
            else if (line[0] != '#')
            {
                // URL lines are skipped, and they also discard a pending EXTINF so it cannot
                // attach to the next file.
                if (line.StartsWith("http:", StringComparison.OrdinalIgnoreCase) || line.StartsWith("https:", StringComparison.OrdinalIgnoreCase)) { ext = null; continue; }
                string p = line;
                if (p.Contains('%')) try { p = Uri.UnescapeDataString(p); } catch (UriFormatException) { }   // đường dẫn mã hóa kiểu URL; lỗi thì giữ nguyên
                // A file: URI is reduced to its local path before the name is taken.
                if (p.StartsWith("file:", StringComparison.OrdinalIgnoreCase) && Uri.TryCreate(p, UriKind.Absolute, out var u)) p = u.LocalPath;
                string file = Path.GetFileName(p.Replace('\\', '/'));     // chỉ giữ tên file, bỏ đường dẫn
                string? abs = null;
                try
                {
                    // An absolute path is used only if it exists; a relative one is resolved
                    // against baseDir. Otherwise ResolvedPath stays null and only the file name is
                    // carried.
                    if (Path.IsPathFullyQualified(p) && File.Exists(p)) abs = p;
                    else if (baseDir != null && Path.GetFullPath(Path.Combine(baseDir, p)) is { } rel && File.Exists(rel)) abs = rel;
                }
                catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { }
                pl.Items.Add(new PlaylistItem
                {
                    Name = ext?.Title is { Length: > 0 } t ? t : Path.GetFileNameWithoutExtension(file),
                    File = file, Dur = ext?.Dur ?? 0, ResolvedPath = abs, Plain = true,
                });
                // An EXTINF applies to the single entry that follows it.
                ext = null;
            }
        }
        if (pl.Items.Count == 0) throw new PlaylistException("File M3U này không có bài nào");
        return pl;
    }

    public static Playlist Read(string path)
    {
        if (IsPackage(path)) return ReadPackage(path);
        var fi = new FileInfo(path);
        // Non-package input over 5,000,000 bytes is refused before it is read into memory.
        if (fi.Length > 5_000_000) throw new PlaylistException($"File “{fi.Name}” quá lớn, không phải danh sách phát");
        return ParseM3u(DecodeText(File.ReadAllBytes(path)), fi.Name, fi.DirectoryName);
    }

    /// <summary>Chép bài trong gói ra đường dẫn đã định sẵn (tạo mới, không ghi đè). Map truyền đường dẫn đích.</summary>
    public static void Extract(string packagePath, IEnumerable<(string Entry, string Dest)> list, IProgress<Progress>? progress, CancellationToken ct)
    {
        using var zip = ZipFile.OpenRead(packagePath);
        var files = list.ToList();
        int i = 0;
        foreach (var (entry, dest) in files)
        {
            ct.ThrowIfCancellationRequested();
            // A missing entry throws, and FileMode.CreateNew throws if dest already exists. Files
            // copied before the failure stay in place.
            using (var src = (zip.GetEntry(entry) ?? throw new PlaylistException("File bị thiếu nhạc bên trong")).Open())
            using (var dst = new FileStream(dest, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 20))
                src.CopyTo(dst);
            // Progress counts finished files against the full list size.
            progress?.Report(new Progress(++i, files.Count, $"Đang chép bài {i}/{files.Count}"));
        }
    }

    /// <summary>Số liệu của bài có khớp với mục trong danh sách không?</summary>
    public static bool SameParams(Track t, PlaylistItem x) =>
        Math.Abs(t.InPoint - x.InP) < 0.05 && Math.Abs(t.Out - (x.OutP ?? t.Dur)) < 0.05 &&
        Math.Abs(t.FadeIn - x.FadeIn) < 0.05 && Math.Abs(t.FadeOut - x.FadeOut) < 0.05 &&
        Math.Abs(t.Vol - x.Vol) < 0.05 && t.Warn == x.Warn && t.Loud == x.Loud && t.Note == x.Note;

    /// <summary>Áp số liệu của mục danh sách vào bài và đánh dấu bài đã sửa.</summary>
    public static void ApplyParams(Track t, PlaylistItem x)
    {
        t.InPoint = x.InP; t.OutP = x.OutP; t.FadeIn = x.FadeIn; t.FadeOut = x.FadeOut;
        // AutoTrim is enabled only with a positive InP, and Edited is set even when no value
        // changed.
        t.Vol = x.Vol; t.Warn = x.Warn; t.Loud = x.Loud; t.Note = x.Note; t.AutoTrim = x.AutoTrim && x.InP > 0; t.Edited = true;
    }

    public sealed record ExportEntry(Track Track);
    /// <summary>
    /// Done counts finished files out of Total, and Text is the status line shown with them.
    /// </summary>
    public sealed record Progress(int Done, int Total, string Text);
}
