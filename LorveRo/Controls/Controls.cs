/*
 * Defines three WPF pieces: a segmented picker built from style-keyed buttons, a bar waveform and
 * a vertical level meter, all coloured through resource keys. SegGroup raises Picked on a click
 * but changes its highlight only when Value is set, so a listener must echo the pick back.
 * WaveformView and LevelMeter keep their inputs in fields. Refresh or Set compares a pixel-rounded
 * snapshot with the previous one and invalidates only on a change. OnRender then reads the fields
 * directly.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LorveRo.Model;

namespace LorveRo.Controls;

/// <summary>A segmented control — a stack of cells in one outlined pill;
/// the selected cell carries the "on" state.</summary>
public sealed class SegGroup : Border
{
    /// <summary>
    /// Carries the clicked cell's value. The click itself does not move the "on" state.
    /// </summary>
    public event Action<string>? Picked;

    private readonly StackPanel _panel = new() { Orientation = Orientation.Horizontal };
    /// <summary>
    /// Value-to-button pairs in display order, scanned by SelectItem.
    /// </summary>
    private readonly List<(string Value, Button Btn)> _items = [];

    /// <param name="items">(value, label)</param>
    public SegGroup(params (string Value, string Label)[] items)
    {
        BorderThickness = new Thickness(1.5);
        CornerRadius = new CornerRadius(6);
        SetResourceReference(BorderBrushProperty, "BtnLine");
        // Clipping keeps the square button corners inside the rounded outline.
        ClipToBounds = true;
        HorizontalAlignment = HorizontalAlignment.Left;
        Child = _panel;

        foreach (var (v, text) in items)
        {
            // v is a fresh variable on each iteration, so each lambda reports its own cell's
            // value.
            var b = Ui.Btn("Seg", text, () => Picked?.Invoke(v));
            _items.Add((v, b));
            _panel.Children.Add(b);
        }
        // Only the last cell's border is cleared; the count check stops an empty item list from
        // indexing out of range.
        if (_items.Count > 0) _items[^1].Btn.BorderThickness = new Thickness(0);
    }

    /// <summary>Selects a cell without raising <see cref="Picked"/>.</summary>
    public string Value { set => SelectItem(value); }

    private void SelectItem(string value)
    {
        // Exact string match. A value matching no cell clears every cell, and duplicate values all
        // light up.
        foreach (var (v, b) in _items) Ui.SetState(b, v == value ? "on" : "");
    }
}

/// <summary>A horizontal waveform drawn on a <see cref="DrawingContext"/>.
/// Bars inside the playable window are coloured by play progress, bars
/// outside it use the "outside" colour.</summary>
public sealed class WaveformView : FrameworkElement
{
    /// <summary>
    /// Samples are spread evenly over Dur; InP, OutP, the fades, Pos and Ghost are seconds on that
    /// same scale.
    /// </summary>
    public float[]? Wave;
    public double Dur = 1;                    // seconds the samples cover
    public double InP;
    public double OutP = 1;
    public double FadeIn;                     // seconds of intro fade (0 = none)
    public double FadeOut;
    public double? Pos;                       // null = nothing playing
    public double? Ghost;                     // pause marker
    public bool Dim;                          // paused: played bars use the dim colour
    /// <summary>Shows the IN/OUT handles with their labels.</summary>
    public bool Handles { get; set; }

    private static readonly Typeface Face = new(Ui.AppFont, FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);
    /// <summary>
    /// Snapshot of everything that changes the picture. Wave is compared by reference, and the
    /// background brush is included so a theme swap forces a redraw.
    /// </summary>
    private (int px, int ghost, bool dim, double inP, double outP, double fi, double fo,
             (float[]? wave, double dur, Brush bg) theme) _last;

    public void Refresh()
    {
        var w = ActualWidth;
        var dur = Dur > 0 ? Dur : 1;
        // Positions are rounded to whole pixels: with Dur 120 and width 600, Pos 30 and 30.1 both
        // give 150, so no redraw. A null Pos or Ghost becomes -1.
        var x = (Pos is double p ? (int)(p / dur * w) : -1, Ghost is double gs ? (int)(gs / dur * w) : -1,
                 Dim, InP, OutP, FadeIn, FadeOut, (Wave, Dur, Ui.Res("WaveBg")));
        if (x.Equals(_last)) return;
        _last = x;
        InvalidateVisual();          // dirty-check so a clock tick costs nothing
    }

    /// <summary>
    /// Maps time to a sample index. t equal to dur gives w.Length, which is clamped to the last
    /// sample.
    /// </summary>
    private static double AmpAt(float[]? w, double dur, double t) =>
        w == null || w.Length == 0 || dur <= 0 ? 0
        : w[Math.Clamp((int)(t / dur * w.Length), 0, w.Length - 1)];

    protected override void OnRender(DrawingContext g)
    {
        var w = ActualWidth; var h = ActualHeight;
        if (w <= 0 || h <= 0) return;
        var dur = Dur > 0 ? Dur : 1;
        double X(double t) => t / dur * w;
        var bg = Ui.Res("WaveBg");
        var outCol = Ui.Res("WaveOut");
        var playedCol = Ui.Res("WavePlayed");
        var dimCol = Ui.Res("WaveDim");
        var restCol = Ui.Res("WaveRest");
        g.DrawRoundedRectangle(bg, null, new Rect(0, 0, w, h), 6, 6);

        var mid = h / 2;
        // One 2-px bar per 3-px column, so a width of 600 gives 200 bars.
        var bars = (int)(w / 3);
        for (var i = 0; i < bars; i++)
        {
            // Each bar samples its column's centre: bar 0 of 200 over 120 s is read at 0.3 s.
            var t = (i + .5) / bars * dur;
            var a = AmpAt(Wave, dur, t);
            var inside = t >= InP && t <= OutP;
            // A bar counts as played only inside the IN/OUT window, so bars before InP keep the
            // outside colour.
            var played = Pos is double pp && t <= pp && inside;
            Brush col =
                !inside ? outCol                         // outside the window
                : played ? Dim ? dimCol : playedCol
                : restCol;                               // not yet played
            // Full amplitude fills 84% of the height. Silence still draws a bar 2 px tall.
            var hh = Math.Max(1, a * (h * .84) / 2);
            g.DrawRectangle(col, null, new Rect(i * 3, mid - hh, 2, hh * 2));
        }

        var fade = Ui.Res("WaveFade");
        if (FadeIn > 0 || FadeOut > 0)
        {
            var pen = new Pen(fade, 1.5); pen.Freeze();
            // The fade-in ramp climbs from bottom-left at InP to the top at InP + FadeIn; fade-out
            // mirrors it down to OutP.
            if (FadeIn > 0) g.DrawLine(pen, new Point(X(InP), h - 3), new Point(X(InP + FadeIn), 3));
            if (FadeOut > 0) g.DrawLine(pen, new Point(X(OutP - FadeOut), 3), new Point(X(OutP), h - 3));
        }

        if (Handles)
        {
            // The "RA" flag grows leftward so it never clips at the right edge.
            var hd = Ui.Res("WaveHandle"); var ink = Ui.Res("WaveHandleInk");
            foreach (var (time, text) in new[] { (InP, "VÀO"), (OutP, "RA") })
            {
                var xx = Math.Round(X(time));
                g.DrawRectangle(hd, null, new Rect(xx - 1, 0, 3, h));
                var tag = LabelText(text, ink); var fw = tag.Width + 8;
                var fx = text == "RA" ? xx - fw + 1 : xx;
                g.DrawRectangle(hd, null, new Rect(fx, 0, fw, 16));
                g.DrawText(tag, new Point(fx + 4, 1));
            }
        }
        if (Pos is double pos)
            g.DrawRectangle(Ui.Res("WaveHead"), null, new Rect(Math.Round(X(pos)) - 1, 0, 2, h));
        if (Ghost is double ghost)
        {
            var gx = Math.Round(X(ghost));
            g.DrawRectangle(fade, null, new Rect(gx - 1, 0, 2, h));
            var tag = LabelText(Text.Fmt(ghost, false), Ui.Hex("#1b1407"));
            var tw = tag.Width + 8;
            // The tag flips left when it would pass the right edge: w 600, gx 580 and tw 40 give
            // 622 > 600, so tx = 538.
            var tx = gx + tw + 2 > w ? gx - tw - 2 : gx + 2;
            g.DrawRectangle(fade, null, new Rect(tx, 0, tw, 15));
            g.DrawText(tag, new Point(tx + 4, 0));
        }
    }

    /// <summary>
    /// PixelsPerDip from this element's DPI keeps the label text scaled correctly on high-DPI
    /// screens.
    /// </summary>
    private FormattedText LabelText(string s, Brush b) => new(
        s, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
        Face, 11, b, VisualTreeHelper.GetDpi(this).PixelsPerDip);
}

/// <summary>A vertical level meter — one gradient strip clipped to the
/// current level, with a peak line.</summary>
public sealed class LevelMeter : FrameworkElement
{
    private double _level, _peak;
    private (int px, int peak, Brush bg) _last;

    /// <summary>
    /// Level and peak are fractions of the height, so 0 to 1 spans the strip.
    /// </summary>
    public void Set(double level, double peak)
    {
        _level = level; _peak = peak;
        var h = ActualHeight;
        // Pixel rows, not raw values, decide a redraw: level 0.5 at h 200 is row 100.
        var x = ((int)(level * h), (int)(peak * h), Ui.Res("MeterBg"));
        if (x.Equals(_last)) return;
        _last = x;
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext g)
    {
        var w = ActualWidth; var h = ActualHeight;
        // The background is drawn before the size check, so an empty meter still paints its track.
        g.DrawRoundedRectangle(Ui.Res("MeterBg"), null, new Rect(0, 0, w, h), 3, 3);
        if (w <= 0 || h <= 0) return;

        var grad = new LinearGradientBrush
        {
            MappingMode = BrushMappingMode.RelativeToBoundingBox,
            StartPoint = new Point(0, 1), EndPoint = new Point(0, 0),
            GradientStops =
            [
                new GradientStop(((SolidColorBrush)Ui.Res("Green")).Color, 0.0),
                new GradientStop(((SolidColorBrush)Ui.Res("Green2")).Color, 0.7),
                new GradientStop(((SolidColorBrush)Ui.Res("Amber")).Color, 0.88),
                new GradientStop(((SolidColorBrush)Ui.Res("Red")).Color, 1.0),
            ],
        };
        grad.Freeze();
        // clip the gradient to the current level
        g.PushClip(new RectangleGeometry(new Rect(0, h - _level * h, w, _level * h)));
        g.DrawRoundedRectangle(grad, null, new Rect(0, 0, w, h), 3, 3);
        g.Pop();
        g.PushOpacity(.8);
        // The 2-px peak line starts at the peak's height and extends downward.
        g.DrawRectangle(Ui.Res("MeterPeak"), null, new Rect(0, h - _peak * h, w, 2));
        g.Pop();
    }
}

// ---- row buttons ------------------------------------------------------------

public enum RowAction { Fav, Edit, Queue, Play, Stop, Rename }
