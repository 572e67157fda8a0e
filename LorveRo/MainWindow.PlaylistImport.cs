/*
 * Imports a parsed playlist into the music library and the queue, and lets the latest import be
 * rolled back once. ApplyPlaylistAsync extracts packaged audio into the music folder, imports
 * loose files from disk, matches each item to a library track, and can overwrite track params,
 * refill the nine effect keys and apply a group. Before each change it records the prior state in
 * a PlUndo kept in _plUndo, and PlaylistUndo restores from that record and then clears it.
 * DrawMissing lists tracks whose files are absent and sends the user's picks through FindMissing,
 * LinkFound and RelinkMissing, redrawing itself afterwards. PickFxFolder and AskFxFiles gather
 * audio files in natural name order and ask whether to fill the empty effect keys or replace all
 * nine.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using LorveRo.Audio;
using LorveRo.Controls;
using LorveRo.Library;
using LorveRo.Model;
using LorveRo.Playback;
using Microsoft.Win32;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace LorveRo;

public partial class MainWindow : Window
{
    /// <summary>
    /// Queue is the queue as it was before the import. Params holds each overwritten track with its
    /// old values, in the order PlaylistUndo deconstructs them. Fx holds the nine keys' name,
    /// color, file and duration, and stays null when effects were not touched. The group fields are
    /// filled only when a group was applied; a null GroupBefore makes PlaylistUndo remove the group
    /// entirely.
    /// </summary>
    record PlUndo(List<Track> Queue, List<(Model.Track T, double InP, double? OutP, double Fi, double Fo, double Vol, int Warn, (bool Loud, string Note, bool Edited, bool AutoTrim))> Params,
        List<(string Name, string Color, string File, double Dur)>? Fx, string? GroupKey = null, Model.Group? GroupBefore = null, List<Track>? GroupAdded = null);

    /// <summary>
    /// A target of "queueNew" empties the queue first, "library" only imports, and any other value
    /// appends to the queue. If a corrupt package stops the audio extraction, the method returns
    /// before _plUndo is replaced, so the previous undo stays available.
    /// </summary>
    private async Task ApplyPlaylistAsync(Playlist pl, string target, bool overwrite, bool useFx, bool useGroup = false)
    {
        // The snapshot is taken before anything changes. The effect keys are captured only when
        // useFx is set, because the restore code at 115 and PlaylistUndo rely on that.
        var undo = new PlUndo(C.Queue.ToList(), new(),
            useFx ? C.Fx.Select(f => (f.Name, f.Color, f.FilePath, f.Dur)).ToList() : null);
        // Maps each extracted package entry to its destination file. Later steps use it to find
        // the tracks this import created.
        var entryToPath = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (pl.IsPackage)
        {
            var extract = new List<(string Entry, string Out)>();
            // Skips items that are already in the library. DistinctBy makes an entry shared by
            // several items extract once.
            foreach (var it in pl.Items.Where(x => x.Entry != null && FindInLib(x) == null).DistinctBy(x => x.Entry))
            {
                var ext = System.IO.Path.GetExtension(it.Entry!);
                // UniquePath keeps an existing library file from being overwritten. The name comes
                // from the item's File and the extension from the packaged entry. Two entries with
                // the same name get the next free number, as nothing is on disk before Extract.
                var stem = Text.SafeFileName(System.IO.Path.GetFileNameWithoutExtension(it.File));
                var dst = MusicLibrary.UniquePath(AppPaths.MusicDir, stem + ext);
                // For example, if "a.mp3" is already reserved by an earlier entry in this batch,
                // the loop tries "a (2).mp3", then "a (3).mp3", until the name is unused.
                for (int n = 2; entryToPath.Values.Contains(dst, StringComparer.OrdinalIgnoreCase); n++)
                    dst = MusicLibrary.UniquePath(AppPaths.MusicDir, $"{stem} ({n}){ext}");
                entryToPath[it.Entry!] = dst; extract.Add((it.Entry!, dst));
            }
            if (extract.Count > 0)
            {
                // The modal stays open through all later steps and is closed at 127, or at 56 when
                // extraction fails.
                ShowModal(WithMargin(LorveRo.Controls.Ui.T("Đang chép " + extract.Count + " bài vào kho…", 16, "Ink", System.Windows.FontWeights.Bold), 0, 6, 0, 6), 460);
                try
                {
                    await Task.Run(() => LorveRo.Library.PlaylistIO.Extract(pl.SourcePath, extract, null, default));
                }
                catch (Exception ex) when (ex is System.IO.IOException or System.IO.InvalidDataException or LorveRo.Library.PlaylistException)
                {
                    // Nothing has been applied at this point, so returning leaves the queue, the
                    // params and the effects unchanged.
                    CloseModal(); ShowToast("File danh sách bị hỏng, không chép được nhạc", ToastKind.Warn); return;
                }
            }
        }
        // Items that point to an existing file outside the library are imported in place; the
        // Distinct call is case-insensitive.
        var onDisk = pl.Items.Where(x => x.ResolvedPath != null && FindInLib(x) == null).Select(x => x.ResolvedPath!).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (onDisk.Count > 0) await _lib.ImportAsync(onDisk);
        if (entryToPath.Count > 0)
        {
            // For each extracted path, the name of the first item that uses that entry.
            // NameOverride gives the imported track this name and falls back to the file name.
            var titles = pl.Items.Where(x => x.Entry != null && entryToPath.ContainsKey(x.Entry))
                .GroupBy(x => entryToPath[x.Entry!], StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First().Name, StringComparer.OrdinalIgnoreCase);
            await _lib.ImportAsync(entryToPath.Values, new() { NameOverride = p => titles.GetValueOrDefault(p, System.IO.Path.GetFileNameWithoutExtension(p)) });
        }
        // The old queue is already in the undo snapshot, so clearing it here can be reversed.
        if (target == "queueNew") { C.ReplaceQueue(Array.Empty<Track>()); C.LockGo(1500); }
        bool toQueue = target != "library";
        int added = 0, lost = 0; var inFile = new List<Track>();
        foreach (var it in pl.Items)
        {
            var t = FindInLib(it);
            // Falls back to matching the extracted path, ignoring case, when FindInLib does not
            // resolve a freshly imported track.
            if (t == null && it.Entry != null && entryToPath.TryGetValue(it.Entry, out var np))
                t = _lib.Tracks.FirstOrDefault(q => q.FilePath.Equals(np, StringComparison.OrdinalIgnoreCase));
            // inFile collects each resolved track once; it is later handed to the group step.
            if (t != null && !inFile.Contains(t)) inFile.Add(t);
            // An unresolved item counts as lost. A library-only import skips it; a queue import
            // adds a placeholder marked Missing, whose FileName is what DrawMissing and
            // RelinkMissing later match on.
            if (t == null) { lost++; if (!toQueue) continue; t = new Track { Name = it.Name, FilePath = it.File, FileName = it.File, Dur = it.Dur, Missing = true }; }
            else if (!it.Plain)
            {
                // True for a track this package just extracted. Its params come from the file
                // unconditionally, and no old values exist to undo. A track listed twice keeps the
                // values from before its first overwrite.
                bool mine = entryToPath.Count > 0 && it.Entry != null && entryToPath.ContainsKey(it.Entry); // file do chính file này chép vào
                // Items marked Plain carry no params. For tracks that were already present, params
                // are replaced only when overwrite is set and they actually differ.
                if (mine || (overwrite && !LorveRo.Library.PlaylistIO.SameParams(t, it)))
                {
                    if (!mine && !undo.Params.Any(x => x.T == t)) undo.Params.Add((t, t.InPoint, t.OutP, t.FadeIn, t.FadeOut, t.Vol, t.Warn, (t.Loud, t.Note, t.Edited, t.AutoTrim)));
                    LorveRo.Library.PlaylistIO.ApplyParams(t, it); _lib.Save(t); C.SyncItem(t);
                }
            }
            // The Contains check keeps a track that is already queued, or listed twice, from being
            // queued again. added counts only the tracks newly queued.
            if (toQueue && !C.Queue.Contains(t)) { C.Queue.Add(t); added++; }
        }
        bool fxChanged = false;
        if (useFx && pl.Effects != null)
        {
            var extract = new List<(string Entry, string Out)>();
            // All nine keys are emptied and their samples freed first. Each effect goes back on its
            // own key; keys with no entry in the package stay empty.
            for (int i = 0; i < 9; i++) { var f = C.Fx[i]; if (f.Sample != 0) _engine.FreeSample(f.Sample); f.Sample = 0; f.FilePath = null; f.Name = ""; f.Dur = 0; }
            for (int i = 0; i < pl.Effects.Count; i++)
            {
                // Effects with no entry, or whose key matches no slot, are skipped and leave that
                // key empty.
                var e = pl.Effects[i]; var f = C.Fx.FirstOrDefault(s => s.Key == e.Key); if (string.IsNullOrEmpty(e.Entry) || f == null) continue;
                // Each effect gets a fresh name: "nhap_", the first 8 of the 32 hex digits of a
                // new Guid, and the entry's extension. This avoids clashing with files already in
                // the effects folder.
                var dst = System.IO.Path.Combine(AppPaths.FxDir, "nhap_" + System.Guid.NewGuid().ToString("N")[..8] + System.IO.Path.GetExtension(e.Entry));
                extract.Add((e.Entry, dst));
                f.Name = e.Name; f.Color = e.Color; f.Dur = e.Dur; f.FilePath = dst;
            }
            try
            {
                await Task.Run(() => LorveRo.Library.PlaylistIO.Extract(pl.SourcePath, extract, null, default));
                // LoadAllFx loads samples from the new paths; the effects are saved only after
                // extraction succeeds.
                LoadAllFx(); SaveFx(); UpdateFxLabels(); fxChanged = true;
            }
            catch (Exception ex) when (ex is System.IO.IOException or System.IO.InvalidDataException or LorveRo.Library.PlaylistException)
            {
                // The keys go back to the effects they had before, loaded again.
                for (int i = 0; i < 9; i++) (C.Fx[i].Name, C.Fx[i].Color, C.Fx[i].FilePath, C.Fx[i].Dur) = undo.Fx![i];
                LoadAllFx(); UpdateFxLabels();
                ShowToast("Không lấy được bảng hiệu ứng trong file", ToastKind.Warn);
            }
        }
        string gNote = "";
        // Only tracks found in the library take part. The returned note is appended to the toast,
        // and the key and prior state go into the undo record.
        if (useGroup && pl.Group != null && inFile.Count > 0)
        {
            var (note, key, before, groupAdded) = ApplyPlaylistGroup(pl.Group, inFile);
            gNote = note; undo = undo with { GroupKey = key, GroupBefore = before, GroupAdded = groupAdded };
        }
        // Replaces any earlier record, so only the most recent import can be undone.
        _plUndo = undo;
        if (ModalOpen) CloseModal(); _needRender = true; FlashNext();
        // For example, 3 extracted entries plus 2 loose files give 5 new library tracks in the
        // message.
        int fresh = entryToPath.Count + onDisk.Count;
        var msg = toQueue ? "Đã xếp " + added + " bài vào hàng chờ" + (fresh > 0 ? " · " + fresh + " bài mới vào kho" : "")
            : fresh > 0 ? "Đã thêm " + fresh + " bài vào kho nhạc" : "Các bài trong file đã có sẵn trong kho";
        ShowToast(msg + gNote + (fxChanged ? " · đã đổi bảng hiệu ứng" : "") + (lost > 0 ? " · " + lost + " bài thiếu file" : "") + ". Nhầm thì mở nút ⋯ cạnh nút Nạp để trở lại", lost > 0 ? ToastKind.Warn : ToastKind.Ok);
    }
    /// <summary>
    /// Restores the queue, the overwritten params, the group and the effects, in that order.
    /// Clearing _plUndo at the end makes a second call do nothing.
    /// </summary>
    private void PlaylistUndo()
    {
        var u = _plUndo; if (u == null) return;
        // Tracks queued by the import drop out because the queue is replaced by the snapshot taken
        // before it.
        C.ReplaceQueue(u.Queue);
        foreach (var (t, inP, oP, fi, fo, vo, w, (loud, note, edited, at)) in u.Params)
        {
            t.InPoint = inP; t.OutP = oP; t.FadeIn = fi; t.FadeOut = fo; t.Vol = vo; t.Warn = w;
            t.Loud = loud; t.Note = note; t.Edited = edited; t.AutoTrim = at;
            _lib.Save(t); C.SyncItem(t);
        }
        if (u.GroupKey is { } gk)
        {
            // First removes the group key from the tracks the import tagged.
            foreach (var t in u.GroupAdded ?? new()) { t.Tags = t.Tags.Where(k => k != gk).ToList(); _lib.Save(t); }
            int gi = _groups.FindIndex(x => x.Key == gk);
            if (gi >= 0 && u.GroupBefore == null) // gom tạo khi nạp: bỏ hẳn nhóm
            {
                // A group the import created is also stripped from every library track carrying
                // its key. The selected chip falls back to "all" when it pointed at that group.
                foreach (var t in _lib.Tracks.Where(t => t.Tags.Contains(gk))) { t.Tags = t.Tags.Where(k => k != gk).ToList(); _lib.Save(t); }
                _groups.RemoveAt(gi); if (_chip == gk) _chip = "all";
            }
            else if (gi >= 0) _groups[gi] = u.GroupBefore!; // sửa nhóm đã có: về như cũ
            SaveGroups(); BuildChips(); RenderLib(true);
        }
        if (u.Fx != null)
        {
            // Bounded by Count as well as 9, so a shorter snapshot does not index past its end.
            for (int i = 0; i < 9 && i < u.Fx.Count; i++)
            {
                var f = C.Fx[i]; if (f.Sample != 0) _engine.FreeSample(f.Sample); f.Sample = 0;
                (f.Name, f.Color, f.FilePath, f.Dur) = u.Fx[i];
            }
            LoadAllFx(); SaveFx(); UpdateFxLabels();
        }
        _plUndo = null; C.LockGo(1500); FlashNext();
        ShowToast("Đã trở lại danh sách trước khi nhập", ToastKind.Ok);
    }
    /// <summary>
    /// The wanted names are base file names without extension, normalized by Text.Vn. Cancelling a
    /// dialog returns without calling after.
    /// </summary>
    private void FindMissing(IEnumerable<string> names, bool folder, Action? after)
    {
        var want = new HashSet<string>(names.Select(n => Text.Vn(System.IO.Path.GetFileNameWithoutExtension(n))));
        string[]? picked;
        if (folder)
        {
            var dlg = new OpenFolderDialog { Title = "Chọn thư mục có các bài thiếu" };
            if (dlg.ShowDialog(this) != true) return; picked = new[] { dlg.FolderName };
        }
        else
        {
            var dlg = new OpenFileDialog { Title = "Chọn các bài thiếu", Multiselect = true, Filter = AudioFilter };
            if (dlg.ShowDialog(this) != true) return; picked = dlg.FileNames;
        }
        LinkFound(want, picked, after);
    }
    /// <summary>
    /// Nạp những file đã chọn có tên trùng bài thiếu: bài cùng nội dung trong kho được trỏ lại
    /// sang file, bài chưa có thì vào kho, rồi hàng chờ nhận lại bài theo tên. Xong thì chạy after.
    /// </summary>
    private async void LinkFound(HashSet<string> want, string[] picked, Action? after)
    {
        // Expansion and matching run off the UI thread. Matching ignores the extension, so a
        // missing "Song.mp3" matches a picked "Song.wav".
        var found = await Task.Run(() => MusicLibrary.Expand(picked).audio
            .Where(f => want.Contains(Text.Vn(System.IO.Path.GetFileNameWithoutExtension(f)))).ToList());
        // after is not run when nothing matched, so DrawMissing does not redraw.
        if (found.Count == 0) { ShowToast("Không thấy file nào trùng tên bài thiếu", ToastKind.Warn); return; }
        await _lib.ImportAsync(found);
        RelinkMissing();
        ShowToast("Đã tìm thấy " + found.Count + " file", ToastKind.Ok);
        after?.Invoke();
    }
    private void RelinkMissing()
    {
        // Each Missing queue entry is replaced in place by the first library track that is present
        // and has the same normalized base name. Entries without a match stay as they are.
        for (int i = 0; i < C.Queue.Count; i++)
        {
            if (!C.Queue[i].Missing) continue;
            var key = Text.Vn(System.IO.Path.GetFileNameWithoutExtension(C.Queue[i].FileName));
            var fix = _lib.Tracks.FirstOrDefault(t => !t.Missing && Text.Vn(System.IO.Path.GetFileNameWithoutExtension(t.FileName)) == key);
            if (fix != null) C.Queue[i] = fix;
        }
        _needRender = true;
    }
    private void DrawMissing(Action? then, Func<IEnumerable<Track>> scope)
    {
        // scope is evaluated on every draw, so a redraw reflects files that have been relinked
        // since. A track counts as missing if it is flagged or its file is gone, and names are
        // de-duplicated.
        var names = scope().Where(t => t.Missing || !System.IO.File.Exists(t.FilePath)).Select(t => t.FileName).Distinct().ToList();
        // If the list is empty, then runs; otherwise the modal closes and a toast confirms that
        // every file is present.
        if (names.Count == 0) { if (then != null) then(); else { if (ModalOpen) CloseModal(); ShowToast("Đủ file nhạc, không mục nào bị thiếu", ToastKind.Ok); } return; } // quét lại mà đã đủ file
        var panel = new StackPanel();
        for (int i = 0; i < names.Count; i++)
            panel.Children.Add(new DockPanel { Margin = new System.Windows.Thickness(8, 3, 8, 3),
                Children = { LorveRo.Controls.Ui.T("THIẾU FILE", 12.5, "RedText", System.Windows.FontWeights.Bold).Dock(System.Windows.Controls.Dock.Right),
                    LorveRo.Controls.Ui.T((i + 1).ToString("00") + "  " + names[i], 13.5, "RedText", null, true) } });
        var bottom = new DockPanel { Margin = new System.Windows.Thickness(0, 12, 0, 0), Children = {
            Ui.Row(8, Ui.Secondary("Tìm trong thư mục…", () => FindMissing(names, true, () => DrawMissing(then, scope))), Ui.Primary("Chọn file…", () => FindMissing(names, false, () => DrawMissing(then, scope)))).Dock(System.Windows.Controls.Dock.Right),
            Ui.T("Tìm thấy file nào, mục đó tự phát được.", 13.5, "Ink2") } };
        // The list scrolls once it reaches 40% of the window height.
        var scroll = new ScrollViewer { MaxHeight = ActualHeight * 0.4, Content = panel, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto, Focusable = false };
        ShowModal(Ui.Col(HeadRow("Còn " + names.Count + " bài thiếu file", CloseBtn("Đóng (Esc)", CloseModal)),
            LorveRo.Controls.Ui.Card(scroll, new System.Windows.Thickness(0), "Line"), bottom), 720);
    }
    private void OnFxFolder(object s, System.Windows.RoutedEventArgs e) => PickFxFolder();
    private void PickFxFolder()
    {
        var dlg = new OpenFolderDialog { Title = "Chọn thư mục hiệu ứng: các file được gán lần lượt vào phím 1–9" };
        if (dlg.ShowDialog(this) == true) AskFxFiles(new[] { dlg.FolderName });
    }
    private void AskFxFiles(IReadOnlyList<string> paths)
    {
        // Refuses a new assignment while effects are still loading.
        if (_fxLoading) { ShowToast("Đang nạp hiệu ứng, chờ xong đã", ToastKind.Warn); return; }
        var files = MusicLibrary.Expand(paths).audio.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // StrCmpLogicalW orders numbers by value, so "2.wav" sorts before "10.wav" and files land
        // on keys in that order.
        files.Sort((a, b) => StrCmpLogicalW(a, b));
        if (files.Count == 0) { ShowToast("Không thấy file nhạc nào ở đây (mp3, wav, m4a…)", ToastKind.Warn); return; }
        var free = C.Fx.Where(f => f.Empty).Select(f => f.Index).ToList();
        var all = Enumerable.Range(0, 9).ToList();
        // When all nine keys are empty, the files fill them directly without a prompt.
        if (free.Count == 9) { FillFxAsync(files, all, false); return; } // bảng trống, khỏi hỏi
        // TrimEnd makes a path with a trailing separator yield the folder name instead of an empty
        // string.
        var folder = paths.Count == 1 && Directory.Exists(paths[0])
            ? System.IO.Path.GetFileName(paths[0].TrimEnd('\\', '/')) : null;
        var names = files.Take(9).Select(f => Text.FxName(System.IO.Path.GetFileName(f)));
        var body = files.Count + " file, xếp theo tên: " + string.Join(", ", names) + (files.Count > 9 ? "… Chỉ lấy 9 file đầu." : ".") +
            "\n\nBảng đang có " + (9 - free.Count) + " phím đã gán" + (free.Count > 0 ? ", còn " + free.Count + " phím trống." : ", không còn phím trống.");
        var btns = new List<UIElement> { Ui.Secondary("Hủy", CloseModal) };
        // The empty-keys option is offered only when at least one key is free; the replace-all
        // option is always offered.
        if (free.Count > 0) btns.Add(Ui.Primary("Điền vào " + free.Count + " phím trống", () => { CloseModal(); FillFxAsync(files, free, false); }));
        btns.Add(Ui.Btn("Danger", "Thay cả bảng hiệu ứng", () => { CloseModal(); FillFxAsync(files, all, true); }));
        ShowModal(Ui.Col(
            WithMargin(LorveRo.Controls.Ui.T((folder != null ? "Gán hiệu ứng từ thư mục “" + folder + "”" : "Gán " + files.Count + " hiệu ứng"), 17, "Ink", System.Windows.FontWeights.Bold, wrap: true), 0, 0, 0, 10),
            LorveRo.Controls.Ui.T(body, 14, "Ink2", wrap: true),
            WithMargin(Ui.Row(8, btns.ToArray()).End(), 0, 18, 0, 0)), 560);
    }
}
