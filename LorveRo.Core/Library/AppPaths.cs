namespace LorveRo.Library;

/// <summary>Nơi lưu dữ liệu: kho nhạc, tùy chỉnh, nhạc đã chép, hiệu ứng.</summary>
public static class AppPaths
{
    /// <summary>
    /// RALBETIX_DATA overrides the default. Set Root before Ensure or any path use, because every
    /// path below is rebuilt from Root on each access.
    /// </summary>
    public static string Root { get; set; } =
        Environment.GetEnvironmentVariable("RALBETIX_DATA")
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LorveRo");

    public static string Database => Path.Combine(Root, "kho_nhac.db");
    public static string SettingsFile => Path.Combine(Root, "tuy_chinh.json");
    public static string MusicDir => Path.Combine(Root, "Nhac da chep");
    public static string FxDir => Path.Combine(Root, "Hieu ung");

    public static bool IsInside(string? path, string dir)
    {
        if (string.IsNullOrEmpty(path)) return false;
        try
        {
            var full = Path.GetFullPath(path);
            // The trailing separator stops a sibling such as Root2 from matching Root. The folder
            // itself does not count as inside, and the comparison ignores case.
            var d = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return full.StartsWith(d, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        { return false; }
    }

    public static void Ensure()
    {
        // CreateDirectory does nothing for folders that already exist, so Ensure can run on every
        // start.
        Directory.CreateDirectory(Root);
        Directory.CreateDirectory(MusicDir);
        Directory.CreateDirectory(FxDir);
    }
}
