using LorveRo.Audio;
using LorveRo.Model;

namespace LorveRo.Playback;

// The middle of the engine: decides what plays, keeps the queue, the history, the undo, the panic.
// One method per thing a button can do.
//
// It does NOT know about panels, the skin, the database or the audio output settings. The form
// reads this object; this object never reads the form.
public sealed class PlayerController
{
    private readonly AudioEngine _engine;
    private readonly Func<double> _now;
    private (int FromVoice, int ToVoice, double At, double Cross)? _armed;
    private readonly Dictionary<Track, (int Voice, (string, double, double, double, double) Signature)> _prepared = new();
    private readonly List<int> _draining = [];

    public event Action<string, ToastKind>? Toast;
    public event Action? Changed;
    public event Action? GoDenied;
    public event Action? GoPressed;

    public readonly List<Player> Players = [];          // oldest first, the newest last
    public readonly List<Track> Queue = [];             // the playing loop, front first
    public readonly List<Track> History = [];           // played or loaded, newest last
    public readonly FxSlot[] Fx = [.. Enumerable.Range(0, 9).Select(i => new FxSlot { Index = i })];

    public Track? Pick { get; private set; }            // "take this one next", highlighted once
    public CutInfo? LastCut { get; set; }             // undoable: one field, not a stack
    public bool AutoLoud { get; private set; } = true;  // loudness from each file's LUFS tag
    public bool AutoQueue { get; set; } = true;
    public bool LoopQueue { get; set; } = true;
    public bool RemovePlayed { get; private set; }      // false = "next track" walks the queue with a marker (QueueAt)
    public Track? QueueAt { get; private set; }        // marker: where the queue is up to, when not removing
    public double Xfade { get; set; }                    // seconds, 0 = hard cut
    public double FxFade { get; set; }                   // seconds other effects fade over when one starts, 0 = cut
    public double FadeLen { get; set; } = 3;            // seconds, the fade-out key
    public double GoLockLen { get; private set; } = 1000; // length in ms of the last Go lock
    public bool DuckOn { get; private set; }
    public bool JackLost { get; set; }

    public PlayerController(AudioEngine engine, Func<double>? now = null)
    {
        _engine = engine;
        _now = now ?? (() => Environment.TickCount64);
    }

    public int QueueAtIndex => QueueAt != null ? Queue.IndexOf(QueueAt) : -1;

    // Next track from the queue after the marker, skipping tracks marked Missing; wraps around
    // only when the queue loops.
    public Track? NextQ()
    {
        // With no marker, at is −1, so the first step looks at index 0. For example, with n = 4
        // and at = 2, a looping queue checks 3, then 0, 1 and finally the marker's own item.
        int n = Queue.Count, at = QueueAtIndex;
        for (int s = 1; s <= n; s++)
        {
            int j = at + s;
            if (j >= n) { if (!LoopQueue) return null; j -= n; }
            if (!Queue[j].Missing) return Queue[j];
        }
        return null;
    }
    public bool NextWraps
    {
        // A next index at or before the marker means the walk passed the end. That includes the
        // marker's own track when it is the only playable one.
        get { var nx = NextQ(); return nx != null && QueueAtIndex >= 0 && Queue.IndexOf(nx) <= QueueAtIndex; }
    }
    // No armable queue left: looping off and the marker already past the end. The send button must
    // say so instead of looking finished.
    public bool QueueDone => Queue.Count > 0 && NextQ() == null && Queue.Any(t => !t.Missing);
    public Track? NextUp => Pick ?? NextQ();
    public bool Silent => !Players.Any(p => !p.Fading);

    public Player? ActiveP() => Players.LastOrDefault(p => !p.Fading);
    /// <summary>
    /// When every player is fading, this falls back to the newest fading one. It is null only when
    /// there are no players.
    /// </summary>
    public Player? Current() => Players.Where(p => !p.Fading).DefaultIfEmpty().Last() ?? Players.LastOrDefault();
    public IEnumerable<Player> UserFades() => Players.Where(p => p.Fade == FadeReason.User);

    // Whether the track is under the needle; for IsSounding fading out counts too.
    public bool IsPlaying(Track t) => Players.Any(p => ReferenceEquals(p.Item, t) && !p.Fading);
    public bool IsSounding(Track t) => Players.Any(p => ReferenceEquals(p.Item, t));

    private void Say(string msg, ToastKind k = ToastKind.Normal) => Toast?.Invoke(msg, k);
    private void Notify() => Changed?.Invoke();

    // Autoloud ------------------------------------------------------------

