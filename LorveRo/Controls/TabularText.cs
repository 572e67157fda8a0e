/*
 * Draws a short string with every digit centred in a fixed cell as wide as the widest digit of the
 * current font, so changing numbers keep a steady width and position. Cell widths are cached in a
 * static table shared by all instances, keyed on font family, size, weight, DPI scale and
 * formatting mode. The Text setter, MeasureOverride and OnRender all measure through Ft and Cell.
 */
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Documents;

namespace LorveRo.Controls;

public sealed class TabularText : FrameworkElement
{
    public static readonly DependencyProperty ForegroundProperty = TextElement.ForegroundProperty.AddOwner(typeof(TabularText));
    public static readonly DependencyProperty FontFamilyProperty = TextElement.FontFamilyProperty.AddOwner(typeof(TabularText));
    public static readonly DependencyProperty FontSizeProperty = TextElement.FontSizeProperty.AddOwner(typeof(TabularText));
    public static readonly DependencyProperty FontWeightProperty = TextElement.FontWeightProperty.AddOwner(typeof(TabularText));

    public Brush Foreground { get => (Brush)GetValue(ForegroundProperty); set => SetValue(ForegroundProperty, value); }
    public FontFamily FontFamily { get => (FontFamily)GetValue(FontFamilyProperty); set => SetValue(FontFamilyProperty, value); }
    public double FontSize { get => (double)GetValue(FontSizeProperty); set => SetValue(FontSizeProperty, value); }
    public FontWeight FontWeight { get => (FontWeight)GetValue(FontWeightProperty); set => SetValue(FontWeightProperty, value); }

    private string _text = "";
    public string Text
    {
        get => _text;
        set
        {
            value ??= "";
            if (value == _text) return;
            // Width is kept only for same-length strings that differ just where both characters
            // are digits: "1:09" to "1:10" only redraws, while "9:59" to "10:00" also remeasures.
            bool sameWidth = value.Length == _text.Length
                && !value.Where((c, i) => c != _text[i] && (!char.IsDigit(c) || !char.IsDigit(_text[i]))).Any();
            _text = value;
            if (!sameWidth) InvalidateMeasure();
            InvalidateVisual();
        }
    }

    private static readonly Dictionary<(FontFamily, double, FontWeight, double, TextFormattingMode), double> Cells = new();

    private FormattedText Ft(string s) => new(s, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
        new Typeface(FontFamily, FontStyles.Normal, FontWeight, FontStretches.Normal), FontSize, Foreground,
        null, TextOptions.GetTextFormattingMode(this), VisualTreeHelper.GetDpi(this).PixelsPerDip);

    private double Cell()
    {
        var key = (FontFamily, FontSize, FontWeight, VisualTreeHelper.GetDpi(this).PixelsPerDip, TextOptions.GetTextFormattingMode(this));
        if (!Cells.TryGetValue(key, out var c))
        {
            // The widest of the ten digit glyphs, rounded up to a whole unit so every digit fits
            // inside its cell.
            c = Math.Ceiling(Enumerable.Range(0, 10).Max(d => Ft(d.ToString()).WidthIncludingTrailingWhitespace));
            Cells[key] = c;
        }
        return c;
    }

    /// <summary>
    /// Each digit counts as one cell, and every other character counts as its own measured width.
    /// </summary>
    private double TotalWidth(double cell) => _text.Sum(c => char.IsDigit(c) ? cell : Ft(c.ToString()).WidthIncludingTrailingWhitespace);

    protected override Size MeasureOverride(Size availableSize) => new(TotalWidth(Cell()), Ft("0").Height);

    protected override void OnRender(DrawingContext g)
    {
        var cell = Cell();
        // Text is right-aligned within the element; when the element is narrower than the text,
        // drawing starts at 0.
        double x = Math.Max(0, ActualWidth - TotalWidth(cell));
        foreach (var c in _text)
        {
            var ft = Ft(c.ToString());
            var w = ft.WidthIncludingTrailingWhitespace;
            // Each digit is centred in its cell and its x rounded to a whole unit, while other
            // characters advance by their natural width.
            if (char.IsDigit(c)) { g.DrawText(ft, new Point(Math.Round(x + (cell - w) / 2), 0)); x += cell; }
            else { g.DrawText(ft, new Point(Math.Round(x), 0)); x += w; }
        }
    }
}
