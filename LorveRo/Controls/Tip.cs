/*
 * Lets any element declare a hover tip through the attached Text and optional Key properties, and
 * TipHost shows one shared tip box for a window. TipHost watches mouse movement over the window,
 * hit-tests the root grid for the topmost element carrying tip text, and shows the box after a 350
 * ms delay, or at once if another tip closed within the last 400 ms. Presses, key presses, leaving
 * the window or deactivating it hide the box, and a press also mutes the pressed element until the
 * pointer moves off it. The box sits above or below its target and avoids the rectangles from the
 * keepClear callback.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace LorveRo.Controls;

public static class Tip
{
    public static readonly DependencyProperty TextProperty =
        DependencyProperty.RegisterAttached("Text", typeof(string), typeof(Tip),
            new FrameworkPropertyMetadata(null, (d, _) => Changed?.Invoke(d)));

    public static readonly DependencyProperty KeyProperty =
        DependencyProperty.RegisterAttached("Key", typeof(string), typeof(Tip),
            new FrameworkPropertyMetadata(null, (d, _) => Changed?.Invoke(d)));

    public static string? GetText(DependencyObject o) => (string?)o.GetValue(TextProperty);
    public static void SetText(DependencyObject o, string? v) => o.SetValue(TextProperty, v);
    public static string? GetKey(DependencyObject o) => (string?)o.GetValue(KeyProperty);
    public static void SetKey(DependencyObject o, string? v) => o.SetValue(KeyProperty, v);

    internal static event Action<DependencyObject>? Changed;
}

public sealed class TipHost
{
    private static readonly TimeSpan Delay = TimeSpan.FromMilliseconds(350);
    private static readonly TimeSpan Warm = TimeSpan.FromMilliseconds(400);
    private const double Gap = 6, Edge = 4;

    private readonly System.Windows.Controls.Grid _root;
    private readonly Func<IEnumerable<FrameworkElement>> _keepClear;
    private readonly Border _box;
    private readonly TextBlock _text;
    private readonly Border _kbd;
    private readonly TextBlock _kbdText;
    private readonly System.Windows.Threading.DispatcherTimer _timer;
    private FrameworkElement? _target;
    private FrameworkElement? _mute;
    private DateTime _warmUntil;

    public TipHost(Window window, System.Windows.Controls.Grid root, Func<IEnumerable<FrameworkElement>> keepClear)
    {
        _root = root;
        _keepClear = keepClear;
        _text = new TextBlock { FontSize = 12.5, LineHeight = 16, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
        _text.SetResourceReference(TextBlock.ForegroundProperty, "Ink");
        _kbdText = new TextBlock { FontSize = 11.5, FontWeight = FontWeights.Bold };
        _kbdText.SetResourceReference(TextBlock.ForegroundProperty, "Ink2");
        _kbd = new Border
        {
            Child = _kbdText, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4),
            Padding = new Thickness(5, 0, 5, 0), Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center
        };
        _kbd.SetResourceReference(Border.BorderBrushProperty, "Line2");
        DockPanel.SetDock(_kbd, Dock.Right);
        var content = new DockPanel { LastChildFill = true };
        content.Children.Add(_kbd);
        content.Children.Add(_text);
        _box = new Border
        {
            Child = content, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6),
            Padding = new Thickness(9, 5, 9, 5), MaxWidth = 420, Visibility = Visibility.Collapsed,
            Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 18, ShadowDepth = 6, Direction = 270, Opacity = 0.35 }
        };
        _box.SetResourceReference(Border.BackgroundProperty, "MenuBg");
        _box.SetResourceReference(Border.BorderBrushProperty, "Line2");
        // A canvas that ignores hit testing, spans every row and column and is drawn above its
        // siblings hosts the box, so the tip neither takes input nor shows up in Find's hit tests.
        var canvas = new Canvas { IsHitTestVisible = false };
        System.Windows.Controls.Grid.SetRowSpan(canvas, Math.Max(1, root.RowDefinitions.Count));
        System.Windows.Controls.Grid.SetColumnSpan(canvas, Math.Max(1, root.ColumnDefinitions.Count));
        Panel.SetZIndex(canvas, 1000);
        canvas.Children.Add(_box);
        root.Children.Add(canvas);

        _timer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background) { Interval = Delay };
        _timer.Tick += (_, _) => { _timer.Stop(); Show(); };
        window.PreviewMouseMove += OnMove;
        // The element under a press is muted so its tip does not come back while the pointer stays
        // on it after the click.
        window.PreviewMouseDown += (_, e) => { Hide(); _mute = Find(e.GetPosition(_root)); };
        window.PreviewKeyDown += (_, _) => Hide();
        window.MouseLeave += (_, _) => Hide();
        window.Deactivated += (_, _) => Hide();
        Tip.Changed += d => { if (ReferenceEquals(d, _target) && _box.Visibility == Visibility.Visible) Show(); };
    }

    private void OnMove(object sender, MouseEventArgs e)
    {
        // Holding either mouse button counts as hovering nothing, which hides any tip.
        var el = e.LeftButton == MouseButtonState.Pressed || e.RightButton == MouseButtonState.Pressed ? null : Find(e.GetPosition(_root));
        // Staying on the muted element keeps it silent; the first move onto anything else lifts
        // the mute.
        if (_mute is not null && ReferenceEquals(el, _mute)) return;
        _mute = null;
        if (ReferenceEquals(el, _target)) return;
        Hide();
        if (el is null) return;
        _target = el;
        // Hides the tip if the target turns invisible while pending or shown; Hide removes this
        // handler again.
        _target.IsVisibleChanged += OnTargetVisibleChanged;
        if (DateTime.UtcNow < _warmUntil) { Show(); return; }
        _timer.Start();
    }

    private void OnTargetVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (!(bool)e.NewValue) Hide();
    }

    private FrameworkElement? Find(Point p)
    {
        FrameworkElement? found = null;
        VisualTreeHelper.HitTest(_root, null,
            r =>
            {
                for (DependencyObject? d = r.VisualHit; d != null && !ReferenceEquals(d, _root); d = VisualTreeHelper.GetParent(d))
                    if (d is FrameworkElement fe && Tip.GetText(fe) is not null) { found = fe; break; }
                // Hits come topmost first: the first tipped element wins over the ones below it.
                return found is null ? HitTestResultBehavior.Continue : HitTestResultBehavior.Stop;
            }, new PointHitTestParameters(p));
        return found;
    }

    public void Hide()
    {
        _timer.Stop();
        // Only closing a visible box opens the 400 ms warm window, so cancelling a tip that was
        // still pending does not.
        if (_box.Visibility == Visibility.Visible) { _box.Visibility = Visibility.Collapsed; _warmUntil = DateTime.UtcNow + Warm; }
        if (_target is not null) _target.IsVisibleChanged -= OnTargetVisibleChanged;
        _target = null;
    }

    private void Show()
    {
        // A target that is invisible or has no tip text ends the tip instead of showing it.
        if (_target is not { IsVisible: true } t || Tip.GetText(t) is not { } s) { Hide(); return; }
        _text.Text = s;
        var k = Tip.GetKey(t);
        _kbdText.Text = k ?? "";
        _kbd.Visibility = k is null ? Visibility.Collapsed : Visibility.Visible;
        _box.Visibility = Visibility.Visible;
        // Measured without limits; MaxWidth 420 with wrapping caps the width, and the size must be
        // known before placing the box.
        _box.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        double w = _box.DesiredSize.Width, h = _box.DesiredSize.Height;
        double W = _root.ActualWidth, H = _root.ActualHeight;
        var r = Bounds(t);
        var clear = _keepClear().Where(x => x.IsVisible && x.ActualWidth > 0).Select(Bounds).ToList();

        // Returns the first keep-clear rectangle the box would intersect at (x, y); edges that
        // only touch do not count.
        Rect? Overlap(double x, double y) { foreach (var o in clear) if (x < o.Right && x + w > o.Left && y < o.Bottom && y + h > o.Top) return o; return null; }
        double Clamp(double x) => Math.Max(Edge, Math.Min(W - w - Edge, x));
        bool VFit(double y) => y >= Edge && y + h <= H - Edge;

        // Centred on the target and clamped into the root: a 120-wide box over a target at x=100
        // with width 40 gets x=60, then tries y at r.Top-h-6 or r.Bottom+6.
        double x = Clamp(r.Left + r.Width / 2 - w / 2);
        // Above is tried before below, and only positions that lie fully inside the root's top and
        // bottom edges are kept.
        var rows = new[] { r.Top - h - Gap, r.Bottom + Gap }.Where(VFit).ToList();
        Point? p = null;
        foreach (var y in rows) if (Overlap(x, y) is null) { p = new Point(x, y); break; }
        // No free position directly above/below: move to the side at the same height
        foreach (var y in rows)
        {
            if (p is not null) break;
            // Reaching this point means every candidate row overlapped, so Overlap is not null;
            // the box then tries the right side of that obstacle and then the left.
            var hit = Overlap(x, y)!.Value;
            foreach (var sx in new[] { Clamp(hit.Right + Gap), Clamp(hit.Left - w - Gap) })
                if (Overlap(sx, y) is null) { p = new Point(sx, y); break; }
        }
        // When no spot is free, the box goes below the target at the centred x, even if it
        // overlaps or runs past the edge.
        p ??= new Point(x, r.Bottom + Gap);
        Canvas.SetLeft(_box, Math.Round(p.Value.X));
        Canvas.SetTop(_box, Math.Round(p.Value.Y));
    }

    private Rect Bounds(FrameworkElement el)
    {
        // The element's render rectangle in root coordinates; the element must be a descendant of
        // the root.
        return el.TransformToAncestor(_root).TransformBounds(new Rect(el.RenderSize));
    }

    // Shows the tip at once, skipping the hover delay
    public void ShowNow(FrameworkElement el)
    {
        // Skips the mute and the warm window, but Show still hides the box if el is invisible or
        // has no tip text.
        Hide();
        _target = el;
        _target.IsVisibleChanged += OnTargetVisibleChanged;
        Show();
    }

    /// <summary>
    /// Null while hidden; the size is the one measured during the last Show.
    /// </summary>
    public Rect? ShownRect => _box.Visibility == Visibility.Visible
        ? new Rect(Canvas.GetLeft(_box), Canvas.GetTop(_box), _box.DesiredSize.Width, _box.DesiredSize.Height)
        : null;
}