    // dB makeup so the track sounds at -16 LUFS. Capped at +6 and at "peak stays under -1 dBTP":
    // boosting a song that is already loud would just clip the output. Tracks without the tags,
    // or with loudness off, get nothing.
    public double LoudGain(Track t)
    {
        if (!AutoLoud || !t.Loud || t.Lufs is not { } lufs) return 0;
        // For example, −22 LUFS gives +6. A true peak of −4 dBTP then caps it at +3. The peak cap
        // applies only to boosts, and cuts stop at −20.
        double g = Math.Clamp(-16 - lufs, -20, 6);
        if (g > 0 && t.TruePeakDb is { } tp) g = Math.Min(g, Math.Max(0, -1 - tp));
        return g;
    }
    private double TotalGain(Track t) => t.Vol + LoudGain(t);   // the per-track knob plus the loudness makeup

    private VoiceParams ParamsFor(Track t, double start) => new()
    {
        InS = t.InPoint, OutS = t.OutP ?? 0, FadeInS = t.FadeIn, FadeOutS = t.FadeOut, GainDb = TotalGain(t), StartS = start,
    };

    // Start a track on its own voice, under the needle. `existingVoice` reuses one that was
    // already prepared for this take.
    private Player NewPlayer(Track t, double pos, double fadeIn, int? existingVoice = null, bool? loop = null)
    {
        int voice = existingVoice ?? _engine.CreateVoice(t.FilePath, ParamsFor(t, pos));
        var p = new Player
        {
            Item = t, Voice = voice, Pos = pos, InPoint = t.InPoint, OutP = t.Out, FadeIn = t.FadeIn, FadeOut = t.FadeOut,
            Name = t.Name, Warn = t.Warn, Gain = fadeIn > 0 ? 0 : 1, Loop = loop, StartedAt = _now(),
        };
        // Loop and gain are set before Play, so the voice starts with them already applied.
        _engine.SetLoop(voice, loop ?? false);
        _engine.SetGainDb(voice, TotalGain(t));   // track knob + loudness makeup
        _engine.Play(voice, fadeIn);
        Players.Add(p);
        return p;
    }

    // End means irreversible stop.
    // Fade out means reversible: the undo takes it back.

    private void StartFade(Player p, double sec, FadeReason reason)
    {
        p.Fade = reason; p.Paused = false; p.FadeRemain = sec;
        // A zero-length fade still gets 0.1 s. Crossfades use a linear curve and user fades a dB
        // curve. Every fade becomes the undo target.
        _engine.FadeOut(p.Voice, Math.Max(0.1, sec), reason == FadeReason.Replace ? FadeCurve.Linear : FadeCurve.Db);
        LastCut = new CutInfo(p.Item, p.Pos, p.Loop);
    }

    private void EndPlayer(Player p, EndWhy why)
    {
        if (!Players.Remove(p)) return;
        // A player that is already fading recorded its cut when the fade began; ending it now must
        // not move that cut.
        if (why is EndWhy.Stop or EndWhy.Panic || (why == EndWhy.Replace && !p.Fading))
            LastCut = new CutInfo(p.Item, p.Pos, p.Loop);   // so the undo lands exactly on this second
        // Stop, Panic and Replace cut a sounding voice and go through the drain list. Error,
        // Faded and End voices have already ended, so they are released at once.
        if (why is EndWhy.Stop or EndWhy.Panic or EndWhy.Replace)
            StopThenRelease(p.Voice);
        else
            _engine.Release(p.Voice);
        // A follow armed from this voice would fire from a voice that no longer exists.
        if (_armed?.FromVoice == p.Voice) _armed = null;
        Notify();
    }

    // End a track's output now, but keep its voice until the engine has let it go;
    // Tick releases it then.
    private void StopThenRelease(int voice)
    {
        _engine.Stop(voice);
        _draining.Add(voice);
    }

    // At the send, whatever used to be playing goes out. Returns whether anything was hit.
    private bool CrossOut()
    {
        // Copied first because EndPlayer removes from Players during the loop.
        var outgoing = Players.Where(p => !p.Fading).ToList();
        foreach (var p in outgoing)
        {
            if (Xfade == 0) EndPlayer(p, EndWhy.Replace);
            else StartFade(p, Xfade, FadeReason.Replace);
        }
        return outgoing.Count > 0;   // the incoming does not wait if the output was already stopped
    }

    // Playing it ------------------------------------------------------------

