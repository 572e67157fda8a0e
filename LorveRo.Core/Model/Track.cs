namespace LorveRo.Model;

/// <summary>
/// Một bài trong kho nhạc. Các trường lưu xuống DB nằm ở LibraryStore (bảng tracks);
/// Missing và Analyzing chỉ sống trong bộ nhớ.
/// </summary>
public sealed class Track
{
    public long Id { get; set; }
    public string FilePath { get; set; } = "";
    public string FileName { get; set; } = "";

    private string _name = "";
    /// <summary>Tên hiển thị. Đổi tên thì SearchKey tính lại theo.</summary>
    public string Name
    {
        get => _name;
        set { _name = value ?? ""; SearchKey = Text.Vn(_name); }
    }

    /// <summary>
    /// Dạng tìm kiếm của tên: chữ thường, không dấu, khoảng trắng gọn (cùng dạng Text.Vn và
    /// Text.RemoveDiacritics cho ra), để View và ô tìm so khớp từng chữ.
    /// </summary>
    public string SearchKey { get; private set; } = "";

    /// <summary>Khóa các nhóm (Group.Key) mà bài thuộc về.</summary>
    public List<string> Tags { get; set; } = [];
    public bool Fav { get; set; }

    /// <summary>Độ dài file, giây (0 = chưa phân tích).</summary>
    public double Dur { get; set; }
    public double? Lufs { get; set; }
    public double? TruePeakDb { get; set; }

    /// <summary>Chỗ vào bài, giây.</summary>
    public double InPoint { get; set; }
    /// <summary>Chỗ ra bài, giây; null = phát đến hết.</summary>
    public double? OutP { get; set; }
    /// <summary>Chỗ ra bài thực tế: OutP, chưa đặt thì là độ dài bài.</summary>
    public double Out => OutP ?? Dur;
    /// <summary>Độ dài đoạn được phát (từ chỗ vào đến chỗ ra).</summary>
    public double Len => Math.Max(0, Out - InPoint);

    public double FadeIn { get; set; }
    public double FadeOut { get; set; }
    /// <summary>Chỉnh âm lượng riêng của bài, dB.</summary>
    public double Vol { get; set; }
    /// <summary>Báo sắp hết bài trước bao nhiêu giây.</summary>
    public int Warn { get; set; } = 10;
    /// <summary>Cho phép tự cân độ to theo LUFS.</summary>
    public bool Loud { get; set; } = true;
    public string Note { get; set; } = "";

    public bool Edited { get; set; }
    /// <summary>Tên lấy từ file khó đọc, nên đặt lại.</summary>
    public bool Junk { get; set; }
    /// <summary>InPoint do phần mềm tự cắt khoảng im đầu bài.</summary>
    public bool AutoTrim { get; set; }
    public long LastPlayed { get; set; }
    public long Imported { get; set; }
    public string QuickHash { get; set; } = "";
    public string? WatchRoot { get; set; }
    public float[]? Wave { get; set; }
    public bool Analyzed { get; set; }

    public bool Missing { get; set; }
    public bool Analyzing { get; set; }

    /// <summary>Đã chỉnh đoạn phát, fade hoặc âm lượng (chỗ vào tự cắt không tính).</summary>
    public bool Shaped => (InPoint != 0 && !AutoTrim) || OutP != null || FadeIn != 0 || FadeOut != 0 || Vol != 0;

    /// <summary>
    /// Những gì một voice chuẩn bị sẵn được dựng theo (file, chỗ vào/ra, fade). Khác đi thì
    /// voice đó không còn đúng bài. Âm lượng và tự cân độ to không nằm ở đây: PlayerController
    /// đặt lại gain cho voice chuẩn bị sẵn mỗi nhịp.
    /// </summary>
    public (string, double, double, double, double) Signature => (FilePath, InPoint, OutP ?? 0, FadeIn, FadeOut);
}
