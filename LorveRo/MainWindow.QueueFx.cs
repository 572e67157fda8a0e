using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LorveRo.Controls;
using LorveRo.Playback;
using LorveRo.Model;
using LorveRo.Audio;
using LorveRo.Library;

namespace LorveRo;

public partial class MainWindow
{
    #region Hàng chờ: kéo mọi vị trí, xếp bài đang chơi

    /// <summary>Một dòng được đưa vào hàng chờ; nằm gọn trong <see cref="QList"/>.</summary>
    FrameworkElement MakeQueueRow(int k, Track it, bool isHead, bool played = false)
    {
        var r = new Grid { MinHeight = 34 };
        r.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
        r.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        r.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        r.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var num = Ui.T((k + 1).ToString(), 13, "Ink2", FontWeights.Bold);
        num.TextAlignment = TextAlignment.Center;
        r.Children.Add(num);
        var nm = Ui.T(it.Name, 13.5, it.Missing ? "RedText" : "Ink", FontWeights.SemiBold, true);
        nm.Margin = new Thickness(6, 0, 0, 0);
        nm.ToolTip = it.Missing ? "THIẾU FILE: " + it.FileName : GroupText(it);
        Grid.SetColumn(nm, 1);
        r.Children.Add(nm);
        var dur = Ui.Num(Text.Fmt(it.Len, false), 13, "Ink2");
        dur.Margin = new Thickness(6, 0, 0, 0);
        Grid.SetColumn(dur, 2);
        r.Children.Add(dur);
        if (played)
        {
            // Đã phát trong vòng hiện tại: mờ đi, bài vẫn giữ chỗ để quay vòng đúng cả danh sách.
            foreach (var g in new FrameworkElement[] { num, nm, dur }) g.Opacity = 0.5;
            // Only a present file gets the played tooltip, so the missing-file text set above is
            // not overwritten.
            if (!it.Missing) nm.ToolTip = "Đã phát trong vòng này. " + GroupText(it);
        }
        // Ngay bên phải một bài đang chơi là nút DỪNG thay cho nút phát.
        Button play;
        if (C.IsPlaying(it))
        {
            play = QBtn("stop", "Dừng bài này ngay. Nhầm thì bấm ⌫ để phát lại từ chỗ vừa dừng",
                          () => StopFromRow(it));
            play.SetResourceReference(Control.BackgroundProperty, "RedTint");
            play.SetResourceReference(Control.BorderBrushProperty, "Red");
            play.SetResourceReference(Control.ForegroundProperty, "RedText");
        }
        else
        {
            play = QBtn("play", "Phát ngay", () => C.PlayItem(it, false));
            play.SetResourceReference(Control.BackgroundProperty, "Green");
            play.BorderBrush = Ui.Hex("#2fdc7a");
            play.Foreground = Brushes.White;
        }
        // Missing files and JackLost only disable a play button. A stop button on a playing track
        // always stays usable.
        if (!C.IsPlaying(it))
        {
            play.IsEnabled = !it.Missing && !C.JackLost;
            if (it.Missing) play.ToolTip = "Thiếu file nhạc, chưa phát được";
        }
        // k is captured when the row is built. The queue view has to be rebuilt whenever the order
        // changes, or these buttons act on old positions.
        var up = QBtn("chev-up", "Lên", () => C.SwapQueue(k, k - 1));
        var dn = QBtn("chev-down", "Xuống", () => C.SwapQueue(k, k + 1));
        // Up is disabled on the first row and down on the last, so SwapQueue is never asked for
        // index -1 or Count.
        up.IsEnabled = k > 0;
        dn.IsEnabled = k < C.Queue.Count - 1;
        var x = QBtn("x", "Bỏ khỏi hàng chờ", () => { C.RemoveQueueAt(k); ShowToast("Đã bỏ “" + it.Name + "” khỏi hàng chờ"); });
        foreach (var btn in new[] { up, dn, x }) btn.Width = 26;
        x.Margin = new Thickness(8, 0, 0, 0);
        // Ba nút bên phải chỉ để đó cho đỡ rối; rê vào dòng thì đủ rõ.
        var extra = new StackPanel { Orientation = Orientation.Horizontal, Visibility = Visibility.Collapsed };
        extra.Children.Add(up); extra.Children.Add(dn); extra.Children.Add(x);
        var tools = new StackPanel { Orientation = Orientation.Horizontal,
                                       Margin = new Thickness(6, 1, 0, 1) };
        tools.Children.Add(play); tools.Children.Add(extra);
        Grid.SetColumn(tools, 3);
        r.Children.Add(tools);
        var row = new Border { Child = r, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(7),
                                Padding = new Thickness(4, 0, 4, 0), Margin = new Thickness(0, 1, 0, 1),
                                Background = Brushes.Transparent, BorderBrush = Brushes.Transparent };
        if (isHead)
        {
            row.SetResourceReference(Border.BackgroundProperty, "AmberTint");
            row.SetResourceReference(Border.BorderBrushProperty, "Amber");
        }
        // Opacity is used instead of collapsing, so the tools column keeps the same width and rows
        // don't shift on hover.
        extra.Visibility = Visibility.Visible;      // mờ đi khi không rê chuột
        extra.Opacity = .4;
        row.MouseEnter += (_, _) => extra.Opacity = 1;
        row.MouseLeave += (_, _) => extra.Opacity = .4;
        // Kéo dòng để xếp lại thứ tự, giữ chuột và rê. Đè được lên tên bài vì loạt sự kiện
        // này chạy trước; bấm trên một nút thì không bắt đầu kéo.
        Point? dragFrom = null;
        row.PreviewMouseLeftButtonDown += (_, e) =>
            dragFrom = e.OriginalSource is DependencyObject o && IsInside<System.Windows.Controls.Primitives.ButtonBase>(o) ? null : e.GetPosition(row);
        row.PreviewMouseMove += (_, e) =>
        {
            if (dragFrom is not { } p || e.LeftButton != System.Windows.Input.MouseButtonState.Pressed) return;
            var now = e.GetPosition(row);
            // A drag only starts once the pointer has moved 8 px or more on either axis from the
            // press. Small jitter during a click stays a click.
            if (Math.Abs(now.X - p.X) < 8 && Math.Abs(now.Y - p.Y) < 8) return;
            // DoDragDrop blocks until the drop finishes. The start point is cleared first, so
            // moves after it returns cannot start a second drag without a new press.
            dragFrom = null;
            DragDrop.DoDragDrop(row, new DataObject(TrackDrag, it), DragDropEffects.Move | DragDropEffects.Copy);
        };
        row.PreviewMouseLeftButtonUp += (_, _) => dragFrom = null;
        r.Cursor = System.Windows.Input.Cursors.SizeNS;
        return row;
    }