    // noHist: play only, leave the history alone (Prev plays from there).
    public void PlayItem(Track it, bool noHist = false)
    {
        if (JackLost) { Say("Chưa có Output: cắm lại dây jack trước đã", ToastKind.Warn); return; }
        if (it.Missing || !File.Exists(it.FilePath)) { it.Missing = true; Say($"“{it.Name}” thiếu file nên chưa phát được", ToastKind.Warn); Notify(); return; }
        AdvanceQueue(it);
        bool hadPlaying = CrossOut();   // after AdvanceQueue: with remove-played on, AdvanceQueue() moves the queue
        int? ready = null;    // a voice already made for exactly this take
        // A prepared voice is reused only if the track is unedited. A stale one stays in the map
        // until EnsurePrepared releases it on the next tick.
        if (_prepared.TryGetValue(it, out var sp) && sp.Signature == it.Signature)
        {
            ready = sp.Voice; _prepared.Remove(it);
        }
        // The track starts under the needle during the overlap; nothing pops.
        NewPlayer(it, it.InPoint, hadPlaying && Xfade > 0 ? Xfade : 0, ready);
        it.LastPlayed = DateTimeOffset.Now.ToUnixTimeMilliseconds();
        if (!noHist) PushHistory(it);
        if (ReferenceEquals(Pick, it)) Pick = null;
        if (DuckOn) { ToggleDuck(); Say("Đã tắt MC NÓI: bài mới phát ở mức thường", ToastKind.Ok); }
        Notify();
    }

    // Moves the queue on for a track that starts: the marker goes onto it, or with remove-played
    // on it leaves the queue (and goes to the back when the queue loops).
    private void AdvanceQueue(Track it)
    {
        int i = Queue.IndexOf(it);
        if (i < 0) return;
        if (!RemovePlayed) { QueueAt = it; return; }
        Queue.RemoveAt(i);
        // With looping off, the played track leaves the queue for good.
        if (LoopQueue) Queue.Add(it);   // remove from the front, loop at the back: the queue keeps its length
    }

    // If the track the marker sits on disappears, walk the marker back to the nearest kept item
    // instead of clearing it: clearing would make the marker jump to the
    // FRONT on the next send, which is exactly what the marker exists to avoid.
    private void KeepQueueAt(Func<Track, bool> gone)
    {
        if (QueueAt is null || !gone(QueueAt)) return;
        int at = Queue.IndexOf(QueueAt);
        Track? back = null;
        // If nothing is kept before it, the marker becomes null and the next send takes the front.
        for (int i = at - 1; i >= 0; i--) if (!gone(Queue[i])) { back = Queue[i]; break; }
        QueueAt = back;
    }
    // Turning remove-played on takes what the marker already walked off the front of the queue;
    // when the queue loops it goes to the back.
    public void SetRemovePlayed(bool on)
    {
        if (on == RemovePlayed) return;
        RemovePlayed = on;
        int at = QueueAtIndex;
        QueueAt = null;
        if (on && at >= 0)
        {
            // For example, queue A B C D with the marker on B becomes C D A B when looping, or C D
            // when not.
            var walked = Queue.Take(at + 1).ToList();
            Queue.RemoveRange(0, at + 1);
            if (LoopQueue) Queue.AddRange(walked);
        }
        Notify();
    }
    public void SetQueueAt(Track? t) { QueueAt = RemovePlayed ? null : (t is not null && Queue.Contains(t) ? t : null); Notify(); }

    private void PushHistory(Track it)
    {
        History.Add(it);
        // History keeps the newest 100 entries and drops the oldest.
        if (History.Count > 100) History.RemoveAt(0);
    }

    // Audio commands ----------------------------------------------------
    //
    // Go only: ignored until this instant.
    public double GoLock { get; private set; }
    public double NowMs => _now();
    public void Go(bool auto = false)
    {
        double now = _now();
        // Automatic sends bypass the lock, and only manual presses set it.
        if (!auto && now < GoLock) { GoDenied?.Invoke(); return; }
        if (JackLost) { Say("Chưa có Output: cắm lại dây jack trước đã", ToastKind.Warn); return; }
        var next = NextUp;
        if (next is null) { Say(QueueDone ? "Đã phát hết hàng chờ. Bấm một bài trong kho rồi bấm Space, hoặc bấm ▶ ở dòng bài trong hàng chờ" : "Chưa chọn bài. Bấm một bài trong kho rồi bấm Space", ToastKind.Warn); return; }
        PlayItem(next);
        if (!auto) { GoLock = now + 1000; GoLockLen = 1000; GoPressed?.Invoke(); }
        Notify();
    }
    // Hold Go off for the given milliseconds.
    public void LockGo(double ms) { GoLock = _now() + ms; GoLockLen = ms; }
    public void FadeOutCurrent()
    {
        var a = ActiveP();
        if (a != null) StartFade(a, FadeLen, FadeReason.User);
        Notify();
    }

