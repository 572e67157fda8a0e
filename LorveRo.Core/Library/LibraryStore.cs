/*
 * Persists tracks and a string key-value table in one SQLite file, with all writes going through a
 * single queue. Open creates the schema and the constructor starts a background thread that runs
 * queued actions one at a time under a lock on the connection. Insert, Flush, Delete and SetKv
 * queue actions, and only Insert waits for its action to finish. Touch marks tracks as changed,
 * and Flush turns them into Row snapshots for one batched update. Dispose flushes, drains the
 * queue and joins the thread before it closes the connection.
 */
using System.Collections.Concurrent;
using System.Globalization;
using Microsoft.Data.Sqlite;
using LorveRo.Model;

namespace LorveRo.Library;

/// <summary>
/// All writes run in queue order on one background thread. LoadAll and GetKv run on the caller's
/// thread and take turns with the writer on the same connection (lock on _db).
/// </summary>
public sealed class LibraryStore : IDisposable {
    /// <summary>
    /// Shared by the writer thread and the reading methods; each use holds lock(_db), so reads and
    /// writes never overlap on it.
    /// </summary>
    private readonly SqliteConnection _db;
    private readonly Thread _writer;
    /// <summary>
    /// Actions run in the order they were added; CompleteAdding in Dispose is what lets the writer
    /// loop end.
    /// </summary>
    private readonly BlockingCollection<Action> _writes = new();
    private readonly object _dirtyLock = new();
    /// <summary>
    /// Guarded by _dirtyLock; adding a track already present keeps one entry, so repeated Touch
    /// calls between flushes give one update.
    /// </summary>
    private readonly HashSet<Track> _dirty = new();

    private LibraryStore(SqliteConnection db) {
        _db = db;
        // A background thread does not keep the process alive, so Dispose must be called for
        // queued writes to be certain to run.
        _writer = new Thread(WriterLoop) { IsBackground = true, Name = "GhiKhoNhac", Priority = ThreadPriority.BelowNormal };
        _writer.Start();
    }

