/*
 * Builds the dialogs for exporting and importing playlist files. DrawExport chooses between the
 * visible track list and the queue, summarises what the file will hold and its rough size, and
 * blocks export while any track is missing. On save it hands off to StartExport, which checks free
 * disk space, shows a cancellable progress modal and runs PlaylistIO.Export on a worker thread.
 * Import goes from DrawPlaylistPick to OpenPlaylistFile, which reads the file off the UI thread,
 * then uses Resolve and FindInLib to match items to library tracks before showing the preview. The
 * target buttons and the missing-track flow redraw the dialog by calling DrawExport again, so each
 * choice rebuilds the whole modal.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using LorveRo.Controls;
using LorveRo.Library;
using LorveRo.Model;
using LorveRo.Playback;

namespace LorveRo;

public partial class MainWindow
{
    void DrawExport(bool useQueue)
    {
        if (_view.Count == 0 && C.Queue.Count == 0)
        { ShowToast("Danh sách đang trống, chưa có gì để xuất", ToastKind.Warn); return; }
        // useQueue is only a preference: with an empty view and three queued tracks, a call with
        // false still exports the queue.
        if (_view.Count == 0) useQueue = true;   // one of the two is empty; don't offer that one
        if (C.Queue.Count == 0) useQueue = false;

        List<Track> tracks = (useQueue ? C.Queue : _view).ToList();
        // missing keeps duplicate paths, while distinctTracks drops them, so the summary can count
        // fewer songs than the list passed to StartExport.
        var missing = tracks.Where(t => t.Missing || !File.Exists(t.FilePath)).ToList();
        var distinctTracks = tracks.DistinctBy(t => t.FilePath).ToList();
        var usedFx = C.Fx.Where(f => !f.Empty).ToList();
        // The estimate is given all of C.Fx, including empty slots, not just usedFx.
        long bytes = PlaylistIO.EstimateBytes(tracks, C.Fx);

        // A group's name wins over the chip label, and an empty string is used when neither
        // matches.
        string curName = FindGroup(_chip)?.Name
            ?? Catalog.Chips.FirstOrDefault(c => c.Key == _chip).Label ?? "";
        // Default name follows what is actually being shown, including a search.
        bool searching = SearchBox.Text.Trim().Length > 0;
        string viewName = searching ? "Kết quả tìm" : _chip == "all" ? "Cả kho nhạc" : curName;
        string defaultName = Text.SafeFileName(
            (useQueue ? "Hàng chờ" : _chip == "all" && !searching ? "Kho nhạc" : "Danh sách " + viewName)
            + " " + DateTime.Now.ToString("dd-MM"));
        var nameBox = new TextBox { Text = defaultName, Height = 34, FontSize = 14 };

        // A group is carried only for a plain chip view that maps to a group, never for the queue
        // or a search; the copy keeps just its name and colour.
        PlaylistGroup? group = useQueue || searching ? null
            : FindGroup(_chip) is { } g ? new PlaylistGroup(g.Name, g.Color) : null;

        var pick = new Grid();
        pick.ColumnDefinitions.Add(new ColumnDefinition());
        pick.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(6) });
        pick.ColumnDefinitions.Add(new ColumnDefinition());
        // Each option re-enters DrawExport with its own target, and its highlight follows the
        // current useQueue.
        var optCur = TargetOption("Danh sách nhạc đang hiện", viewName + " · " + _view.Count + " bài", !useQueue,
            () => DrawExport(false));
        var optQ = TargetOption("Hàng chờ",
            C.Queue.Count > 0 ? C.Queue.Count + " bài · " + Text.Fmt(C.Queue.Sum(t => t.Len)) : "Đang trống",
            useQueue, () => DrawExport(true));
        Grid.SetColumn(optQ, 2);
        pick.Children.Add(optCur); pick.Children.Add(optQ);

        string inFile = distinctTracks.Count + " bài nhạc · " + usedFx.Count + " hiệu ứng · đủ thông số từng bài"
                        + (group != null ? " · nhóm “" + group.Name + "” đúng thứ tự" : "");
        var contents = Ui.Col(
            Ui.T(inFile, 14.5, "Ink", FontWeights.Bold, wrap: true),
            Ui.T("Gộp trong một file, khoảng " + Math.Max(1, bytes / 1000000).ToString("N0") + " MB. "
                 + "Chép sang USB, máy dự phòng, mở lên là phát được ngay", 13.5, "Ink2", wrap: true));

        var go = Ui.Primary("Xuất file");
        go.IsEnabled = missing.Count == 0;
        go.Click += (_, _) =>
        {
            // The name is sanitised again at click time because the box may have been edited, and
            // a name left empty by sanitising stops here.
            string safe = Text.SafeFileName(nameBox.Text);
            if (safe.Length == 0) { ShowToast("Chưa có tên file", ToastKind.Warn); return; }
            var d = new SaveFileDialog
            {
                Title = "Lưu file danh sách phát",
                FileName = safe + ".gsplayer",
                Filter = "Danh sách LorveRo|*.gsplayer",
                DefaultExt = ".gsplayer",
            };
            // A cancelled save dialog returns without closing the export modal.
            if (d.ShowDialog(this) != true) return;
            // bytes is passed along so StartExport can compare it with the free space on the
            // chosen drive.
            StartExport(d.FileName, safe, bytes, tracks, group);
        };

        var actions = Ui.Row(8, Ui.Secondary("Hủy", CloseModal), go);
        actions.HorizontalAlignment = HorizontalAlignment.Right;
        actions.Margin = new Thickness(0, 12, 0, 0);

        var nameRow = new DockPanel();
        var ext = Ui.T(".gsplayer", 14, "Ink2");
        ext.Margin = new Thickness(6, 0, 0, 0);
        DockPanel.SetDock(ext, Dock.Right);
        nameRow.Children.Add(ext); nameRow.Children.Add(nameBox);

        var body = Ui.Col(
            HeadRow("Xuất danh sách nhạc", CloseBtn("Đóng (Esc)", CloseModal)),
            Ui.H3("XUẤT DANH SÁCH NÀO"),
            pick,
            Ui.H3("TRONG FILE CÓ"),
            contents);
        // The find button hands DrawMissing a way back into this dialog and a function that reads
        // the list lazily, so it sees the list as it stands when called.
        if (missing.Count > 0)
        {
            // A file exported with missing songs would not play, so sending it
            // out in that state helps nobody. Fix it first.
            body.Children.Add(MissBar("Còn " + missing.Count + " bài thiếu file",
                "File xuất phải có đủ nhạc, nên cần tìm lại các bài này trước",
                Ui.Secondary("Tìm bài thiếu…", () => DrawMissing(
                    () => DrawExport(useQueue),
                    () => useQueue ? C.Queue : _view))));
        }
        body.Children.Add(Ui.H3("TÊN FILE"));
        body.Children.Add(nameRow);
        body.Children.Add(actions);
        ShowModal(body, 720);
    }

    /// A warning row with the action that clears it, styled like a warning.
    static FrameworkElement MissBar(string title, string text, FrameworkElement btn,
                                    FrameworkElement btn2 = null)
    {
        var dock = new DockPanel();
        // btn2 is docked right first so it sits at the far edge with btn to its left; the text
        // added last fills the space left between.
        if (btn2 != null) { DockPanel.SetDock(btn2, Dock.Right); btn2.Margin = new Thickness(6, 0, 0, 0); dock.Children.Add(btn2); }
        DockPanel.SetDock(btn, Dock.Right); dock.Children.Add(btn);
        var left = Ui.Row(0, WithMargin(Ui.Icon("alert", 16), 0, 0, 6, 0),
                          Ui.T(title, 13.5, "Ink", FontWeights.Bold));
        left.VerticalAlignment = VerticalAlignment.Center;
        DockPanel.SetDock(left, Dock.Left);
        dock.Children.Add(left);
        dock.Children.Add(WithMargin(Ui.T(text, 12.5, "Ink2", wrap: true), 10, 0, 10, 0));
        var b = Ui.Card(dock, new(10, 6, 10, 6), "Red", "RedTint");
        b.Margin = new(0, 8, 0, 0);
        return b;
    }

    async void StartExport(string path, string name, long bytes, List<Track> tracks, PlaylistGroup? group = null)
    {
        // Refuse before you wait: better to say so up front than have the
        // writer fail, possibly a hundred tracks in, with half a file left.
        try
        {
            var drv = new DriveInfo(Path.GetPathRoot(path)!);
            // A 10 MB margin is added: a 50 000 000-byte estimate needs at least 60 000 000 bytes
            // free.
            if (drv.AvailableFreeSpace < bytes + 10_000_000)
            { ShowToast("Ổ đĩa này không đủ chỗ: cần khoảng " + (bytes / 1000000).ToString("N0") + " MB", ToastKind.Warn); return; }
        }
        catch (Exception e) when (e is IOException or ArgumentException) { }

        // The token is cancelled both by the stop button and by closing the modal, so dismissing
        // the dialog stops the export.
        var cts = new CancellationTokenSource();
        var bar = new ProgressBar { Height = 10, Minimum = 0, Maximum = 1, Margin = new Thickness(0, 8, 0, 8) };
        bar.SetResourceReference(BackgroundProperty, "Line2");
        bar.SetResourceReference(ForegroundProperty, "Green2");
        var label = Ui.T("", 14, "Ink2");
        var cancel = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
        var stop = Ui.Secondary("Hủy", cts.Cancel);
        DockPanel.SetDock(stop, Dock.Right);
        cancel.Children.Add(stop);
        cancel.Children.Add(Ui.T("Nhạc đang phát không bị ảnh hưởng.", 13.5, "Ink2"));
        ShowModal(Ui.Col(
            WithMargin(Ui.T("Đang xuất “" + Path.GetFileName(path) + "”", 18, "Ink", FontWeights.Bold), 0, 0, 0, 6),
            bar, label, cancel), 620, onClose: cts.Cancel);

        // Fx is copied on the UI thread before Task.Run, so the worker reads a fixed list.
        var fx = C.Fx.ToList();
        // Progress created here posts its callback back to the UI thread, which is where bar and
        // label may be touched.
        var prog = new Progress<PlaylistIO.Progress>(p =>
        {
            // Total of zero is guarded; Done 3 of Total 12 gives 0.25 and the count label, and
            // once Done reaches Total the label switches to the writing message.
            bar.Value = p.Total == 0 ? 0 : (double)p.Done / p.Total;
            label.Text = p.Done < p.Total
                ? "Đang ghép " + p.Done + "/" + p.Total
                : "Đang ghi file…";
        });
        try
        {
            await Task.Run(() => PlaylistIO.Export(path, name, tracks, fx, prog, cts.Token, group));
        }
        catch (OperationCanceledException)
        { if (ModalOpen) CloseModal(); ShowToast("Đã hủy xuất file", ToastKind.Normal); return; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException)
        { if (ModalOpen) CloseModal(); ShowToast("Không ghi được file này: " + e.Message, ToastKind.Warn); return; }
        if (ModalOpen) CloseModal();
        ShowToast("Đã xuất “" + Path.GetFileName(path) + "”", ToastKind.Ok);
    }

    void DrawPlaylistPick()
    {
        var choose = Ui.Primary("Chọn file…", () =>
        {
            var d = new OpenFileDialog
            {
                Title = "Chọn danh sách phát",
                Filter = "Danh sách phát|*.gsplayer;*.m3u;*.m3u8",
            };
            if (d.ShowDialog(this) == true) OpenPlaylistFile(d.FileName);
        });
        choose.HorizontalAlignment = HorizontalAlignment.Center;
        choose.Margin = new Thickness(0, 10, 0, 0);

        var drop = DropTitle("Kéo thả file .gsplayer hoặc .m3u vào đây");
        drop.HorizontalAlignment = HorizontalAlignment.Center;
        var hint = Ui.T("Ở màn hình nào cũng kéo thả được. Chưa có gì thay đổi cho tới khi bấm nút nhập ở bước sau.",
                        13, "Ink2", wrap: true);
        hint.TextAlignment = TextAlignment.Center;
        hint.Margin = new Thickness(0, 9, 0, 0);

        var zone = new Border
        {
            BorderThickness = new Thickness(2), CornerRadius = new CornerRadius(10), Padding = new Thickness(16),
            Child = Ui.Col(drop, choose, hint),
        };
        zone.SetResourceReference(Border.BorderBrushProperty, "Line2");

        ShowModal(Ui.Col(HeadRow("Nhập danh sách nhạc", CloseBtn("Đóng (Esc)", CloseModal)), zone), 720);
    }

    async void OpenPlaylistFile(string path)
    {
        try
        {
            // Only the read runs on the worker; after the await, Resolve and DrawPreview run on
            // the UI thread.
            var pl = await Task.Run(() => PlaylistIO.Read(path));
            Resolve(pl);
            DrawPreview(pl, "library", true);
        }
        catch (PlaylistException e) { ShowToast(e.Message, ToastKind.Warn); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { ShowToast("Không đọc được file này", ToastKind.Warn); }
    }

    Track? FindInLib(PlaylistItem x)
    {
        // A non-empty hash is tried first; otherwise the file stem, normalised with Text.Vn, is
        // compared with each track's stem or SearchKey, and the first match wins.
        if (x.Hash.Length > 0 && _lib.FindByHash(x.Hash) is { } byHash) return byHash;
        string key = Text.Vn(Path.GetFileNameWithoutExtension(x.File));
        return _lib.Tracks.FirstOrDefault(t =>
            Text.Vn(Path.GetFileNameWithoutExtension(t.FileName)) == key || t.SearchKey == key);
    }

    void Resolve(Playlist pl)
    {
        foreach (var x in pl.Items)
        {
            // Items that already have a path are left alone, and a library match is used only if
            // its file still exists, otherwise the item stays unresolved.
            if (x.ResolvedPath is not null) continue;
            if (FindInLib(x) is { } t && File.Exists(t.FilePath)) x.ResolvedPath = t.FilePath;
        }
    }

    /// <summary>
    /// An item has audio when it carries its own entry or has been matched to a file on disk.
    /// </summary>
    static bool HasAudio(PlaylistItem x) => x.Entry is not null || x.ResolvedPath is not null;
}
