using System.Windows;
using System.Windows.Controls;

namespace LorveRo.Controls;

/// <summary>Đặt nhanh vị trí của một phần tử ngay trong biểu thức dựng giao diện.</summary>
public static class ElementExt
{
    /// <summary>Đặt vào cột <c>col</c> của Grid cha.</summary>
    public static T InCol<T>(this T el, int col) where T : UIElement
    {
        Grid.SetColumn(el, col);
        return el;
    }

    /// <summary>Dạt về mép phải.</summary>
    public static T RightAlign<T>(this T el) where T : FrameworkElement
    {
        el.HorizontalAlignment = HorizontalAlignment.Right;
        return el;
    }

    /// <summary>Bám vào cạnh <c>side</c> của DockPanel cha.</summary>
    public static T Dock<T>(this T el, System.Windows.Controls.Dock side) where T : UIElement
    {
        DockPanel.SetDock(el, side);
        return el;
    }

    /// <summary>Dồn hàng nút về cuối (mép phải).</summary>
    public static T End<T>(this T el) where T : FrameworkElement => el.RightAlign();
}
