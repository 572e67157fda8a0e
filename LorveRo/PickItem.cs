using LorveRo.Model;

namespace LorveRo;

/// <summary>
/// Một dòng trong hai cột của hộp sửa nhóm: bài (T), đã ở trong nhóm chưa (In, cột trái)
/// và số thứ tự trong nhóm (No, cột phải; 0 là không ghi).
/// </summary>
public sealed class PickItem
{
    public required Track T { get; init; }
    public bool In { get; init; }
    public int No { get; init; }

    /// <summary>Chữ hiện ở dòng khi danh sách không có mẫu riêng.</summary>
    public override string ToString() =>
        (No > 0 ? No + ". " : "") + T.Name + (In ? "  · đã ở nhóm" : "");
}
