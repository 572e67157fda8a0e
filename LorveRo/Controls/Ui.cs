using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace LorveRo.Controls;

/// <summary>
/// Factories for the chrome's small building blocks. Colours and styles are
/// resource references on each element; states are attached properties that
/// style triggers key on.
/// </summary>
public static class Ui
{
    static Ui()
    {
        AppFont = new FontFamily("Segoe UI, Segoe UI Symbol, Segoe UI Emoji");
    }

    public static readonly DependencyProperty RadiusProperty =
        DependencyProperty.RegisterAttached("Radius", typeof(CornerRadius), typeof(Ui),
            new FrameworkPropertyMetadata(new CornerRadius(0)));
    public static CornerRadius GetRadius(DependencyObject o) => (CornerRadius)o.GetValue(RadiusProperty);
    public static void SetRadius(DependencyObject o, CornerRadius v) => o.SetValue(RadiusProperty, v);

    // hover / on state for style triggers
    public static readonly DependencyProperty StateProperty =
        DependencyProperty.RegisterAttached("State", typeof(string), typeof(Ui), new FrameworkPropertyMetadata(""));
    public static string GetState(DependencyObject o) => (string)o.GetValue(StateProperty);
    public static void SetState(DependencyObject o, string v) => o.SetValue(StateProperty, v);

    /// <summary>Segoe UI with symbol and emoji fallbacks.</summary>
    public static readonly FontFamily AppFont;

    /// <summary>Resource lookup, for the few spots that recolour from code
    /// (the level meter, the waveform). A static read — every
    /// other place is a dynamic resource.</summary>
    public static Brush Res(string key) => (Brush)Application.Current.FindResource(key);

    /// <summary>A tabular-figure number label (timers, chips, counters).</summary>
    public static TabularText Num(string text, double size, string brush)
    {
        var t = new TabularText { Text = text, FontSize = size, VerticalAlignment = VerticalAlignment.Center };
        t.SetResourceReference(TabularText.ForegroundProperty, brush);
        return t;
    }

    /// <summary>
    /// Frozen so it can be shared and never changes. A malformed colour string makes the converter
    /// throw.
    /// </summary>
    public static Brush Hex(string hex)
    {
        var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)!);
        b.Freeze();
        return b;
    }

    /// <summary>
    /// brush is a resource key, followed dynamically so a theme switch recolours the text.
    /// </summary>
    public static TextBlock T(string text, double size = 14, string brush = "Ink",
        FontWeight? weight = null, bool trim = false, bool wrap = false, bool mono = false, bool italic = false)
    {
        var t = new TextBlock { Text = text, FontSize = size, VerticalAlignment = VerticalAlignment.Center };
        t.SetResourceReference(TextBlock.ForegroundProperty, brush);
        if (weight is { } w) t.FontWeight = w;
        if (trim) t.TextTrimming = TextTrimming.CharacterEllipsis;
        if (wrap) t.TextWrapping = TextWrapping.Wrap;
        // Chữ đều khổ cho đường dẫn, tên file; như ô mã máy.
        if (mono) t.FontFamily = new FontFamily("Consolas");
        if (italic) t.FontStyle = FontStyles.Italic;
        return t;
    }

    /// <summary>
    /// style is a resource key. Without a tip no tooltip is set, and without a click no handler is
    /// attached.
    /// </summary>
    public static Button Btn(string style, object content, Action? click = null, string? tip = null)
    {
        var b = new Button { Content = content };
        b.SetResourceReference(FrameworkElement.StyleProperty, style);
        if (tip != null) b.ToolTip = tip;
        if (click != null) b.Click += (_, _) => click();
        return b;
    }

    public static Button Primary(string text, Action? click = null) => Btn("Primary", text, click);

    public static Button Secondary(string text, Action? click = null) => Btn("Secondary", text, click);

    /// <summary>An icon of the given kind and size.</summary>
    public static IconView Icon(string kind, double size = 16) =>
        new() { Kind = kind, IconSize = size };

    /// <summary>An <see cref="Icon"/> followed by its text, <c>gap</c> DIPs apart.</summary>
    public static StackPanel IconText(string kind, string text, double size = 16, double gap = 6)
    {
        // No foreground is set here, so the text inherits it from its container.
        var tb = new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center };
        var icon = Icon(kind, size);
        icon.Margin = new Thickness(0, 0, gap, 0);
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        panel.Children.Add(icon);
        panel.Children.Add(tb);
        return panel;
    }

    /// <summary>A <see cref="Btn"/> whose content is an <see cref="Icon"/>.</summary>
    public static Button IconBtn(string style, string kind, Action? click = null,
        string? tip = null, double size = 16) => Btn(style, Icon(kind, size), click, tip);

    /// <summary>A horizontal run with <c>gap</c> DIPs between its children.</summary>
    public static StackPanel Row(double gap, params UIElement[] kids)
    {
        var p = new StackPanel { Orientation = Orientation.Horizontal };
        for (var i = 0; i < kids.Length; i++)
        {
            // Every child but the first gets the gap as its left margin; any earlier left margin
            // is replaced and the other sides are kept. Children that aren't FrameworkElements get
            // no gap.
            if (i > 0 && kids[i] is FrameworkElement fe)
                fe.Margin = new Thickness(gap, fe.Margin.Top, fe.Margin.Right, fe.Margin.Bottom);
            p.Children.Add(kids[i]);
        }
        return p;
    }

    public static StackPanel Col(params UIElement[] kids)
    {
        var p = new StackPanel { Orientation = Orientation.Vertical };
        foreach (var k in kids) p.Children.Add(k);
        return p;
    }

    /// <summary>The inspector's group headings.</summary>
    public static TextBlock H3(string text)
    {
        var tb = T(text, 13, "AmberText", FontWeights.Bold);
        tb.Margin = new Thickness(0, 14, 0, 6);
        return tb;
    }

    /// <summary>A bordered, rounded, padded surface.</summary>
    public static Border Card(UIElement child, Thickness? padding = null, string border = "Line", string? bg = null)
    {
        // The default padding is 7 at the sides and 10 at the top and bottom. With no bg the
        // background stays unset.
        var b = new Border
        {
            Child = child,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = padding ?? new Thickness(7, 10, 7, 10),
        };
        b.SetResourceReference(Border.BorderBrushProperty, border);
        if (bg != null) b.SetResourceReference(Border.BackgroundProperty, bg);
        return b;
    }
}
