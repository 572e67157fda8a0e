/*
 * Tracks where new audio arrives: a receive folder kept as the "zalo" source, removable drives
 * kept as "usb:" sources, and folders named in Settings. A 2-second timer polls drives and builds
 * a source for each newly ready drive holding audio. File watchers put audio paths into a settling
 * table, and a 1-second timer releases a path once its nonzero size stays the same across
 * consecutive checks. Settled files under a watch folder raise WatchedFileReady, while settled
 * files in the receive folder join its source and raise SourcesChanged. Timers and watcher events
 * run on pool threads, so shared collections are guarded by _lock.
 */
using LorveRo.Model;

namespace LorveRo.Library;

/// <summary>
/// Size is filled for receive-folder files; drive files keep 0.
/// </summary>
public sealed class SourceFile
{
    public required string Path;
    public long Size;
    public string FileName => System.IO.Path.GetFileName(Path);
}

public sealed class Source
{
    /// <summary>
    /// Key is the lookup key in _sources and the key ClearSource expects.
    /// </summary>
    public required string Key;        // "zalo", "usb:E:\"
    public required string Title;
    public required string Where;      // folder path shown in header
    public bool CopyByDefault = true;
    public List<SourceFile> Files = [];
}

/// Watches sources for new finished audio. Sources are re-derived from disk and Settings,
/// so they never go stale when a drive is added or a watch folder removed.
public sealed class SourceWatcher : IDisposable
{
    private readonly Settings _settings;
    private readonly System.Threading.Timer _driveTimer;
    private readonly System.Threading.Timer _settleTimer;
    private FileSystemWatcher? _zalo;
    private readonly List<FileSystemWatcher> _watchers = [];
    private readonly object _lock = new();
    // files still being written: path -> (lastSize, stableTicks)
    private readonly Dictionary<string, (long Size, int Stable)> _settling = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Source> _sources = new();
    /// <summary>
    /// Paths handed to ClearSource; a later settle of the same path is not re-listed in the
    /// receive-folder source.
    /// </summary>
    private readonly HashSet<string> _dismissed = new(StringComparer.OrdinalIgnoreCase);
    private readonly DateTime _startedAt = DateTime.Now;
    private HashSet<string> _knownDrives = [];

    public event Action? SourcesChanged;
    /// A file finished landing on a WATCHED folder while the app was already running.
    /// (folder,file). Deliberately NOT for Zalo.
    public event Action<string, string>? WatchedFileReady;

    public SourceWatcher(Settings settings)
    {
        _settings = settings;
        // Both timers fire from construction, so drives are scanned even before Start; drives
        // after 0.5 s then every 2 s, settling every 1 s.
        _driveTimer = new(_ => ScanDrives(), null, 500, 2000);
        _settleTimer = new(_ => CheckSettling(), null, 1000, 1000);
    }

    public string ZaloDir => _settings.ZaloDir
        ?? System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Zalo Received Files");

    public IReadOnlyList<Source> Snapshot()
    {
        // Only sources with files are returned; the list is new, but the Source objects and their
        // Files lists are the live shared ones.
        lock (_lock) return _sources.Values.Where(s => s.Files.Count > 0).ToList();
    }

    public int ZaloCount
    {
        get { lock (_lock) return _sources.TryGetValue("zalo", out var s) ? s.Files.Count : 0; }
    }

    public void Start()
    {
        StartZalo();
        foreach (string f in _settings.WatchFolders) WatchFolder(f);
    }

    /// <summary>
    /// Safe to call again after the folder setting changes: it drops the old watcher and file list,
    /// then rebuilds only if the directory exists.
    /// </summary>
    public void StartZalo()
    {
        _zalo?.Dispose();
        _zalo = null;
        lock (_lock) _sources.Remove("zalo");
        string dir = ZaloDir;
        if (!Directory.Exists(dir)) return;
        lock (_lock) _sources["zalo"] = new() { Key = "zalo", Title = "Zalo", Where = dir };

        var w = new FileSystemWatcher(dir)
        {
            IncludeSubdirectories = true,
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
        };
        w.Created += (_, e) => StartSettling(e.FullPath);
        w.Renamed += (_, e) => StartSettling(e.FullPath);
        // Each event resets the path to (-1, 0), so a file still being written keeps postponing
        // its readiness; watch folders do not listen for Changed.
        w.Changed += (_, e) => StartSettling(e.FullPath);
        w.EnableRaisingEvents = true;
        _zalo = w;
    }

    private void StartSettling(string path)
    {
        if (!Catalog.IsAudio(path)) return;
        lock (_lock) _settling[path] = (-1, 0);
    }