    // Tap again: the second tap is the fast stop.
    public void EscAction()
    {
        var quick = UserFades().ToList();
        if (quick.Count > 0)
        {
            // The second tap only shortens the running fades to 0.5 s, so HỦY can still bring them
            // back. It does not also fade the active track.
            foreach (var p in quick) { _engine.FadeOut(p.Voice, 0.5, FadeCurve.Db); p.FadeRemain = 0.5; }
            Say("Tắt nhanh trong nửa giây. Muốn giữ lại nhạc: bấm HỦY trên đồng hồ", ToastKind.Warn);
            return;
        }
        FadeOutCurrent();
    }

    // From the undo: put the music back up.
    public void CancelUserFade()
    {
        var fades = UserFades().ToList();
        if (LastCut is not null && fades.Any(p => ReferenceEquals(p.Item, LastCut.Item)))
            LastCut = null;   // cancelling the fade also cancels the undo of the cut
        foreach (var p in fades)
        {
            p.Fade = FadeReason.None;
            _engine.CancelFade(p.Voice, 0.5);
        }
        Notify();
        Say("Đã hủy tắt dần, nhạc lên lại", ToastKind.Ok);
    }
    public void StopNow()
    {
        if (Players.Count == 0) return;
        var active = ActiveP();
        // Every EndPlayer with Stop overwrites LastCut. The active player ends last so its cut
        // wins; with no active player, stopping leftover fades must not replace the undo.
        var keepCut = LastCut;          // kept when only fading tracks get stopped
        foreach (var p in Players.Where(p => !ReferenceEquals(p, active)).ToList()) EndPlayer(p, EndWhy.Stop); // any overlap goes out at once
        if (active != null) EndPlayer(active, EndWhy.Stop);
        else if (keepCut is not null) LastCut = keepCut;
    }

    // Stop the track where it plays. Refused (false) while it started less than a second ago;
    // true when it is not playing or has been stopped.
    public bool StopTrack(Track t)
    {
        var same = Players.Where(p => ReferenceEquals(p.Item, t) && !p.Fading).ToList();
        if (same.Count == 0) return true;
        // A stop within a second of a start is refused. The caller gets false and nothing changes.
        if (same.Any(p => NowMs - p.StartedAt < 1000)) return false;
        foreach (var p in same) EndPlayer(p, EndWhy.Stop);
        Say($"Đã dừng “{t.Name}”. Bấm ⌫ để phát lại từ chỗ vừa dừng", ToastKind.Normal);
        return true;
    }
    public void TogglePause()
    {
        if (JackLost) { Say("Chưa có Output: cắm lại dây jack trước đã", ToastKind.Warn); return; }
        var paused = Players.Where(p => p.Paused).ToList();
        if (paused.Count > 0)
            foreach (var pa in paused) { pa.Paused = false; double f = pa.JackPaused ? 2 : 0; pa.JackPaused = false; _engine.Resume(pa.Voice, f); }
        else
        {
            var c = Current();
            // A fading player is never paused.
            if (c != null && !c.Fading) { c.Paused = true; _engine.Pause(c.Voice); }
        }
        Notify();
    }
    public void ToggleDuck()
    {
        DuckOn = !DuckOn;
        _engine.SetDuck(DuckOn);
        Notify();
    }
    public void ToggleLoop()
    {
        var a = ActiveP();
        if (a == null) { Say("Chỉ bật lặp được khi đang phát một bài", ToastKind.Warn); return; }
        a.Loop = !a.LoopOn;
        _engine.SetLoop(a.Voice, a.Loop.Value);
        Say(a.Loop.Value ? "LẶP: hết đoạn quay lại từ đầu, không tự dừng. Bấm L lần nữa để tắt" : "Đã tắt lặp: hết bài sẽ dừng", ToastKind.Ok);
        Notify();
    }

    // Panic -----------------------------------------------------------

    public event Action? PanicPressed;
    public void Panic()
    {
        PanicPressed?.Invoke();
        // Everything goes at once; the last thing that was on keeps a way back:
        // the undo button brings it back exactly where it stopped.
        var a = ActiveP();
        // Captured before the loop because each EndPlayer with Panic overwrites LastCut, and the
        // last one ended may not be the active one.
        var keep = a != null ? new CutInfo(a.Item, a.Pos, a.Loop) : null;
        foreach (var p in Players.ToList()) EndPlayer(p, EndWhy.Panic);
        if (keep is not null) LastCut = keep;
        StopAllFx(true);
        if (DuckOn) ToggleDuck();
        Say("ĐÃ DỪNG TẤT CẢ. Bấm ⌫ để phát lại bài vừa tắt", ToastKind.Warn);
        Notify();
    }