    /// <summary>
    /// Kéo một bài vào danh sách. Trỏ vào ô nào thì rơi ngay vào ô đó:
    /// giữa hai dòng, lên đầu, xuống cuối, thậm chí lên đầu khi đang phát giữa chừng.
    /// </summary>
    void WireQueueDrop()
    {
        QScroll.DragOver += (_, e) =>
        {
            // Drags without a track are left unhandled, so other drags such as file drops keep
            // their normal handling.
            if (!e.Data.GetDataPresent(TrackDrag)) return;
            e.Effects = DragDropEffects.Move;
            e.Handled = true;
            ShowQueueDropLine(QueueSlotAt(e.GetPosition(QHost)));
        };
        QScroll.DragLeave += (_, _) => QDropLine.Visibility = Visibility.Collapsed;
        QScroll.Drop += (_, e) =>
        {
            QDropLine.Visibility = Visibility.Collapsed;
            if (e.Data.GetData(TrackDrag) is not Track t) return;
            e.Handled = true;
            // This is read before PlaceInQueue. Dropping a track that is already queued only
            // reorders it, with no toast.
            bool wasQueued = C.Queue.Contains(t);
            C.PlaceInQueue(t, QueueSlotAt(e.GetPosition(QHost)));
            if (!wasQueued) ShowToast("Đã xếp “" + t.Name + "” vào hàng chờ, thứ " + (C.Queue.IndexOf(t) + 1), ToastKind.Ok);
        };
    }

    /// <summary>Các dòng trong hàng chờ, dòng do tính năng khác dựng để đó bị bỏ qua.</summary>
    List<FrameworkElement> QueueRows() =>
        QList.Children.OfType<Border>().Take(C.Queue.Count).Cast<FrameworkElement>().ToList();

    /// <summary>Ô mà một điểm trong cuộn nhìn thuộc về tùy theo điểm đó nằm trên hay dưới giữa một dòng.</summary>
    int QueueSlotAt(Point p)
    {
        // Returns the index of the first row whose vertical middle is below the point, or Count to
        // append. For example, with rows 34 tall at y 0 and 36, y 10 gives slot 0, y 20 gives 1
        // and y 80 gives 2. An empty queue gives 0.
        var rows = QueueRows();
        for (int k = 0; k < rows.Count; k++)
        {
            double mid = rows[k].TranslatePoint(new Point(), QHost).Y + rows[k].ActualHeight / 2;
            if (p.Y < mid) return k;
        }
        return rows.Count;
    }

