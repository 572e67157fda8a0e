using System.IO.Compression;
using System.Text.Json;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using LorveRo.Controls;
using LorveRo.Library;
using LorveRo.Model;
using LorveRo.Playback;
using Microsoft.Win32;
using Cursors = System.Windows.Input.Cursors;
using DataFormats = System.Windows.DataFormats;
using DataObject = System.Windows.DataObject;
using DragDropEffects = System.Windows.DragDropEffects;
using DragEventArgs = System.Windows.DragEventArgs;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using Grid = System.Windows.Controls.Grid;
using Label = System.Windows.Controls.Label;
using MessageBox = System.Windows.MessageBox;
using Point = System.Windows.Point;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;

namespace LorveRo;

/// <summary>
/// Màn hình chính.
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// An empty or all-space query leaves no words, so every track matches. Otherwise each word
    /// must appear somewhere in SearchKey, in any order. Matching is ordinal, so a word matches
    /// only where SearchKey holds the same form Text.Vn produces.
    /// </summary>
    internal static bool MatchesSearch(Track t, string q) => Text.Vn(q.Trim()).Split(' ', StringSplitOptions.RemoveEmptyEntries).All(w => t.SearchKey.Contains(w, StringComparison.Ordinal));

    /// <summary>Các quyền lợi khi mua key.</summary>
    static readonly string[] Perks =
        ["Cập nhật miễn phí mọi bản mới", "Hỗ trợ cài đặt, sử dụng qua Zalo", "Mỗi key dùng cho một máy"];

    /// <summary>Cảnh báo khi đang có nhạc: phải giữ ⌫ nửa giây.</summary>
    void WarnHoldToUndo() => ShowToast("Đang có nhạc: giữ ⌫ nửa giây mới phát lại bài vừa tắt", ToastKind.Warn);

    /// <summary>Một dòng nhãn–giá trị: nhãn bên trái rộng 70, giá trị phía sau.</summary>
    internal static FrameworkElement LabelRow(string label, params Inline[] value)
    {
        // The fixed width of 70 keeps values lined up across stacked rows.
        var l = Ui.T(label, 13, "Ink2"); l.Width = 70;
        var v = new TextBlock {  FontSize = 14, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
        // A resource reference, unlike a one-time lookup, follows later changes to the "Ink"
        // resource.
        v.SetResourceReference(TextBlock.ForegroundProperty, "Ink"); v.Inlines.AddRange(value);
        var r = new DockPanel { Margin = new Thickness(0, 3, 0, 3) };
        // The value must be added last: DockPanel's last child fills the space left beside the
        // docked label.
        DockPanel.SetDock(l, Dock.Left); r.Children.Add(l); r.Children.Add(v);
        return r;
    }

    // ================================================================ xoá chờ hoàn tác:
    //   giữ lại những gì cần để khôi phục các bài vừa xoá.
    sealed class PendingDelete
    {
        public List<Track> Tracks = [];
        public Track Pick;
        public DispatcherTimer Timer;
        /// <summary>Vị trí trong hàng đợi lúc xoá, kèm chỉ mục.</summary>
        public List<(int Index, Track T)> QueuePos = [];
        /// <summary>Các ô Hiệu ứng trước khi xoá.</summary>
        public List<(int Index, string Name, string Color, string File, double Dur, nint Sample)> Fx = [];
    }

    /// <summary>Một dòng trong hộp thoại nhập: tick, tên, nhãn.</summary>
    sealed class ImpLine
    {
        public required SourceFile File;
        /// <summary>
        /// New lines start ticked.
        /// </summary>
        public bool Checked = true;
        public string Name = "", Tag = "";
    }

    /// <summary>Một mục trong menu.</summary>
    sealed record MenuEntry(string Text, Action Do, string? Icon = null, bool Danger = false);
}