    // Undo the last cut: play that track again from the exact second it stopped at, fading in over 1 second.
    public void ResumeCut()
    {
        var cut = LastCut;
        if (cut is null) { Say("Chưa có bài nào vừa bị tắt", ToastKind.Warn); return; }
        if (JackLost) { Say("Chưa có Output: cắm lại dây jack trước đã", ToastKind.Warn); return; }   // the send says it; the undo must not go in silent
        if (cut.Item.Missing || !File.Exists(cut.Item.FilePath)) { Say($"“{cut.Item.Name}” thiếu file nên chưa phát được", ToastKind.Warn); return; }
        // Removed directly rather than through EndPlayer, so no new cut is recorded for these
        // players.
        foreach (var p in Players.Where(v => ReferenceEquals(v.Item, cut.Item)).ToList())
        { StopThenRelease(p.Voice); Players.Remove(p); }   // the same track stops instead of playing twice on top of itself
        LastCut = null;
        // StartFade records a cut for each track it fades, so after a resume the undo points at
        // what the resume pushed out.
        foreach (var p in Players.Where(p => !p.Fading).ToList()) StartFade(p, 1, FadeReason.Replace);
        NewPlayer(cut.Item, cut.Pos, 1, loop: cut.Loop);
        if (!ReferenceEquals(History.LastOrDefault(), cut.Item)) PushHistory(cut.Item);
        Say($"Phát lại “{cut.Item.Name}” từ {Text.FormatTime(cut.Pos - cut.Item.InPoint, false)}, lên dần 1 giây", ToastKind.Ok);
        Notify();
    }

    // Pick and forgetting ---------------------------------------

    public void SetPick(Track t) { Pick = ReferenceEquals(Pick, t) ? null : t; Notify(); }
    public void ForgetCut(Track t) { if (ReferenceEquals(LastCut?.Item, t)) { LastCut = null; Notify(); } }
    public void ClearPickIf(Track t) { if (ReferenceEquals(Pick, t)) { Pick = null; Notify(); } }
    public void Forget(IEnumerable<Track> tracks)
    {
        var gone = tracks.ToHashSet();
        KeepQueueAt(gone.Contains);
        Queue.RemoveAll(gone.Contains);
        History.RemoveAll(gone.Contains);
        if (Pick != null && gone.Contains(Pick)) Pick = null;
        if (LastCut != null && gone.Contains(LastCut.Item)) LastCut = null;
        // Prepared voices of forgotten tracks are released. A follow aimed at one is dropped so
        // the engine does not switch into it.
        foreach (var t in gone)
            if (_prepared.Remove(t, out var sp))
            {
                if (_armed?.ToVoice == sp.Voice) { _engine.Unfollow(_armed.Value.FromVoice); _armed = null; }
                _engine.Release(sp.Voice);
            }
        Notify();
    }

    // Edit the queue in place
    public void Enqueue(Track t)
    {
        // No duplicates are added. The message reports the existing position.
        if (!Queue.Contains(t)) Queue.Add(t);
        Say($"Đã xếp “{t.Name}” vào hàng chờ, thứ {Queue.IndexOf(t) + 1}", ToastKind.Ok);
        Notify();
    }

    public void MoveToFront(Track t)
    {
        // The marker walks back off t first, so the insert lands right after the updated marker.
        KeepQueueAt(q => ReferenceEquals(q, t));
        Queue.Remove(t);
        Queue.Insert(QueueAtIndex + 1, t);   // right after the marker, or at the front when there is none
        Pick = null;
        Say($"Đã đưa “{t.Name}” lên {(QueueAtIndex >= 0 ? "làm bài chờ kế tiếp" : "đầu hàng chờ")}. Bấm Space để phát", ToastKind.Ok);
        Notify();
    }
    public void SwapQueue(int a, int b) { if (a < 0 || b < 0 || a >= Queue.Count || b >= Queue.Count) return; (Queue[a], Queue[b]) = (Queue[b], Queue[a]); Notify(); }
    public void RemoveQueueAt(int i)
    {
        if (i < 0 || i >= Queue.Count) return;
        var t = Queue[i];
        KeepQueueAt(q => ReferenceEquals(q, t));
        Queue.RemoveAt(i);   // the marker has already walked back off its item
        Notify();
    }
    // Move a track to a slot line, 0 = top, end = bottom, taking
    // it out first when it is already in the queue.
    public void PlaceInQueue(Track t, int slot)
    {
        int from = Queue.IndexOf(t);
        slot = Math.Clamp(slot, 0, Queue.Count);
        // Slot from and from + 1 are the same place. Removing shifts later slots down by one, so A
        // B C D with A moved to slot 3 gives B C A D.
        if (from >= 0) { if (slot == from || slot == from + 1) return; Queue.RemoveAt(from); if (slot > from) slot--; }
        Queue.Insert(slot, t);
        Notify();
    }
    public void InsertQueue(int i, Track t) { Queue.Insert(Math.Clamp(i, 0, Queue.Count), t); Notify(); }
    /// <summary>
    /// The marker is dropped if its track is not in the new list.
    /// </summary>
    public void ReplaceQueue(IEnumerable<Track> tracks) { Queue.Clear(); Queue.AddRange(tracks); if (QueueAt != null && !Queue.Contains(QueueAt)) QueueAt = null; Notify(); }

