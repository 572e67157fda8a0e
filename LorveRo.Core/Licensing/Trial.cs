namespace LorveRo.Licensing;

/// <summary>Dữ liệu dùng thử giữ giữa các lần mở; lưu xuống mọi nơi chứa trên máy.</summary>
public sealed record TrialRecord(DateOnly Start, DateTimeOffset LastSeen, DateTimeOffset? EmergencyAt);

/// <summary>Dùng thử 7 ngày (mở lần đầu → hết ngày thứ 7) + Khẩn cấp 24 giờ dùng một lần.</summary>
public static class Trial
{
    public const int Days = 7;
    public static readonly TimeSpan EmergencyLength = TimeSpan.FromHours(24);
    /// <summary>Lùi đồng hồ máy quá mốc đã ghi hơn bao nhiêu thì coi là Bị khóa.</summary>
    public static readonly TimeSpan ClockSlack = TimeSpan.FromDays(2);

    /// <summary>
    /// Quyết định trạng thái từ dữ liệu dùng thử + giờ hiện tại. <paramref name="tampered"/>: có
    /// chỗ chứa dùng thử nhưng không chỗ nào tin được → coi như dùng thử đã hết
    /// (mốc bắt đầu lùi về 7 ngày trước).
    /// </summary>
    public static (LicenseStatus Status, TrialRecord Rec) Evaluate(TrialRecord? rec, bool tampered, DateTimeOffset now)
    {
        // now.DateTime is the clock time in now's own offset, so the day boundary follows that
        // offset.
        var today = DateOnly.FromDateTime(now.DateTime);
        // With no readable record but broken slots, Start is set 7 days back. LastDay becomes
        // yesterday, so the player is Expired at once with the emergency still unused.
        rec ??= new TrialRecord(tampered ? today.AddDays(-Days) : today, now, null);

        // Example: Start on day 1 gives LastDay day 7, and on day 7 DaysLeft is 1.
        var lastDay = rec.Start.AddDays(Days - 1);
        bool used = rec.EmergencyAt is not null;

        // Đồng hồ chạy lùi nhiều hơn mức cho phép → Khóa.
        if (now < rec.LastSeen - ClockSlack)
            return (new LicenseStatus(LicenseMode.ClockBack, DaysLeft: 0, LastDay: lastDay, EmergencyUsed: used), rec);

        // A backward step smaller than ClockSlack is tolerated but never lowers LastSeen. A
        // ClockBack result above returns the record unchanged.
        var saved = rec with { LastSeen = now > rec.LastSeen ? now : rec.LastSeen };

        if (today <= lastDay)
        {
            // The cap keeps DaysLeft at 7 when Start lies after today.
            int left = Math.Min(Days, lastDay.DayNumber - today.DayNumber + 1);
            return (new LicenseStatus(LicenseMode.Trial, DaysLeft: left, LastDay: lastDay, EmergencyUsed: used), saved);
        }
        if (rec.EmergencyAt is { } em && now < em + EmergencyLength)
            return (new LicenseStatus(LicenseMode.Emergency, LastDay: lastDay, EmergencyUntil: em + EmergencyLength, EmergencyUsed: true), saved);

        return (new LicenseStatus(LicenseMode.Expired, DaysLeft: 0, LastDay: lastDay, EmergencyUsed: used), saved);
    }
}
