/*
 * Drives three parts of the main window: the nine effect pads, the per-track editor panel, and the
 * license screen. UpdateFx redraws the pads from the effect slots held by C. The editor's controls
 * are built once by BuildItemEditor. OpenItemEd then points _editItem at a track, and FillItemEd
 * copies its values in while _iFilling is set, so control handlers do not write them back. Each
 * user edit goes through ItemChanged, which marks the track, syncs the players and saves the
 * library. The license views read _lic.Status, and _lockShown records whether the modal was opened
 * while locked, which decides how Unlock finishes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using LorveRo.Audio;
using LorveRo.Controls;
using LorveRo.Licensing;
using LorveRo.Model;
using LorveRo.Playback;
using static LorveRo.Controls.Ui;

namespace LorveRo;

/// <summary>Giao diện của MainWindow: view hiệu ứng, thanh nút cắt, hộp sửa bài, mua key.</summary>
public partial class MainWindow
{
    /// <summary>
    /// Redraws all nine effect pads and the summary line, so C.Fx must hold at least nine slots and
    /// _fxViews must match it index for index.
    /// </summary>
    private void UpdateFx()
    {
        var names = new List<string>();
        for (var i = 0; i < 9; i++)
        {
            var x = C.Fx[i];
            var v = _fxViews[i];
            // A pad that is stopped, or has no known length, gets a fill of 0, and the Dur > 0
            // guard avoids dividing by zero. Example: Pos 3 of Dur 12 gives 0.25, so the fill is a
            // quarter of the border's width.
            var p = x.Playing && x.Dur > 0 ? x.Pos / x.Dur : 0;
            // The clamp keeps the fill inside the border if Pos runs past Dur.
            v.Fill.Width = v.B.ActualWidth * Math.Clamp(p, 0, 1);
            if (x.Playing)
            {
                // Shows the time left (Dur − Pos), not the time played.
                names.Add(x.Name + " " + Text.Fmt(x.Dur - x.Pos));
                v.B.BorderBrush = Ui.Hex(Catalog.FxColors[x.Color]);
            }
            else
            {
                // A resource reference rather than a fixed brush, so a stopped pad's border
                // follows theme changes.
                v.B.SetResourceReference(Control.BorderBrushProperty, "BtnLine");
            }
        }
        FxActive.Text = string.Join(" · ", names);
        // When any pad is playing, the active icon and the stop button are shown and the hint is
        // hidden; when none is, the reverse.
        var busy = names.Count > 0;
        FxActiveIcon.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        BtnFxStop.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        FxHint.Visibility = busy ? Visibility.Collapsed : Visibility.Visible;
    }

    private void OnFxStopAll(object s, RoutedEventArgs e)
    {
        // Redraws the pads straight after stopping them, so the borders, fills and stop button
        // drop at once.
        C.StopAllFx(false);
        UpdateFx();
    }

    /// <summary>Nội dung hộp sửa bài: chọn phần để chạy, độ to, fade. Làm một lần dùng mỗi lần mở.</summary>
    private void BuildItemEditor()
    {
        // Lays out one editor row: a label fixed at 118 px docked left, with the control filling
        // the rest of the width.
        static FrameworkElement Row(string label, FrameworkElement ctl)
        {
            var row = new DockPanel { Margin = new Thickness(0, 0, 0, 11) };
            var lab = T(label, 13, "Ink2");
            lab.Width = 118;
            DockPanel.SetDock(lab, Dock.Left);
            row.Children.Add(lab);
            row.Children.Add(ctl);
            return row;
        }
        // The option values are whole-second strings because Picked parses them with int.Parse; a
        // non-integer value would throw.
        _iWarn = new SegGroup(("10", "10 s"), ("15", "15 s"), ("20", "20 s"), ("30", "30 s"));
        _iWarn.Picked += v =>
        {
            if (_editItem == null) return;
            _editItem.Warn = int.Parse(v);
            _iWarn.Value = v;
            ItemChanged();
        };
        _iFi = new TextBox { Height = 32, FontSize = 14 };
        _iFo = new TextBox { Height = 32, FontSize = 14 };
        // Both fade boxes share OnFadeBox and differ only in the setter lambda, which picks the
        // track field to write.
        _iFi.TextChanged += (_, _) => OnFadeBox(_iFi, (t, v) => t.FadeIn = v);
        _iFo.TextChanged += (_, _) => OnFadeBox(_iFo, (t, v) => t.FadeOut = v);
        // fade vào/ra nằm cặp nhau trên một hàng, chỉ phần báo trước vẫn giữ hàng riêng
        var fades = new Grid { Margin = new Thickness(0, 0, 0, 11) };
        fades.ColumnDefinitions.Add(new ColumnDefinition());
        // A fixed 10 px spacer column sits between the fade-in and fade-out columns.
        fades.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
        fades.ColumnDefinitions.Add(new ColumnDefinition());
        var fi = Ui.Col(WithMargin(T("Lên dần đầu bài (giây)", 12.5, "Ink2"), 0, 0, 0, 4), _iFi);
        var fo = Ui.Col(WithMargin(T("Tắt dần cuối bài (giây)", 12.5, "Ink2"), 0, 0, 0, 4), _iFo);
        // The fade-in column needs no SetColumn call because column 0 is the default.
        Grid.SetColumn(fo, 2);
        fades.Children.Add(fi);
        fades.Children.Add(fo);
        // The slider covers −20 to +6 dB in 0.5 dB steps, the same range that FillItemEd clamps
        // the auto-loudness gain to.
        _iVol = new Slider
        {
            Minimum = -20, Maximum = 6, SmallChange = 0.5, LargeChange = 1,
            TickFrequency = 0.5, IsSnapToTickEnabled = true, VerticalAlignment = VerticalAlignment.Center,
        };
        _iVol.ValueChanged += (_, _) =>
        {
            // FillItemEd sets _iVol.Value, which raises ValueChanged. Without the _iFilling check,
            // just opening the editor would mark the track edited and save it.
            if (_iFilling || _editItem == null) return;
            _editItem.Vol = _iVol.Value;
            _iVolV.Text = Text.Db(_iVol.Value);
            ItemChanged();
        };
        _iVolV = T("", 13, "Ink", FontWeights.Bold);
        _iVolV.Width = 60;
        _iVolV.TextAlignment = TextAlignment.Right;
        var volRow = new DockPanel();
        DockPanel.SetDock(_iVolV, Dock.Right);
        volRow.Children.Add(_iVolV);
        volRow.Children.Add(_iVol);
        // The checkbox text is left empty here. FillItemEd writes it per track, because it depends
        // on the track's measured LUFS.
        _iLoudT = T("", 13, "Ink2", wrap: true);
        _iLoud = new CheckBox { Content = _iLoudT };
        // Uses Click rather than Checked, so setting IsChecked in FillItemEd does not fire this
        // handler.
        _iLoud.Click += (_, _) =>
        {
            if (_editItem == null) return;
            _editItem.Loud = _iLoud.IsChecked == true;
            ItemChanged();
        };
        ItemRight.Children.Add(fades);
        ItemRight.Children.Add(Row("Báo sắp hết trước", _iWarn));
        ItemRight.Children.Add(Row("Âm lượng", volRow));
        ItemRight.Children.Add(_iLoud);
    }

    /// <summary>Nhập giây fade: tối đa 15, sai thì bỏ, không động tới khi đang vẽ lại ngăn.</summary>
    private void OnFadeBox(TextBox b, Action<Track, double> set)
    {
        // Text that does not parse is ignored and the track keeps its old value, and the box is
        // not rewritten. The clamp limits accepted values: 20 becomes 15, and −3 becomes 0.
        if (_iFilling || _editItem == null) return;
        // Commas are turned into dots so that "2,5" parses as 2.5 under the invariant culture.
        if (double.TryParse(b.Text.Replace(',', '.'), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var v))
        {
            set(_editItem, Math.Clamp(v, 0, 15));
            ItemChanged();
        }
    }

    private void OpenItemEd(Track it)
    {
        // _editItem must be set before FillItemEd, which reads it and does nothing when it is
        // null.
        _editItem = it;
        FillItemEd();
        ItemEd.Visibility = Visibility.Visible;
    }

    private void FillItemEd()
    {
        var it = _editItem;
        if (it == null) return;
        // While this flag is set, the handlers of the controls being filled below return early.
        _iFilling = true;
        IName.Text = it.Name;
        INote.Text = it.Note;
        IFile.Text = it.FileName + " · dài " + Text.Fmt(it.Dur);
        _iWarn.Value = it.Warn.ToString();
        // Strips a trailing ",0", so a whole-second fade shows as "3" when Text.Dec renders it as
        // "3,0".
        _iFi.Text = Text.Dec(it.FadeIn).Replace(",0", "");
        _iFo.Text = Text.Dec(it.FadeOut).Replace(",0", "");
        _iVol.Value = it.Vol;
        _iVolV.Text = Text.Db(it.Vol);
        _iLoud.IsChecked = it.Loud;
        // Bài có LUFS thì ghi rõ số dB sẽ nâng/hạ, bài chưa đo thì báo đang đo
        if (it.Lufs is { } lufs)
        {
            // The gain needed to bring the track to −16 LUFS, limited to the slider's −20..+6
            // range. Example: −22 LUFS gives +6 (raise 6 dB), −9 gives −7 (lower 7 dB), and −30
            // would need +14 but is clamped to 6.
            var lev = Math.Clamp(-16 - lufs, -20, 6);
            _iLoudT.Text = "Tự cân độ to: bài đo được " + Text.Dec(lufs) + " LUFS → "
                           + (lev >= 0 ? "nâng " : "hạ ") + Text.Dec(Math.Abs(lev)) + " dB cho bằng các bài khác";
        }
        else
        {
            _iLoudT.Text = "Tự cân độ to: đang đo…";
        }
        // The flag is cleared before DrawItemWave, which only updates display controls.
        _iFilling = false;
        DrawItemWave();
    }

    private void CloseItemEd()
    {
        // Calling close when no track is open does nothing.
        if (_editItem == null) return;
        _editItem = null;
        ItemEd.Visibility = Visibility.Collapsed;
        // Takes keyboard focus away from the editor's text boxes before the panel is hidden.
        Root.Focus();
        _needRender = true;
    }

    private void OnItemClose(object s, RoutedEventArgs e) => CloseItemEd();

    /// <summary>Thay file của bài bằng file khác, chỉ khi bài không đang phát.</summary>
    private void OnItemReplace(object s, RoutedEventArgs e)
    {
        var it = _editItem;
        if (it == null) return;
        // Replacing the file is refused while the track is playing; DrawItemWave also disables the
        // button in that state.
        if (C.IsPlaying(it))
        {
            ShowToast("Bài này đang phát: dừng bài rồi mới thay được", ToastKind.Warn);
            return;
        }
        var dlg = new OpenFileDialog { Title = "Chọn bài thay cho “" + it.Name + "”", Filter = AudioFilter };
        // The task is started and not awaited, so the dialog handler returns at once;
        // ReplaceTrackAsync reports its own outcome through toasts.
        if (dlg.ShowDialog(this) == true) _ = ReplaceTrackAsync(it, dlg.FileName);
    }

    private async Task ReplaceTrackAsync(Track it, string path)
    {
        ShowToast("Đang đọc bài mới…", ToastKind.Normal);
        // The library returns null on success or an error message to show, and on an error the
        // track is left as it was.
        var err = await _lib.ReplaceFileAsync(it, path);
        if (err != null)
        {
            ShowToast(err, ToastKind.Warn);
            return;
        }
        // Clears C's cut for this track after the file changes. The editor is refilled only if it
        // is still showing this track.
        C.ForgetCut(it);
        if (_editItem == it) FillItemEd();
        _needRender = true;
        ShowToast("Đã thay bằng “" + it.Name + "”. Đoạn phát, fade, âm lượng riêng đã đặt lại theo bài mới");
    }

    /// <summary>Sau mọi sửa: đánh dấu, đồng bộ máy phát, ghi thư viện.</summary>
    private void ItemChanged()
    {
        // Order matters: the track is flagged edited, then pushed to the players, then saved, and
        // finally the views are asked to redraw.
        if (_editItem == null) return;
        _editItem.Edited = true;
        C.SyncItem(_editItem);
        _lib.Save(_editItem);
        _needRender = true;
    }

    private void OnItemName(object s, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (_iFilling || _editItem == null) return;
        // A blank or whitespace-only name falls back to the default label. Any rename clears Junk.
        var t = IName.Text.Trim();
        _editItem.Name = t.Length > 0 ? t : "Chưa đặt tên";
        _editItem.Junk = false;
        ItemChanged();
    }

    private void OnItemNote(object s, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (_iFilling || _editItem == null) return;
        _editItem.Note = INote.Text;
        ItemChanged();
    }

    private void DrawItemWave()
    {
        var it = _editItem;
        if (it == null) return;
        // Pos stays null when no player holds this track, so no playhead is drawn.
        var p = C.Players.FirstOrDefault(q => q.Item == it);
        IWave.Wave = it.Wave;
        // A length of 0 is replaced by 1 so the wave control never divides by zero.
        IWave.Dur = it.Dur > 0 ? it.Dur : 1;
        IWave.InP = it.InPoint;
        IWave.OutP = it.Out;
        IWave.FadeIn = it.FadeIn;
        IWave.FadeOut = it.FadeOut;
        IWave.Pos = p?.Pos;
        IWave.Refresh();
        IIn.Text = Text.Fmt(it.InPoint, true);
        IOut.Text = Text.Fmt(it.Out, true);
        ILen.Text = Text.Fmt(it.Len, true);
        // Delete is blocked while the track is sounding and replace while it is playing. Reset is
        // enabled only when a field that OnItemReset clears differs from its default.
        BtnItemDelete.IsEnabled = !C.IsSounding(it);
        BtnItemReplace.IsEnabled = !C.IsPlaying(it);
        BtnItemReset.IsEnabled = it.InPoint != 0 || it.OutP != null || it.FadeIn != 0 || it.FadeOut != 0 || it.Vol != 0;
    }

    private double IWaveSec(System.Windows.Input.MouseEventArgs e)
    {
        // Maps the pointer's X to seconds along the track. Math.Max(1, …) guards a zero width
        // before layout. Example: x 150 on a 300 px wave of a 200 s track gives 100 s. Callers
        // must have checked _editItem first.
        return Math.Clamp(e.GetPosition(IWave).X / Math.Max(1, IWave.ActualWidth), 0, 1) * _editItem!.Dur;
    }

    private void OnIWaveDown(object s, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (_editItem == null) return;
        var t = IWaveSec(e);
        // Grabs whichever handle is nearer the click, with ties going to the in point. Example: In
        // 10, Out 100, click at 60 gives distances 50 and 40, so "out" is chosen.
        _iDrag = Math.Abs(t - _editItem.InPoint) <= Math.Abs(t - _editItem.Out) ? "in" : "out";
        // Capturing the mouse keeps move and up events coming even when the pointer leaves the
        // wave.
        IWave.CaptureMouse();
        // Applies the press position at once, so a plain click moves the chosen handle.
        OnIWaveMove(s, e);
    }

    private void OnIWaveMove(object s, System.Windows.Input.MouseEventArgs e)
    {
        if (_iDrag == null || _editItem == null) return;
        var it = _editItem;
        // Snaps the drag position to tenths of a second.
        var t = Math.Round(IWaveSec(e) * 10) / 10;
        if (_iDrag == "in")
        {
            // Keeps the in point at 0 or more and at least 1 s before the out point. A manual move
            // clears AutoTrim.
            it.InPoint = Math.Max(0, Math.Min(t, it.Out - 1));
            it.AutoTrim = false;
        }
        else
        {
            // Keeps the out point at least 1 s after the in point and no later than Dur. Within
            // 0.05 s of the end it is stored as null. Example: with Dur 180, 179.97 gives null and
            // 120 gives 120.
            it.OutP = Math.Min(it.Dur, Math.Max(t, it.InPoint + 1)) >= it.Dur - 0.05 ? null : Math.Min(it.Dur, Math.Max(t, it.InPoint + 1));
        }
        // Saves on every mouse move during a drag, not only on release.
        ItemChanged();
    }

    private void OnIWaveUp(object s, System.Windows.Input.MouseButtonEventArgs e)
    {
        _iDrag = null;
        IWave.ReleaseMouseCapture();
    }

    /// <summary>Bỏ khoảng im ở đầu bài.</summary>
    private void OnItemSilence(object s, RoutedEventArgs e)
    {
        var it = _editItem;
        if (it == null) return;
        _ = TrimSilenceAsync(it);
    }

    private async Task TrimSilenceAsync(Track it)
    {
        var path = it.FilePath;
        // Analysis runs on the thread pool. Any exception becomes code 1, so it takes the same
        // "cannot read" path as a failed analysis.
        var (code, r) = await Task.Run(() =>
        {
            try { return (AudioEngine.Analyze(path, out var a, null), a); }
            catch { return (1, default(AnalysisResult)); }
        });
        if (code != 0)
        {
            ShowToast("Không đọc được file này", ToastKind.Warn);
            return;
        }
        // Nothing changes when the leading silence is under 0.05 s or the in point is already at
        // or past it.
        if (r.SilenceHeadS < 0.05 || it.InPoint >= r.SilenceHeadS)
        {
            ShowToast("Đầu đoạn đã không còn khoảng im", ToastKind.Normal);
            return;
        }
        // The new in point is the silence length rounded to hundredths. AutoTrim is set to mark
        // that the cut came from analysis.
        it.InPoint = Math.Round(r.SilenceHeadS, 2);
        it.AutoTrim = true;
        // Saved through the analysed track: the editor may have closed or moved to another one.
        it.Edited = true; C.SyncItem(it); _lib.Save(it); _needRender = true;
        ShowToast("Đã bỏ " + Text.Dec(r.SilenceHeadS) + " giây im đầu bài");
    }

    /// <summary>Trả bài về nguyên bản: bỏ cắt đầu/cuối, fade, âm lượng riêng.</summary>
    private void OnItemReset(object s, RoutedEventArgs e)
    {
        // Resets the same fields that DrawItemWave checks to enable this button, plus AutoTrim.
        var it = _editItem;
        if (it == null) return;
        it.InPoint = 0;
        it.OutP = null;
        it.FadeIn = 0;
        it.FadeOut = 0;
        it.Vol = 0;
        it.AutoTrim = false;
        // ItemChanged runs first so the players get the reset values. It sets Edited to true, so
        // Edited is then cleared and the track saved a second time.
        ItemChanged();
        it.Edited = false;
        _lib.Save(it);
        FillItemEd();
        ShowToast("Đã trả bài về nguyên bản");
    }

    // ── Bản quyền ──
    private void InitLicense()
    {
        _licDev = false;
        // The license state is read and written through the store under the key "bq". Refresh then
        // evaluates it against the current local time.
        _lic = LicenseManager.ForThisPc(() => _store.GetKv("bq"), v => _store.SetKv("bq", v));
        _lic.Refresh(DateTimeOffset.Now);
    }

    private void UpdateLicensePill()
    {
        var st = _lic.Status;
        // A licensed copy gets empty text, which hides the pill. The trial pill warns when 2 or
        // fewer days are left. Every other mode, ClockBack included, falls to the expired text.
        var (text, warn) = st.Mode switch
        {
            LicenseMode.Licensed => ("", false),
            LicenseMode.Trial => (st.DaysLeft <= 1 ? "Dùng thử · hôm nay là ngày cuối" : $"Dùng thử · còn {st.DaysLeft} ngày", st.DaysLeft <= 2),
            LicenseMode.Emergency => ($"Mở khẩn cấp · tới {st.EmergencyUntil:HH:mm dd/MM}", true),
            _ => ("Hết hạn dùng thử", true),
        };
        BtnTrial.Content = text;
        BtnTrial.Visibility = text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        Ui.SetState(BtnTrial, warn ? "warn" : "");
        Tip.SetText(BtnTrial, "Mua key 100.000đ, dùng vĩnh viễn. Xem mã máy, nhập key");
        // _licSetText may not exist yet, so it is updated only when set. Once licensed, it shows
        // its own text instead of the empty pill text.
        if (_licSetText != null)
            _licSetText.Text = st.Mode == LicenseMode.Licensed ? "Đã kích hoạt · vĩnh viễn" : text;
    }

    /// <summary>Bấm nút trên thanh trên: mở mục Bản quyền trong Cài đặt, cùng một chỗ với hộp kích hoạt khi hết hạn.</summary>
    private void OnLicenseClick(object s, RoutedEventArgs e)
    {
        SetPop.Visibility = Visibility.Collapsed;
        ShowLicense();
    }

    /// <summary>Mở màn Bản quyền trong cửa sổ Cài đặt, hết hạn thì không có nút đóng.</summary>
    private void ShowLicense()
    {
        // Cleared while the modal is being shown, then set afterwards from the lock state at that
        // moment.
        _lockShown = false;
        ShowModal(BuildLicensePanel(), 620);
        _lockShown = _lic.Status.Locked;
    }

    /// <summary>Nếu đang mở Cài đặt thì vẽ lại màn bản quyền, dùng sau khi nhập key thành công.</summary>
    private void RedrawLicense()
    {
        if (ModalOpen) ModalScroll.Content = BuildLicensePanel();
    }

    /// <summary>Nhập key xong ở trong Cài đặt thì vẽ lại màn bản quyền, đang mở từ chỗ hết hạn thì đóng Cài đặt.</summary>
    private async void Unlock(string msg)
    {
        // When the license screen was opened as the lock, a successful key closes the modal and
        // starts audio (unless _licDev is set). Otherwise the open screen is rebuilt in place.
        var wasLocked = _lockShown;
        _lockShown = false;
        UpdateLicensePill();
        if (!wasLocked)
        {
            RedrawLicense();
            ShowToast(msg);
            return;
        }
        CloseModal();
        ShowToast(msg);
        if (!_licDev) await StartAudioAsync();
    }

    /// <summary>Màn Bản quyền: trạng thái, giá, mã máy, bản dựng, tác giả. Dùng cho Thông tin và cửa chặn.</summary>
    private FrameworkElement BuildLicensePanel()
    {
        var st = _lic.Status;
        bool locked = st.Locked;
        var p = new StackPanel();
        // The version comes from the assembly metadata. A missing version leaves the label empty.
        var v = typeof(MainWindow).Assembly.GetName().Version;
        var ver = T(v == null ? "" : $"Phiên bản {v.Major}.{v.Minor}.{v.Build}", 12.5, "Muted");
        var head = new DockPanel { Margin = new Thickness(0, 0, 0, 14) };
        // A locked screen gets no close button, so the user cannot leave it from here.
        if (!locked)
        {
            var x = IconBtn("Btn", "x", CloseModal, "Đóng (Esc)", 14);
            x.Width = 30;
            x.Height = 30;
            x.Margin = new Thickness(12, 0, 0, 0);
            DockPanel.SetDock(x, Dock.Right);
            head.Children.Add(x);
        }
        // Right-docked children stack from the right edge in the order they are added. The title
        // is added last, so it fills the remaining width on the left.
        DockPanel.SetDock(ver, Dock.Right);
        head.Children.Add(ver);
        head.Children.Add(T("Bản quyền LorveRo", 19, "Ink", FontWeights.Bold));
        p.Children.Add(head);
        p.Children.Add(StatusCard(st));
        // Unlicensed states get the purchase block. A licensed copy gets only the machine row.
        if (st.Mode != LicenseMode.Licensed)
        {
            p.Children.Add(BuyBlock());
        }
        else
        {
            p.Children.Add(MachineRow(false));
        }
        p.Children.Add(AuthorCard());
        p.Children.Add(LicenseFooter(st));
        return p;
    }

    private Border StatusCard(LicenseStatus st)
    {
        // Used in the trial and expired texts only.
        var day = st.LastDay.ToString("dd/MM/yyyy");
        string? icon;
        string tone, tint, title, body;
        switch (st.Mode)
        {
            case LicenseMode.Licensed:
                icon = "check"; tone = "Green"; tint = "GreenTint";
                title = "Đã kích hoạt · Vĩnh viễn";
                // Assumes License is set whenever the mode is Licensed; a null there would throw.
                body = $"Đăng ký cho {st.License!.Customer}. Key số {st.License.Id:0000}, cấp ngày {st.License.Issued:dd/MM/yyyy}. "
                       + "Được cập nhật miễn phí mọi bản mới, hỗ trợ cài đặt, sử dụng qua Zalo.";
                break;
            case LicenseMode.Trial:
                // The trial card turns amber at 2 days or fewer, the same threshold as the pill's
                // warning.
                icon = null; tone = st.DaysLeft <= 2 ? "Amber" : "Line2"; tint = st.DaysLeft <= 2 ? "AmberTint" : "Panel2";
                title = st.DaysLeft <= 1 ? "Đang dùng thử · hôm nay là ngày cuối" : $"Đang dùng thử · còn {st.DaysLeft} ngày";
                body = "Dùng đủ tính năng tới hết ngày " + day + ". "
                       + "Sau đó phải nhập key mới phát được nhạc; kho nhạc, nhóm, hiệu ứng vẫn giữ nguyên.";
                break;
            case LicenseMode.Emergency:
                icon = "alert"; tone = "Amber"; tint = "AmberTint";
                title = $"Đang mở khẩn cấp · tới {st.EmergencyUntil:HH:mm} ngày {st.EmergencyUntil:dd/MM}";
                body = "Máy này đã dùng lần mở khẩn cấp duy nhất. Nhập key trước khi hết giờ để dùng tiếp.";
                break;
            case LicenseMode.ClockBack:
                icon = "alert"; tone = "Red"; tint = "RedTint";
                title = "Ngày giờ trên máy đang bị lùi";
                body = "Ngày giờ của Windows sớm hơn lần mở phần mềm trước. "
                       + "Chỉnh lại ngày giờ cho đúng rồi mở lại phần mềm, hoặc nhập key để dùng ngay.";
                break;
            default:
                icon = "alert"; tone = "Red"; tint = "RedTint";
                title = "Hết hạn dùng thử";
                body = "Dùng thử đã hết sau ngày " + day
                       + ". Nhập key để phát nhạc tiếp; kho nhạc, nhóm, hiệu ứng vẫn còn nguyên.";
                break;
        }
        var head = new StackPanel { Orientation = Orientation.Horizontal };
        if (icon != null)
        {
            var ic = Icon(icon, 20);
            ic.Margin = new Thickness(0, 0, 8, 0);
            // Maps the card tone to its icon colour: Green and Amber use their text resources, and
            // every other tone uses "Red".
            ic.SetResourceReference(IconView.ForegroundProperty, tone == "Green" ? "GreenText" : tone == "Amber" ? "AmberText" : "Red");
            head.Children.Add(ic);
        }
        head.Children.Add(T(title, 17, "Ink", FontWeights.Bold));
        var msg = T(body, 13.5, "Ink2", wrap: true);
        msg.Margin = new Thickness(0, 6, 0, 0);
        var card = Card(Col(head, msg), new Thickness(14, 12, 14, 12), tone, tint);
        card.BorderThickness = new Thickness(1.5);
        return card;
    }
}