    // Seek and move ----------------------------------------------

    public void SeekTo(Player p, double t, bool keepUndo)
    {
        if (keepUndo) LastCut = new CutInfo(p.Item, p.Pos, p.Loop);   // a seek "undo" goes back to where it was
        // The result is clamped to [InPoint, OutP − 0.5]. When that range is empty, InPoint wins.
        double target = Math.Max(p.InPoint, Math.Min(p.OutP - 0.5, t));
        p.Pos = target;
        p.AutoFired = false;   // the follow may fire again after a seek
        _engine.Seek(p.Voice, target);
        Notify();
    }
    public void SeekBy(double d) { var a = ActiveP(); if (a != null) SeekTo(a, a.Pos + d, false); }

    public void PrevTrack()
    {
        if (JackLost) { Say("Chưa có Output: cắm lại dây jack trước đã", ToastKind.Warn); return; }
        var cur = ActiveP();
        double now = _now();
        // More than 3 s into the track, the key restarts it with an undo instead of going back.
        // This path ignores the Go lock.
        if (cur != null && cur.Pos - cur.InPoint > 3) { SeekTo(cur, cur.InPoint, true); Say("Về đầu bài. Nhầm thì bấm nút ↶ để về chỗ cũ", ToastKind.Normal); return; }
        if (now < GoLock) return;
        var curItem = cur?.Item;
        // While something plays, the newest history entry is taken as the current track, so the
        // one before it is the previous track.
        var prev = curItem != null
            ? (History.Count >= 2 ? History[^2] : null)
            : History.LastOrDefault();
        if (prev is null) { Say("Chưa có bài trước", ToastKind.Warn); return; }
        if (curItem != null)
        {
            // Prev is played with noHist, so dropping the current entry makes the history step
            // back by one.
            History.RemoveAt(History.Count - 1);
            // With remove-played on, the track stepped back from goes back to the front of the queue.
            if (RemovePlayed) { Queue.Remove(curItem); Queue.Insert(0, curItem); }
        }
        PlayItem(prev, noHist: true);
        if (curItem != null && !RemovePlayed)
        {
            // With remove-played off the marker stays behind it; if it was never queued, it goes in after the marker.
            int ci = Queue.IndexOf(curItem);
            // With the marker on the item before, the next send plays the stepped-back track
            // again. At the front, the marker clears.
            if (ci >= 0) QueueAt = ci > 0 ? Queue[ci - 1] : null;    // marker back onto the item before it
            else Queue.Insert(QueueAtIndex + 1, curItem);
            Notify();
        }
        // The lock is set here only after an actual step back.
        GoLock = now + 1000; GoLockLen = 1000;
    }

    // Edit a track that is already under the needle
    public void SyncItem(Track it)
    {
        foreach (var p in Players.Where(p => ReferenceEquals(p.Item, it)))
        {
            // A new in point past the needle, or a new out point less than a second ahead of it,
            // leaves the player's own one in place.
            double newIn = it.InPoint <= p.Pos ? it.InPoint : p.InPoint;
            double newOut = (it.Out > p.Pos + 1) ? it.Out : p.OutP;
            p.Name = it.Name; p.InPoint = newIn; p.OutP = newOut;
            p.FadeIn = it.FadeIn; p.FadeOut = it.FadeOut; p.Warn = it.Warn;
            _engine.SetRegion(p.Voice, newIn, newOut);
            _engine.SetFades(p.Voice, it.FadeIn, it.FadeOut);
            _engine.SetGainDb(p.Voice, TotalGain(it));
        }
        Notify();
    }
    public void SetAutoLoud(bool on)
    {
        AutoLoud = on;
        // Fading players get the new gain as well.
        foreach (var p in Players) _engine.SetGainDb(p.Voice, TotalGain(p.Item));
        Notify();
    }

    // Effects --------------------------------------------------------

