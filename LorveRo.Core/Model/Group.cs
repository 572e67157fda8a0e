namespace LorveRo.Model;

/// <summary>
/// Nhóm bài (chip nhóm). Bài thuộc nhóm khi Track.Tags chứa Key; Order là thứ tự bài trong nhóm
/// (theo Track.Id).
/// </summary>
public sealed record Group(string Key, string Name, string Color)
{
    public List<long> Order { get; init; } = [];
}
