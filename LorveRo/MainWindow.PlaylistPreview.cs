/*
 * Builds the modal that previews a playlist import and lets the user pick where it goes. Each call
 * to DrawPreview builds the whole panel again from the playlist, the chosen target and the
 * starting state of the parameters box. The panel has a summary line, one row per item with its
 * status, and a bar for missing files whose actions resolve the playlist again and redraw. It also
 * has three target cards, each of which redraws for its target, and optional checkboxes whose
 * values are read only when the confirm button is clicked and passed to ApplyPlaylistAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using LorveRo.Controls;
using LorveRo.Library;
using LorveRo.Model;
using LorveRo.Playback;

namespace LorveRo;

public partial class MainWindow : Window, IComponentConnector
{
    /// <summary>
    /// Existing groups. A playlist's group is matched against them by name, ignoring case, and
    /// their count is checked against a limit of 12 before a new group can be created.
    /// </summary>
    private List<Group> _groups;

    /// <summary>
    /// The code handles target values "library", "queueAdd" and "queueNew"; useParams only sets the
    /// initial tick of the parameters box.
    /// </summary>
    private void DrawPreview(Playlist pl, string target, bool useParams)
    {
        // The queue length before import is used in the subtitles of the target cards.
        int cur = C.Queue.Count;
        // Items without audio; a non-empty list adds the missing-files bar.
        List<PlaylistItem> miss = pl.Items.Where(x => !HasAudio(x)).ToList();
        List<PlaylistItem> known = pl.Items.Where(x => FindInLib(x) != null).ToList();
        // Only counts distinct entries with no match in the library. It is shown only for packages, as
        // tracks that will be copied into the library.
        int newTrk = pl.Items.Where(x => x.Entry != null && FindInLib(x) == null).Select(x => x.Entry).Distinct().Count();
        List<string> line = [pl.IsPackage ? "Danh sách phát" : "Danh sách M3U"];
        // Counts distinct file paths, so five items where two share a file give 4.
        line.Add($"{pl.Items.Select(x => x.File).Distinct().Count()} bài");
        // Exported is optional; when set it is shown as hour:minute day/month/year.
        if (pl.Exported is { } exp) line.Add("xuất lúc " + exp.ToString("HH:mm dd/MM/yyyy"));
        if (pl.IsPackage) line.Add("kèm đủ nhạc" + (newTrk > 0 ? $", {newTrk} bài mới sẽ chép vào kho" : ""));
        if (pl.Effects != null) line.Add(pl.Effects.Count + " hiệu ứng");
        if (pl.Group != null) line.Add($"nhóm “{pl.Group.Name}”");
        if (!pl.IsPackage) line.Add("không có đoạn phát, fade");

        StackPanel rows = new StackPanel { };
        // One row per item, duplicates included, unlike the distinct count in the summary.
        for (int i = 0; i < pl.Items.Count; i++)
        {
            PlaylistItem x = pl.Items[i];
            bool noAudio = !HasAudio(x);
            bool inLib = FindInLib(x) != null;
            // Missing audio takes precedence, so an item that is in the library but has no file
            // still shows as missing.
            string status = noAudio ? "THIẾU FILE" : inLib ? "Có sẵn" : "Bài mới";
            TextBlock nameT = Ui.T(x.Name, 13.5, noAudio ? "RedText" : "Ink", noAudio ? FontWeights.Bold : null, true);
            nameT.ToolTip = x.File;
            // The duration column shows (OutP ?? Dur) - InP only when Dur > 0. For example, Dur
            // 200 and InP 10 give 190 with no OutP, or 140 with OutP 150.
            Grid r = new Grid
            {
                Margin = new Thickness(8, 3, 8, 3),
                MinHeight = 22,
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = new GridLength(26) },
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition { Width = new GridLength(50) },
                    new ColumnDefinition { Width = new GridLength(84) },
                },
                Children =
                {
                    Ui.T((i + 1).ToString("00"), 13.5, "Ink2"),
                    nameT.InCol(1),
                    Ui.T(x.Dur > 0 ? Text.Fmt((x.OutP ?? x.Dur) - x.InP, false) : "", 13.5, "Ink2").InCol(2),
                    Ui.T(status, 12.5, noAudio ? "RedText" : "GreenText", FontWeights.SemiBold)
                        .RightAlign().InCol(3),
                },
            };
            // A bottom-only border separates rows; the brush is a resource reference so it follows
            // theme changes.
            Border rowB = new Border { Child = r, BorderThickness = new Thickness(0, 0, 0, 1) };
            rowB.SetResourceReference(Border.BorderBrushProperty, "Line");
            rows.Children.Add(rowB);
        }

        // List height is capped at 30% of the window's current height (800 gives 240), with
        // scrolling beyond that.
        ScrollViewer scr = new ScrollViewer { MaxHeight = ActualHeight * 0.30, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = rows, Focusable = false };
        StackPanel col = Ui.Col(
            HeadRow("Nhập: " + pl.Name, CloseBtn("Đóng (Esc)", CloseModal)),
            WithMargin(Ui.T(string.Join(" · ", line), 14, "Ink2", wrap: true), 0, 0, 0, 8),
            Ui.Card(scr, new Thickness(0), "Line"));

        if (miss.Count > 0)
        {
            // Both actions search for the missing paths, by folder when true and by single file
            // when false. When they finish, Resolve re-matches the playlist and the preview is
            // redrawn with the same target and useParams.
            col.Children.Add(MissBar($"Máy này chưa có {miss.Count} bài",
                "Vẫn nhập được: bài thiếu hiện đỏ, chưa phát được tới khi có file",
                Ui.Secondary("Tìm trong thư mục…", () => FindMissing(miss.Select(x => x.File), true, () => { Resolve(pl); DrawPreview(pl, target, useParams); })),
                Ui.Secondary("Chọn file…", () => FindMissing(miss.Select(x => x.File), false, () => { Resolve(pl); DrawPreview(pl, target, useParams); }))));
        }

        col.Children.Add(Ui.H3("ĐƯA VÀO ĐÂU"));
        Grid opts = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(), new ColumnDefinition { Width = new GridLength(6) },
                new ColumnDefinition(), new ColumnDefinition { Width = new GridLength(6) },
                new ColumnDefinition(),
            },
        };
        // Picking an option redraws the preview for that target.
        opts.Children.Add(TargetOption("Chỉ thêm vào kho nhạc", "Hàng chờ không đổi", target == "library", () => DrawPreview(pl, "library", useParams)).InCol(0));
        // The subtitle states how many items land after how many already waiting.
        opts.Children.Add(TargetOption("Thêm vào cuối hàng chờ", $"{pl.Items.Count} bài, xếp sau {cur} bài đang chờ", target == "queueAdd", () => DrawPreview(pl, "queueAdd", useParams)).InCol(2));
        opts.Children.Add(TargetOption("Thay hàng chờ", cur > 0 ? $"Bỏ {cur} bài đang chờ" : "Hàng chờ đang trống", target == "queueNew", () => DrawPreview(pl, "queueNew", useParams)).InCol(4));
        col.Children.Add(opts);

        // A checkbox stays null when it is not shown, so the `?.IsChecked == true` checks at
        // confirm time yield false.
        CheckBox? cbParams = null, cbFx = null;
        // Shown only when at least one item already exists in the library, since the file's
        // parameters apply only to those.
        if (known.Count > 0) col.Children.Add(cbParams = new CheckBox
        {
            IsChecked = useParams, Margin = new Thickness(0, 8, 0, 0),
            Content = Ui.T($"Dùng thông số trong file cho {known.Count} bài đang có ở kho" +
                " (đoạn phát, fade, âm lượng khác máy này)", 13.5, "Ink2", wrap: true)
        });
        // Offered only for packages that carry effects. It is ticked by default only when the
        // target replaces the queue.
        if (pl.Effects != null && pl.IsPackage)
            col.Children.Add(cbFx = new CheckBox
            {
                IsChecked = target == "queueNew", Margin = new Thickness(0, 8, 0, 0),
                Content = Ui.T($"Thay bảng hiệu ứng bằng bảng trong file ({string.Join(", ", pl.Effects.Take(3).Select(e => e.Name))}…). Phím 1–9 sẽ đổi theo", 13.5, "Ink2", wrap: true)
            });

        CheckBox? cbGroup = null;
        if (pl.Group != null)
        {
            Group existing = _groups.FirstOrDefault(g => string.Equals(g.Name, pl.Group.Name, StringComparison.OrdinalIgnoreCase));
            // The 12-group limit applies only to creating a group; an existing group can still be
            // updated when 12 exist.
            bool atGroupLimit = existing == null && _groups.Count >= 12;
            string line2 = atGroupLimit
                ? "Đã đủ " + 12 + " nhóm nên không tạo được nhóm “" + pl.Group.Name +
                    "”. Muốn có nhóm thì xóa bớt nhóm không dùng rồi nhập lại"
                : existing != null
                    ? $"Cập nhật nhóm “{existing.Name}” đã có: các bài trong file đứng đầu nhóm theo đúng thứ tự trong file, bài khác của nhóm xếp sau"
                    : $"Tạo nhóm “{pl.Group.Name}” với các bài trong file, đúng thứ tự trong file";
            // When the limit is hit, the box is unchecked and disabled, so `useGroup` is passed
            // as false.
            col.Children.Add(cbGroup = new CheckBox
            {
                IsChecked = !atGroupLimit,
                IsEnabled = !atGroupLimit,
                Margin = new Thickness(0, 8, 0, 0),
                Content = Ui.T(line2, 13.5, atGroupLimit ? "AmberText" : "Ink2", wrap: true)
            });
        }

        // The label follows the target. Checkbox states are read when clicked, not when built, and
        // the returned task is discarded.
        Button go = Ui.Primary(target == "queueNew" ? "Thay hàng chờ"
            : target == "queueAdd" ? "Thêm vào hàng chờ" : "Thêm vào kho nhạc",
            () => _ = ApplyPlaylistAsync(pl, target, cbParams?.IsChecked == true, cbFx?.IsChecked == true, cbGroup?.IsChecked == true));
        // The back button returns to the playlist picker.
        StackPanel foot = Ui.Row(8, Ui.Btn("Secondary", Ui.IconText("chev-left", "Chọn file khác"), DrawPlaylistPick), go);
        foot.HorizontalAlignment = HorizontalAlignment.Right;
        foot.Margin = new Thickness(0, 12, 0, 0);
        col.Children.Add(foot);

        // Shows the built column in the modal at a width of 920.
        ShowModal(col, 920);
    }

    /// <summary>
    /// Builds a clickable card with a title and subtitle; the selected card gets a green border and
    /// tinted background.
    /// </summary>
    private static FrameworkElement TargetOption(string title, string sub, bool on, Action pick)
    {
        Border b = new Border
        {
            Child = Ui.Col(Ui.T(title, 14, "Ink", FontWeights.Bold), Ui.T(sub, 12.5, "Ink2")),
            Padding = new Thickness(10, 7, 10, 7),
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
            Cursor = Cursors.Hand,
        };
        b.SetResourceReference(Border.BorderBrushProperty, on ? "Green" : "Line2");
        if (on) b.SetResourceReference(Border.BackgroundProperty, "GreenTint");
        else b.Background = Brushes.Transparent;
        // Releasing the left button runs pick, which in DrawPreview redraws the preview for that
        // target.
        b.MouseLeftButtonUp += (_, _) => pick();
        return b;
    }
}
