namespace LorveRo.Model;

/// <summary>Các bảng cố định: loại file theo đuôi, chip có sẵn, bảng màu.</summary>
public static class Catalog
{
    /// <summary>Đuôi file nhạc (như ô chọn file "Nhạc và video" của cửa sổ).</summary>
    static readonly string[] AudioExts = [".mp3", ".wav", ".flac", ".m4a", ".aac", ".wma"];
    /// <summary>Đuôi file video: chỉ lấy phần tiếng.</summary>
    static readonly string[] VideoExts = [".mp4", ".m4v", ".mov", ".mkv", ".avi", ".wmv", ".3gp"];
    static readonly string[] PlaylistExts = [".m3u", ".m3u8"];
    /// <summary>Gói danh sách phát: cửa sổ lưu .gsplayer, PlaylistIO gọi là gói .gsl.</summary>
    static readonly string[] PackageExts = [".gsplayer", ".gsl"];

    static bool HasExt(string path, string[] exts) =>
        exts.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    /// <summary>File nhận vào kho được: nhạc, hoặc video (tách tiếng).</summary>
    public static bool IsAudio(string path) => HasExt(path, AudioExts) || HasExt(path, VideoExts);
    public static bool IsVideo(string path) => HasExt(path, VideoExts);
    public static bool IsPlaylist(string path) => HasExt(path, PlaylistExts);
    public static bool IsPackage(string path) => HasExt(path, PackageExts);

    /// <summary>Chip có sẵn trước các chip nhóm: khóa (MusicLibrary.InChip) và nhãn.</summary>
    public static readonly (string Key, string Label)[] Chips =
    [
        ("all", "Tất cả"),
        ("fav", "Hay dùng"),
        ("recent", "Vừa phát"),
        ("new", "Mới nạp"),
        ("none", "Chưa có nhóm"),
    ];

    /// <summary>Màu phím hiệu ứng: khóa → mã #rrggbb.</summary>
    public static readonly IReadOnlyDictionary<string, string> FxColors = new Dictionary<string, string>
    {
        ["green"] = "#3fb950",
        ["gold"] = "#e3b341",
        ["pink"] = "#f778ba",
        ["blue"] = "#58a6ff",
        ["violet"] = "#a371f7",
        ["teal"] = "#2dd4bf",
        ["red"] = "#f85149",
        ["gray"] = "#8b949e",
    };

    /// <summary>Màu nhóm mới, theo thứ tự ưu tiên (#rrggbb chữ thường).</summary>
    public static readonly string[] GroupColors =
        ["#58a6ff", "#3fb950", "#e3b341", "#f778ba", "#a371f7", "#2dd4bf", "#f85149", "#8b949e"];
}
