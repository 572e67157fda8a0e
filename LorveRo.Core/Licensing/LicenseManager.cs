namespace LorveRo.Licensing;

/// <summary>
/// Quản vòng đời giấy phép: kiểm khóa, kiểm/ghi dùng thử trên mọi nơi chứa, kích hoạt,
/// nhịp trở về, bật Khẩn cấp. Giao diện chỉ việc gọi và soi <see cref="Status"/>.
/// Mọi việc trên máy này một luồng (UI) — không khóa.
/// </summary>
public sealed class LicenseManager
{
    private readonly IReadOnlyList<IStoreSlot> _keySlots;
    private readonly TrialStore _trial;
    private readonly string? _publicKey;

    /// <summary>Mã máy 7 byte của máy này.</summary>
    public byte[] Machine { get; }
    /// <summary>Mã máy để đưa cho quản trị: XXXX-XXXX-XXXX.</summary>
    public string MachineCode => MachineId.Code(Machine);
    /// <summary>
    /// Before the first Refresh this reports a full trial and Locked is false.
    /// </summary>
    public LicenseStatus Status { get; private set; } = new(LicenseMode.Trial, DaysLeft: Trial.Days);

    private TrialRecord? _rec;

    public LicenseManager(byte[] machine, IReadOnlyList<IStoreSlot> keySlots, IReadOnlyList<IStoreSlot> trialSlots, string? publicKey = null)
    {
        Machine = machine;
        _keySlots = keySlots;
        _trial = new TrialStore(trialSlots, machine);
        _publicKey = publicKey;
    }

    /// <summary>Khởi tạo cho máy thật: khóa trong Registry + tệp LocalAppData; dùng thử trùng 3 nơi.</summary>
    public static LicenseManager ForThisPc(Func<string?> readDb, Action<string> writeDb)
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CalreTo");
        return new LicenseManager(
            MachineId.Current,
            new IStoreSlot[] { new RegistrySlot("Key"), new FileSlot(Path.Combine(dir, "gsplayer.key")) },
            new IStoreSlot[] { new RegistrySlot("Cfg"), new FileSlot(Path.Combine(dir, "gsplayer.dat")), new FuncSlot(readDb, writeDb) });
    }

    /// <summary>Khóa trước, rồi dùng thử; ghi lại trạng thái quyết định. Gọi lúc mở và mỗi giờ.</summary>
    public LicenseStatus Refresh(DateTimeOffset now)
    {
        // The first slot holding a valid key wins. Its exact text is copied to the other slots, so
        // a deleted copy reappears.
        foreach (var slot in _keySlots)
        {
            var text = slot.Read();
            if (LicenseKey.Check(text, Machine, out var info, _publicKey) == KeyCheck.Ok)
            {
                foreach (var s in _keySlots) if (s.Read() != text) s.Write(text!);   // rải khóa cho mọi nơi chứa
                return Status = new LicenseStatus(LicenseMode.Licensed, License: info);
            }
        }
        // The trial is read and saved only when no slot holds a valid key. Saving on every run
        // moves LastSeen forward and repairs damaged copies.
        var (rec, tampered) = _trial.Load();
        var (st, newRec) = Trial.Evaluate(rec, tampered, now);
        // Kept for UseEmergency. It stays null until Refresh has taken the trial path, so
        // UseEmergency returns false before that.
        _rec = newRec;
        _trial.Save(newRec);
        return Status = st;
    }

    /// <summary>Nhập khóa; Ok thì rải mọi nơi chứa — mở máy lần sau vẫn có.</summary>
    public KeyCheck Activate(string? text, out LicenseInfo? info)
    {
        var r = LicenseKey.Check(text, Machine, out info, _publicKey);
        if (r != KeyCheck.Ok) return r;
        // Every slot receives the same normalised text. The GSP1 prefix is dropped and the key
        // reformatted, so Refresh finds the copies equal and does not rewrite them.
        var clean = Base32.Clean(text);
        if (clean.StartsWith("GSP1", StringComparison.Ordinal)) clean = clean["GSP1".Length..];
        var norm = LicenseKey.Pretty(clean);
        foreach (var s in _keySlots) s.Write(norm);
        Status = new LicenseStatus(LicenseMode.Licensed, License: info);
        return r;
    }

    /// <summary>Bật Khẩn cấp (một lần trọn đời dùng thử). False nếu không còn quyền.</summary>
    public bool UseEmergency(DateTimeOffset now)
    {
        if (!Status.CanUseEmergency || _rec is null) return false;
        // LastSeen never moves backwards, matching Evaluate.
        _rec = _rec with { EmergencyAt = now, LastSeen = now > _rec.LastSeen ? now : _rec.LastSeen };
        _trial.Save(_rec);
        // Re-evaluated without tampering. This yields Emergency only when today is past LastDay
        // and now is within 24 hours of EmergencyAt.
        Status = Trial.Evaluate(_rec, false, now).Status;
        return Status.Mode == LicenseMode.Emergency;
    }
}

/// <summary>Trạng thái chạy giấy phép; màn hình chỉ việc soi.</summary>
public sealed record LicenseStatus(LicenseMode Mode, LicenseInfo? License = null, int DaysLeft = 0,
    DateOnly LastDay = default, DateTimeOffset EmergencyUntil = default, bool EmergencyUsed = false)
{
    /// <summary>Chỉ không phát được khi Hết hạn/Bị khóa — mọi lúc khác phát đủ.</summary>
    public bool Locked => Mode is LicenseMode.Expired or LicenseMode.ClockBack;
    /// <summary>Đang Hết hạn và chưa dùng Khẩn cấp lần nào.</summary>
    public bool CanUseEmergency => Mode == LicenseMode.Expired && !EmergencyUsed;
}