    // Play the slot's own sample. Other playing slots stop at once, or fade out over FxFade.
    public void PlayFx(int index)
    {
        if (index < 0 || index >= Fx.Length || JackLost) return;
        var s = Fx[index];
        if (s.Empty) { Say($"Phím {s.Key} chưa có hiệu ứng. Bấm vào ô để chọn file", ToastKind.Warn); return; }
        if (!s.Loaded) { Say($"Chưa đọc được file của hiệu ứng “{s.Name}”", ToastKind.Warn); return; }
        // Pressing a playing slot again restarts it from the start.
        if (s.Voice != 0) StopThenRelease(s.Voice);
        foreach (var o in Fx)
        {
            if (ReferenceEquals(o, s) || o.Voice == 0) continue;
            if (FxFade <= 0) StopFx(o);
            else if (!o.Fading) { _engine.FadeOut(o.Voice, FxFade, FadeCurve.Db); o.Fading = true; }
        }
        s.Voice = _engine.PlaySample(s.Sample, 0);
        s.Pos = 0; s.Fading = false;
    }
    public void StopFx(FxSlot s)
    {
        if (s.Voice == 0) return;
        StopThenRelease(s.Voice);
        s.Voice = 0; s.Pos = 0; s.Fading = false;
    }
    public void StopAllFx(bool quiet = false)
    {
        bool any = false;
        foreach (var s in Fx) if (s.Voice != 0) { any = true; StopFx(s); }
        if (any && !quiet) Say("Đã tắt mọi hiệu ứng", ToastKind.Normal);
    }

    // The jack -------------------------------------------------

    public void OnOutputLost()
    {
        if (JackLost) return;
        JackLost = true;
        foreach (var p in Players)
            if (!p.Paused) { p.Paused = true; p.JackPaused = true; _engine.Pause(p.Voice); }
        StopAllFx(true);
        ReleasePrepared();   // no file reads while there is nothing to hear them on
        Notify();
    }
    public void OnOutputBack()
    {
        // Getting the output back resumes nothing. Pause resumes the players the jack paused.
        JackLost = false;
        Notify();
    }

    // Release every voice prepared ahead and drop the armed follow.
    public void ReleasePrepared()
    {
        // Disarm first, so the engine never follows into a released voice.
        if (_armed is { } a) _engine.Unfollow(a.FromVoice);
        foreach (var (_, (v, _)) in _prepared) _engine.Release(v);
        _prepared.Clear();
        _armed = null;
    }
    public void Tick()
    {
        // Voices still draining from a Stop: dropped once the engine has let them go.
        for (int i = _draining.Count - 1; i >= 0; i--)
        {
            var state = _engine.GetInfo(_draining[i]).State;
            // An Invalid voice (the engine no longer holds it) is dropped from the list with no
            // Release call here. Ended and Error voices are released.
            if (state == VoiceState.Invalid || state is VoiceState.Ended or VoiceState.Error)
            { if (state != VoiceState.Invalid) _engine.Release(_draining[i]); _draining.RemoveAt(i); }
        }

        // Players: follow what the engine reports.
        foreach (var p in Players.ToList())
        {
            var vi = _engine.GetInfo(p.Voice);
            // A non-zero FollowFired is the voice that took over. AutoFired keeps it to one
            // handling per play.
            if (vi.FollowFired != 0 && !p.AutoFired) OnFollowFired(p, vi.FollowFired);
            if (vi.State is VoiceState.Error or VoiceState.Ended or VoiceState.Invalid)
            {
                if (vi.State == VoiceState.Error)
                {
                    // Missing is set only if the file is really gone. An error on a present file
                    // leaves the track playable.
                    p.Item.Missing = !File.Exists(p.Item.FilePath);
                    Say($"Không phát được “{p.Item.Name}”", ToastKind.Warn);
                    EndPlayer(p, EndWhy.Error);
                }
                else EndPlayer(p, vi.End == EndReason.Fade ? EndWhy.Faded : EndWhy.End);
            }
            else
            {
                p.Pos = vi.PosS; p.Gain = vi.Gain; p.FadeRemain = vi.FadeRemainS;
                // A player with no usable out point takes the track's duration, or the engine's
                // duration when the track has none.
                if (p.OutP <= p.InPoint && (p.Item.Dur > 0 || vi.DurS > 0)) p.OutP = p.Item.Dur > 0 ? p.Item.Dur : vi.DurS;
            }
        }

        // Effects
        foreach (var s in Fx)
        {
            if (s.Voice == 0) continue;
            var vi = _engine.GetInfo(s.Voice);
            if (vi.State is VoiceState.Error or VoiceState.Ended or VoiceState.Invalid) { _engine.Release(s.Voice); s.Voice = 0; s.Pos = 0; s.Fading = false; }
            else s.Pos = vi.PosS;
        }

        // Prepare and arm what comes next
        if (!JackLost)
        {
            EnsurePrepared();
            SyncFollow();
        }
    }