    /// <summary>Vạch kéo xuống ngay mép trên của dòng sẽ được chèn, hoặc ngay sau dòng cuối.</summary>
    void ShowQueueDropLine(int slot)
    {
        var rows = QueueRows();
        // With no rows, the line sits near the top of the host.
        double y = 2;
        if (slot < rows.Count)
            y = rows[slot].TranslatePoint(new Point(), QHost).Y;
        else if (rows.Count > 0)
            y = rows[^1].TranslatePoint(new Point(0, rows[^1].ActualHeight), QHost).Y;
        // Shifted up 1.5 so the line sits across the row edge. Math.Max stops the margin going
        // negative at the top.
        QDropLine.Margin = new Thickness(8, Math.Max(0, y - 1.5), 8, 0);
        QDropLine.Visibility = Visibility.Visible;
    }

    void OnQueueClear(object s, RoutedEventArgs e)
    {
        int n = C.Queue.Count;
        if (n == 0) return;
        ConfirmDelete("Bỏ hết " + n + " bài khỏi hàng chờ?", "Bài vẫn còn trong kho nhạc, chỉ ra khỏi hàng chờ.",
                       "Bỏ hết " + n + " bài", ClearQueueNow);
    }

    /// <summary>Bỏ hết bài đang có trong hàng chờ. Bài vẫn còn trong mục nhạc.</summary>
    void ClearQueueNow()
    {
        int n = C.Queue.Count;
        // This runs later as the confirm callback, so the count is read and checked again.
        if (n == 0) return;
        C.ReplaceQueue(System.Array.Empty<Track>());
        ShowToast("Đã bỏ hết " + n + " bài khỏi hàng chờ");
    }

    static Button QBtn(string icon, string tip, System.Action a)
    {
        var b = Ui.IconBtn("Btn", icon, a, tip, icon is "play" or "stop" ? 14 : 16);
        (b.Width, b.Height) = (30, 30);
        b.Margin = new Thickness(2, 0, 0, 0);
        Ui.SetRadius(b, new CornerRadius(5));
        return b;
    }
    #endregion

    #region Hiệu ứng

    void OnAutoQueue(object s, RoutedEventArgs e)
    {
        C.AutoQueue = AutoQueueBox.IsChecked == true;
        // The setting is saved at once, so it carries over to the next session.
        _set.AutoQueue = C.AutoQueue; _set.Save();
    }

    void BuildFxGrid()
    {
        for (int k = 0; k < 9; k++)
        {
            // The for variable is shared by all iterations. Each closure needs its own copy, or
            // every key would act on the last value.
            int idx = k;
            // Thanh % đã phát nằm ngay trong nút, nên tên hiệu ứng nới rộng tới mép phải.
            var inner = new Grid { ClipToBounds = true };                // không cho thanh phát tràn ra ngoài nút
            var fill = new Border { HorizontalAlignment = HorizontalAlignment.Left, Opacity = .28, Width = 0 };
            inner.Children.Add(fill);
            var frame = new Border { HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center,
                                       Width = 25, Height = 25, CornerRadius = new CornerRadius(5), BorderThickness = new Thickness(1),
                                       Margin = new Thickness(5, 0, 0, 0) };
            frame.SetResourceReference(Border.BackgroundProperty, "FxKeyBg");
            var keyT = Ui.T((k + 1).ToString(), 14, "FxKeyInk", FontWeights.ExtraBold);
            keyT.HorizontalAlignment = HorizontalAlignment.Center;
            frame.Child = keyT;
            inner.Children.Add(frame);
            var nameT = Ui.T("", 12.5, "Ink", FontWeights.SemiBold, true, true);
            nameT.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
            nameT.LineHeight = 15;
            // With LineHeight 15, two lines take 30 and fit under 32. A third line would need 45
            // and is cut.
            nameT.MaxHeight = 32;                                            // tối đa 2 dòng, dư tự cắt
            // 36 = frame margin 5 + frame width 25 + a 6 px gap.
            nameT.Margin = new Thickness(36, 0, 3, 0);
            inner.Children.Add(nameT);
            var b = Ui.Btn("Btn", inner, () => OnFxClick(idx),
                            null);
            b.Height = 44;
            b.Margin = new Thickness(2);
            b.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            b.VerticalContentAlignment = VerticalAlignment.Stretch;     // inner giãn ngang, nên thanh mới hiện
            Ui.SetRadius(b, new CornerRadius(8));
            b.MouseRightButtonUp += (_, e) => { FxMenu(b, idx); e.Handled = true; };   // mở menu
            b.AllowDrop = true;
            b.Drop += (_, e) => OnFxDrop(idx, e);
            _fxViews[k] = new FxView(b, nameT, Ui.T("", 14, "Ink"), fill, frame);
            FxGrid.Children.Add(b);
        }
    }

