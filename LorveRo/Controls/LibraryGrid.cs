/*
 * Shows one page of a track list as a grid of pooled LibraryRow children, working out how many
 * rows and columns fit each time it is measured. MeasureOverride sizes the grid through Layout,
 * clamps Page, binds each visible row to its item and records the shown range in _shownFrom and
 * _shownTo, which ArrangeOverride then positions. Rows are created on demand and kept; surplus
 * ones are collapsed rather than removed. Mouse input on rows becomes click, double-click, menu,
 * drag and action events carrying the row's Track. Callers change Items or other state and then
 * call Refresh, passing true to return to the first page.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using LorveRo.Model;

namespace LorveRo.Controls;

public sealed class LibraryGrid : Panel
{
    public event Action<Track, int>? RowClicked;
    public event Action<Track>? RowDoubleClicked;
    public event Action<Track, RowAction>? RowActionInvoked;
    public event Action<Track, FrameworkElement>? RowMenu;
    public event Action<Track, FrameworkElement>? RowDrag;
    public event Action? Paged;
    public IReadOnlyList<Track> Items = Array.Empty<Track>();
    public int Selected;
    public Track? Pick;
    public bool TileMode;
    public bool CanPlay = true;
    public Func<Track, bool>? IsPlaying;
    public Func<Track, int>? QueuePos;
    public Func<string, Model.Group?>? GroupOf;
    public string EmptyText = "Không thấy bài nào. Thử gõ ít chữ hơn, hoặc chọn nhóm “Tất cả”.";
    public int Page { get; private set; }
    public int PageSize { get; private set; } = 1;
    /// <summary>
    /// At least 1 even with no items; for example 41 items at PageSize 40 gives 2 pages.
    /// </summary>
    public int PageCount => Math.Max(1, (int)Math.Ceiling(Items.Count / (double)PageSize));
    public int Rows { get; private set; } = 1;
    public int Columns { get; private set; } = 2;
    private double _rowH = 25;
    private readonly List<LibraryRow> _pool = new();
    private Point? _down;
    private LibraryRow? _downRow;
    private readonly TextBlock _empty = Ui.T("", 13.5, "Ink2");

    public LibraryGrid()
    {
        _empty.HorizontalAlignment = HorizontalAlignment.Center;
        _empty.Margin = new Thickness(14);
        Children.Add(_empty);
        Background = System.Windows.Media.Brushes.Transparent;
    }

    public void Refresh(bool resetPage = false)
    {
        if (resetPage) Page = 0;
        InvalidateMeasure();
        InvalidateArrange();
    }

    public void GoPage(int delta)
    {
        // Clamps to the valid page range and returns early when the page would not change, so
        // Paged fires only on a real move.
        var p = Math.Clamp(Page + delta, 0, PageCount - 1);
        if (p == Page) return;
        Page = p;
        Refresh();
        Paged?.Invoke();
    }

    public void EnsureVisible(int index)
    {
        if (PageSize <= 0) return;
        // Uses the PageSize from the last measure; for example index 85 with PageSize 40 lands on
        // page 2.
        var p = index / PageSize;
        if (p != Page) { Page = p; Refresh(); Paged?.Invoke(); }
    }

    private void Layout(double w, double h)
    {
        var n = Items.Count;
        if (TileMode)
        {
            Columns = 3;
            // This counts the tile rows needed for all items at 3 per row.
            // Height stays within 44..69, so with few items one page shows them all.
            var rowsNeeded = Math.Max(1, (int)Math.Ceiling(n / 3.0));
            _rowH = Math.Min(69, Math.Max(44, Math.Floor((h - 4) / rowsNeeded)));
            // For example h=304 with 9 items: 3 rows are needed, floor(300/3)=100 is capped at 69,
            // so Rows=floor(300/69)=4 and PageSize is 12.
            Rows = Math.Max(1, (int)Math.Floor((h - 4) / _rowH));
        }
        else
        {
            // Wide panels get one column per roughly 470 px: w=1400 gives floor(1414/470)=3
            // columns.
            Columns = w >= 1400 ? (int)Math.Floor((w + 14) / 470) : w >= 640 ? 2 : 1;
            var avail = h - 7;
            var rowsNeeded = (int)Math.Ceiling(Math.Max(1, n) / (double)Columns);
            // Row height stays within 25..34; for example h=507 with 100 items in 2 columns gives
            // floor(500/50)=10, raised to 25, so Rows=20 and PageSize 40.
            _rowH = Math.Max(25, Math.Min(34, Math.Floor(avail / rowsNeeded)));
            Rows = Math.Max(1, (int)Math.Floor(avail / _rowH));
        }
        PageSize = Rows * Columns;
    }

    private LibraryRow GetRow(int i)
    {
        // Grows the pool lazily; handlers are attached once per row, and rows are reused across
        // pages and never removed.
        while (_pool.Count <= i)
        {
            var r = new LibraryRow();
            r.MouseLeftButtonDown += OnRowMouseDown;
            r.MouseMove += OnRowMouseMove;
            r.MouseLeftButtonUp += (_, _) => _down = null;
            r.MouseRightButtonUp += (s, e) =>
            {
                if (s is LibraryRow { Track: { } x } row)
                {
                    e.Handled = true;
                    RowMenu?.Invoke(x, row);
                }
            };
            r.Action += (row, a) =>
            {
                if (row.Track is { } t) RowActionInvoked?.Invoke(t, a);
            };
            _pool.Add(r);
            Children.Add(r);
        }
        return _pool[i];
    }

    private void OnRowMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not LibraryRow { Track: { } t } row) return;
        if (e.ClickCount >= 2)
        {
            _down = null;
            RowDoubleClicked?.Invoke(t);
            return;
        }
        // Records the press point and row so OnRowMouseMove can start a drag; a double click
        // clears it so no drag follows.
        _down = e.GetPosition(this);
        _downRow = row;
        RowClicked?.Invoke(t, row.Index);
    }

    private void OnRowMouseMove(object sender, MouseEventArgs e)
    {
        if (_down is not { } d || e.LeftButton != MouseButtonState.Pressed || sender != _downRow || _downRow.Track is not { } t) return;
        var p = e.GetPosition(this);
        // A drag starts only after the pointer moves 8 px or more on either axis while the left
        // button stays down over the same row; clearing _down makes it fire once per press.
        if (Math.Abs(p.X - d.X) < 8 && Math.Abs(p.Y - d.Y) < 8) return;
        _down = null;
        RowDrag?.Invoke(t, _downRow);
    }

    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        base.OnMouseWheel(e);
        // Marks every wheel event handled so it stops bubbling to ancestors; the wheel does not
        // change pages here.
        e.Handled = true;
    }

    protected override Size MeasureOverride(Size available)
    {
        // Infinite constraints fall back to 800 by 500 so Layout always works with finite numbers.
        var w = double.IsInfinity(available.Width) ? 800 : available.Width;
        var h = double.IsInfinity(available.Height) ? 500 : available.Height;
        Layout(w, h);
        // PageSize may have shrunk since the last layout, for example after a resize, so Page is
        // pulled back into range before the shown slice is computed.
        if (Page >= PageCount) Page = PageCount - 1;
        _shownFrom = Page * PageSize;
        _shownTo = Math.Min(Items.Count, _shownFrom + PageSize);
        // 8 px margins on each side and 14 px between columns: w=1000 with 2 columns gives
        // (1000-16-14)/2=485.
        var cw = (w - 16 - (Columns - 1) * 14) / Columns;
        var compact = cw < 440;
        var mainSize = _rowH >= 30 ? 15.5 : 14.5;
        for (int i = _shownFrom; i < _shownTo; i++)
        {
            var row = GetRow(i - _shownFrom);
            var t = Items[i];
            row.Visibility = Visibility.Visible;
            row.Bind(t, i, i == Selected, ReferenceEquals(t, Pick), IsPlaying?.Invoke(t) ?? false, QueuePos?.Invoke(t) ?? -1, compact, mainSize, TileMode, GroupOf, CanPlay);
            row.Measure(new Size(cw, _rowH - 1));
        }
        // Collapses pooled rows past the shown count so a shorter last page leaves no stale rows
        // visible.
        for (int i = _shownTo - _shownFrom; i < _pool.Count; i++) _pool[i].Visibility = Visibility.Collapsed;
        _empty.Text = Items.Count == 0 ? EmptyText : "";
        _empty.Measure(new Size(w, h));
        return new Size(w, h);
    }

    private int _shownFrom, _shownTo;

    protected override Size ArrangeOverride(Size size)
    {
        var cw = (size.Width - 16 - (Columns - 1) * 14) / Columns;
        for (int i = _shownFrom; i < _shownTo; i++)
        {
            var k = i - _shownFrom;
            int col, r;
            // Tiles fill across and then down, while list rows fill each column top to bottom
            // first: with Rows=20, k=25 goes to column 1, row 5.
            if (TileMode) { col = k % Columns; r = k / Columns; }
            else { col = k / Rows; r = k % Rows; }
            var gap = TileMode ? 4 : 1;
            _pool[k].Arrange(new Rect(8 + col * (cw + 14), 2 + r * _rowH, cw, _rowH - gap));
        }
        _empty.Arrange(new Rect(0, 0, size.Width, Math.Min(size.Height, 60)));
        return size;
    }

    public void UpdateProgress(Track t, double f)
    {
        // Updates only visible rows bound to the same Track instance, so a track that is off the
        // current page is ignored.
        foreach (var row in _pool)
            if (row.Visibility == Visibility.Visible && ReferenceEquals(row.Track, t)) row.SetProgress(f);
    }
}
