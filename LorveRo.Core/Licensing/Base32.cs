using System.Text;

namespace LorveRo.Licensing;

/// <summary>
/// Base32 bảng Crockford (không có I, L, O, U) cho mã máy và key: gõ tay, đọc qua điện thoại
/// ít nhầm. 5 bit mỗi ký tự, bit cao trước.
/// </summary>
public static class Base32
{
    public const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    /// <summary>
    /// Bỏ khoảng trắng, xuống dòng và gạch nối, viết hoa, đổi O → 0 và I, L → 1. Ký tự ngoài bảng
    /// giữ nguyên để bên đọc báo sai. Null cho ra chuỗi rỗng.
    /// </summary>
    public static string Clean(string? text)
    {
        if (text is null) return "";
        var sb = new StringBuilder(text.Length);
        foreach (var c in text.ToUpperInvariant())
        {
            if (c == '-' || char.IsWhiteSpace(c)) continue;
            sb.Append(c switch { 'O' => '0', 'I' or 'L' => '1', _ => c });
        }
        return sb.ToString();
    }

    /// <summary>
    /// Giải chuỗi đã Clean thành byte; bit lẻ cuối (dưới 8) bỏ đi. Null nếu có ký tự ngoài bảng.
    /// </summary>
    public static byte[]? Decode(string s)
    {
        var res = new byte[s.Length * 5 / 8];
        int acc = 0, bits = 0, k = 0;
        foreach (var ch in s)
        {
            int x = Alphabet.IndexOf(ch);
            if (x < 0) return null;
            acc = (acc << 5) | x; bits += 5;
            if (bits >= 8) { bits -= 8; res[k++] = (byte)(acc >> bits); acc &= (1 << bits) - 1; }
        }
        return res;
    }
}
