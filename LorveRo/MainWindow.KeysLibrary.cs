/*
 * Handles the main window's keyboard shortcuts, its incoming files, and the drawing of the library
 * grid, the next-up panel and the queue list. OnPreviewKey sends each key through a fixed order:
 * open modal, open menu, settings popup, global Ctrl/Alt shortcuts, a focused text box, numpad
 * keys, a guard against stray typing, and finally plain keys. Dropped, pasted and externally
 * opened files all pass playlist and package checks before any import. _sel indexes into _view,
 * which RenderLib rebuilds from the library filter, while RefreshLib only pushes selection and
 * pick to the grid.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using LorveRo.Controls;
using LorveRo.Model;
using LorveRo.Playback;

namespace LorveRo;

public partial class MainWindow : Window
{
    private void OnPreviewKey(object sender, KeyEventArgs e)
    {
        // Alt combinations arrive as Key.System with the real key in SystemKey; without this step
        // Alt+M, Alt+P and the other Alt shortcuts would never match.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        var mods = Keyboard.Modifiers;
        bool ctrl = mods.HasFlag(ModifierKeys.Control), alt = mods.HasFlag(ModifierKeys.Alt), shift = mods.HasFlag(ModifierKeys.Shift);
        var focus = Keyboard.FocusedElement as TextBox;

        // The time is read once so that every guard in this call compares against the same
        // timestamp.
        double now = C.NowMs;
        if (ModalOpen)
        {
            // Escape also arms _escGuard 2000 ms ahead. Other keys go to the group editor only
            // when no text box has focus, so typing in the modal's own fields is left alone.
            if (key == Key.Escape) { e.Handled = true; CloseModal(); _escGuard = now + 2000; return; }
            if (focus is null) { GroupEdKey(key, ctrl); e.Handled = true; }
            return;
        }
        if (MenuOpen)
        {
            if (key == Key.Escape) CloseMenu();
            // While a menu is open every key is swallowed, and Escape only closes the menu.
            e.Handled = true; return;
        }

        if (SetPop.Visibility == Visibility.Visible)
        {
            if (key == Key.Escape) { e.Handled = true; SetPop.Visibility = Visibility.Collapsed; _escGuard = now + 2000; return; }
            // Return and Space are swallowed while the popup shows; other keys fall through to
            // normal handling.
            if (key == Key.Return || key == Key.Space) { e.Handled = true; return; }
        }

        if (ctrl && key == Key.O) { e.Handled = true; OpenImport(); return; }
        if (_editItem is not null && key == Key.Escape && focus is null) { e.Handled = true; CloseItemEd(); _escGuard = now + 2000; return; }
        if (ctrl && key == Key.F) { e.Handled = true; FocusSearch(); return; }
        if (ctrl && key == Key.E)
        {
            e.Handled = true;
            // Edits the picked track if there is one, otherwise the selected row; the bounds check
            // covers an empty or shrunken view.
            var t = C.Pick ?? (_sel < _view.Count ? _view[_sel] : null);
            if (t is not null) OpenItemEd(t);
            return;
        }
        // Requiring no focused text box lets Ctrl+V keep pasting text into the search box.
        if (ctrl && key == Key.V && focus is null) { e.Handled = true; PasteFiles(); return; }

        if (alt && !ctrl)
        {
            switch (key)
            {
                case Key.M: e.Handled = true; C.ToggleDuck(); return;
                case Key.P: e.Handled = true; C.TogglePause(); return;
                case Key.L: e.Handled = true; C.ToggleLoop(); return;
                default:
                    // Alt shortcuts are checked before the text-box branch, so they work while
                    // typing. D1..D9 map to effect slots 0..8, so Alt+3 gives D3 - D1 = 2.
                    if (key is >= Key.D1 and <= Key.D9) { e.Handled = true; C.PlayFx((int)key - (int)Key.D1); return; }
                    if (key == Key.D0) { e.Handled = true; C.StopAllFx(false); return; }
                    break;
            }
        }

        // Đang gõ trong ô chữ: chỉ giữ vài phím điều hướng, còn lại để ô chữ nhận.
        if (focus is not null)
        {
            if (focus == SearchBox)
            {
                // Arrow keys move the grid selection while focus stays in the search box.
                if (key is Key.Up or Key.Down) { e.Handled = true; MoveSel(key == Key.Down ? 1 : -1); return; }
                if (key == Key.Return)
                {
                    e.Handled = true;
                    // Enter with blank search text only shows a hint. Ctrl+Enter or an empty
                    // result does nothing, Shift+Enter enqueues, and plain Enter plays at once
                    // when nothing sounds (C.Silent). Otherwise it calls C.MoveToFront and clears
                    // the search.
                    if (SearchBox.Text.Trim().Length == 0) { ShowToast("Gõ tên bài trước đã", ToastKind.Normal); return; }
                    if (_sel >= _view.Count || ctrl) return;
                    var t = _view[_sel];
                    if (shift) { C.Enqueue(t); return; }
                    if (C.Silent) PlayFromLib(t);
                    else { C.MoveToFront(t); ClearSearch(); FlashNext(); }
                    return;
                }
                if (key == Key.Escape) { e.Handled = true; ClearSearch(); }
                return;
            }
            // In any other text box, Return or Escape hands focus back to Root and arms the escape
            // guard.
            if (key == Key.Return || key == Key.Escape) { e.Handled = true; Root.Focus(); _escGuard = now + 2000; }
            return;
        }

        // Key.Return and Key.Enter share one value in WPF, so when _enterExtended is false Return
        // falls through to the pick handling further down. The IsRepeat checks make a held key
        // fire only once.
        if ((key == Key.Return && _enterExtended) || key == Key.PageDown) { e.Handled = true; if (!e.IsRepeat) C.Go(false); return; }
        if (key == Key.NumPad0) { e.Handled = true; if (!e.IsRepeat) C.StopAllFx(false); return; }
        if (key == Key.Decimal) { e.Handled = true; if (!e.IsRepeat) C.EscAction(); return; }
        if (key is >= Key.NumPad1 and <= Key.NumPad9)
        {
            e.Handled = true; if (!e.IsRepeat) C.PlayFx((int)key - (int)Key.NumPad1); return;
        }
        if (key == Key.Add) { e.Handled = true; if (!e.IsRepeat) C.ToggleDuck(); return; }
        if (key == Key.Subtract) { e.Handled = true; if (!e.IsRepeat) C.TogglePause(); return; }
        if (key == Key.Multiply) { e.Handled = true; if (!e.IsRepeat) C.ToggleLoop(); return; }
        // Numpad divide is a second undo key, alongside Backspace.
        if (key == Key.Divide) { e.Handled = true; if (!e.IsRepeat) UndoKey(key); return; }

        bool isLetter = key is >= Key.A and <= Key.Z, isDigit = key is >= Key.D0 and <= Key.D9;
        if (!ctrl && !alt && !e.IsRepeat)
        {
            // L, M, N and P are exempt from the typing guard, so the plain-key commands bound to
            // them below stay reachable.
            bool isCommand = key is >= Key.L and <= Key.N || key == Key.P;
            // While the guard is active, letters, digits, Space and Backspace are swallowed and
            // the guard is extended by 1500 ms. For example, after typing "hello", a Space 200 ms
            // after the "o" is eaten rather than triggering Go.
            if (now < _typeGuard)
            {
                if (isLetter || key == Key.Space || key == Key.Back || isDigit)
                    { e.Handled = true; _typeGuard = now + 1500; return; }
            }
            // A non-command letter typed outside the search box starts the 1500 ms guard. The hint
            // toast appears at most once per 4000 ms.
            if (isLetter && !isCommand)
            {
                _typeGuard = now + 1500;
                if (now - _hintAt > 4000) { _hintAt = now; ShowToast("Gõ ngoài ô tìm nên phím lệnh khóa 1,5 giây. Muốn tìm bài: bấm vào ô tìm (hoặc phím /)", ToastKind.Normal); }
                e.Handled = true; return;
            }
        }

        switch (key)
        {
            case Key.Space: e.Handled = true; if (!e.IsRepeat) C.Go(false); return;
            case Key.Escape: e.Handled = true; if (!e.IsRepeat) EscPress(shift); return;
            case Key.Back: e.Handled = true; if (!e.IsRepeat) UndoKey(key); return;
            case Key.F12: e.Handled = true; if (!e.IsRepeat) C.Panic(); return;
            // Up and Down accept auto-repeat, so holding them scrolls the selection continuously.
            case Key.Up: case Key.Down: e.Handled = true; MoveSel(key == Key.Down ? 1 : -1); return;
            default: break;
        }
        if (shift && !ctrl && !alt && key is Key.Left or Key.Right)
        {
            e.Handled = true;
            if (e.IsRepeat) return;
            // Shift+Right advances through Go, and Shift+Left steps back to the previous track.
            if (key == Key.Right) C.Go(false); else C.PrevTrack();
            return;
        }

        if (!ctrl && !alt && key is Key.Left or Key.Right)
        {
            e.Handled = true;
            // Left and Right jump by LibGrid.Rows entries. With 8 rows, Right from index 3 goes to
            // 11, and MoveSel clamps the result. Math.Max keeps the step at least 1 when Rows is
            // 0.
            MoveSel((key == Key.Right ? 1 : -1) * Math.Max(1, LibGrid.Rows));
            return;
        }

        // This is reached by Return whenever _enterExtended is false, because Enter and Return are
        // the same key.
        if (key == Key.Enter && !e.IsRepeat && !ctrl && !alt)
        {
            e.Handled = true;
            if (_sel < _view.Count)
            {
                C.SetPick(_view[_sel]);
                // FlashNext runs only if SetPick actually left a pick in place.
                if (C.Pick is not null) FlashNext();
            }
            return;
        }

        if (!e.IsRepeat && !ctrl && !alt)
        {
            // Unmodified digits fire effects here; during the typing guard they were already
            // swallowed above.
            if (key is >= Key.D1 and <= Key.D9) { e.Handled = true; C.PlayFx((int)key - (int)Key.D1); return; }
            if (key == Key.D0) { e.Handled = true; C.StopAllFx(false); return; }

            // / đưa focus vào ô tìm, Shift+/ mở hướng dẫn.
            if (key == Key.OemQuestion) { e.Handled = true; if (shift) OpenHelp(); else FocusSearch(); return; }
            // These plain letters mirror the Alt shortcuts, and only reach this point because
            // isCommand exempted them from the guard.
            if (key == Key.M) { e.Handled = true; C.ToggleDuck(); return; }
            if (key == Key.P) { e.Handled = true; C.TogglePause(); return; }
            if (key == Key.L) { e.Handled = true; C.ToggleLoop(); return; }
        }
    }

    // ---------------- File vào ----------------

    private static bool HasFiles(DragEventArgs e) => e.Data.GetDataPresent(DataFormats.FileDrop);

    private void OnDragEnter(object sender, DragEventArgs e) { if (HasFiles(e)) DropOverlay.Visibility = Visibility.Visible; }
    /// <summary>
    /// Handled must be set for the Copy cursor to stick; without files, the None effect refuses the
    /// drop.
    /// </summary>
    private void OnDragOver(object sender, DragEventArgs e) { e.Effects = HasFiles(e) ? DragDropEffects.Copy : DragDropEffects.None; e.Handled = true; }
    private void OnDragLeave(object sender, DragEventArgs e)
    {
        // Chỉ tắt overlay khi chuột thực sự rời cửa sổ, không phải rời con trỏ vào thành phần con
        var p = e.GetPosition(this);
        // The position is relative to this window, so the overlay hides only at or past an edge,
        // not when the cursor crosses into a child element.
        if (p.X <= 0 || p.Y <= 0 || p.X >= ActualWidth || p.Y >= ActualHeight) DropOverlay.Visibility = Visibility.Collapsed;
    }
    private void OnDropFiles(object sender, DragEventArgs e)
    {
        DropOverlay.Visibility = Visibility.Collapsed;
        // The pattern rejects null data, data of another type, and an empty list.
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] files || files.Length == 0) return;
        HandleIncoming(files);
    }

    private void PasteFiles()
    {
        if (!Clipboard.ContainsFileDropList()) return;
        // The clipboard returns a StringCollection, which is cast to the string array that
        // HandleIncoming takes.
        HandleIncoming(Clipboard.GetFileDropList().Cast<string>().ToArray());
    }

    private void HandleIncoming(string[] files)
    {
        // Nothing is opened or imported while _lockShown is set.
        if (_lockShown) return;
        // A package anywhere in the list wins and opens alone, and the other files are ignored. A
        // playlist opens only when it is the sole file.
        var pkg = files.FirstOrDefault(Catalog.IsPackage);
        if (pkg is not null) { OpenPlaylistFile(pkg); return; }
        if (files.Length == 1 && Catalog.IsPlaylist(files[0])) { OpenPlaylistFile(files[0]); return; }
        // Đang có hộp thoại mở thì đóng nó trước khi nạp.
        if (ModalOpen) CloseModal();
        // The import is not awaited, so the drop or paste handler returns immediately.
        ImportAndReportAsync(files);
    }

    /// <summary>
    /// Mở một file từ ngoài (ví dụ đúp file trong Explorer): đưa cửa sổ đang chạy lên trước rồi nạp file.
    /// </summary>
    public void OpenExternalFile(string path)
    {
        // The work is queued on the window's dispatcher. Restoring from minimized comes before
        // Activate so the window is shown. Activation happens even when _lockShown blocks the
        // import, and for an empty path, which imports nothing.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            Activate();
            if (_lockShown || path.Length == 0) return;
            if (Catalog.IsPlaylist(path) || Catalog.IsPackage(path)) { OpenPlaylistFile(path); return; }
            ImportAndReportAsync(new[] { path });
        }));
    }

    /// <summary>
    /// Every line here subscribes or assigns a handler, so calling this twice would subscribe the
    /// += events twice.
    /// </summary>
    private void WireLibrary()
    {
        LibGrid.IsPlaying = t => C.IsPlaying(t);
        LibGrid.QueuePos = t => C.Queue.IndexOf(t); // -1 nếu không có trong hàng chờ
        // A click calls RefreshLib rather than RenderLib because the filtered view has not
        // changed, only the selection and pick.
        LibGrid.RowClicked += (t, i) => { _sel = i; C.SetPick(t); if (C.Pick is not null) FlashNext(); RefreshLib(); };
        LibGrid.RowDoubleClicked += t => PlayFromLib(t);
        LibGrid.RowActionInvoked += RowAct;
        LibGrid.RowMenu += TrackMenu;
        // The drag carries the Track itself under the TrackDrag format and allows both move and
        // copy.
        LibGrid.RowDrag += (t, from) => DragDrop.DoDragDrop(from, new DataObject(TrackDrag, t), DragDropEffects.Move | DragDropEffects.Copy);
        WireQueueDrop();
        LibGrid.Paged += UpdatePager;
        LibGrid.GroupOf = FindGroup;
        LoadGroups();
        BuildChips();
    }

    private void RenderAll()
    {
        RenderNext();
        RenderQueue();
        RenderLib();
    }

    private void RenderLib(bool resetPage = false)
    {
        // The view is filtered by search text and active chip, ordered by the chip's group when
        // there is one. _sel is then clamped: with _sel 12 and a new view of 5 rows, it becomes 4,
        // and an empty view gives 0.
        _view = _lib.View(SearchBox.Text, _chip, FindGroup(_chip)?.Order);
        if (_sel >= _view.Count) _sel = Math.Max(0, _view.Count - 1);

        foreach (var (id, b) in _chipButtons)
        {
            if (id == "new")
            {
                bool empty = _lib.Count("new") == 0;
                // An empty "new" chip is disabled, unless it is the active chip.
                b.IsEnabled = !empty || _chip == "new";
                b.ToolTip = empty ? "Chưa có bài nạp trong 24 giờ qua" : "Bài nạp trong 24 giờ qua";
            }
            Ui.SetState(b, id == _chip ? "on" : "");
        }

        LibGrid.Items = _view;
        LibGrid.Selected = _sel;
        LibGrid.Pick = C.Pick;
        LibGrid.CanPlay = !C.JackLost;
        // Tile mode requires the fav chip, 1 to TileMax tracks and empty search text.
        LibGrid.TileMode = _chip == "fav" && _view.Count is > 0 and <= TileMax && string.IsNullOrWhiteSpace(SearchBox.Text);
        LibGrid.EmptyText = _lib.Tracks.Count == 0
            ? "Kho nhạc đang trống. Kéo thả file hoặc cả thư mục nhạc vào cửa sổ này, hoặc bấm nút Nạp."
            : "Không thấy bài nào. Thử gõ ít chữ hơn, hoặc chọn nhóm “Tất cả”.";
        LibGrid.Refresh(resetPage);
        // Deferring to Loaded priority lets the grid finish layout first, so PageCount reflects
        // the new view.
        Dispatcher.BeginInvoke(UpdatePager, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private void RefreshLib()
    {
        LibGrid.Selected = _sel;
        LibGrid.Pick = C.Pick;
        LibGrid.CanPlay = !C.JackLost;
        LibGrid.Refresh();
    }

    private void UpdatePager()
    {
        int pages = LibGrid.PageCount;
        Pager.Visibility = pages > 1 ? Visibility.Visible : Visibility.Collapsed;
        // Page is zero-based but shown one-based: page 0 of 3 reads "1/3", with Prev disabled and
        // Next enabled.
        PagerText.Text = (LibGrid.Page + 1) + "/" + pages;
        BtnPagePrev.IsEnabled = LibGrid.Page > 0;
        BtnPageNext.IsEnabled = LibGrid.Page < pages - 1;
    }

    private void OnPagePrev(object s, RoutedEventArgs e) => LibGrid.GoPage(-1);
    private void OnPageNext(object s, RoutedEventArgs e) => LibGrid.GoPage(+1);

    private void OnSearchChanged(object s, TextChangedEventArgs e)
    {
        SearchHint.Visibility = SearchBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Every edit to the search text resets the selection to the top row and the grid to its
        // first page.
        _sel = 0;
        RenderLib(true);
    }

    private void MoveSel(int d)
    {
        if (_view.Count == 0) return;
        // For example, from _sel 0 with d = -8 the clamp keeps 0, and from the last row with d =
        // +8 it stays on the last row.
        _sel = Math.Clamp(_sel + d, 0, _view.Count - 1);
        LibGrid.EnsureVisible(_sel);
        RefreshLib();
    }

    private void ClearSearch()
    {
        SearchBox.Text = "";
        _sel = 0;
        Root.Focus();
        _escGuard = C.NowMs + 2000;
        RenderLib(true);
    }

    private void PlayFromLib(Track t)
    {
        C.PlayItem(t);
        // The search is cleared only when it is in use, so playing from the grid does not
        // otherwise move focus.
        if (SearchBox.Text.Length > 0 || SearchBox.IsKeyboardFocused) ClearSearch();
    }

    /// <summary>Dừng một bài từ chính dòng của nó. Nếu chưa dừng được thì báo cho người dùng biết thay vì im lặng.</summary>
    private void StopFromRow(Track t)
    {
        if (!C.StopTrack(t)) ShowToast("Bài vừa bắt đầu phát nên chưa dừng. Muốn dừng thì bấm nút dừng lần nữa", ToastKind.Normal);
    }

    private void RowAct(Track t, RowAction a)
    {
        switch (a)
        {
            case RowAction.Play: PlayFromLib(t); break;
            case RowAction.Stop: StopFromRow(t); break;
            case RowAction.Queue: C.Enqueue(t); break;
            case RowAction.Edit: OpenItemEd(t); break;
            // Re-rendering matters here because the fav chip's filter may now include or drop this
            // track.
            case RowAction.Fav: t.Fav = !t.Fav; _lib.Save(t); RenderLib(); break;
            case RowAction.Rename:
                // The rename callback marks _needRender instead of rendering directly, and clears
                // Junk along with setting the new name.
                AskText("Tên hiển thị của bài", t.Name, v => { t.Name = v; t.Junk = false; _lib.Save(t); _needRender = true; });
                break;
        }
    }

    private void RenderNext()
    {
        var up = C.NextUp;
        // The queue position is computed only when no pick overrides the queue. A value of -1
        // means the next-up track is not in the queue.
        int i = up is not null && C.Pick is null ? C.Queue.IndexOf(up) : -1;
        NextLabel.Text = C.Pick is not null ? "KẾ TIẾP · BÀI VỪA CHỌN"
            : i < 0 ? "KẾ TIẾP"
            : C.NextWraps ? (i == 0 ? "KẾ TIẾP · LẶP LẠI TỪ ĐẦU HÀNG CHỜ" : "KẾ TIẾP · LẶP LẠI, BÀI CHỜ THỨ " + (i + 1))
            : (i == 0 ? "KẾ TIẾP · BÀI CHỜ ĐẦU TIÊN" : "KẾ TIẾP · BÀI CHỜ THỨ " + (i + 1));
        NextTitle.Text = up?.Name ?? (C.QueueDone ? "Đã phát hết hàng chờ" : "Chưa chọn bài");
        NextNote.Text = up is not null
            ? (up.Note.Length > 0 ? up.Note : GroupText(up))
            : (C.QueueDone
                ? "Bấm một bài để chọn, hoặc bấm ▶ ở dòng bài trong hàng chờ. Muốn phát vòng tròn thì bật lặp lại ở nút tùy chọn hàng chờ"
                : "Bấm một bài trong kho để chọn, rồi bấm Space để phát");

        var cut = C.LastCut;
        // The resume time is measured from the item's InPoint: a cut at Pos 95 with InPoint 5
        // shows 90 seconds.
        UndoText.Text = cut is not null ? cut.Item.Name + " " + Text.Fmt(cut.Pos - cut.Item.InPoint) : "Phát lại chỗ vừa tắt";
    }

    private void RenderQueue()
    {
        double sum = C.Queue.Sum(t => t.Len);
        // The header shows the track count and total length, or "trống" when the queue is empty.
        QCount.Text = C.Queue.Count > 0 ? $"{C.Queue.Count} bài · {Text.Fmt(sum)}" : "trống";
        BtnQClear.Visibility = C.Queue.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        // Chỉ dựng lại danh sách khi nội dung hàng chờ thật sự đổi.
        var firstUp = C.Pick is null ? C.NextQ() : null;
                              int at = C.QueueAtIndex;
        // The key covers every field a row displays, including the played mark (i <= at), and the
        // output state the play buttons follow. A change to any of them rebuilds the list.
        string key = C.JackLost + "|" + string.Join("|", C.Queue.Select((t, i) => $"{t.Id}:{t.Name}:{t.Len:F1}:{t.Missing}:{ReferenceEquals(t, firstUp)}:{C.IsPlaying(t)}:{(i <= at)}"));
        // The Children.Count check still forces a build on the first render, when the key may
        // already match.
        if (key == _queueKey && QList.Children.Count > 0) return;
        _queueKey = key;

        QList.Children.Clear();
        if (C.Queue.Count == 0)
        {
            var empty = Ui.T("Chưa có bài chờ. Kéo bài từ kho thả vào đây, tìm bài rồi Shift+Enter, hoặc bấm nút xếp hàng chờ ở dòng bài.", 13.5, "Ink2", null, false, true);
            empty.TextAlignment = TextAlignment.Center;
            empty.Margin = new Thickness(14);
            QList.Children.Add(empty);
            return;
        }

        var up = C.Pick is null ? C.NextQ() : null;
        for (int i = 0; i < C.Queue.Count; i++)
        {
            var t = C.Queue[i];
            // With QueueAtIndex 2, rows 0 to 2 are marked played, except the next-up row and any
            // row still playing.
            bool played = i <= at && t != up && !C.IsPlaying(t);
            QList.Children.Add(MakeQueueRow(i, t, t == up, played));
        }
    }
}