    private void CheckSettling()
    {
        var ready = new List<string>();
        lock (_lock)
        {
            // Iterates a copy because entries are updated or removed inside the loop.
            foreach (var (path, (lastSize, stable)) in _settling.ToList())
            {
                long size;
                // A file that vanished or cannot be read is dropped from settling.
                try { size = new FileInfo(path).Length; }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                { _settling.Remove(path); continue; }

                // Example: event sets (-1,0); tick 1 sees 500 bytes, giving (500,0); tick 2 sees
                // 500 again, giving (500,1); tick 3 sees 500 with stable 1 and releases it.
                // Zero-byte files never release and stay in the table.
                if (size > 0 && size == lastSize)
                {
                    if (stable >= 1)
                    {
                        _settling.Remove(path);
                        ready.Add(path);
                    }
                    else _settling[path] = (size, stable + 1);
                }
                else _settling[path] = (size, 0);
            }
        }
        if (ready.Count == 0) return;
        bool changed = false;
        foreach (string path in ready)
        {
            string? watchFolder = null;
            lock (_lock)
            {
                // A matching watch folder takes priority, so such a file is reported only through
                // WatchedFileReady and never listed under the receive folder.
                watchFolder = _settings.WatchFolders.FirstOrDefault(f => AppPaths.IsInside(path, f));
                // Duplicates are skipped case-insensitively, since repeated Changed events can
                // settle the same file more than once.
                if (watchFolder is null && _sources.TryGetValue("zalo", out var zalo)
                    && AppPaths.IsInside(path, zalo.Where)
                    && !_dismissed.Contains(path)
                    && !zalo.Files.Any(f => f.Path.Equals(path, StringComparison.OrdinalIgnoreCase)))
                {
                    // A file that went away since it settled is not listed.
                    try { zalo.Files.Add(new SourceFile { Path = path, Size = new FileInfo(path).Length }); changed = true; }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
                }
            }
            // Raised outside the lock so handlers can call back into this class.
            if (watchFolder is not null) WatchedFileReady?.Invoke(watchFolder, path);
        }
        if (changed) SourcesChanged?.Invoke();
    }

    private void ScanDrives()
    {
        DriveInfo[] drives;
        try { drives = DriveInfo.GetDrives(); }
        catch (IOException) { return; }

        // Only ready removable drives count; Name is the root such as "E:\".
        var now = new HashSet<string>(drives.Where(d => d.DriveType == DriveType.Removable && d.IsReady).Select(d => d.Name));
        if (now.SetEquals(_knownDrives)) return;

        var added = now.Except(_knownDrives).ToList();
        var removed = _knownDrives.Except(now).ToList();
        _knownDrives = now;

        // A removed drive's source is dropped outright.
        lock (_lock) foreach (string r in removed) _sources.Remove("usb:" + r);
        foreach (string root in added)
        {
            // A drive with no audio gets no source but stays in _knownDrives, so it is not
            // rescanned until it is removed and inserted again.
            var (files, _) = MusicLibrary.Expand([root]);
            if (files.Count == 0) continue;
            string label = "";
            try { label = new DriveInfo(root).VolumeLabel; } catch (IOException) { }
            // Example: an empty label gives "USB  (E:)", and the Replace collapses it to "USB
            // (E:)".
            string title = $"USB {label} ({root.TrimEnd('\\')})".Replace("  ", " ");
            var s = new Source
            {
                Key = "usb:" + root,
                Title = title,
                Where = root,
                Files = files.Select(p => new SourceFile { Path = p }).ToList(),
            };
            lock (_lock) _sources[s.Key] = s;
        }
        // Raised on any change to the drive set, even when no source changed.
        SourcesChanged?.Invoke();
    }

    /// Clear paths from a source after they've been acted on (undocked elsewhere or copied).
    public void ClearSource(string key, IEnumerable<string> paths)
    {
        lock (_lock)
        {
            if (_sources.TryGetValue(key, out var s))
            {
                // Paths are deduplicated and all are dismissed, but only when the key exists; the
                // event is raised either way.
                var set = new HashSet<string>(paths, StringComparer.OrdinalIgnoreCase);
                foreach (string p in set) _dismissed.Add(p);
                s.Files.RemoveAll(f => set.Contains(f.Path));
            }
        }
        SourcesChanged?.Invoke();
    }

    /// Keep a watcher on a watch folder so new files there also need undocking.
    public void WatchFolder(string path)
    {
        // A missing folder is skipped without retry.
        if (!Directory.Exists(path)) return;
        var w = new FileSystemWatcher(path)
        {
            IncludeSubdirectories = true,
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
        };
        w.Created += (_, e) => StartSettling(e.FullPath);
        w.Renamed += (_, e) => StartSettling(e.FullPath);
        w.EnableRaisingEvents = true;
        lock (_lock) _watchers.Add(w);
    }

    /// Stop watching a folder that has been removed from Settings.
    public void UnwatchFolder(string path)
    {
        lock (_lock)
        {
            // Matches the exact path string, ignoring case, so it must be given in the same form
            // as to WatchFolder.
            foreach (var w in _watchers.Where(w => w.Path.Equals(path, StringComparison.OrdinalIgnoreCase)).ToList())
            {
                w.Dispose();
                _watchers.Remove(w);
            }
        }
    }

    public void Dispose()
    {
        // Timers go first so no new ticks start while the watchers are being disposed.
        _driveTimer.Dispose();
        _settleTimer.Dispose();
        _zalo?.Dispose();
        lock (_lock) { foreach (var w in _watchers) w.Dispose(); _watchers.Clear(); }
    }
}
