/*
 * Builds the license purchase and contact panels and refreshes the now-playing area of the main
 * window: banner, tag, end-of-track line, remaining time, waveform, meters, the GO button and the
 * transport buttons. The license pieces call _lic and return to the rest of the window through
 * Unlock, CloseModal, RedrawLicense and Close. The Update methods read state through C and _engine
 * and keep private fields (_duckVisual, _lastNowKey, _goReady, _lastJackLost, _lvl, _peak) between
 * calls, so their smoothing and change detection only work when they are called repeatedly. The
 * waveform handlers share _scrub so a drag started in OnWaveDown can finish in OnWaveUp.
 */
using LorveRo.Controls;
using LorveRo.Licensing;
using LorveRo.Model;
using LorveRo.Playback;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace LorveRo;

public partial class MainWindow : Window
{
    /// <summary>
    /// Builds the buy panel: price, perk list, machine-code row, and a key box with an activate
    /// button. The local Activate function captures box and err, so the Enter key and the button
    /// run the same check and write to the same error line.
    /// </summary>
    private FrameworkElement BuyBlock()
    {
        var panel = new StackPanel { Margin = new(0, 4, 0, 0) };
        panel.Children.Add(Ui.H3("MUA KEY"));
        var price = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        price.SetResourceReference(TextBlock.ForegroundProperty, "Ink");
        price.Inlines.Add(new Run(Price) { FontSize = 24, FontWeight = FontWeights.Bold });
        var once = new Run("   mua một lần, dùng vĩnh viễn") { FontSize = 14.5, FontWeight = FontWeights.SemiBold };
        once.SetResourceReference(TextElement.ForegroundProperty, "AmberText");
        price.Inlines.Add(once);
        panel.Children.Add(price);
        var perks = new WrapPanel { Margin = new(0, 4, 0, 0) };
        foreach (var perk in Perks)
        {
            var mark = Ui.Icon("check", 15);
            mark.SetResourceReference(IconView.ForegroundProperty, "GreenText");
            mark.Margin = new(0, 0, 5, 0);
            var line = Ui.Row(0, mark, Ui.T(perk, 13.5, "Ink"));
            line.Margin = new(0, 2, 18, 2);
            perks.Children.Add(line);
        }
        panel.Children.Add(perks);
        var hint = Ui.T("Gửi mã máy dưới đây qua Zalo, chuyển khoản xong sẽ nhận key.", 13.5, "Ink2", wrap: true);
        hint.Margin = new(0, 8, 0, 0);
        panel.Children.Add(hint);
        panel.Children.Add(MachineRow(big: true));
        var entry = Ui.T("Dán key nhận được vào đây (bắt đầu bằng GSP1):", 13, "Ink2");
        entry.Margin = new(0, 14, 0, 6);
        panel.Children.Add(entry);
        TextBox box = new() { Height = 62, FontSize = 13.5, FontFamily = new("Consolas"), TextWrapping = TextWrapping.Wrap, AcceptsReturn = true, VerticalContentAlignment = VerticalAlignment.Top, Padding = new(6, 5, 6, 5) };
        var err = Ui.T("", 13, "RedText", FontWeights.SemiBold, wrap: true);
        err.Margin = new(0, 6, 0, 0);
        err.Visibility = Visibility.Collapsed;
        // Enter without Shift activates and is marked handled, so the box gets no newline.
        // Shift+Enter still inserts a newline because AcceptsReturn is true.
        box.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Return && !Keyboard.IsKeyDown(Key.LeftShift) && !Keyboard.IsKeyDown(Key.RightShift))
            {
                e.Handled = true;
                Activate();
            }
        };
        var go = Ui.Primary("Kích hoạt", Activate);
        go.Margin = new(10, 0, 0, 0);
        go.Height = 62;
        go.VerticalAlignment = VerticalAlignment.Top;
        var row = new DockPanel();
        // The button is docked right and added before the box, so the box, as the last child of
        // the DockPanel, fills the remaining width.
        DockPanel.SetDock(go, Dock.Right);
        row.Children.Add(go);
        row.Children.Add(box);
        panel.Children.Add(row);
        panel.Children.Add(err);
        return panel;

        // Kích hoạt key trong ô: đúng thì mở khóa, sai thì báo ngay dưới ô.
        void Activate()
        {
            // Only KeyCheck.Ok unlocks and returns early. Every other result shows a message under
            // the box, and any result not listed, such as a malformed key, gets the generic "key
            // is wrong" text.
            var r = _lic.Activate(box.Text, out var info);
            // info is dereferenced with ! only on the Ok path, where Activate is relied on to have
            // filled it.
            if (r == KeyCheck.Ok) { Unlock("Đã kích hoạt bản quyền cho " + info!.Customer + ". Cảm ơn bạn!"); return; }
            err.Text = r switch
            {
                KeyCheck.Empty => "Chưa dán key vào ô",
                KeyCheck.WrongMachine => "Key này cấp cho máy khác. Gửi đúng mã máy ở trên để nhận key",
                KeyCheck.NewerFormat => "Key dành cho bản mới hơn: cập nhật phần mềm rồi nhập lại",
                _ => "Key không đúng. Kiểm tra đã chép đủ cả key chưa",
            };
            err.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Shows _lic.MachineCode with a copy button. The big variant uses a larger font and a smaller
    /// top margin, and adds a button that opens ZaloUrl through OpenUrl.
    /// </summary>
    private FrameworkElement MachineRow(bool big)
    {
        var code = new TextBlock { Text = _lic.MachineCode, FontFamily = new("Consolas"), FontSize = big ? 22 : 15, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center };
        code.SetResourceReference(TextBlock.ForegroundProperty, "Ink");
        var label = Ui.T("Mã máy", 13, "Ink2"); label.Width = 70;
        var copy = CopyBtn("Sao chép", _lic.MachineCode);
        var items = new List<UIElement> { label, code, copy };
        if (big)
        {
            var zalo = Ui.Btn("HBtn", "Nhắn Zalo", () => OpenUrl(ZaloUrl), "Mở Zalo nhắn tới 0900000000 (Trần An), dán mã máy vào tin nhắn");
            zalo.Height = 30;
            items.Add(zalo);
        }
        var row = Ui.Row(10, items.ToArray());
        row.Margin = new(0, big ? 10 : 12, 0, 0);
        return row;
    }

    private static Button CopyBtn(string label, string value)
    {
        // btn is declared first and assigned afterwards so the click lambda can refer to the
        // button it belongs to and change its own label.
        Button? btn = null;
        btn = Ui.Btn("HBtn", label, () =>
        {
            try
            {
                // Clipboard.SetText can throw ExternalException when the clipboard is held by
                // another process. The label then asks for a retry instead of letting the
                // exception escape the click. Neither label is ever reset.
                Clipboard.SetText(value);
                btn!.Content = "Đã chép";
            }
            catch (System.Runtime.InteropServices.ExternalException)
            {
                btn!.Content = "Chưa chép được, bấm lại";
            }
        });
        btn.Height = 30;
        return btn;
    }

    /// <summary>
    /// Builds the author card. The local Link helper makes bold hyperlinks whose click goes through
    /// OpenUrl, so a failure to launch a browser becomes a toast and not an exception.
    /// </summary>
    private FrameworkElement AuthorCard()
    {
        Hyperlink Link(string text, string url, string tip)
        {
            var link = new Hyperlink(new Run(text)) { ToolTip = tip, FontWeight = FontWeights.Bold };
            link.SetResourceReference(TextElement.ForegroundProperty, "BlueText");
            link.Click += (_, _) => OpenUrl(url);
            return link;
        }
        var card = new StackPanel();
        card.Children.Add(LabelRow("Tác giả", new Run(Author) { FontWeight = FontWeights.Bold }));
        card.Children.Add(LabelRow("Zalo", Link(ZaloPhone, ZaloUrl, "Mở Zalo nhắn tới 0900000000"), new Run(" (Trần An)")));
        card.Children.Add(LabelRow("TikTok", Link(TikTokName, TikTokUrl, "Mở trang TikTok @demo.sound")));
        var wrap = Ui.Card(card, new Thickness(14, 9, 14, 9), "Line2");
        wrap.Margin = new(0, 18, 0, 0);
        return wrap;
    }

    /// <summary>
    /// An unlocked status gets only a close button. A locked status gets a quit button, plus either
    /// an emergency-unlock offer or a note that it was already used. _confirmedExit is set before
    /// Close() is called.
    /// </summary>
    private FrameworkElement LicenseFooter(LicenseStatus st)
    {
        var foot = new DockPanel { Margin = new(0, 16, 0, 0), LastChildFill = false };
        if (!st.Locked)
        {
            var ok = Ui.Secondary("Đóng", CloseModal);
            DockPanel.SetDock(ok, Dock.Right);
            foot.Children.Add(ok);
            return foot;
        }
        var quit = Ui.Secondary("Thoát phần mềm", () => { _confirmedExit = true; Close(); });
        DockPanel.SetDock(quit, Dock.Right);
        foot.Children.Add(quit);
        if (st.CanUseEmergency)
        {
            // The action is null here because the click handler is attached below, where it needs
            // access to foot to swap the footer contents.
            var emg = Ui.Btn("Secondary", "Mở khẩn cấp 24 giờ…", null, "Cho đội đang tới chỗ diễn mà chưa kịp mua key. Mỗi máy một lần");
            emg.Click += (_, _) =>
            {
                // The footer is cleared and replaced with a confirm question. "Thôi" restores the
                // original layout through RedrawLicense rather than rebuilding it here.
                foot.Children.Clear();
                var ask = Ui.T("Mỗi máy chỉ mở khẩn cấp được một lần, dùng đủ tính năng trong 24 giờ. Mở ngay?", 13.5, "AmberText", FontWeights.SemiBold, wrap: true);
                ask.Margin = new(0, 0, 12, 0); ask.MaxWidth = 330;
                var cancel = Ui.Secondary("Thôi", RedrawLicense);
                var open = Ui.Primary("Mở 24 giờ", () =>
                {
                    // Unlock runs only when UseEmergency returns true. On false the confirmation
                    // row stays on screen unchanged.
                    if (_lic.UseEmergency(DateTimeOffset.Now)) Unlock($"Đã mở khẩn cấp tới {_lic.Status.EmergencyUntil:HH:mm dd/MM}. Nhập key trước khi hết giờ để dùng tiếp");
                });
                var row = Ui.Row(8, cancel, open);
                DockPanel.SetDock(row, Dock.Right);
                // The row is added before the question text so that, with LastChildFill turned on,
                // the text is the last child and takes the width left of the buttons, wrapping
                // within MaxWidth 330.
                foot.LastChildFill = true;
                foot.Children.Add(row);
                foot.Children.Add(ask);
            };
            DockPanel.SetDock(emg, Dock.Left);
            foot.Children.Add(emg);
        }
        else if (st.EmergencyUsed)
        {
            var used = Ui.T("Máy này đã dùng lần mở khẩn cấp.", 13, "Muted");
            DockPanel.SetDock(used, Dock.Left);
            foot.Children.Add(used);
        }
        return foot;
    }

    /// <summary>Mở đường dẫn trong trình duyệt mặc định.</summary>
    private void OpenUrl(string url)
    {
        // UseShellExecute lets the shell open the URL in the default handler. A Win32Exception
        // from a missing handler becomes a toast with the contact text.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Win32Exception) { ShowToast("Không mở được trình duyệt. Zalo: 0900000000", ToastKind.Normal); }
    }

    /// <summary>
    /// Maps a banner state to a background resource and a text color. "paused"/"fading" use Amber,
    /// "duck" uses Blue and "replug" uses Green. Any other state, including "", clears the
    /// background and takes the Muted text resource.
    /// </summary>
    private void SetBanner(string st, string text)
    {
        StBannerText.Text = text;
        var (bg, res) = st switch
        {
            "paused" or "fading" => ("Amber", (string?)null),
            "duck" => ("Blue", (string?)null),
            "replug" => ("Green", (string?)null),
            _ => ((string?)null, "Muted")
        };
        // res is non-null only in the default branch, and that is the only case that reaches the
        // final else below, so res! there never sees null.
        if (bg != null) StBanner.SetResourceReference(Border.BackgroundProperty, bg);
        else StBanner.Background = null;
        // GreenText phát giống màu của thanh này nên nền xanh dùng chữ trắng; amber chói, chữ sẫm.
        if (st == "duck") StBannerText.Foreground = Ui.Hex("#06182e");
        else if (st == "replug") StBannerText.Foreground = Ui.Hex("#ffffff");
        else if (st is "paused" or "fading") StBannerText.Foreground = Ui.Hex("#1b1407");
        else StBannerText.SetResourceReference(TextBlock.ForegroundProperty, res!);
    }

    // Sóng bài đang phát: kéo để tua (sóng ghost chỉ chỗ sẽ tới), thả ra ngoài sóng thì hủy; bấm đúp tua ngay.
    private void OnWaveDown(object s, MouseButtonEventArgs e)
    {
        // A double click seeks straight away and drops any pending scrub. A single press records
        // the player and start X, and captures the mouse so move and up events still arrive when
        // the pointer leaves the waveform.
        if (C.Current() is not { } p) return;
        if (e.ClickCount == 2) { _scrub = null; C.SeekTo(p, WaveSec(e.GetPosition(Wave).X), true); return; }
        _scrub = new Scrub(p, e.GetPosition(Wave).X);
        Wave.CaptureMouse();
    }

    private void OnWaveMove(object s, MouseEventArgs e)
    {
        if (_scrub == null) return;
        double x = e.GetPosition(Wave).X;
        // A drag counts only after the pointer strays more than 3 px from the press point. Once
        // Moved is set it stays set, so coming back near the start keeps showing the ghost.
        if (Math.Abs(x - _scrub.X0) > 3) _scrub.Moved = true;
        if (_scrub.Moved) { Wave.Ghost = WaveSec(x); Wave.Refresh(); }
    }

    private void OnWaveUp(object s, MouseButtonEventArgs e)
    {
        // Clearing _scrub and the ghost happens on every release. The seek runs only if the
        // pointer moved, was released inside the waveform bounds, and the captured player is still
        // in C.Players. A plain click without movement never seeks.
        if (_scrub is not { } sc) return;
        _scrub = null;
        Wave.ReleaseMouseCapture();
        Wave.Ghost = null;
        var pt = e.GetPosition(Wave);
        bool inside = pt.X >= 0 && pt.X <= Wave.ActualWidth && pt.Y >= 0 && pt.Y <= Wave.ActualHeight;
        if (sc.Moved && inside && C.Players.Contains(sc.P)) C.SeekTo(sc.P, WaveSec(pt.X), true);
        Wave.Refresh();
    }

    /// <summary>
    /// Converts a pixel X to seconds. Math.Max(1, width) avoids dividing by zero before layout.
    /// With width 400, x 100 and Dur 200, this gives 0.25 × 200 = 50 s. Any x below 0 clamps to 0
    /// s.
    /// </summary>
    private double WaveSec(double x) => Math.Clamp(x / Math.Max(1, Wave.ActualWidth), 0, 1) * Wave.Dur;

    /// <summary>
    /// Refreshes the now-playing area from C on each call. _lastNowKey skips redrawing the tag,
    /// title and idle layout when nothing relevant has changed.
    /// </summary>
    private void UpdateNow()
    {
        var p = C.Current();
        // Only crossfades are listed; user fades have their own banner.
        var fading = C.Players.Where(q => q.Fade == FadeReason.Replace).ToList();
        FadingInfo.Text = fading.Count > 0 ? "Đang chuyển bài: " + string.Join(", ", fading.Select(q => q.Name + " nhỏ dần")) : "";
        var anyJack = C.Players.Any(q => q.JackPaused);
        var anyUser = !C.JackLost && C.Players.Any(q => q.Paused);
        var fd = C.UserFades().FirstOrDefault();
        // Hạ nhạc trượt dần để không nhảy bậc
        double duckTarget = C.DuckOn ? 1 : 0;
        // _duckVisual steps toward 1 while ducking, by at most 0.066 per call, and toward 0 after
        // release, by at most 0.022 per call. Reaching 1 from 0 takes about 16 calls, and falling
        // back takes about 46. Math.Sign gives 0 once the target is reached.
        _duckVisual += Math.Sign(duckTarget - _duckVisual) * Math.Min(Math.Abs(duckTarget - _duckVisual), (C.DuckOn ? 2.0 : 1 / 1.5) * 0.033);
        string st = "", banner = p == null ? "" : "CÒN";
        // switch(true) with when guards picks the first true case, so replug beats user pause,
        // which beats a user fade, which beats duck. Duck also stays shown while _duckVisual is
        // still above 0.02 after C.DuckOn turns off. With no match, st stays "" and the banner
        // shows "CÒN" or nothing.
        switch (true)
        {
            case var _ when anyJack && !C.JackLost: st = "replug"; banner = "BẤM P PHÁT TIẾP"; break;
            case var _ when anyUser: st = "paused"; banner = "TẠM DỪNG · bấm P"; break;
            case var _ when fd != null: st = "fading"; banner = "TẮT DẦN " + Text.Dec(fd.FadeRemain, 1) + " s"; break;
            case var _ when C.DuckOn || _duckVisual > 0.02: st = "duck"; banner = "HẠ NHẠC −12 dB"; break;
        }
        SetBanner(st, banner);
        BtnCancelFade.Visibility = st == "fading" ? Visibility.Visible : Visibility.Collapsed;

        PauseIcon.Kind = anyUser ? "play" : "pause";
        Tip.SetText(BtnPause, anyUser ? "Phát tiếp" : "Tạm dừng");
        Ui.SetState(BtnPause, anyUser ? "on" : "");
        Ui.SetState(BtnDuck, C.DuckOn ? "blue" : "");

        if (p == null)
        {
            var nxt = C.NextUp;
            // The idle layout is rebuilt only when the next item's name or C.JackLost changes.
            var key = $"idle|{nxt?.Name}|{C.JackLost}";
            if (_lastNowKey != key)
            {
                _lastNowKey = key;
                NowTagText.Text = "KHÔNG CÓ NHẠC";
                NowTag.SetResourceReference(Border.BackgroundProperty, "Line2");
                NowTagText.SetResourceReference(TextBlock.ForegroundProperty, "Ink2");
                NowTitle.Text = "Đang im";
                EndLine.Text = C.JackLost ? "Chưa có Output: cắm lại dây hoặc chọn Output ở Tùy chỉnh"
                    : nxt != null ? "Bấm GO (Space) để phát: " + nxt.Name
                    : "Chọn một bài trong kho, rồi bấm GO (Space)";
                EndLine.SetResourceReference(TextBlock.ForegroundProperty, C.JackLost ? "AmberText" : "Ink2");
                Remain.Text = "--:--";
                Remain.SetResourceReference(TextBlock.ForegroundProperty, "Line2");
                Remain.Opacity = 1;
                Ui.SetState(BtnLoop, "");
                Wave.Wave = null;
                // Dur 1 with In 0 and Out 1 gives the empty waveform a full-width range and avoids
                // a zero duration.
                Wave.Dur = 1; Wave.InP = 0; Wave.OutP = 1; Wave.Pos = null; Wave.FadeIn = Wave.FadeOut = 0;
                Wave.Dim = false;
                Wave.Ghost = null;
                Wave.Refresh();
            }
            return;
        }

        double rem = p.OutP - p.Pos;
        // key2 also changes when p.Paused flips, so pausing or resuming reruns this block,
        // including _lib.Save and the tag color swap.
        var key2 = $"{p.Voice}|{p.Paused}|{p.Name}";
        if (key2 != _lastNowKey)
        {
            _lastNowKey = key2;
            // Bài vừa bắt đầu phát: lưu LastPlayed xuống kho cho chip "Vừa phát".
            _lib.Save(p.Item);
            // Sóng ghost chỉ sống trong một lần tua; đổi bài mà sót thì lần tua sau nhảy bài cũ vào đấy
            if (_scrub == null) Wave.Ghost = null;
            NowTagText.Text = p.Paused ? "TẠM DỪNG" : "ĐANG PHÁT";
            NowTag.SetResourceReference(Border.BackgroundProperty, p.Paused ? "Amber" : "Green");
            NowTagText.Foreground = p.Paused ? Ui.Hex("#1b1407") : Ui.Hex("#ffffff");
            NowTitle.Text = p.Name;
            Wave.Wave = p.Item.Wave;
        }
        else if (Wave.Wave != p.Item.Wave)
        {
            Wave.Wave = p.Item.Wave;
        }
        Ui.SetState(BtnLoop, p.LoopOn ? "blue" : "");
        string end; var endRes = "Ink";
        if (p.LoopOn)
        {
            end = "Hết bài: LẶP LẠI (bấm L để tắt)"; endRes = "BlueText";
        }
        else
        {
            var nq = C.NextQ();
            if (nq == null)
            {
                end = C.QueueDone ? "Hết bài: DỪNG (đã phát hết hàng chờ)" : "Hết bài: DỪNG (hàng chờ trống)";
            }
            else if (!C.AutoQueue)
            {
                end = "Hết bài: DỪNG · bài chờ: bấm GO"; endRes = "AmberText";
            }
            else
            {
                end = $"Hết bài: TỰ PHÁT {nq.Name}{(C.NextWraps ? " (lặp lại hàng chờ)" : "")}"; endRes = "GreenText";
            }
        }
        EndLine.Text = end;
        EndLine.SetResourceReference(TextBlock.ForegroundProperty, endRes);
        Remain.Text = Text.Fmt(rem);
        // danger uses min(5, Warn). With Warn 10, rem 7 is amber and rem 4 is red. With Warn 3,
        // both start at 3 s. Looping or paused players never warn.
        bool danger = !p.LoopOn && !p.Paused && rem <= Math.Min(5, p.Warn);
        bool warn = !p.LoopOn && !p.Paused && rem <= p.Warn;
        // Banner states override the countdown colors, so a paused or ducked track near its end
        // does not turn red.
        if (st is "paused" or "replug") Remain.SetResourceReference(TextBlock.ForegroundProperty, "AmberText");
        else if (st == "duck") Remain.SetResourceReference(TextBlock.ForegroundProperty, "BlueText");
        else if (danger) Remain.SetResourceReference(TextBlock.ForegroundProperty, "Red");
        else if (warn) Remain.SetResourceReference(TextBlock.ForegroundProperty, "AmberText");
        else Remain.SetResourceReference(TextBlock.ForegroundProperty, "Ink");
        // _tickCount / 9 % 2 flips every nine counts, so the red countdown dims to 0.35 on
        // alternate phases, and only when no banner state is active.
        Remain.Opacity = danger && st == "" && _tickCount / 9 % 2 == 1 ? 0.35 : 1;

        // When the item reports no duration (≤ 0), the out point stands in as the waveform length.
        Wave.Dur = p.Item.Dur > 0 ? p.Item.Dur : p.OutP;
        Wave.InP = p.InPoint; Wave.OutP = p.OutP; Wave.Pos = p.Pos;
        Wave.FadeIn = p.FadeIn; Wave.FadeOut = p.FadeOut;
        Wave.Dim = p.Paused;
        Wave.Refresh();
    }

    /// <summary>
    /// Readings are clamped to 1. Each level falls by a factor of 0.86 per call unless the new
    /// reading is higher: level 0.5 followed by a reading of 0.2 gives max(0.2, 0.43) = 0.43. The
    /// peak falls 0.006 per call but never below the level.
    /// </summary>
    private void UpdateMeters()
    {
        var (l, r) = _engine.ReadMeters();
        var l2 = Math.Min(1.0, l);
        var r2 = Math.Min(1.0, r);
        _lvl[0] = Math.Max(l2, _lvl[0] * 0.86); _peak[0] = Math.Max(_lvl[0], _peak[0] - 0.006);
        _lvl[1] = Math.Max(r2, _lvl[1] * 0.86); _peak[1] = Math.Max(_lvl[1], _peak[1] - 0.006);
        MeterL.Set(_lvl[0], _peak[0]);
        MeterR.Set(_lvl[1], _peak[1]);
    }

    private void UpdateGo()
    {
        // locked is the remaining lock time in ms. With GoLockLen 1000, locked 250 and a 200 px
        // button, the bar is 50 px and the caption reads "chờ 0.3 s".
        double locked = C.GoLock - C.NowMs;
        bool isLocked = locked > 0;
        BtnGo.Opacity = isLocked ? 0.6 : 1;
        LockBar.Width = isLocked ? BtnGo.ActualWidth * (locked / C.GoLockLen) : 0;
        GoSmall.Text = isLocked ? "chờ " + Text.Dec(locked / 1000.0, 1) + " s" : "Space";
        bool canGo = C.NextUp != null && !C.JackLost;
        // Brushes are set only when readiness flips, so a dynamic resource reference is not reset
        // on every call.
        if (_goReady != canGo)
        {
            _goReady = canGo;
            if (canGo)
            {
                BtnGo.SetResourceReference(Control.BackgroundProperty, "GoBg");
                BtnGo.BorderBrush = Ui.Hex("#2fdc7a");
                BtnGo.Foreground = Brushes.White;
            }
            else
            {
                BtnGo.SetResourceReference(Control.BackgroundProperty, "Panel2");
                BtnGo.BorderBrush = Brushes.Transparent;
                BtnGo.SetResourceReference(Control.ForegroundProperty, "Muted");
            }
        }
        var cut = C.LastCut;
        BtnUndo.IsEnabled = cut != null && !C.JackLost && !cut.Item.Missing;
        // A change in C.JackLost sets _needRender.
        if (C.JackLost != _lastJackLost)
        {
            _lastJackLost = C.JackLost;
            _needRender = true;
        }
    }

    private void UpdateTransport()
    {
        var p = C.ActiveP();
        bool hasOutput = !C.JackLost, hasP = C.Players.Count > 0;
        BtnBack.IsEnabled = p != null;
        BtnFwd.IsEnabled = p != null;
        // With an active player, Prev is enabled when playback is more than 3 s past the in point
        // or there are at least two history entries. With no active player, any history entry
        // enables it. Every case needs output present.
        BtnPrev.IsEnabled = hasOutput && (p != null ? p.Pos - p.InPoint > 3 || C.History.Count >= 2 : C.History.Count > 0);
        BtnNext.IsEnabled = hasOutput && C.NextUp != null;
        BtnFade.IsEnabled = p != null || C.UserFades().Any();
        BtnStop.IsEnabled = C.Players.Count > 0;
        BtnPause.IsEnabled = hasOutput && p != null;
        BtnDuck.IsEnabled = hasP || C.DuckOn;
        BtnLoop.IsEnabled = p != null;
        // Panic stays enabled while anything could still sound: a player, a playing Fx entry, or
        // duck.
        BtnPanic.IsEnabled = hasP || C.Fx.Any(f => f.Playing) || C.DuckOn;
    }

    private void UpdateRowProgress()
    {
        foreach (var p in C.Players)
        {
            // Fading players are skipped. A zero or negative span reports progress 0 instead of
            // dividing by it.
            if (p.Fading) continue;
            double span = p.OutP - p.InPoint;
            LibGrid.UpdateProgress(p.Item, span > 0 ? (p.Pos - p.InPoint) / span : 0);
        }
    }

    /// <summary>
    /// These click handlers only forward to C, so keyboard shortcuts that call the same members
    /// behave the same way.
    /// </summary>
    private void OnGo(object s, RoutedEventArgs e) => C.Go(false);
    private void OnFade(object s, RoutedEventArgs e) => C.EscAction();
    private void OnStop(object s, RoutedEventArgs e) => C.StopNow();
    private void OnPause(object s, RoutedEventArgs e) => C.TogglePause();
    private void OnDuck(object s, RoutedEventArgs e) => C.ToggleDuck();
}
