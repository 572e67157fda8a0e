/*
 * Stores a TrialRecord as Base64 text carrying an 8-byte HMAC whose key is derived from the
 * machine id, and writes it to every slot. Load merges all valid copies, taking the earliest
 * Start, the latest LastSeen and the earliest emergency time. Editing or deleting a single slot
 * therefore cannot lengthen the trial. Decode returns null for a wrong MAC, field count or
 * version, or for values that do not parse.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace LorveRo.Licensing;

/// <summary>Giữ dấu thời gian ở vài chỗ khác nhau trong máy; lấy mốc cũ nhất.</summary>
public sealed class TrialStore
{
    private readonly IReadOnlyList<IStoreSlot> _slots;
    private readonly byte[] _machine;
    public TrialStore(IReadOnlyList<IStoreSlot> slots, byte[] machine) { _slots = slots; _machine = machine; }

    public (TrialRecord? Rec, bool Tampered) Load()
    {
        TrialRecord? best = null; bool tampered = false;
        foreach (var slot in _slots)
        {
            var text = slot.Read(); if (string.IsNullOrWhiteSpace(text)) continue;
            var r = Decode(text, _machine);
            if (r is null) { tampered = true; continue; }
            best = best is null ? r : new TrialRecord(
                r.Start < best.Start ? r.Start : best.Start,
                r.LastSeen > best.LastSeen ? r.LastSeen : best.LastSeen,
                Earliest(best.EmergencyAt, r.EmergencyAt));
        }
        // Tampered is reported only when some slot held text and none decoded. One valid copy is
        // enough to ignore broken ones.
        return (best, tampered && best is null);
    }

    public void Save(TrialRecord r)
    {
        var s = Encode(r, _machine);
        // Only slots whose stored text differs are rewritten.
        foreach (var slot in _slots) if (slot.Read() != s) slot.Write(s);
    }

    private static DateTimeOffset? Earliest(DateTimeOffset? a, DateTimeOffset? b)
        => a is null ? b : b is null ? a : a < b ? a : b;

    /// <summary>1|ngày(yyyyMMdd)|lần thấy cuối(unix)|bắt đầu khẩn cấp(unix hoặc 0), nối thêm 8 byte MAC, mã Base64.</summary>
    public static string Encode(TrialRecord r, byte[] machine)
    {
        // Zero stands for no emergency; Decode maps it back to null.
        long em = r.EmergencyAt is { } e ? e.ToUnixTimeSeconds() : 0;
        // LastSeen is kept as Unix seconds, so sub-second precision and the offset are dropped.
        // Decode returns local time.
        var body = Encoding.ASCII.GetBytes($"1|{r.Start:yyyyMMdd}|{r.LastSeen.ToUnixTimeSeconds()}|{em}");
        byte[] joined = [.. body, .. Mac(body, machine)];
        return Convert.ToBase64String(joined);
    }

    public static TrialRecord? Decode(string text, byte[] machine)
    {
        byte[] raw;
        try { raw = Convert.FromBase64String(text.Trim()); } catch (FormatException) { return null; }
        // At least one body byte plus the 8-byte tag is required.
        if (raw.Length < 9) return null;
        var body = raw.AsSpan(0, raw.Length - 8);
        if (!CryptographicOperations.FixedTimeEquals(raw.AsSpan(raw.Length - 8), Mac(body, machine))) return null;

        var f = Encoding.ASCII.GetString(body).Split('|');
        if (f.Length != 4 || f[0] != "1") return null;
        if (!DateOnly.TryParseExact(f[1], "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var start)) return null;
        if (!long.TryParse(f[2], CultureInfo.InvariantCulture, out var last)) return null;
        if (!long.TryParse(f[3], CultureInfo.InvariantCulture, out var em)) return null;
        try
        {
            return new TrialRecord(start,
                DateTimeOffset.FromUnixTimeSeconds(last).ToLocalTime(),
                em == 0 ? null : DateTimeOffset.FromUnixTimeSeconds(em).ToLocalTime());
        }
        catch (ArgumentOutOfRangeException) { return null; }
    }

    private static byte[] Mac(ReadOnlySpan<byte> body, byte[] machine)
    {
        ReadOnlySpan<byte> label = "LorveRo/trial/v1\n"u8;
        byte[] seed = [.. label, .. machine];
        // The key is the SHA-256 of the label followed by the machine id, so a record copied from
        // another machine fails the MAC.
        var key = SHA256.HashData(seed);
        return HMACSHA256.HashData(key, body)[..8];
    }
}