    // The next track took over with its own playback: mirror it in.
    private void OnFollowFired(Player p, int nextVoice)
    {
        p.AutoFired = true;   // once per play
        if (_armed?.FromVoice == p.Voice) _armed = null;
        // A fired voice that matches no prepared track is ignored. AutoFired is already set, so it
        // is not looked up again.
        var t = _prepared.FirstOrDefault(kv => kv.Value.Voice == nextVoice).Key;
        if (t == null) return;
        _prepared.Remove(t);
        // With a crossfade, the outgoing player counts as a replace fade and becomes the undo.
        // With a hard switch, the engine ends it.
        if (Xfade > 0) { p.Fade = FadeReason.Replace; LastCut = new CutInfo(p.Item, p.Pos, p.Loop); }
        AdvanceQueue(t);   // move the queue on for the track that took over
        Players.Add(new Player { Item = t, Voice = nextVoice, Pos = t.InPoint, InPoint = t.InPoint, OutP = t.Out, FadeIn = t.FadeIn, FadeOut = t.FadeOut, Name = t.Name, Warn = t.Warn, Gain = Xfade > 0 ? 0 : 1, StartedAt = _now() });
        t.LastPlayed = DateTimeOffset.Now.ToUnixTimeMilliseconds();   // a track that started on the engine's own follow still goes on the history log
        PushHistory(t);
        if (ReferenceEquals(Pick, t)) Pick = null;
        Notify();
    }

    // Keep voices prepared for the pick and the next queued track only. Anything else, or one
    // whose track was edited since, is released; one that failed marks its track missing.
    private void EnsurePrepared()
    {
        var p = Pick;
        var n = NextQ();
        foreach (var (t, sp) in _prepared.ToList())
        {
            // Only the pick and the next queued track keep their voices, and only while unedited.
            // Gain is refreshed every tick so knob and loudness changes reach voices that have not
            // started yet.
            bool keep = (ReferenceEquals(t, p) || ReferenceEquals(t, n)) && sp.Signature == t.Signature;
            if (keep)
            {
                _engine.SetGainDb(sp.Voice, TotalGain(t));
                if (_engine.GetInfo(sp.Voice).State != VoiceState.Error) continue;
                t.Missing = true;
            }
            // Disarm first, so the engine never follows into a released voice.
            if (_armed?.ToVoice == sp.Voice) { _engine.Unfollow(_armed.Value.FromVoice); _armed = null; }
            _engine.Release(sp.Voice); _prepared.Remove(t);
            // The list changes only when a kept voice failed and its track became Missing.
            if (keep) Notify();
        }
        Prepare(p);
        Prepare(n);
    }

    private void Prepare(Track? t)
    {
        if (t is null || t.Missing || _prepared.ContainsKey(t)) return;
        int v = _engine.CreateVoice(t.FilePath, ParamsFor(t, t.InPoint));
        // A zero handle is not stored, so the next tick tries again.
        if (v != 0) _prepared[t] = (v, t.Signature);
    }
    private void SyncFollow()
    {
        var a = ActiveP();
        var n = NextQ();
        (int from, int to, double at, double cross)? want = null;
        // A follow is armed only for a non-looping track with a known out point whose follow has
        // not fired yet, and only when the next track already has a prepared voice.
        if (a != null && n != null && a.OutP > a.InPoint && AutoQueue && !a.LoopOn && !a.AutoFired && _prepared.TryGetValue(n, out var sp))
        {
            // The crossfade is capped at half the region. For example, Xfade 8 s on a 10 s region
            // gives cross 5, so the follow fires at OutP − 5.
            double cross = Math.Min(Xfade, (a.OutP - a.InPoint) / 2);
            want = (a.Voice, sp.Voice, a.OutP - cross, cross);
        }
        // This is tuple equality, so the engine only hears about the follow when something about
        // it changed.
        if (want == _armed) return;
        // The old source is unfollowed only when it is being replaced or dropped. The same source
        // is simply followed again with the new values.
        if (_armed is { } old && (want == null || want.Value.from != old.FromVoice)) _engine.Unfollow(old.FromVoice);
        _armed = want;
        if (want != null) _engine.Follow(want.Value.from, want.Value.to, want.Value.at, want.Value.cross);
    }

    public void Shutdown()
    {
        // These voices are released without a Stop first.
        foreach (var p in Players.ToList()) _engine.Release(p.Voice);
        Players.Clear();
        foreach (var s in Fx) { if (s.Voice != 0) _engine.Release(s.Voice); s.Voice = 0; s.Fading = false; }
        foreach (var v in _draining) _engine.Release(v);
        _draining.Clear();
        ReleasePrepared();
    }
}