    void OnFxClick(int idx)
    {
        // An empty key opens the file picker instead of playing.
        if (C.Fx[idx].Empty) PickFxFile(idx);
        else C.PlayFx(idx);
    }

    void OnFxDrop(int idx, DragEventArgs e)
    {
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] files || files.Length == 0) return;
        // One existing audio file goes to this key. A folder or several audio files go to
        // AskFxFiles. Anything else is left unhandled.
        if (files.Length == 1 && File.Exists(files[0]) && Catalog.IsAudio(files[0]))
        {
            e.Handled = true; DropOverlay.Visibility = Visibility.Collapsed;
            _ = AssignFxAsync(idx, files[0]);
        }
        else if (files.Any(Directory.Exists) || files.Count(Catalog.IsAudio) > 1)
        {
            // Thả một thư mục nguyên hoặc cả lô file: hỏi rồi gán rải qua các phím còn trống.
            e.Handled = true; DropOverlay.Visibility = Visibility.Collapsed;
            AskFxFiles(files);
        }
    }

    void PickFxFile(int idx)
    {
        var d = new Microsoft.Win32.OpenFileDialog { Title = "Chọn file hiệu ứng cho phím " + (idx + 1), Filter = AudioFilter };
        if (d.ShowDialog(this) == true) _ = AssignFxAsync(idx, d.FileName);
    }

    /// <summary>Menu chuột phải trên một phím hiệu ứng: file, màu, đổi tên, xóa.</summary>
    void FxMenu(Button anchor, int idx)
    {
        var f = C.Fx[idx];
        var items = new List<MenuEntry>
        {
            new(f.Empty ? "Chọn file…" : "Đổi file…", () => PickFxFile(idx), "music", false),
            new("Chọn cả thư mục hiệu ứng…", PickFxFolder, "folder", false),
        };
        if (!f.Empty)
        {
            items.Add(new("Đổi tên…", () => AskText("Tên hiệu ứng", f.Name, v => { f.Name = v; SaveFx(); UpdateFxLabels(); }), "pencil", false));
            foreach (var c in Catalog.FxColors.Keys)
                items.Add(new("Màu " + ColorName(c), () => { f.Color = c; SaveFx(); UpdateFxLabels(); }, Catalog.FxColors[c], false));
            items.Add(new("Xóa hiệu ứng này…", () => AskDeleteFx(idx), "trash", true));
        }
        if (C.Fx.Any(x => !x.Empty)) items.Add(new("Xóa tất cả hiệu ứng…", AskDeleteAllFx, "trash", true));
        ShowMenu(anchor, "HIỆU ỨNG PHÍM " + (idx + 1), items);
    }

    static string ColorName(string c) => c switch
    {
        "green" => "xanh lá", "gold" => "vàng", "pink" => "hồng", "blue" => "xanh dương",
        "violet" => "tím", "teal" => "ngọc", "red" => "đỏ", _ => "xám",
    };

    async Task AssignFxAsync(int idx, string path)
    {
        var f = C.Fx[idx];
        // The old copy is remembered before loading replaces FilePath. It is removed only after
        // the new file loaded and was saved, so a failed load keeps the key and its file as they
        // were.
        string? oldCopy = f.FilePath;
        var err = await LoadFxInto(idx, path);
        if (err is not null) { ShowToast(err, ToastKind.Warn); return; }
        SaveFx();
        UpdateFxLabels();
        if (oldCopy is not null) DeleteUnusedFxFiles([oldCopy]);
        ShowToast("Đã gán “" + f.Name + "” vào phím " + f.Key, ToastKind.Ok);
    }

    /// <summary>
    /// Nạp file hiệu ứng vào một phím. Chép về thư mục bên mình trước rồi mới đọc,
    /// vì thế sau này dọn file hay chuyển ổ đĩa cũng không mất tiếng của phím đó.
    /// </summary>
    async Task<string?> LoadFxInto(int idx, string path)
    {
        var f = C.Fx[idx];
        string dest; IntPtr s; double dur;
        try
        {
            bool isVideo = Catalog.IsVideo(path);
            // From a video only the sound is extracted, saved as .m4a.
            string ext = isVideo ? ".m4a" : Path.GetExtension(path).ToLowerInvariant();
            dest = Path.Combine(AppPaths.FxDir,
                $"fx{idx + 1}_{Text.StableHash(path + DateTime.Now.Ticks)}{ext}");
            int rc = await Task.Run(() =>
            {
                if (isVideo) return AudioEngine.ExtractAudio(path, dest);
                File.Copy(path, dest, true); return 0;
            });
            // ErrNoAudio from ExtractAudio gets the no-sound message. Any other non-zero code gets the
            // general one.
            if (rc != 0) return rc == AudioEngine.ErrNoAudio ? "Video này chỉ có hình, không có tiếng" : "Không lấy được phần tiếng của video này";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { return "Không đọc được file này"; }
        (s, dur) = await Task.Run(() => { double d; return (_engine.LoadSample(dest, 600, out d), d); });
        // A zero handle means the sample did not load. The new copy is removed in the background
        // and the key is left untouched.
        if (s == 0) { _ = Task.Run(() => MusicLibrary.DeleteFiles([dest])); return "File này không phát được, chọn file khác"; }
        // The previous sample is freed only after the new one loaded.
        if (f.Sample != 0) _engine.FreeSample(f.Sample);
        f.Sample = s; f.Dur = dur; f.FilePath = dest;
        f.Name = Text.FxName(Path.GetFileName(path));
        return null;
    }

    void SaveFx()
    {
        // Only assigned keys are stored. Index keeps each one on its own key.
        var list = C.Fx.Where(f => !f.Empty).Select(f => new FxSaved(f.Index, f.Name, f.Color, f.FilePath, f.Dur)).ToArray();
        _lib.SetKv("hieu_ung", JsonSerializer.Serialize(list));
    }

    void RestoreFx()
    {
        var raw = _lib.GetKv("hieu_ung");
        if (raw is not null)
        {
            // A stored value that is not valid JSON is ignored, and the keys keep their current
            // state.
            try
            {
                foreach (var d in JsonSerializer.Deserialize<FxSaved[]>(raw) ?? [])
                {
                    // Entries for keys outside 0..8 are skipped.
                    if (d.Index is < 0 or > 8) continue;
                    var f = C.Fx[d.Index];
                    f.Name = d.Name;
                    // An unknown colour falls back to green. UpdateFxLabels indexes FxColors
                    // directly and needs a known key.
                    f.Color = Catalog.FxColors.ContainsKey(d.Color) ? d.Color : "green";
                    f.FilePath = d.File; f.Dur = d.Dur;
                }
            }
            catch (JsonException) { }
        }
        UpdateFxLabels();
    }

    void LoadAllFx()
    {
        foreach (var f in C.Fx)
        {
            if (f.Empty) continue;
            var slot = f; var path = f.FilePath!;
            _ = Task.Run(() =>
            {
                double d; var s = _engine.LoadSample(path, 600, out d);
                if (s == 0) return;
                // The new sample is put in place before the old one is freed. A failed load keeps
                // whatever the key already had, and a key given another file meanwhile keeps that.
                Dispatcher.BeginInvoke(() =>
                {
                    if (slot.FilePath != path) { _engine.FreeSample(s); return; }
                    IntPtr old = slot.Sample; slot.Sample = s; slot.Dur = d;
                    if (old != 0) _engine.FreeSample(old);
                });
            });
        }
    }

    void UpdateFxLabels()
    {
        for (int k = 0; k < 9; k++)
        {
            var f = C.Fx[k]; var v = _fxViews[k];
            // f.Color must be a key of FxColors, or this throws.
            var col = Ui.Hex(Catalog.FxColors[f.Color]);
            v.Name.Text = f.Empty ? "(chưa gán)" : f.Name;
            v.Name.SetResourceReference(TextBlock.ForegroundProperty, f.Empty ? "Muted" : "Ink");
            v.KeyBox.BorderBrush = f.Empty ? Ui.Res("Line2") : col;
            v.Fill.Background = col;
            v.B.ToolTip = f.Empty ? "Bấm để chọn file. Kéo thả file (hoặc cả thư mục) vào đây cũng được"
                : f.Name + " · " + Text.Fmt(f.Dur, false) + " · bấm chuột phải để đổi";
        }
    }
    #endregion
}
