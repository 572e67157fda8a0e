/*
 * Builds the main window's shortcut help modal, the music import modal with its source preview,
 * and the playlist menu. Imports from the file and folder pickers and from both preview buttons
 * all end in ImportAndReportAsync, which awaits the library import, optionally appends the new
 * tracks to the queue, switches the library view to the "new" chip and reports the counts in a
 * toast. Watch folders are held in _set.WatchFolders, saved with _set.Save and registered with
 * _src; removing one reverses those steps and redraws the modal. In the preview, every row and
 * both import buttons share the same ImpLine objects, and each edit re-runs UpdateImportButton.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using LorveRo.Controls;
using LorveRo.Library;
using LorveRo.Model;
using LorveRo.Playback;

namespace LorveRo;

public partial class MainWindow
{
    // =====================================================================
    //  PHÍM TẮT
    // =====================================================================

    private void OpenHelp()
    {
        // Builds one help row: the key label is docked left at a fixed 92 width and the
        // description fills the rest and wraps. Top alignment keeps the label beside the first
        // line of a long description.
        FrameworkElement Key(string key, string what)
        {
            var row = new DockPanel { Margin = new Thickness(0, 3, 0, 3) };
            var keyText = Ui.T(key, 12.5, "Ink", FontWeights.Bold);
            keyText.Width = 92;
            keyText.VerticalAlignment = VerticalAlignment.Top;
            DockPanel.SetDock(keyText, Dock.Left);
            row.Children.Add(keyText);
            row.Children.Add(Ui.T(what, 13.5, brush: "Ink2", wrap: true));
            return row;
        }

        // These strings are only displayed; nothing in this method binds the keys they describe.
        var left = Ui.Col(
            Ui.H3("BÀN PHÍM LAPTOP"),
            Key("Space", "GO: phát bài trong ô KẾ TIẾP. Giữ phím không chạy nhiều bài; sau mỗi lần bấm khóa 1 giây"),
            Key("Esc", "Tắt dần bài đang phát. Bấm lần nữa: tắt nhanh trong nửa giây. Muốn hủy: bấm nút HỦY trên đồng hồ"),
            Key("Giữ Esc 1 s", "Dừng tất cả (cũng là F12)"),
            Key("Shift+Esc", "Dừng ngay, không tắt dần"),
            Key("Shift+→", "Phát bài kế tiếp (như Space)"),
            Key("Shift+←", "Về bài trước. Bài đã chạy quá 3 giây thì về đầu bài"),
            Key("⌫ Backspace", "Phát lại bài vừa bị tắt, từ đúng chỗ. Đang có nhạc thì phải giữ nửa giây. Làm lần nữa để về bài trước đó"),
            Key("1 – 9", "Hiệu ứng, luôn phát lại từ đầu"),
            Key("0", "Tắt mọi hiệu ứng"),
            Key("M", "Bật / tắt MC nói (hạ nhạc −12 dB). GO bài mới tự tắt"),
            Key("P", "Tạm dừng / phát tiếp"),
            Key("L", "Lặp bài đang phát (bật / tắt)"),
            Key("↑ ↓", "Chọn bài trong kho nhạc"),
            Key("Bấm 1 bài", "Chọn làm KẾ TIẾP, chưa phát; Space phát. Bấm đúp: phát ngay. ← →: sang cột bên, Enter: chọn"),
            Key("Chuột phải", "Vào bài trong kho: sửa, xếp hàng chờ, nhóm, xóa khỏi kho. Vào chip nhóm: sửa danh sách và thứ tự bài trong nhóm (bấm đúp chip cũng mở), xếp cả nhóm vào hàng chờ, đổi tên, màu, xóa nhóm. Vào ô hiệu ứng: đổi file, chọn cả thư mục, đổi tên, màu, xóa. Xóa nào cũng hỏi lại trước"),
            Key("/ hoặc Ctrl+F", "Tìm bài (hoặc bấm chuột vào ô tìm). Chưa bấm vào ô thì gõ chữ không vào ô"),
            Key("Ctrl+E", "Sửa bài đang chọn"),
            Key("Ctrl+O", "Mở ô nạp nhạc"),
            Key("Ctrl+V", "Dán file đã chép từ thư mục vào kho nhạc"),
            Key("Dạng sóng", "Kéo hoặc bấm đúp để tua. Kéo rồi thả ra ngoài thì hủy"),
            Key("Kéo thả", "Bài từ kho vào hàng chờ; dòng trong hàng chờ lên xuống để đổi chỗ. Bài vào chip nhóm để thêm vào nhóm, vào chip Nhóm (dấu cộng) để tạo nhóm mới. File .gsplayer, .m3u vào cửa sổ: mở ô nhập danh sách phát. Thư mục vào ô hiệu ứng: gán lần lượt vào phím 1–9"));

        var mid = Ui.Col(
            Ui.H3("ĐANG GÕ TRONG Ô TÌM BÀI"),
            Key("Enter", "Đang im thì phát ngay, đang có nhạc thì đưa lên làm bài chờ kế tiếp (Space phát)"),
            Key("Shift+Enter", "Xếp vào hàng chờ"),
            Key("↑ ↓", "Chọn bài trong kết quả"),
            Key("Esc", "Thoát ô tìm. Không tắt nhạc; Esc ngay sau đó cũng không tắt"),
            Key("Alt+M, Alt+P", "Hạ nhạc, tạm dừng khi đang gõ"),
            Key("Alt+1…9", "Hiệu ứng khi đang gõ"),
            Key("Alt+0", "Tắt mọi hiệu ứng khi đang gõ"));

        var right = Ui.Col(
            Ui.H3("BÀN PHÍM SỐ RỜI (USB)"),
            Key("Enter", "GO"),
            Key(". (dấu chấm)", "Tắt dần / tắt nhanh"),
            Key("1 – 9", "Hiệu ứng"),
            Key("0", "Tắt mọi hiệu ứng"),
            Key("+", "Bật / tắt MC nói"),
            Key("−", "Tạm dừng / phát tiếp"),
            Key("*", "Lặp bài đang phát"),
            Key("/", "Phát lại chỗ vừa tắt (đang có nhạc thì giữ nửa giây)"),
            Ui.H3("BÚT TRÌNH CHIẾU, BÀN ĐẠP CHÂN"),
            Key("Trang sau", "GO (nút \"next\" của bút bấm slide, bàn đạp USB đặt phím PageDown)"));

        // Five columns: three equal star columns for text, separated by two fixed 18-wide gaps.
        // That is why mid goes to column 2 and right to column 4, while left stays in the default
        // column 0.
        var grid = new Grid { ColumnDefinitions =
        {
            new ColumnDefinition(), new ColumnDefinition { Width = new GridLength(18) }, new ColumnDefinition(),
            new ColumnDefinition { Width = new GridLength(18) }, new ColumnDefinition(),
        } };
        Grid.SetColumn(mid, 2); Grid.SetColumn(right, 4);
        grid.Children.Add(left); grid.Children.Add(mid); grid.Children.Add(right);
        // The shortcut modal is 1080 wide, and its close button calls CloseModal.
        ShowModal(Ui.Col(HeadRow("Phím tắt", CloseBtn("Đóng (Esc)", CloseModal)), grid), 1080);
    }

    // =====================================================================
    //  NẠP NHẠC
    // =====================================================================

    private void OnImportClick(object s, RoutedEventArgs e) => OpenImport();

    /// <summary>Dải đỏ đầu trang: số file có sẵn mà chưa nạp.</summary>
    private void UpdateBadge()
    {
        // The badge is hidden at zero or below and shown otherwise. Its text is written even while
        // it is hidden.
        int n = _src.ZaloCount;
        ImpBadge.Visibility = n > 0 ? Visibility.Visible : Visibility.Collapsed;
        ImpBadgeText.Text = n.ToString();
    }

    /// <summary>Ghi vào chỗ phải của dải trạng thái nhịp phân tích.</summary>
    private void UpdateImpProgress() =>
        StatusRight.Text = _lib.AnalysisTotal > 0
            ? $"Đang phân tích {_lib.AnalysisDone}/{_lib.AnalysisTotal} bài…" : "";

    /// <summary>Nạp file/thư mục rồi tự ghi rõ đã nạp được gì.
    /// Video chỉ có hình, không có tiếng thì nói thẳng.</summary>
    private async Task ImportAndReportAsync(IEnumerable<string> paths, MusicLibrary.ImportOptions opts = null, bool toQueue = false)
    {
        // opts may be left null by callers such as the pickers. The import is awaited so that res
        // holds the final Added list before the queue and the toast use it.
        var res = await _lib.ImportAsync(paths, opts);
        // With toQueue, added tracks are appended in result order. Any track the queue already
        // contains is skipped, so it is not queued twice.
        if (toQueue)
            foreach (var t in res.Added)
                if (!C.Queue.Contains(t)) C.Queue.Add(t);
        // When anything was added, switch to the "new" chip on its first page and put the selection
        // on its first row so the new tracks are in view.
        if (res.Added.Count > 0) { _chip = "new"; _sel = 0; RenderLib(true); }

        // Only non-zero counts become parts of the toast. For example, 3 added and 2 duplicates
        // give "Đã nạp 3 bài vào kho · 2 bài đã có, bỏ qua".
        var bits = new List<string>();
        if (res.Added.Count > 0) bits.Add($"Đã nạp {res.Added.Count} bài vào kho" + (toQueue ? " và xếp vào hàng chờ" : ""));
        if (res.Duplicates > 0) bits.Add($"{res.Duplicates} bài đã có, bỏ qua");
        if (res.Bad > 0) bits.Add($"{res.Bad} file không đọc được");
        // At most two names are listed. With 5 silent videos, the first two names appear followed
        // by an ellipsis.
        if (res.NoAudio.Count > 0)
            bits.Add($"{res.NoAudio.Count} video chỉ có hình, không có tiếng ({string.Join(", ", res.NoAudio.Take(2))}" + (res.NoAudio.Count > 2 ? "…" : "") + ")");

        // Ok only when something was added and no video lacked sound, otherwise Warn. With no
        // counts at all, the toast says there was nothing to import.
        ShowToast(bits.Count > 0 ? string.Join(" · ", bits) : "Không có bài nào để nạp",
                  res.Added.Count > 0 && res.NoAudio.Count == 0 ? ToastKind.Ok : ToastKind.Warn);
        // Refreshes the analysis status text now that the import has returned.
        UpdateImpProgress();
        // Flags a render pass after the import.
        _needRender = true;
    }

    /// <summary>
    /// DrawImportMain is also called to redraw after a watch folder changes, and from the preview's
    /// back button.
    /// </summary>
    private void OpenImport() => DrawImportMain();

    private void DrawImportMain()
    {
        // The modal closes only after the dialog is confirmed; cancelling leaves it open. The
        // import is started and discarded rather than awaited, so the click returns at once and
        // the toast appears when the import finishes.
        var pickFile = Ui.Primary("Chọn file…", () =>
        {
            var dlg = new Microsoft.Win32.OpenFileDialog { Title = "Chọn file nhạc", Multiselect = true, Filter = AudioFilter };
            if (dlg.ShowDialog(this) != true) return;
            CloseModal();
            _ = ImportAndReportAsync(dlg.FileNames);
        });
        var pickFolder = Ui.Primary("Chọn cả thư mục…", () =>
        {
            // With Multiselect on, every chosen folder arrives in FolderNames and all of them are
            // imported in one call.
            var dlg = new Microsoft.Win32.OpenFolderDialog { Title = "Chọn thư mục nhạc", Multiselect = true };
            if (dlg.ShowDialog(this) != true) return;
            CloseModal();
            _ = ImportAndReportAsync(dlg.FolderNames);
        });

        var actions = Ui.Row(8, pickFile, pickFolder);
        actions.HorizontalAlignment = HorizontalAlignment.Center;
        actions.Margin = new Thickness(0, 10, 0, 0);

        var dropTitle = DropTitle("Kéo thả file hoặc cả thư mục vào đây");
        dropTitle.HorizontalAlignment = HorizontalAlignment.Center;

        var hint = Ui.T(
            "MP3, WAV, FLAC, M4A và video (chỉ giữ phần tiếng). Ở màn hình nào cũng kéo thả hoặc Ctrl+V được, không cần mở ô này. " +
            "Bài dùng được ngay, tự dọn tên, bỏ bài trùng; bài mới vào “Chưa có nhóm”, kéo bài thả vào chip nhóm để xếp nhóm.",
            13, brush: "Ink2", wrap: true);
        hint.TextAlignment = TextAlignment.Center;
        hint.Margin = new Thickness(0, 9, 0, 0);

        var dropZone = new Border
        {
            BorderThickness = new Thickness(2),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(16),
            Child = Ui.Col(dropTitle, actions, hint),
        };
        // A resource reference rather than a fixed brush, so the border follows later changes to
        // the "Line2" resource.
        dropZone.SetResourceReference(Border.BorderBrushProperty, "Line2");

        var col = Ui.Col(HeadRow("Nạp nhạc vào kho", CloseBtn("Đóng (Esc)", CloseModal)), dropZone);

        // ---- Nguồn có sẵn ----
        var sources = _src.Snapshot();
        // The "available" section appears only when the snapshot taken above holds at least one
        // source.
        if (sources.Count > 0)
        {
            col.Children.Add(Ui.H3("CÓ SẴN ĐỂ NẠP"));
            foreach (var src in sources)
            {
                // Each row's button opens the preview for its own source, replacing this modal's
                // content.
                col.Children.Add(ImpRow(Ui.T(src.Title, 14, "Ink", FontWeights.Bold), $"{src.Files.Count} bài", src.Where,
                    Ui.Primary("Xem và nạp", () => DrawSource(src))));
            }
        }

        // ---- Thư mục theo dõi ----
        col.Children.Add(Ui.H3("THƯ MỤC TỰ CẬP NHẬT (CÓ BÀI MỚI LÀ TỰ VÀO KHO)"));
        // Iterates a copy of WatchFolders. Each row's remove button edits the live list and then
        // rebuilds the whole modal.
        foreach (var wf in _set.WatchFolders.ToList())
        {
            // Counts tracks whose WatchRoot equals the folder string exactly, with ordinal
            // comparison, so a folder stored in different casing counts as zero.
            int n = _lib.Tracks.Count(t => t.WatchRoot == wf);
            // The remove handler takes the folder out of the settings, stops watching it in _src,
            // saves, and redraws so the row disappears.
            col.Children.Add(ImpRow(Ui.T(wf, 14, "Ink", FontWeights.Bold, mono: true), $"{n} bài", "",
                Ui.Secondary("Bỏ theo dõi", () => { _set.WatchFolders.Remove(wf); _src.UnwatchFolder(wf); _set.Save(); DrawImportMain(); })));
        }
        var addWatch = Ui.Btn("Secondary", Ui.IconText("plus", "Thêm thư mục"), async () =>
        {
            var dlg = new Microsoft.Win32.OpenFolderDialog { Title = "Chọn thư mục nhạc để theo dõi" };
            if (dlg.ShowDialog(this) != true) return;
            string folder = dlg.FolderName;
            // The duplicate check ignores case, so an already watched folder is not added or saved
            // twice. It is still imported below.
            if (!_set.WatchFolders.Contains(folder, StringComparer.OrdinalIgnoreCase))
            {
                _set.WatchFolders.Add(folder);
                _set.Save();
                _src.WatchFolder(folder);
            }
            // The import runs even for a folder that was already watched. WatchRoot ties the
            // imported tracks to the folder, and that is what the per-folder count above matches.
            // Unlike the pickers, this handler leaves the modal open.
            var r = await _lib.ImportAsync(new[] { folder }, new MusicLibrary.ImportOptions { WatchRoot = folder });
            UpdateImpProgress();
            // Redraws after the import so the new track count for the folder shows in its row.
            DrawImportMain();
            ShowToast($"Đã thêm thư mục, nạp {r.Added.Count} bài. Có bài mới trong đó là tự vào kho", ToastKind.Ok);
        });
        var wfRow = Ui.Row(10, addWatch, Ui.T("Không chép file, chỉ ghi nhớ đường dẫn. Hợp với kho nhạc lớn trên máy.",
                                              13.5, brush: "Ink2"));
        wfRow.Margin = new Thickness(0, 12, 0, 0);
        col.Children.Add(wfRow);

        ShowModal(col, 920);
    }

    /// <summary>Một dòng ở cửa sổ nạp: nút bên phải, tiêu đề và số bài bên trái,
    /// phần còn lại là “nằm ở đâu”.</summary>
    private static FrameworkElement ImpRow(FrameworkElement title, string count, string where, FrameworkElement btn)
    {
        // Dock order matters. The button is added first and docks right, the title and count dock
        // left, and the last child, the "where" text, fills the remaining middle space.
        var row = new DockPanel();
        DockPanel.SetDock(btn, Dock.Right);
        row.Children.Add(btn);
        DockPanel.SetDock(title, Dock.Left);
        row.Children.Add(title);
        var countText = Ui.T(count, 14, brush: "Ink2");
        countText.Margin = new Thickness(10, 0, 0, 0);
        DockPanel.SetDock(countText, Dock.Left);
        row.Children.Add(countText);
        row.Children.Add(WithMargin(Ui.T(where, 13, brush: "Ink2", mono: true), 10, 0, 10, 0));
        var card = Ui.Card(row, new Thickness(10, 7, 10, 7), "Line");
        card.Margin = new Thickness(0, 0, 0, 6);
        return card;
    }

    /// <summary>Xem trước nguồn có sẵn (dọn tên, trùng, không dùng được) rồi mới nạp.</summary>
    private void DrawSource(Source src)
    {
        // One ImpLine per source file, in file order, starting with the cleaned name. This list is
        // the shared state read by the rows, by UpdateImportButton and by both import buttons.
        var lines = new List<ImpLine>();
        foreach (var f in src.Files)
        {
            // The second tuple value, the Unusable flag, is ignored here and recomputed per row
            // below.
            var (name, _) = Text.CleanName(f.FileName);
            lines.Add(new ImpLine { File = f, Name = name });
        }

        var rows = new StackPanel();
        // The import button is created before the rows because their handlers need it. Its text and
        // state are set by UpdateImportButton.
        var importBtn = Ui.Primary("", null);
        foreach (var line in lines)
        {
            // Files with an unusable name are marked in bold amber. The import button leaves them out
            // until a usable name is typed in the box.
            bool bad = Text.CleanName(line.File.FileName).Unusable;
            var notes = new List<string>();
            if (bad) notes.Add("Tên file khó đọc: gõ tên mới");
            else if (line.Name != System.IO.Path.GetFileNameWithoutExtension(line.File.FileName)) notes.Add("Đã dọn tên file");
            if (Catalog.IsVideo(line.File.FileName)) notes.Add("Video: chỉ giữ phần tiếng");

            var cb = new CheckBox { IsChecked = true, VerticalAlignment = VerticalAlignment.Center, ToolTip = line.File.FileName };
            // Uses Click, so line.Checked changes only when the user toggles the box.
            cb.Click += (_, _) => { line.Checked = cb.IsChecked == true; UpdateImportButton(src, lines, importBtn); };

            var box = new TextBox { Text = line.Name, Height = 28, FontSize = 13.5,
                ToolTip = $"Tên gốc: {line.File.FileName}" };
            // The name is trimmed on every keystroke and the import button is recomputed each time.
            box.TextChanged += (_, _) => { line.Name = box.Text.Trim(); UpdateImportButton(src, lines, importBtn); };

            // Nhóm để luôn có một ô hiển thị rõ ở mỗi dòng.
            var tag = new ComboBox { Height = 28, FontSize = 13 };
            // Index 0 stands for no group and maps to an empty Tag. The other entries follow
            // _groups in order.
            tag.Items.Add("Chưa có nhóm");
            foreach (var g in _groups) tag.Items.Add(g.Name);
            tag.SelectedIndex = 0;
            tag.SelectionChanged += (_, _) =>
                line.Tag = tag.SelectedIndex == 0 ? "" : (string)tag.SelectedItem;

            // Columns: 26 for the checkbox, star width for the name box, 130 for the group and 220
            // for the notes.
            var grid = new Grid { Margin = new Thickness(8, 3, 8, 3), ColumnDefinitions =
            {
                new ColumnDefinition { Width = new GridLength(26) },
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                new ColumnDefinition { Width = new GridLength(130) },
                new ColumnDefinition { Width = new GridLength(220) },
            } };
            grid.Children.Add(cb); Grid.SetColumn(box, 1); grid.Children.Add(box);
            tag.Margin = new Thickness(8, 0, 0, 0);
            Grid.SetColumn(tag, 2); grid.Children.Add(tag);
            string note = string.Join(" · ", notes);
            // Files with a bad name get bold amber notes; the others get plain Ink2 notes with no
            // weight set.
            var noteText = Ui.T(note, 12.5, bad ? "AmberText" : "Ink2", bad ? FontWeights.Bold : (FontWeight?)null, mono: true);
            noteText.Margin = new Thickness(8, 0, 0, 0);
            Grid.SetColumn(noteText, 3);
            grid.Children.Add(noteText);
            var rowBorder = new Border { Child = grid, BorderThickness = new Thickness(0, 0, 0, 1) };
            rowBorder.SetResourceReference(Border.BorderBrushProperty, "Line");
            rows.Children.Add(rowBorder);
        }

        // Starts from the source's CopyByDefault. Typed reads it at click time, so the user's last
        // choice is used.
        var copy = new CheckBox { IsChecked = src.CopyByDefault, Content = Ui.T(
            "Chép vào máy (rút USB, xóa tin nhắn vẫn phát được)", 13.5, brush: "Ink2") };
        // Both import buttons take the typed names and chosen groups.
        MusicLibrary.ImportOptions Typed() => new() { NameOverride = p => lines.First(l => l.File.Path == p).Name, TagOverride = p => _groups.Where(g => g.Name == lines.First(l => l.File.Path == p).Tag).Select(g => g.Key).ToList(), CopyToLibrary = copy.IsChecked == true };
        // Typed builds fresh options on each click. NameOverride finds a path's first preview line
        // and takes its typed name. TagOverride maps that line's group name to group keys, so ""
        // gives an empty list and groups sharing a name are all included.
        importBtn.Click += (_, _) =>
        {
            CloseModal();
            // Only checked files whose typed name is usable are imported. The names come from the
            // edited boxes, one entry per preview line in list order.
            // Bài đã nạp thì bỏ khỏi nguồn (số trên nút Nạp giảm theo), lần sau không hiện lại.
            _src.ClearSource(src.Key, lines.Where(l => l.Checked && !Text.CleanName(l.Name).Unusable).Select(l => l.File.Path));
            // The path list is rebuilt with the same filter as the ClearSource call, so the
            // cleared files and the imported files match.
            _ = ImportAndReportAsync(
                lines.Where(l => l.Checked && !Text.CleanName(l.Name).Unusable)
                     .Select(l => l.File.Path),
                Typed());
        };
        // Sets the import button's state once before anything is edited.
        UpdateImportButton(src, lines, importBtn);

        var bar = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
        var buttons = Ui.Row(8, Ui.Secondary("Nạp và xếp vào hàng chờ", () =>
        {
            // This button does not filter unusable names. It takes every checked file, with the
            // typed names and groups, and also puts the tracks in the queue.
            var take = lines.Where(l => l.Checked).Select(l => l.File.Path);
            CloseModal();
            _src.ClearSource(src.Key, take);
            _ = ImportAndReportAsync(take, Typed(), toQueue: true);
        }), importBtn);
        DockPanel.SetDock(buttons, Dock.Right);
        bar.Children.Add(buttons);
        bar.Children.Add(copy);

        // The list is capped at 46% of the window's height at draw time. For a 900-high window
        // that is 414. Resizing later does not change the cap.
        FrameworkElement list = new ScrollViewer { MaxHeight = ActualHeight * 0.46,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = rows, Focusable = false };

        // The back button in the header redraws the main import page instead of closing the modal.
        var col = Ui.Col(
            HeadRow(src.Title + " · " + src.Files.Count + " bài",
                    CloseBtn(Ui.IconText("chev-left", "Quay lại", 14, 4), DrawImportMain)),
            Ui.Card(list, new Thickness(0), "Line"),
            bar);
        ShowModal(col, 920);
    }

    /// <summary>Nút nạp của hộp xem trước nguồn: ghi số bài sẽ nạp, tắt khi không có bài nào hoặc có bài chưa có tên.</summary>
    private static void UpdateImportButton(Source src, List<ImpLine> lines, Button importBtn)
    {
        // n counts checked lines whose typed name is usable; blank is true if any checked line has
        // an empty name. With 3 checked lines and one blank, the button reads "Còn bài chưa có
        // tên" and is disabled. With 4 checked lines and one unusable but non-empty name, it reads
        // "Nạp 3 bài" and stays enabled.
        int n = lines.Count(l => l.Checked && !Text.CleanName(l.Name).Unusable);
        bool blank = lines.Any(l => l.Checked && l.Name.Length == 0);
        importBtn.Content = blank ? "Còn bài chưa có tên" : n > 0 ? "Nạp " + n + " bài" : "Chưa chọn bài nào";
        importBtn.IsEnabled = n > 0 && !blank;
    }

    // =====================================================================
    //  NHẬP / XUẤT DANH SÁCH PHÁT (.gsplayer và .m3u)
    // =====================================================================

    private void OnListMenu(object s, RoutedEventArgs e)
    {
        var items = new List<MenuEntry>
        {
            new("Nhập từ file…",   () => DrawPlaylistPick(),           "download"),
            new("Xuất ra file…",   () => DrawExport(),                 "upload"),
        };
        // The undo entry is offered only while _plUndo holds something.
        if (_plUndo != null) items.Add(new MenuEntry("Trở lại trước khi nhập", () => PlaylistUndo(), "undo"));
        // Missing files are checked across the queue and the library together. DrawMissing gets a
        // function rather than a list, so it can re-read both sources.
        if (C.Queue.Concat(_lib.Tracks).Any(x => x.Missing))
            items.Add(new MenuEntry("Tìm bài thiếu file", () => DrawMissing(null, () => C.Queue.Concat(_lib.Tracks)), "search"));
        // The delete-all entry appears only when the library has at least one track.
        if (_lib.Tracks.Count > 0) items.Add(new MenuEntry("Xóa tất cả bài trong kho…", AskDeleteAllTracks, "trash", true));
        ShowMenu(BtnListMenu, "DANH SÁCH NHẠC", items);
    }

    /// <summary>
    /// The parameterless overload forwards false to the other DrawExport.
    /// </summary>
    private void DrawExport() => DrawExport(false);
}
