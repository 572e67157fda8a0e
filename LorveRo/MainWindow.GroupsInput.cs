/*
 * Manages track groups and the window's input handling. A group is a named, coloured entry in
 * _groups, and a track belongs to it when the group's key is in the track's Tags. Group edits
 * change _groups or track Tags, then save and rebuild the chips and library view so the three stay
 * in step. Queue actions read a group's tracks through GroupTracks and hand them to the controller
 * C. Keyboard handling pairs each key-down with a key-up through DispatcherTimers, which lets a
 * held key do something different from a short tap.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Interop;
using System.Windows.Threading;
using LorveRo.Library;
using LorveRo.Model;
using LorveRo.Playback;

namespace LorveRo;

public partial class MainWindow : Window
{
    /// <summary>
    /// Makes a chip button a drop target that accepts only TrackDrag data and passes the callback
    /// the matching Track from _lib.Tracks.
    /// </summary>
    private void WireChipDrop(Button b, Action<Track> drop)
    {
        b.AllowDrop = true;
        b.DragEnter += (_, e) =>
        {
            // Drags in any other format get no Copy effect and no hint.
            if (!e.Data.GetDataPresent(TrackDrag)) return;
            e.Effects = DragDropEffects.Copy;
            ShowDropHint(true);
        };
        // Marking DragOver handled stops the window-level DragOver handler from running for track
        // drags over a chip.
        b.DragOver += (_, e) => { if (!e.Data.GetDataPresent(TrackDrag)) return; e.Effects = DragDropEffects.Copy; e.Handled = true; };
        b.DragLeave += (_, _) => { ShowDropHint(false); };
        b.Drop += (_, e) =>
        {
            // The hint is cleared before the format check, so even a non-track drop restores the
            // status text.
            ShowDropHint(false);
            if (!e.Data.GetDataPresent(TrackDrag)) return;
            // The drag data holds the track (library row or queue row); it is looked up again by id,
            // so if the track has left the library since, the drop does nothing.
            long id = ((Track)e.Data.GetData(TrackDrag)).Id;
            var t = _lib.Tracks.FirstOrDefault(x => x.Id == id);
            if (t != null) drop(t);
        };
    }

    /// <summary>Trong lúc kéo bài qua một chip: dải trạng thái nhắc thả vào để xếp bài; rời chip thì trả lại.</summary>
    void ShowDropHint(bool on)
    {
        // Turning the hint off rebuilds the status through UpdateImpProgress rather than restoring
        // the text that was there before.
        if (on) StatusRight.Text = "Thả chuột để đưa bài vào chip này";
        else UpdateImpProgress();
    }

    /// <summary>
    /// A key with no group, for example a group deleted since the menu opened, does nothing. A zero
    /// result from PutInGroup shows an "already in group" notice and skips the redraw.
    /// </summary>
    void AddToGroup(Track t, string key)
    {
        var g = FindGroup(key);
        if (g == null) return;
        if (PutInGroup(g, [t]) == 0) { ShowToast("“" + t.Name + "” đã ở nhóm " + g.Name); return; }
        RenderLib();
        ShowToast("Đã thêm “" + t.Name + "” vào cuối nhóm " + g.Name, ToastKind.Ok);
    }

    /// <summary>
    /// A zero result from TakeFromGroup returns silently, with no redraw and no toast.
    /// </summary>
    void RemoveFromGroup(Track t, string key)
    {
        var g = FindGroup(key);
        if (g == null) return;
        if (TakeFromGroup(g, [t]) == 0) return;
        RenderLib();
        ShowToast("Đã bỏ “" + t.Name + "” khỏi nhóm " + g.Name);
    }

    void ClearGroups(Track t)
    {
        if (t.Tags.Count == 0) { ShowToast("“" + t.Name + "” chưa ở nhóm nào"); return; }
        // Only this track's memberships are cleared and only this track is saved; the groups
        // themselves remain.
        t.Tags = [];
        _lib.Save(t);
        RenderLib();
        ShowToast("Đã bỏ “" + t.Name + "” khỏi mọi nhóm");
    }

    /// <summary>Menu của một bài: bỏ hoặc thêm vào từng nhóm, thêm vào nhóm mới, xóa khỏi mọi nhóm.</summary>
    void TrackGroupMenu(Track t, FrameworkElement anchor)
    {
        var items = new List<MenuEntry>();
        foreach (var g in _groups)
        {
            // Each group gets one entry: "remove" if the track already carries the key, otherwise
            // "add" drawn in the group's colour.
            items.Add(t.Tags.Contains(g.Key)
                ? new MenuEntry("Bỏ khỏi nhóm " + g.Name, () => RemoveFromGroup(t, g.Key), "x")
                : new MenuEntry("Thêm vào nhóm " + g.Name, () => AddToGroup(t, g.Key), g.Color));
        }
        items.Add(new MenuEntry("Nhóm mới…", () => AskNewGroup(t), "plus"));
        if (t.Tags.Count > 0) items.Add(new MenuEntry("Bỏ khỏi mọi nhóm", () => ClearGroups(t), "x"));
        // Names longer than 34 characters become 33 characters plus an ellipsis, so a 40-character
        // name is shown as 34.
        string nm = t.Name.Length > 34 ? t.Name[..33] + "…" : t.Name;
        ShowMenu(anchor, "NHÓM CỦA " + nm.ToUpperInvariant(), items);
    }

    bool GroupsFull()
    {
        // The limit is 12 groups. At 12 or more this warns and returns true so the caller stops.
        if (_groups.Count < 12) return false;
        ShowToast("Đã đủ " + 12 + " nhóm, không tạo thêm được. Xóa nhóm không dùng nữa (chuột phải vào chip nhóm) rồi tạo nhóm mới", ToastKind.Warn);
        return true;
    }

    void AskNewGroup(Track? first)
    {
        if (GroupsFull()) return;
        // With a track, the new group receives that track; without one, the group editor opens on
        // the empty group.
        AskText(first != null ? "Tên nhóm mới cho “" + first.Name + "”" : "Tên nhóm mới", "", name =>
        {
            var g = CreateGroup(name);
            if (g == null) return;
            if (first != null) AddToGroup(first, g.Key);
            else OpenGroupEditor(g);
        });
    }

    /// <summary>
    /// Names clash case-insensitively with other groups, skipping the one passed as except, and
    /// with built-in chip labels, so a group cannot take a fixed chip's name.
    /// </summary>
    bool NameTaken(string name, Group? except = null)
        => _groups.Any(x => x != except && string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase)) ||
           Catalog.Chips.Any(c => string.Equals(c.Label, name, StringComparison.OrdinalIgnoreCase));

    Group? CreateGroup(string name)
    {
        name = name.Trim();
        // A blank or whitespace-only name is dropped without any message.
        if (name.Length == 0 || GroupsFull()) return null;
        if (NameTaken(name)) { ShowToast("Đã có nhóm tên “" + name + "”", ToastKind.Warn); return null; }
        // ưu tiên màu chưa ai dùng, hết thì xoay vòng
        var used = _groups.Select(x => x.Color).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Takes the first palette colour no group uses, compared case-insensitively. When every
        // colour is used it cycles by group count: with a 6-colour palette and 8 groups it would
        // take index 8 % 6 = 2.
        string col = Catalog.GroupColors.FirstOrDefault(c => !used.Contains(c)) ?? Catalog.GroupColors[_groups.Count % Catalog.GroupColors.Length];
        // The key is "g" plus the first 8 hex digits of a new GUID. Tracks refer to a group by
        // this key, while its name and colour can change.
        var g = new Group("g" + Guid.NewGuid().ToString("N")[..8], name, col);
        _groups.Add(g);
        SaveGroups();
        BuildChips();
        RenderLib();
        ShowToast("Đã tạo nhóm " + name + ". Kéo bài thả vào chip nhóm để thêm bài", ToastKind.Ok);
        return g;
    }

    void ReplaceGroup(Group old, Group now)
    {
        // Groups are records edited with "with", so the old value is located by IndexOf. If it is
        // no longer in the list, the edit is dropped.
        int at = _groups.IndexOf(old);
        if (at < 0) return;
        _groups[at] = now;
        SaveGroups();
        BuildChips();
        RenderLib();
    }

    /// <summary>Menu một nhóm: sửa danh sách, xếp vào hàng chờ, đổi tên, màu, xóa.</summary>
    void GroupMenu(FrameworkElement anchor, Group g)
    {
        var items = new List<MenuEntry>
        {
            new("Sửa danh sách nhóm…", () => OpenGroupEditor(g), "music"),
            new("Xếp cả nhóm vào hàng chờ", () => QueueGroup(g, false), "list-plus"),
            new("Thay hàng chờ bằng nhóm này…", () => AskReplaceQueueWithGroup(g)),
            new("Đổi tên…", () => AskText("Tên nhóm", g.Name, v =>
            {
                v = v.Trim();
                // An empty or unchanged name does nothing. A case-only change passes, because
                // NameTaken skips g itself.
                if (v.Length == 0 || v == g.Name) return;
                if (NameTaken(v, g)) { ShowToast("Đã có nhóm tên “" + v + "”", ToastKind.Warn); return; }
                ReplaceGroup(g, g with { Name = v });
            }), "pencil"),
        };
        // The colour choices here come from Catalog.FxColors, not from GroupColors, which is the
        // palette CreateGroup uses.
        foreach (var (key, col) in Catalog.FxColors)
        {
            items.Add(new MenuEntry("Màu " + ColorName(key), () => ReplaceGroup(g, g with { Color = col }), col));
        }
        items.Add(new MenuEntry("Xóa nhóm…", () => AskDeleteGroup(g), "trash", true));
        ShowMenu(anchor, "NHÓM " + g.Name.ToUpperInvariant(), items);
    }

    void AskDeleteGroup(Group g)
    {
        // The member count only shapes the confirmation text; nothing changes until DeleteGroup
        // runs.
        int n = _lib.Tracks.Count(t => t.Tags.Contains(g.Key));
        ConfirmDelete("Xóa nhóm “" + g.Name + "”?",
            (n > 0 ? n + " bài trong nhóm không bị xóa khỏi kho, chỉ ra khỏi nhóm này; nhóm khác của các bài giữ nguyên. " : "Nhóm đang trống. ") +
            "Nhầm thì bấm Hoàn tác trong 10 giây.",
            "Xóa nhóm", () => DeleteGroup(g));
    }

    void DeleteGroup(Group g)
    {
        // The position and the member list are captured before anything changes, so the undo
        // closure can restore both.
        int at = _groups.IndexOf(g);
        if (at < 0) return;
        var members = _lib.Tracks.Where(t => t.Tags.Contains(g.Key)).ToList();
        foreach (var t in members)
        {
            // Only this group's key is removed, other tags stay, and each changed track is saved
            // on its own.
            t.Tags = t.Tags.Where(k => k != g.Key).ToList();
            _lib.Save(t);
        }
        _groups.RemoveAt(at);
        SaveGroups();
        // If the deleted group was the active chip, the filter falls back to "all" before the
        // chips are rebuilt.
        if (_chip == g.Key) _chip = "all";
        BuildChips();
        RenderLib(true);
        ShowToast("Đã xóa nhóm " + g.Name, ToastKind.Normal, "Hoàn tác", () =>
        {
            // Undo does nothing if a group with this key already exists, which avoids a duplicate.
            if (FindGroup(g.Key) != null) return;
            // Reinsertion uses the old index clamped to the current count, so old index 7 with 5
            // groups left inserts at 5.
            _groups.Insert(Math.Min(at, _groups.Count), g);
            // Only members still in the library that lack the key get it back.
            foreach (var t in members.Where(t => _lib.Tracks.Contains(t) && !t.Tags.Contains(g.Key)))
            {
                t.Tags = [.. t.Tags, g.Key];
                _lib.Save(t);
            }
            SaveGroups();
            BuildChips();
            RenderLib();
            ShowToast("Đã lấy lại nhóm " + g.Name, ToastKind.Ok);
        }, UndoMs);
    }

    // ---------- playlist có nhóm → nhóm trong app ----------

    (string report, string? key, Group? before, List<Track> added) ApplyPlaylistGroup(PlaylistGroup pg, List<Track> tracks)
    {
        // An existing group is matched by name, case-insensitively. The "before" snapshot gets its
        // own copy of Order, so it does not share that list with the live group.
        var same = _groups.FirstOrDefault(x => string.Equals(x.Name, pg.Name, StringComparison.OrdinalIgnoreCase));
        var before = same is { } ? same with { Order = [.. same.Order] } : null;
        Group g;
        if (same == null)
        {
            // At the limit no group is created: the key and "before" are null and the added list
            // is empty. The report is a text fragment that starts with a separator.
            if (_groups.Count >= 12)
                return (" · chưa tạo nhóm vì đã đủ " + 12 + " nhóm", null, null, []);
            // Since no group matched by name, a clash here can only be with a built-in chip label,
            // and " (nhập)" is appended to avoid it.
            string nm = NameTaken(pg.Name) ? pg.Name + " (nhập)" : pg.Name;
            g = new Group("g" + Guid.NewGuid().ToString("N")[..8], nm, pg.Color);
            _groups.Add(g);
        }
        else g = same;
        // thành viên mới gắn nhóm
        var fresh = tracks.Where(t => !t.Tags.Contains(g.Key)).ToList();
        foreach (var t in fresh)
        {
            t.Tags = [.. t.Tags, g.Key];
            _lib.Save(t);
        }
        // thứ tự nhóm = đúng thứ tự trong playlist; ở trong nhóm từ trước thì xếp ngay sau
        var rest = GroupTracks(g).Where(t => !tracks.Contains(t));
        // Playlist [C, A] with existing members [A, B] gives rest [B], so the order becomes [C, A,
        // B].
        SetGroupOrder(g, [.. tracks, .. rest]);
        BuildChips();
        return (before == null ? " · đã tạo nhóm " + g.Name : " · đã cập nhật nhóm " + g.Name, g.Key, before, fresh);
    }

    // ---------- hàng chờ: xếp nhóm ----------

    string QueueGroup(Group g, bool replace)
    {
        // The group is re-read by key, so a menu opened earlier still queues current membership. A
        // deleted group returns "" with no toast.
        var current = FindGroup(g.Key);
        if (current == null) return "";
        var list = GroupTracks(current);
        if (list.Count == 0)
        {
            string nt = "Nhóm " + current.Name + " chưa có bài nào";
            ShowToast(nt, ToastKind.Warn);
            return nt;
        }
        // Tracks the controller reports as sounding are left out in both modes, so the playing
        // track is not queued again.
        var refillable = list.Where(t => !C.IsSounding(t)).ToList();   // bỏ qua bài đang phát
        string skip = refillable.Count < list.Count ? " (bỏ qua bài đang phát)" : "";
        if (replace)
        {
            // In replace mode any pending pick is cleared before the queue is swapped for the
            // group's tracks in group order.
            if (C.Pick is { } pk) C.ClearPickIf(pk);
            C.ReplaceQueue(refillable);
            C.LockGo(1500);
            FlashNext();
            string r0 = "Hàng chờ giờ là nhóm " + current.Name + ", " + refillable.Count + " bài" + skip;
            ShowToast(r0, ToastKind.Ok);
            return r0;
        }
        // Append mode skips tracks already queued. For example, 5 group tracks with 1 playing give
        // 4 refillable; if 2 of those are queued, add is 2 and dup is 2.
        var add = refillable.Where(t => !C.Queue.Contains(t)).ToList();
        if (add.Count == 0)
        {
            string r0 = "Cả nhóm " + current.Name + " đã ở trong hàng chờ" + skip;
            ShowToast(r0);
            return r0;
        }
        // The queue is replaced with the old items followed by the new ones, which keeps the
        // existing order.
        C.ReplaceQueue([.. C.Queue, .. add]);
        int dup = refillable.Count - add.Count;
        string r = "Đã xếp " + add.Count + " bài nhóm " + current.Name + " vào cuối hàng chờ" +
                   (dup > 0 ? ", " + dup + " bài đã có sẵn" : "") + skip;
        ShowToast(r, ToastKind.Ok);
        return r;
    }

    void AskReplaceQueueWithGroup(Group g)
    {
        // An empty queue has nothing to lose, so it is replaced without confirmation.
        if (C.Queue.Count == 0) { QueueGroup(g, true); return; }
        ConfirmDelete("Thay hàng chờ bằng nhóm “" + g.Name + "”?",
            C.Queue.Count + " bài đang trong hàng chờ sẽ ra khỏi hàng chờ (vẫn còn trong kho), " +
            "thay bằng các bài của nhóm theo đúng thứ tự. Bài đang phát vẫn phát tiếp.",
            "Thay hàng chờ", () => QueueGroup(g, true));
    }

    // ---------- bàn phím ----------

    void WireInput()
    {
        // Preview (tunnelling) handlers see keys and text before the focused control does.
        PreviewKeyDown += OnPreviewKey;
        PreviewKeyUp += OnPreviewKeyUp;
        PreviewTextInput += OnPreviewText;

        PreviewMouseDown += OnWindowMouseDown;

        // Losing focus cancels any pending key hold without running its tap action, and stops the
        // Esc hold timer.
        Deactivated += (_, _) =>
        {
            EndKeyHold(false);
            StopEscHold();
        };

        DragEnter += OnDragEnter;
        DragOver += OnDragOver;
        DragLeave += OnDragLeave;
        Drop += OnDropFiles;

        // The thread filter only reads raw messages and never sets handled.
        ComponentDispatcher.ThreadFilterMessage += OnThreadFilter;
    }

    void OnThreadFilter(ref MSG m, ref bool handled)
    {
        // Records whether the last matching message had bit 24 of lParam set, which the existing
        // comment links to the keypad Enter.
        if (m.message == 0x100 && (int)m.wParam == 0x0D)
            _enterExtended = (m.lParam & 0x01000000) != 0;  // Enter của bàn số có cờ extended
    }

    bool ModalOpen => Modal.Visibility == Visibility.Visible;
    bool MenuOpen => MenuLayer.Visibility == Visibility.Visible;

    void FocusSearch() { SearchBox.Focus(); SearchBox.SelectAll(); }

    void OnWindowMouseDown(object sender, MouseButtonEventArgs e)
    {
        // bấm ngoài ô tìm là rời ô chữ, phím điều khiển về lại ngay
        if (e.OriginalSource is DependencyObject d && !IsInside<TextBoxBase>(d)) Root.Focus();
        // đóng popup cài đặt khi bấm ra ngoài
        if (SetPop.Visibility == Visibility.Visible && !_devBox.IsDropDownOpen &&
            e.OriginalSource is DependencyObject o &&
            !IsDescendant(o, SetPop) && !IsDescendant(o, BtnSet))
            SetPop.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Walks up the visual tree, and falls back to the logical tree for non-visual nodes such as
    /// text content elements, which have no visual parent.
    /// </summary>
    static bool IsInside<T>(DependencyObject? d) where T : class
    {
        while (d != null)
        {
            if (d is T) return true;
            if (d is Visual || d is System.Windows.Media.Media3D.Visual3D) d = VisualTreeHelper.GetParent(d);
            else d = LogicalTreeHelper.GetParent(d);
        }
        return false;
    }

    /// <summary>
    /// Uses the same walk as IsInside but compares each ancestor with root by reference.
    /// </summary>
    static bool IsDescendant(DependencyObject? d, DependencyObject? root)
    {
        while (d != null)
        {
            if (d == root) return true;
            if (d is Visual || d is System.Windows.Media.Media3D.Visual3D) d = VisualTreeHelper.GetParent(d);
            else d = LogicalTreeHelper.GetParent(d);
        }
        return false;
    }

    /// <summary>Giữ phím đủ ms thì chạy fn, nhả sớm thì chạy onTap.</summary>
    void StartKeyHold(Key k, int ms, Action fn, Action onTap)
    {
        // Only one hold is tracked: starting a new one cancels the previous hold without running
        // its tap.
        EndKeyHold(false);
        _keyHoldKey = k;
        _keyHoldFired = false;
        _keyHoldTap = onTap;
        _keyHold = new DispatcherTimer(DispatcherPriority.Normal) { Interval = TimeSpan.FromMilliseconds(ms) };
        // The tick stops the timer and sets _keyHoldFired before calling fn, so the later key-up
        // skips onTap.
        _keyHold.Tick += (_, _) => { _keyHold?.Stop(); _keyHoldFired = true; fn(); };
        _keyHold.Start();
    }

    void EndKeyHold(bool tap)
    {
        _keyHold?.Stop();
        _keyHold = null;
        // onTap runs only when key-up arrives before the timer fires; cancellations pass
        // tap=false.
        if (tap && _keyHoldKey != Key.None && !_keyHoldFired) _keyHoldTap?.Invoke();
        _keyHoldKey = Key.None;
    }

    void UndoKey(Key k)
    {
        // When the controller is silent, resuming happens at once. While something plays, the key
        // must be held 500 ms, and a short tap only shows a warning.
        if (C.Silent) { C.ResumeCut(); return; }
        StartKeyHold(k, 500, C.ResumeCut,
            () => ShowToast("Đang có nhạc: giữ ⌫ nửa giây mới phát lại bài vừa tắt", ToastKind.Warn));
    }

    void StopEscHold() { _escHold?.Stop(); _escHold = null; }

    /// <summary>Bấm Esc ngắn là thao tác Esc (kèm Shift thì dừng ngay), giữ một giây là dừng hết.</summary>
    void EscPress(bool shift)
    {
        // The one-second timer starts on every press, even one swallowed by the guard below. A
        // key-up on Escape before the tick cancels it, so only a held Esc reaches C.Panic.
        double now = C.NowMs;
        StopEscHold();
        _escHold = new DispatcherTimer(DispatcherPriority.Normal) { Interval = TimeSpan.FromMilliseconds(1000) };
        _escHold.Tick += (_, _) => { StopEscHold(); C.Panic(); };
        _escHold.Start();
        // _escGuard is a time in C.NowMs units. A press before that time is consumed once and
        // resets the guard to 0, so the next Esc acts normally.
        if (now < _escGuard) { _escGuard = 0; ShowToast("Vừa thoát ô chữ nên Esc này không tắt nhạc. Muốn tắt dần: bấm Esc lần nữa", ToastKind.Warn); return; }
        if (shift) C.StopNow();
        else C.EscAction();
    }

    void OnPreviewKeyUp(object sender, KeyEventArgs e)
    {
        // Keys pressed with Alt arrive as Key.System, so the real key is read from SystemKey to
        // match the key stored when the hold started.
        Key k = e.Key == Key.System ? e.SystemKey : e.Key;
        if (k == Key.Escape) StopEscHold();
        if (_keyHoldKey == k) EndKeyHold(true);
    }

    void OnPreviewText(object sender, TextCompositionEventArgs e)
    {
        // Text typed into a TextBox, or while a modal is open, is ignored.
        if (Keyboard.FocusedElement is TextBox || ModalOpen) return;
        if (e.Text.Length == 0 || !char.IsLetter(e.Text[0])) return;
        string c = e.Text.ToLowerInvariant();
        // Letters other than m, p, l and n, compared after lowercasing, set _typeGuard to 1500 ms
        // after now. Non-letters and those four letters leave it unchanged.
        if (c != "m" && c != "p" && c != "l" && c != "n") _typeGuard = C.NowMs + 1500;
    }
}
