using System.Globalization;
using System.Text;
using LorveRo.Normalization;

namespace LorveRo.Model;

/// <summary>Xử lý chữ: dọn tên file, bỏ dấu để tìm, định dạng giờ/số cho màn hình.</summary>
public static class Text
{
    /// <summary>
    /// Dọn tên file thành tên bài: bỏ đuôi, số thứ tự đầu (`01 - `), gạch treo ở đầu/cuối, khoảng
    /// trắng thừa. Unusable = tên còn lại khó đọc (không có chữ cái, hoặc có dãy từ 6 chữ số
    /// liền như `AUD-20230101-WA0003`), nên đặt tên khác.
    /// </summary>
    public static (string Name, bool Unusable) CleanName(string fileName)
    {
        string stem = Path.GetFileNameWithoutExtension(fileName).Trim();
        string name = Regexes.ListNumberRegex().Replace(stem, "");
        name = Regexes.LeadingDashRegex().Replace(name, "");
        name = Regexes.TrailingDashRegex().Replace(name, "");
        name = Regexes.MultiSpaceRegex().Replace(name, " ").Trim();
        // Dọn xong mà không còn gì thì giữ tên gốc.
        if (name.Length == 0) name = stem;
        bool unusable = !name.Any(char.IsLetter) || LongDigits(name);
        return (name, unusable);
    }

    static bool LongDigits(string s)
    {
        int run = 0;
        foreach (char c in s)
        {
            run = char.IsAsciiDigit(c) ? run + 1 : 0;
            if (run >= 6) return true;
        }
        return false;
    }

    /// <summary>
    /// Bỏ dấu tiếng Việt (cả đ/Đ) và đưa về chữ thường: dạng chữ mà Track.SearchKey giữ, để
    /// MusicLibrary.View so từng chữ gõ vào.
    /// </summary>
    public static string RemoveDiacritics(string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        var sb = new StringBuilder(s.Length);
        foreach (char c in s.Normalize(NormalizationForm.FormD))
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
            sb.Append(c switch { 'đ' => 'd', 'Đ' => 'D', _ => c });
        }
        return sb.ToString().Normalize(NormalizationForm.FormC).ToLowerInvariant();
    }

    /// <summary>Dạng tìm kiếm: không dấu, chữ thường, khoảng trắng gom về một dấu cách.</summary>
    public static string Vn(string s) => Regexes.MultiSpaceRegex().Replace(RemoveDiacritics(s), " ").Trim();

    /// <summary>Tên file an toàn trên Windows: bỏ ký tự cấm, dấu chấm/cách ở cuối. Có thể rỗng.</summary>
    public static string SafeFileName(string s)
    {
        var bad = new HashSet<char>(Path.GetInvalidFileNameChars()) { '<', '>', ':', '"', '/', '\\', '|', '?', '*' };
        var sb = new StringBuilder(s.Length);
        foreach (char c in s) sb.Append(bad.Contains(c) || char.IsControl(c) ? ' ' : c);
        return Regexes.MultiSpaceRegex().Replace(sb.ToString(), " ").Trim().TrimEnd('.', ' ');
    }

    /// <summary>Thời lượng kiểu m:ss (hoặc h:mm:ss); tenths thêm một số lẻ: 1:05,3.</summary>
    public static string FormatTime(double seconds, bool tenths)
    {
        if (!double.IsFinite(seconds) || seconds < 0) seconds = 0;
        // Làm tròn trước để 59,96 giây thành 1:00,0 chứ không phải 0:60,0.
        double r = tenths ? Math.Round(seconds, 1) : Math.Floor(seconds);
        long whole = (long)Math.Floor(r);
        long h = whole / 3600, m = whole / 60 % 60, sec = whole % 60;
        string s = h > 0 ? $"{h}:{m:00}:{sec:00}" : $"{m}:{sec:00}";
        if (tenths) s += "," + (int)Math.Round((r - whole) * 10);
        return s;
    }

    /// <summary>Thời lượng cho màn hình, xem FormatTime.</summary>
    public static string Fmt(double seconds, bool tenths = false) => FormatTime(seconds, tenths);

    /// <summary>Số thập phân kiểu Việt (dấu phẩy): Dec(2.5) = "2,5".</summary>
    public static string Dec(double v, int digits = 1)
    {
        double r = Math.Round(v, digits);
        if (r == 0) r = 0;   // bỏ "-0"
        return r.ToString("F" + digits, CultureInfo.InvariantCulture).Replace('.', ',');
    }

    /// <summary>Mức dB có dấu: "+3 dB", "-2,5 dB", "0 dB".</summary>
    public static string Db(double v)
    {
        string d = Dec(v);
        if (d.EndsWith(",0", StringComparison.Ordinal)) d = d[..^2];
        return (Math.Round(v, 1) > 0 ? "+" : "") + d + " dB";
    }

    /// <summary>Tên phím hiệu ứng lấy từ tên file (đã dọn, tối đa 40 ký tự như trong gói).</summary>
    public static string FxName(string fileName)
    {
        string n = CleanName(fileName).Name;
        return n.Length <= 40 ? n : n[..40].TrimEnd();
    }

    /// <summary>Tên bài rút gọn cho dòng trong kho: quá 90 ký tự thì cắt và thêm "…".</summary>
    public static string ShortName(string name) => name.Length <= 90 ? name : name[..89].TrimEnd() + "…";

    /// <summary>Mã băm ổn định giữa các lần chạy (FNV-1a 32 bit trên UTF-8), 8 chữ số hex.</summary>
    public static string StableHash(string s)
    {
        uint h = 2166136261;
        foreach (byte b in Encoding.UTF8.GetBytes(s)) { h ^= b; h *= 16777619; }
        return h.ToString("x8", CultureInfo.InvariantCulture);
    }
}
