/*
 * Derives a 7-byte machine identifier by hashing a labelled source string with SHA-256 and keeping
 * the first 7 bytes. Source tries three things in order: the SMBIOS system UUID from the firmware
 * table, then the Windows MachineGuid registry value, then the machine name. Current computes this
 * once and reuses it. Code turns the bytes into a grouped 12-character Base32 string that carries
 * a 4-bit checksum. TryParseCode reverses that and rejects text whose checksum does not match.
 */
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace LorveRo.Licensing;

/// <summary>
/// Mã máy 7 byte (56 bit) băm từ UUID SMBIOS (hoặc MachineGuid / tên máy dự phòng).
/// Hiển thị kèm 4 bit kiểm tra dạng XXXX-XXXX-XXXX.
/// </summary>
public static class MachineId
{
    public const int Bytes = 7, CodeChars = 12;
    private const uint Rsmb = 0x52534D42;          // 'RSMB'
    private static readonly byte[] Placeholder =
        { 0, 0x02, 0, 0x03, 0, 0x04, 0, 0x05, 0, 0x06, 0, 0x07, 0, 0x08, 0, 0x09 };

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint GetSystemFirmwareTable(uint provider, uint tableId, byte[]? buffer, uint size);

    public static byte[] FromSource(string source) =>
        SHA256.HashData(Encoding.UTF8.GetBytes("LorveRo/machine/v1\n" + source))[..Bytes];

    public static string Code(ReadOnlySpan<byte> id)
    {
        if (id.Length != Bytes) throw new ArgumentException($"Mã máy phải {Bytes} byte");
        ulong v = 0;
        foreach (var b in id) v = (v << 8) | b;
        v = (v << 4) | Check(id);           // 4 bit kiểm tra; 56 + 4 = 60 bit = 12 ký tự × 5 bit
        var sb = new StringBuilder(14);
        for (int i = 0; i < CodeChars; i++)
        {
            if (i > 0 && i % 4 == 0) sb.Append('-');
            // Character i takes five bits counted from the top. For i = 0 that is bits 55–59 and
            // for i = 11 bits 0–4, so the checksum ends up in the last character. The dashes
            // before i = 4 and i = 8 give 14 characters.
            sb.Append(Base32.Alphabet[(int)((v >> (5 * (11 - i))) & 31)]);
        }
        return sb.ToString();
    }

    public static bool TryParseCode(string? text, out byte[] id)
    {
        id = Array.Empty<byte>();
        var s = Base32.Clean(text);
        if (s.Length != CodeChars) return false;
        ulong v = 0;
        // Twelve 5-bit symbols fill exactly 60 bits, so the ulong cannot overflow.
        foreach (var ch in s) { int x = Base32.Alphabet.IndexOf(ch); if (x < 0) return false; v = (v << 5) | (uint)x; }
        var b = new byte[Bytes];
        // Drops the 4 checksum bits. The loop then fills the 7 bytes from the last one backwards.
        var word = v >> 4;
        for (int i = Bytes - 1; i >= 0; i--) { b[i] = (byte)word; word >>= 8; }
        if ((byte)(v & 15) != Check(b)) return false;
        id = b;
        return true;
    }

    /// <summary>
    /// The checksum is the high nibble of the first SHA-256 byte of the id.
    /// </summary>
    private static byte Check(ReadOnlySpan<byte> id) => (byte)(SHA256.HashData(id)[0] >> 4);

    public static byte[] Current => _current ??= FromSource(Source());
    private static byte[]? _current;

    /// <summary>UUID SMBIOS có nghĩa → GUID cài Windows → tên máy.</summary>
    public static string Source()
    {
        try
        {
            var raw = ReadSmbios();
            if (raw is not null)
            {
                var uuid = SmbiosUuid(raw);
                if (uuid is not null && UsableUuid(uuid))
                    return "uuid:" + Convert.ToHexString(uuid);
            }
        }
        catch (Exception ex) when (ex is EntryPointNotFoundException or DllNotFoundException or OutOfMemoryException) { }

        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            if (key?.GetValue("MachineGuid") is string guid && guid.Length > 0)
                return "guid:" + guid.Trim().ToLowerInvariant();
        }
        catch (Exception ex) when (ex is System.Security.SecurityException
            or UnauthorizedAccessException or IOException) { }

        return "name:" + Environment.MachineName.ToUpperInvariant();
    }

    private static byte[]? ReadSmbios()
    {
        // A null buffer asks only for the required size. Zero or more than 1 MiB is treated as
        // unavailable.
        uint n = GetSystemFirmwareTable(Rsmb, 0, null, 0);
        if (n is 0 or > 1 << 20) return null;
        var buf = new byte[n];
        // The second call must report exactly the size from the first, or the dump is discarded.
        return GetSystemFirmwareTable(Rsmb, 0, buf, n) == n ? buf : null;
    }

    /// <summary>16 byte UUID của bảng 1 trong dump <c>GetSystemFirmwareTable('RSMB')</c>.</summary>
    public static byte[]? SmbiosUuid(ReadOnlySpan<byte> raw)
    {
        if (raw.Length < 8) return null;
        // The dump starts with an 8-byte header whose length field at offset 4 is clamped to the
        // bytes actually present.
        int len = (int)Math.Min(BitConverter.ToUInt32(raw.Slice(4, 4)), raw.Length - 8);
        var table = raw.Slice(8, len);
        int i = 0;
        while (i + 4 <= table.Length)
        {
            byte type = table[i], fl = table[i + 1];
            // A structure is a type byte and a formatted-area length byte. A length under 4 or one
            // running past the table means the data is malformed.
            if (fl < 4 || i + fl > table.Length) return null;
            // A type 1 structure of at least 25 bytes holds the 16-byte UUID at offsets 8–23.
            if (type == 1 && fl >= 25) return table.Slice(i + 8, 16).ToArray();
            if (type == 127) return null;
            // After the formatted area comes a string set ending in two zero bytes. The scan skips
            // past it to the next structure.
            int j = i + fl;
            while (j + 1 < table.Length && (table[j] != 0 || table[j + 1] != 0)) j++;
            i = j + 2;
        }
        return null;
    }

    /// <summary>
    /// Rejects the placeholder UUID and any UUID whose 16 bytes are all equal.
    /// </summary>
    public static bool UsableUuid(ReadOnlySpan<byte> uuid) =>
        uuid.Length == 16 && !uuid.SequenceEqual(Placeholder) && uuid.IndexOfAnyExcept(uuid[0]) >= 0;
}