    public static LibraryStore Open(string path) {
        // With pooling off, disposing the connection closes the file instead of parking it in a
        // pool.
        var db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString());
        db.Open();
        using (var c = db.CreateCommand()) {
            // IF NOT EXISTS makes reopening an existing file leave its tables and data as they
            // are; the quick_hash index serves lookups by hash.
            c.CommandText = """
                PRAGMA journal_mode=WAL;
                PRAGMA synchronous=NORMAL;
                CREATE TABLE IF NOT EXISTS tracks(
                  id INTEGER PRIMARY KEY AUTOINCREMENT,
                  path TEXT NOT NULL, file_name TEXT NOT NULL, name TEXT NOT NULL,
                  tags TEXT NOT NULL DEFAULT '', fav INTEGER NOT NULL DEFAULT 0,
                  dur REAL NOT NULL DEFAULT 0, lufs REAL, true_peak REAL,
                  in_p REAL NOT NULL DEFAULT 0, out_p REAL,
                  fade_in REAL NOT NULL DEFAULT 0, fade_out REAL NOT NULL DEFAULT 0, vol REAL NOT NULL DEFAULT 0,
                  end_mode INTEGER NOT NULL DEFAULT 0, warn INTEGER NOT NULL DEFAULT 10, loud INTEGER NOT NULL DEFAULT 1,
                  note TEXT NOT NULL DEFAULT '', edited INTEGER NOT NULL DEFAULT 0, junk INTEGER NOT NULL DEFAULT 0,
                  auto_trim INTEGER NOT NULL DEFAULT 0, last_played INTEGER NOT NULL DEFAULT 0, imported INTEGER NOT NULL DEFAULT 0,
                  quick_hash TEXT NOT NULL DEFAULT '', watch_root TEXT, wave BLOB, analyzed INTEGER NOT NULL DEFAULT 0
                );
                CREATE INDEX IF NOT EXISTS idx_tracks_hash ON tracks(quick_hash);
                CREATE TABLE IF NOT EXISTS kv(key TEXT PRIMARY KEY, value TEXT NOT NULL);
                """;
            c.ExecuteNonQuery();
        }
        return new LibraryStore(db);
    }

    private void WriterLoop() {
        // Blocks while the queue is empty and ends only after CompleteAdding and the last queued
        // action.
        foreach (var op in _writes.GetConsumingEnumerable()) {
            // Only SqliteException is caught here, so one failed write does not stop later ones
            // from running.
            try { lock (_db) op(); } catch (SqliteException) { }
        }
    }

    public List<Track> LoadAll() {
        var list = new List<Track>();
        lock (_db)
        using (var c = _db.CreateCommand()) {
            // The ordinals read below follow this column order exactly.
            c.CommandText = "SELECT id,path,file_name,name,tags,fav,dur,lufs,true_peak,in_p,out_p,fade_in,fade_out,vol,end_mode,warn,loud,note,edited,junk,auto_trim,last_played,imported,quick_hash,watch_root,wave,analyzed FROM tracks";
            using var r = c.ExecuteReader();
            while (r.Read()) {
                // Tags are stored space-joined; RemoveEmptyEntries drops gaps, so "rock  live"
                // loads as ["rock","live"].
                var t = new Track {
                    Id = r.GetInt64(0), FilePath = r.GetString(1), FileName = r.GetString(2), Name = r.GetString(3),
                    Tags = r.GetString(4).Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList(), Fav = r.GetInt32(5) != 0,
                    Dur = r.GetDouble(6), Lufs = r.IsDBNull(7) ? null : r.GetDouble(7), TruePeakDb = r.IsDBNull(8) ? null : r.GetDouble(8),
                    InPoint = r.GetDouble(9), OutP = r.IsDBNull(10) ? null : r.GetDouble(10),
                    FadeIn = r.GetDouble(11), FadeOut = r.GetDouble(12), Vol = r.GetDouble(13),
                    Warn = r.GetInt32(15), Loud = r.GetInt32(16) != 0, Note = r.GetString(17),
                    Edited = r.GetInt32(18) != 0, Junk = r.GetInt32(19) != 0, AutoTrim = r.GetInt32(20) != 0,
                    LastPlayed = r.GetInt64(21), Imported = r.GetInt64(22), QuickHash = r.GetString(23),
                    WatchRoot = r.IsDBNull(24) ? null : r.GetString(24), Analyzed = r.GetInt32(26) != 0,
                };
                // A NULL wave leaves Track.Wave unset.
                if (!r.IsDBNull(25)) t.Wave = BytesToWave((byte[])r[25]);
                list.Add(t);
            }
        }
        return list;
    }

    /// <summary>
    /// Each byte maps to b/255, so 0 gives 0, 255 gives 1 and 128 gives about 0.502.
    /// </summary>
    private static float[] BytesToWave(byte[] b) {
        var w = new float[b.Length];
        for (int i = 0; i < b.Length; i++) w[i] = b[i] / 255f;
        return w;
    }
    private static byte[]? WaveToBytes(float[]? w) {
        if (w == null) return null;
        var b = new byte[w.Length];
        // Scales by 255 and rounds half up, then clamps: 0.5 gives 127.5+0.5 = 128, 1.2 clamps to
        // 255 and -0.3 gives (int)(-76) which clamps to 0.
        for (int i = 0; i < w.Length; i++) b[i] = (byte)Math.Clamp((int)(w[i] * 255 + 0.5f), 0, 255);
        return b;
    }
    /// <summary>
    /// SQLite parameters need DBNull.Value, not null, to store NULL.
    /// </summary>
    private static object Db(object? v) => v ?? DBNull.Value;

    /// <summary>
    /// Copies every value the writer needs, joining tags with single spaces and packing the wave
    /// into bytes.
    /// </summary>
    private static Row Snapshot(Track t) =>
        new(t.Id, t.FilePath, t.FileName, t.Name, string.Join(' ', t.Tags), t.Fav, t.Dur, t.Lufs, t.TruePeakDb,
            t.InPoint, t.OutP, t.FadeIn, t.FadeOut, t.Vol, 0, t.Warn, t.Loud, t.Note, t.Edited, t.Junk, t.AutoTrim,
            t.LastPlayed, t.Imported, t.QuickHash, t.WatchRoot, WaveToBytes(t.Wave), t.Analyzed);

    /// <summary>Inserts new tracks (waits for completion; assigns Ids to the given objects).</summary>
    public void Insert(IReadOnlyList<Track> tracks) {
        // An empty list queues nothing and returns at once.
        if (tracks.Count == 0) return;
        // Snapshot the values on the calling (UI) thread so the writer never reads mutable Track state.
        var rows = tracks.Select(Snapshot).ToList();
        // Set in the finally block below, so Wait returns whether the batch commits or fails.
        using var done = new ManualResetEventSlim();
        SqliteException? error = null;
        _writes.Add(() => {
            try {
                using var tx = _db.BeginTransaction();
                using var c = _db.CreateCommand();
                c.Transaction = tx;
                // ExecuteScalar returns the SELECT's value, the rowid just given to the INSERT.
                c.CommandText = """
                    INSERT INTO tracks(path,file_name,name,tags,fav,dur,lufs,true_peak,in_p,out_p,fade_in,fade_out,vol,end_mode,warn,loud,note,edited,junk,auto_trim,last_played,imported,quick_hash,watch_root,wave,analyzed)
                    VALUES($p,$f,$n,$t,$fav,$d,$l,$tp,$in,$out,$fi,$fo,$v,$e,$w,$lo,$no,$ed,$j,$a,$la,$im,$h,$r,$wa,$an);
                    SELECT last_insert_rowid();
                    """;
                for (int i = 0; i < rows.Count; i++) {
                    // Clearing and rebinding each row keeps parameters from the previous row from
                    // being added twice.
                    c.Parameters.Clear();
                    Bind(c, rows[i]);
                    // The Id is written from the writer thread while the caller is blocked in
                    // Wait.
                    tracks[i].Id = Convert.ToInt64(c.ExecuteScalar(), CultureInfo.InvariantCulture);
                }
                // If any row throws, the transaction is disposed uncommitted and rolled back, so
                // none of the batch is kept.
                tx.Commit();
            } catch (SqliteException ex) { error = ex; } finally { done.Set(); }
        });
        // Blocks until the writer runs this action, so Insert must not be called from inside a
        // queued action or it waits forever.
        done.Wait();
        // A failed insert reaches the caller, so tracks left at Id 0 are not taken as saved.
        if (error != null) throw error;
    }

    /// <summary>
    /// The same names serve INSERT and UPDATE; booleans are stored as 0 or 1, and nullable values
    /// go through Db.
    /// </summary>
    private static void Bind(SqliteCommand c, Row r) {
        c.Parameters.AddWithValue("$p", r.Path);
        c.Parameters.AddWithValue("$f", r.FileName);
        c.Parameters.AddWithValue("$n", r.Name);
        c.Parameters.AddWithValue("$t", r.Tags);
        c.Parameters.AddWithValue("$fav", r.Fav ? 1 : 0);
        c.Parameters.AddWithValue("$d", r.Dur);
        c.Parameters.AddWithValue("$l", Db(r.Lufs));
        c.Parameters.AddWithValue("$tp", Db(r.Tp));
        c.Parameters.AddWithValue("$in", r.InP);
        c.Parameters.AddWithValue("$out", Db(r.OutP));
        c.Parameters.AddWithValue("$fi", r.Fi);
        c.Parameters.AddWithValue("$fo", r.Fo);
        c.Parameters.AddWithValue("$v", r.Vol);
        c.Parameters.AddWithValue("$e", r.End);
        c.Parameters.AddWithValue("$w", r.Warn);
        c.Parameters.AddWithValue("$lo", r.Loud ? 1 : 0);
        c.Parameters.AddWithValue("$no", r.Note);
        c.Parameters.AddWithValue("$ed", r.Edited ? 1 : 0);
        c.Parameters.AddWithValue("$j", r.Junk ? 1 : 0);
        c.Parameters.AddWithValue("$a", r.AutoTrim ? 1 : 0);
        c.Parameters.AddWithValue("$la", r.Last);
        c.Parameters.AddWithValue("$im", r.Imported);
        c.Parameters.AddWithValue("$h", r.Hash);
        c.Parameters.AddWithValue("$r", Db(r.Root));
        // Typed as Blob so the byte array, or DBNull, is bound as binary.
        c.Parameters.Add("$wa", SqliteType.Blob).Value = Db(r.Wave);
        c.Parameters.AddWithValue("$an", r.Analyzed ? 1 : 0);
    }

    /// <summary>Queue an async save for a track whose properties changed (coalesced).</summary>
    public void Touch(Track t) {
        // Writes nothing; the change reaches the database only at the next Flush.
        lock (_dirtyLock) _dirty.Add(t);
    }

    public void Flush() {
        List<Row> rows;
        lock (_dirtyLock) {
            if (_dirty.Count == 0) return;
            // Tracks still at Id 0 have no row to update and are dropped from the set along with
            // the rest; snapshots are taken under the lock.
            rows = _dirty.Where(t => t.Id != 0).Select(Snapshot).ToList();
            _dirty.Clear();
        }
        // Reached when every dirty track had Id 0.
        if (rows.Count == 0) return;
        // All updates share one transaction and commit together.
        _writes.Add(() => {
            using var tx = _db.BeginTransaction();
            using var c = _db.CreateCommand();
            c.Transaction = tx;
            c.CommandText = """
                UPDATE tracks SET path=$p,file_name=$f,name=$n,tags=$t,fav=$fav,dur=$d,lufs=$l,true_peak=$tp,in_p=$in,out_p=$out,fade_in=$fi,fade_out=$fo,vol=$v,
                end_mode=$e,warn=$w,loud=$lo,note=$no,edited=$ed,junk=$j,auto_trim=$a,last_played=$la,imported=$im,quick_hash=$h,watch_root=$r,wave=$wa,analyzed=$an WHERE id=$id
                """;
            foreach (var r in rows) {
                c.Parameters.Clear();
                Bind(c, r);
                c.Parameters.AddWithValue("$id", r.Id);
                c.ExecuteNonQuery();
            }
            tx.Commit();
        });
    }

    public void Delete(IEnumerable<long> ids) {
        // Copies the ids now, so changes to the source after this call do not change what is
        // deleted.
        var list = ids.ToList();
        _writes.Add(() => {
            using var tx = _db.BeginTransaction();
            using var c = _db.CreateCommand();
            c.Transaction = tx;
            c.CommandText = "DELETE FROM tracks WHERE id=$id";
            // Created once and reused, with only the value changing per id.
            var p = c.Parameters.Add("$id", SqliteType.Integer);
            foreach (var id in list) { p.Value = id; c.ExecuteNonQuery(); }
            tx.Commit();
        });
    }

    /// <summary>
    /// Upsert: a new key is inserted and an existing key has its value replaced; the call returns
    /// before the write runs.
    /// </summary>
    public void SetKv(string key, string value) => _writes.Add(() => {
        using var c = _db.CreateCommand();
        c.CommandText = "INSERT INTO kv(key,value) VALUES($k,$v) ON CONFLICT(key) DO UPDATE SET value=excluded.value";
        c.Parameters.AddWithValue("$k", key);
        c.Parameters.AddWithValue("$v", value);
        c.ExecuteNonQuery();
    });

    public string? GetKv(string key) {
        // Waits for any running write; a missing key makes ExecuteScalar return null, which is
        // returned as is.
        lock (_db) {
            using var c = _db.CreateCommand();
            c.CommandText = "SELECT value FROM kv WHERE key=$k";
            c.Parameters.AddWithValue("$k", key);
            return c.ExecuteScalar() as string;
        }
    }

    public void Dispose() {
        // Runs before CompleteAdding so the last pending changes are queued while adding is still
        // allowed.
        Flush();
        _writes.CompleteAdding();
        // Waits for every queued write, so the connection is never closed under the writer.
        _writer.Join();
        // Safe point to close: the writer has ended, and no queued action remains to use the
        // connection.
        _db.Dispose();
    }

    // Immutable snapshot of a track for a cross-thread write (avoids reading mutable Track props off-thread).
    private sealed record Row(long Id, string Path, string FileName, string Name, string Tags, bool Fav, double Dur, double? Lufs, double? Tp,
        double InP, double? OutP, double Fi, double Fo, double Vol, int End, int Warn, bool Loud, string Note, bool Edited, bool Junk, bool AutoTrim,
        long Last, long Imported, string Hash, string? Root, byte[]? Wave, bool Analyzed);
}
