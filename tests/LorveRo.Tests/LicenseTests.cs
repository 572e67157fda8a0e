using LorveRo.Licensing;

namespace LorveRo.Tests;

// Everything here runs from behind the check: no verifying key is handed over, so no key can pass.
public class LicenseTests
{
    static readonly DateTimeOffset Day1 = new(2025, 3, 1, 10, 0, 0, TimeSpan.FromHours(7));
    static readonly byte[] Machine = MachineId.FromSource("test-pc");

    readonly MemSlot _key1 = new(), _key2 = new("GSP1-NOT-A-KEY"), _trial1 = new(), _trial2 = new();
    LicenseManager New() => new(Machine, [_key1, _key2], [_trial1, _trial2]);

    [Fact]
    public void Refresh_without_a_valid_key_runs_the_trial_and_saves_it_to_every_slot()
    {
        var st = New().Refresh(Day1);
        Assert.Equal(LicenseMode.Trial, st.Mode);
        Assert.Equal(7, st.DaysLeft);
        Assert.NotEmpty(_trial1.Value);
        Assert.Equal(_trial1.Value, _trial2.Value);

        // A later start reads the saved record: the trial counts from the first day.
        var later = New().Refresh(Day1.AddDays(3));
        Assert.Equal(4, later.DaysLeft);
    }

    [Fact]
    public void Emergency_is_granted_once_after_expiry_and_kept_for_the_next_start()
    {
        var lm = New();
        lm.Refresh(Day1);
        lm.Refresh(Day1.AddDays(8));
        Assert.True(lm.UseEmergency(Day1.AddDays(8)));
        Assert.Equal(LicenseMode.Emergency, lm.Status.Mode);
        Assert.False(lm.UseEmergency(Day1.AddDays(8)));

        // Saved: another start within 24 hours stays in Emergency.
        Assert.Equal(LicenseMode.Emergency, New().Refresh(Day1.AddDays(8).AddHours(23)).Mode);
    }

    // A key that is empty, not a key, or well formed but not signed by the maker is refused,
    // written nowhere, and leaves the trial in force.
    [Theory]
    [InlineData(null, KeyCheck.Empty)]
    [InlineData("hello world", KeyCheck.Malformed)]
    public void Activate_refuses_empty_and_malformed_keys(string? key, KeyCheck expected) => Refused(key, expected);

    void Refused(string? key, KeyCheck expected)
    {
        var lm = New();
        lm.Refresh(Day1);
        Assert.Equal(expected, lm.Activate(key, out var info));
        Assert.Null(info);
        Assert.Equal("", _key1.Value);
        Assert.Equal(LicenseMode.Trial, lm.Status.Mode);
    }

    /// <summary>
    /// Key-shaped text for this machine: format, product, machine, number, day, name, then 64 zero
    /// bytes where the maker's signature would be. Nothing here signs anything.
    /// </summary>
    static string Unsigned(byte format, byte nameLength)
    {
        byte[] raw = [format, 1, .. Machine, 0, 7, 0, 9, nameLength, .. "An"u8, .. new byte[64]];
        var sb = new System.Text.StringBuilder("GSP1");
        int acc = 0, bits = 0;
        foreach (var b in raw)
        {
            acc = (acc << 8) | b; bits += 8;
            while (bits >= 5) { bits -= 5; sb.Append(Base32.Alphabet[(acc >> bits) & 31]); }
            acc &= (1 << bits) - 1;
        }
        if (bits > 0) sb.Append(Base32.Alphabet[(acc << (5 - bits)) & 31]);
        return LicenseKey.Pretty(sb.ToString()[4..]);
    }

    // A well-formed key without the maker's signature is refused like any other bad key.
    [Theory]
    [InlineData(1, 2, KeyCheck.BadSignature)]
    [InlineData(2, 2, KeyCheck.NewerFormat)]
    [InlineData(1, 5, KeyCheck.Malformed)]
    public void Activate_refuses_unsigned_keys(byte format, byte nameLength, KeyCheck expected)
        => Refused(Unsigned(format, nameLength), expected);

    // MachineId: 7 bytes as 12 Base32 symbols XXXX-XXXX-XXXX with a 4-bit check.
    [Fact]
    public void Machine_code_round_trips_through_TryParseCode()
    {
        string code = MachineId.Code(Machine);
        Assert.Matches(@"^\w{4}-\w{4}-\w{4}$", code);
        Assert.True(MachineId.TryParseCode(code, out var back));
        Assert.Equal(Machine, back);
        Assert.True(MachineId.TryParseCode(" " + code.ToLowerInvariant().Replace("-", "") + " ", out back));
        Assert.Equal(Machine, back);
    }

    [Fact]
    public void TryParseCode_refuses_wrong_length_foreign_symbols_and_typos()
    {
        string code = MachineId.Code(Machine);
        Assert.False(MachineId.TryParseCode(code[..^1], out var none));
        Assert.Empty(none);
        Assert.False(MachineId.TryParseCode("U" + code[1..], out _));
        Assert.Throws<ArgumentException>(() => MachineId.Code(new byte[6]));

        // The last symbol holds one id bit and the 4 check bits: of its 31 typos the check lets
        // exactly one through (the id bit flipped with the matching check).
        int passed = 0;
        foreach (char c in Base32.Alphabet)
        {
            if (c == code[^1]) continue;
            if (MachineId.TryParseCode(code[..^1] + c, out _)) passed++;
        }
        Assert.Equal(1, passed);
    }
}
