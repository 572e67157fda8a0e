namespace LorveRo.Model;

/// <summary>Một phím hiệu ứng (1–9) trên bảng hiệu ứng.</summary>
public sealed class FxSlot
{
    /// <summary>Vị trí trên bảng, 0–8.</summary>
    public int Index { get; init; }
    /// <summary>Phím bấm của ô: "1" đến "9".</summary>
    public string Key => (Index + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);

    public string Name { get; set; } = "";
    /// <summary>Khóa màu trong Catalog.FxColors.</summary>
    public string Color { get; set; } = "green";
    /// <summary>File hiệu ứng; null = ô trống.</summary>
    public string? FilePath { get; set; }
    public double Dur { get; set; }

    /// <summary>Mẫu đã nạp vào engine (0 = chưa nạp).</summary>
    public IntPtr Sample { get; set; }
    /// <summary>Voice đang phát mẫu (0 = không phát).</summary>
    public int Voice { get; set; }
    public double Pos { get; set; }
    public bool Fading { get; set; }

    public bool Empty => string.IsNullOrEmpty(FilePath);
    public bool Loaded => Sample != 0;
    public bool Playing => Voice != 0;
}
