/*
 * A WPF row that shows one library track as a bordered seven-column grid. The columns hold a
 * favourite star, the name, a rename button, queue, cut and status flags, a group tag, the
 * duration and a strip of edit, queue and play buttons, with a thin progress bar along the bottom.
 * The constructor builds every element once, and Bind repaints all of them from a Track plus view
 * flags such as selected, picked, playing and tile. No button acts on its own; each one raises
 * Action with this row and a RowAction, and the subscriber decides what happens. Background and
 * border come from resource keys chosen in Bind, and the mouse handlers add a hover tint only to
 * rows Bind left plain.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using LorveRo.Model;

namespace LorveRo.Controls;

/// <summary>
/// Một hàng bài trong kho.
/// </summary>
public sealed class LibraryRow : Border
{
    private readonly Button _star, _edit, _queue, _play;
    private readonly TextBlock _name, _queueNo, _statusText, _tagText;
    private readonly IconView _cut, _nowIcon;
    private readonly TabularText _dur;
    private readonly Ellipse _dot;
    private readonly StackPanel _tag, _buttonStrip;
    private readonly Button _rename;
    private readonly Rectangle _prog;
    private readonly Grid _grid = new();

    public Track? Track { get; private set; }
    public int Index { get; private set; }
    /// <summary>
    /// Raised by every button in the row, so one subscriber can handle all rows by looking at the
    /// sender row and the RowAction.
    /// </summary>
    public event Action<LibraryRow, RowAction>? Action;

    /// <summary>
    /// These are copies of the last Bind arguments, so hover handling and UpdateButtonStrip can
    /// read them between binds; _playing is set through SetPlayButton.
    /// </summary>
    private bool _pick, _tile, _playing, _sel, _fav;

    public LibraryRow()
    {
        BorderThickness = new(1);
        CornerRadius = new(5);
        Background = Brushes.Transparent;
        Cursor = Cursors.Hand;

        // Bind overwrites column 0's width: in tile mode it is 0 unless the track is playing, so
        // the column only has room for the playing icon.
        _grid.ColumnDefinitions.Add(new() { Width = new(26) });              // sao
        _grid.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) }); // tên
        _grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });      // đặt tên
        _grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });      // badge
        _grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });      // nhóm
        _grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });      // thời lượng
        _grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });      // nút

        _star = new() { Content = Ui.Icon("star"), Background = Brushes.Transparent, BorderThickness = new(0) };
        _star.SetResourceReference(StyleProperty, "Btn");
        _star.ToolTip = "Bài hay dùng";
        _star.Click += (_, _) => Action?.Invoke(this, RowAction.Fav);
        // Previews the favourite colour on hover; MouseLeave restores it from _fav, which only
        // Bind updates, so a click changes the resting colour only after the next Bind.
        _star.MouseEnter += (_, _) => { if (!_fav) _star.SetResourceReference(Control.ForegroundProperty, "AmberText"); };
        _star.MouseLeave += (_, _) => _star.SetResourceReference(Control.ForegroundProperty, _fav ? "AmberText" : "StarOff");
        Grid.SetColumn(_star, 0);
        _grid.Children.Add(_star);

        // Shares column 0 with the star; Bind shows it only for a playing tile, where the star is
        // collapsed.
        _nowIcon = Ui.Icon("music");
        _nowIcon.SetResourceReference(IconView.ForegroundProperty, "GreenText");
        _nowIcon.Visibility = Visibility.Collapsed;
        Grid.SetColumn(_nowIcon, 0);
        _grid.Children.Add(_nowIcon);

        _name = Ui.T("", 14.5, "Ink", FontWeights.Medium, true);
        Grid.SetColumn(_name, 1);
        _grid.Children.Add(_name);

        _rename = new()
        {
            Content = Ui.IconText("pencil", "đặt tên", 12.5), FontSize = 12.5,
            Background = Brushes.Transparent, BorderThickness = new(0), Margin = new(5, 0, 0, 0),
            Visibility = Visibility.Collapsed,
        };
        _rename.SetResourceReference(StyleProperty, "Btn");
        _rename.SetResourceReference(Control.ForegroundProperty, "AmberText");
        _rename.Click += (_, _) => Action?.Invoke(this, RowAction.Rename);
        Grid.SetColumn(_rename, 2);
        _grid.Children.Add(_rename);

        _queueNo = Ui.T("", 12.5, "AmberText", FontWeights.Bold);
        _cut = Ui.Icon("scissors", 13);
        _cut.SetResourceReference(IconView.ForegroundProperty, "AmberText");
        _cut.Margin = new(4, 0, 0, 0);
        _cut.ToolTip = "Đã chỉnh đoạn phát, fade hoặc âm lượng";
        _statusText = Ui.T("", 12.5, "AmberText", FontWeights.Bold);
        _statusText.Margin = new(4, 0, 0, 0);

        var flags = new StackPanel { Orientation = Orientation.Horizontal, Margin = new(5, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        flags.Children.Add(_queueNo);
        flags.Children.Add(_cut);
        flags.Children.Add(_statusText);
        Grid.SetColumn(flags, 3);
        _grid.Children.Add(flags);

        _dot = new() { Width = 7, Height = 7, VerticalAlignment = VerticalAlignment.Center };
        _tagText = Ui.T("", 12.5, "Ink2", null, true);
        _tagText.Margin = new(4, 0, 0, 0);
        _tag = new() { Orientation = Orientation.Horizontal, Width = 80, Margin = new(5, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        _tag.Children.Add(_dot);
        _tag.Children.Add(_tagText);
        Grid.SetColumn(_tag, 4);
        _grid.Children.Add(_tag);

        _dur = Ui.Num("", 13, "Ink2");
        _dur.MinWidth = 44;
        _dur.Margin = new(5, 0, 0, 0);
        Grid.SetColumn(_dur, 5);
        _grid.Children.Add(_dur);

        _edit = StripButton("pencil", "Sửa đoạn phát, fade, âm lượng của bài này (Ctrl+E)", RowAction.Edit);
        _queue = StripButton("list-plus", "Xếp vào hàng chờ", RowAction.Queue);
        _play = new() { Width = 30, Height = 23, Margin = new(1, 0, 1, 0) };
        _play.SetResourceReference(StyleProperty, "Btn");
        Ui.SetRadius(_play, new(4));
        // Reads _playing at click time, so the same button requests Stop while the row is playing
        // and Play otherwise.
        _play.Click += (_, _) => Action?.Invoke(this, _playing ? RowAction.Stop : RowAction.Play);
        // Gives the play button its idle look before any Bind call.
        SetPlayButton(false);

        // The strip starts Hidden, not Collapsed, so it keeps its width and the other columns do
        // not shift when it appears on hover.
        _buttonStrip = new() { Orientation = Orientation.Horizontal, Visibility = Visibility.Hidden, Margin = new(5, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        _buttonStrip.Children.Add(_edit);
        _buttonStrip.Children.Add(_queue);
        _buttonStrip.Children.Add(_play);
        Grid.SetColumn(_buttonStrip, 6);
        _grid.Children.Add(_buttonStrip);

        // Spans all seven columns at the bottom edge and ignores hit testing, so clicks reach the
        // controls beneath it; SetProgress sets its width.
        _prog = new() { Height = 2, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Bottom, Visibility = Visibility.Collapsed, IsHitTestVisible = false };
        _prog.SetResourceReference(Shape.FillProperty, "Green2");
        Grid.SetColumnSpan(_prog, 7);
        _grid.Children.Add(_prog);

        Child = _grid;
        // Both enter and leave recompute the strip from IsMouseOver, so one method covers showing
        // and hiding.
        MouseEnter += (_, _) => UpdateButtonStrip();
        MouseLeave += (_, _) => UpdateButtonStrip();
    }

    /// <summary>Nút cố định ở lề phải — hiện khi rê chuột hoặc đang phát.</summary>
    private Button StripButton(string icon, string tip, RowAction a)
    {
        // The RowAction is captured per button, so each strip button always raises the action it
        // was created with.
        var b = new Button
        {
            Content = Ui.Icon(icon), Width = 30, Height = 23, Margin = new(1, 0, 1, 0), ToolTip = tip,
        };
        b.SetResourceReference(StyleProperty, "Btn");
        Ui.SetRadius(b, new(4));
        b.Click += (_, _) => Action?.Invoke(this, a);
        return b;
    }

    /// <summary>Nút phát/dừng của hàng.</summary>
    private void SetPlayButton(bool playing)
    {
        // Stored before the visuals change because the click handler and UpdateButtonStrip both
        // branch on it.
        _playing = playing;
        if (playing)
        {
            _play.Content = Ui.Icon("stop", 12);
            _play.ToolTip = "Dừng bài này ngay. Nhầm thì bấm ⌫ để phát lại từ chỗ vừa dừng";
            _play.SetResourceReference(Control.BackgroundProperty, "RedTint");
            _play.SetResourceReference(Control.BorderBrushProperty, "Red");
            _play.SetResourceReference(Control.ForegroundProperty, "RedText");
        }
        else
        {
            _play.Content = Ui.Icon("play", 13);
            _play.ToolTip = "Phát ngay";
            _play.SetResourceReference(Control.BackgroundProperty, "Green");
            _play.SetResourceReference(Control.BorderBrushProperty, "Green");
            _play.Foreground = Brushes.White;
        }
    }

    private void UpdateButtonStrip()
    {
        // For example, a row that is playing but not hovered, picked or selected keeps the strip
        // Visible while edit and queue are Hidden, so only the stop button shows; in tile mode the
        // whole strip is collapsed.
        var show = IsMouseOver || _pick || _sel;
        _buttonStrip.Visibility = _tile ? Visibility.Collapsed : (show || _playing ? Visibility.Visible : Visibility.Hidden);
        _edit.Visibility = _queue.Visibility = show ? Visibility.Visible : Visibility.Hidden;
    }

    /// <summary>
    /// queuePos is zero-based, and any negative value means not queued; tight narrows the tag
    /// column; groupOf maps tag keys to groups; canPlay is applied only while the track is not
    /// playing.
    /// </summary>
    public void Bind(Track t, int index, bool sel, bool pick, bool playing, int queuePos, bool tight, double fontSize, bool tile, Func<string, Group?> groupOf, bool canPlay = true)
    {
        Track = t;
        Index = index;
        _pick = pick; _tile = tile; _sel = sel; _fav = t.Fav;

        _name.Text = Model.Text.ShortName(t.Name);
        _nowIcon.Visibility = playing && tile ? Visibility.Visible : Visibility.Collapsed;
        SetPlayButton(playing);
        _grid.ColumnDefinitions[0].Width = new(tile ? (playing ? 26 : 0) : 26);
        _name.MaxHeight = tile ? 44 : double.PositiveInfinity;
        _dur.VerticalAlignment = tile ? VerticalAlignment.Bottom : VerticalAlignment.Center;
        _dur.Margin = tile ? new(5, 0, 6, 6) : new(5, 0, 0, 0);
        _name.FontSize = tile ? 16 : fontSize;
        _name.FontWeight = pick || playing || tile ? FontWeights.Bold : FontWeights.Medium;
        _name.TextWrapping = tile ? TextWrapping.Wrap : TextWrapping.NoWrap;
        _name.SetResourceReference(TextBlock.ForegroundProperty, t.Missing ? "RedText" : "Ink");

        _star.SetResourceReference(Control.ForegroundProperty, t.Fav ? "AmberText" : "StarOff");
        _star.Visibility = tile ? Visibility.Collapsed : Visibility.Visible;

        // A queuePos of 0 shows "#1". A queued track disables the queue button so it cannot be
        // added twice.
        _queueNo.Text = queuePos >= 0 ? "#" + (queuePos + 1) : "";
        _queue.IsEnabled = queuePos < 0;
        _queue.ToolTip = queuePos >= 0 ? "Bài đã ở hàng chờ, thứ " + (queuePos + 1) : "Xếp vào hàng chờ";
        // SetPlayButton has already set the idle tooltip, and a missing file replaces it here. A
        // playing row stays enabled so it can always be stopped, even if canPlay is false or the
        // file is missing.
        if (!playing)
        {
            _play.IsEnabled = canPlay && !t.Missing;
            if (t.Missing) _play.ToolTip = "Thiếu file nhạc, chưa phát được";
        }
        else _play.IsEnabled = true;
        _cut.Visibility = t.Shaped ? Visibility.Visible : Visibility.Collapsed;
        // Analyzing and missing together give "… THIẾU FILE"; analyzing alone trims to "…";
        // neither gives an empty string, which collapses the text.
        _statusText.Text = ((t.Analyzing ? "… " : "") + (t.Missing ? "THIẾU FILE" : "")).Trim();
        _statusText.Visibility = _statusText.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        _rename.Visibility = t.Junk && !tile ? Visibility.Visible : Visibility.Collapsed;

        // Keys that groupOf cannot resolve, and every key when groupOf is null, become nulls that
        // OfType drops. With three groups, the row shows the first group's colour and name plus "
        // +2", and the tooltip lists all three.
        var tags = t.Tags.Select(k => groupOf?.Invoke(k)).OfType<Group>().ToList();
        if (tags.Count > 0)
        {
            _dot.Fill = Ui.Hex(tags[0].Color);
            _dot.Visibility = Visibility.Visible;
            _tagText.Text = tags[0].Name + (tags.Count > 1 ? " +" + (tags.Count - 1) : "");
            _tag.ToolTip = "Nhóm: " + string.Join(", ", tags.Select(g => g.Name));
        }
        else
        {
            _dot.Visibility = Visibility.Collapsed;
            _tagText.Text = "";
            _tag.ToolTip = null;
        }
        _tag.Width = tight ? 60 : 92;
        // Leaves 12 pixels for the 7-pixel dot and its 4-pixel gap.
        _tagText.MaxWidth = _tag.Width - 12;
        _tag.Visibility = tile ? Visibility.Collapsed : Visibility.Visible;
        // The duration stays blank unless Dur is positive.
        _dur.Text = t.Dur > 0 ? Model.Text.Fmt(t.Len) : "";

        // The row colours follow a strict priority: playing, then picked, then selected, then
        // tile, then plain.
        if (playing)
        {
            SetResourceReference(BorderBrushProperty, "GreenRow");
            SetResourceReference(BackgroundProperty, "GreenTint");
        }
        else if (pick)
        {
            SetResourceReference(BorderBrushProperty, "Amber");
            SetResourceReference(BackgroundProperty, "AmberTint");
        }
        else if (sel)
        {
            SetResourceReference(BorderBrushProperty, "SelBorder");
            SetResourceReference(BackgroundProperty, "SelBg");
        }
        else if (tile)
        {
            SetResourceReference(BorderBrushProperty, "Line2");
            SetResourceReference(BackgroundProperty, "Panel2");
        }
        else
        {
            // Plain rows get the shared Brushes.Transparent instance, which the mouse handlers
            // compare by reference to recognise a plain row.
            BorderBrush = Brushes.Transparent;
            Background = Brushes.Transparent;
        }
        // A playing tile has its icon column open, so its name needs less left margin than an idle
        // tile.
        _name.Margin = tile ? new(playing ? 2 : 12, 0, 4, 0) : new(0);
        _prog.Visibility = playing ? Visibility.Visible : Visibility.Collapsed;
        UpdateButtonStrip();
    }

    /// <summary>
    /// f is clamped to 0..1 and scaled by the width less 8, clamped at 0. For example, ActualWidth
    /// 408 and f 0.25 give a width of 100.
    /// </summary>
    public void SetProgress(double f) => _prog.Width = Math.Max(0, ActualWidth - 8) * Math.Clamp(f, 0, 1);

    protected override void OnMouseEnter(MouseEventArgs e)
    {
        base.OnMouseEnter(e);
        // Tints only rows Bind left plain, detected by the exact transparent background. It skips
        // picked rows and rows not yet bound (Track null).
        if (!_pick && Track != null && Background == Brushes.Transparent)
            SetResourceReference(BackgroundProperty, "HoverBg");
    }

    protected override void OnMouseLeave(MouseEventArgs e)
    {
        base.OnMouseLeave(e);
        // Checks BorderBrush because Background now holds the hover brush; a plain row is the only
        // kind with a transparent border, so only plain rows are reset.
        if (!_pick && Track != null && BorderBrush == Brushes.Transparent)
            Background = Brushes.Transparent;
    }
}
