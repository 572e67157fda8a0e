using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace LorveRo.Licensing;

/// <summary>
/// Key bản quyền: "GSP1" rồi Base32 của
/// [định dạng 1B | sản phẩm 1B | mã máy 7B | số key 2B | ngày cấp 2B (ngày kể từ 01/01/2020) |
/// độ dài tên 1B | tên khách UTF-8 | chữ ký 64B].
/// Chữ ký ECDSA P-256 / SHA-256 (r‖s, IEEE P1363) phủ mọi byte đứng trước nó, kiểm bằng khóa công
/// khai của nhà làm (PEM hoặc Base64 SubjectPublicKeyInfo). Không có khóa công khai thì không key nào
/// qua được chữ ký.
/// </summary>
public static class LicenseKey
{
    public const string Prefix = "GSP1";
    public const byte Format = 1, Product = 1;
    private const int HeadBytes = 2 + MachineId.Bytes + 2 + 2, SigBytes = 64;
    private static readonly DateOnly Epoch = new(2020, 1, 1);

    /// <summary>
    /// Kiểm key cho máy <paramref name="machine"/>. Thứ tự: rỗng → sai dạng (ngắn hơn key nhỏ nhất)
    /// → định dạng mới hơn → sai dạng (độ dài) → chữ ký → sản phẩm → máy. <paramref name="info"/>
    /// chỉ có khi Ok.
    /// </summary>
    public static KeyCheck Check(string? text, byte[] machine, out LicenseInfo? info, string? publicKey = null)
    {
        info = null;
        var s = Base32.Clean(text);
        if (s.Length == 0) return KeyCheck.Empty;
        if (s.StartsWith(Prefix, StringComparison.Ordinal)) s = s[Prefix.Length..];
        var raw = Base32.Decode(s);
        if (raw is null || raw.Length < HeadBytes + 1 + SigBytes || raw[0] == 0) return KeyCheck.Malformed;
        if (raw[0] > Format) return KeyCheck.NewerFormat;
        if (raw.Length != HeadBytes + 1 + raw[HeadBytes] + SigBytes) return KeyCheck.Malformed;

        var body = raw.AsSpan(0, raw.Length - SigBytes);
        if (!Verify(body, raw.AsSpan(body.Length), publicKey)) return KeyCheck.BadSignature;
        if (raw[1] != Product) return KeyCheck.WrongProduct;
        if (!raw.AsSpan(2, MachineId.Bytes).SequenceEqual(machine)) return KeyCheck.WrongMachine;

        info = new LicenseInfo(
            Encoding.UTF8.GetString(raw, HeadBytes + 1, raw[HeadBytes]),
            BinaryPrimitives.ReadUInt16BigEndian(raw.AsSpan(2 + MachineId.Bytes)),
            Epoch.AddDays(BinaryPrimitives.ReadUInt16BigEndian(raw.AsSpan(4 + MachineId.Bytes))));
        return KeyCheck.Ok;
    }

    /// <summary>Dạng lưu và hiển thị: GSP1-XXXX-XXXX-… từ phần thân đã Clean (không có GSP1).</summary>
    public static string Pretty(string clean) =>
        string.Join('-', [Prefix, .. clean.Chunk(4).Select(c => new string(c))]);

    private static bool Verify(ReadOnlySpan<byte> body, ReadOnlySpan<byte> sig, string? publicKey)
    {
        if (string.IsNullOrWhiteSpace(publicKey)) return false;
        try
        {
            using var ec = ECDsa.Create();
            if (publicKey.Contains("-----BEGIN", StringComparison.Ordinal)) ec.ImportFromPem(publicKey);
            else ec.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey.Trim()), out _);
            return ec.VerifyData(body, sig, HashAlgorithmName.SHA256);
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException or ArgumentException) { return false; }
    }
}
