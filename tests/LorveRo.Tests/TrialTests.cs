/*
 * Tests the trial licence logic. Trial.Evaluate turns a stored TrialRecord, a flag for broken
 * slots and the current time into a status plus the record to keep. TrialStore loads and saves
 * that record across several IStoreSlot copies bound to a machine id. Records are built from a
 * fixed first day at UTC+7, and in-memory MemSlot copies let the tests count writes and corrupt
 * copies on purpose.
 */
using LorveRo.Licensing;

namespace LorveRo.Tests;

public class TrialTests
{
    static readonly DateTimeOffset Day1 = new(2025, 3, 1, 10, 0, 0, TimeSpan.FromHours(7));
    /// <summary>
    /// A machine id from a fixed source string keeps encoded records reproducible; another source
    /// string makes a copy from a different machine.
    /// </summary>
    static readonly byte[] Machine = MachineId.FromSource("test-pc");

    // days after start, hours since the emergency began (null = never used) -> mode, days left, emergency used
    [Theory]
    [InlineData(6, null, LicenseMode.Trial, 1, false)]
    [InlineData(7, null, LicenseMode.Expired, 0, false)]
    [InlineData(7, 23, LicenseMode.Emergency, 0, true)]
    [InlineData(8, 25, LicenseMode.Expired, 0, true)]
    public void Days_left_expiry_and_emergency(int day, int? emergencyHoursAgo, LicenseMode mode, int left, bool used)
    {
        var now = Day1.AddDays(day);
        // LastSeen sits one hour before now, so the clock has only moved forward. The rows show
        // the trial length: day 6 is Trial with 1 day left and day 7 is Expired, so it runs seven
        // days from the start date.
        var rec = new TrialRecord(new DateOnly(2025, 3, 1), now.AddHours(-1),
            emergencyHoursAgo is int h ? now.AddHours(-h) : null);
        // The emergency rows bound its window: begun 23 hours ago is still Emergency, while 25
        // hours ago is Expired with the emergency marked used and no longer offered.
        var (st, _) = Trial.Evaluate(rec, false, now);
        Assert.Equal(mode, st.Mode);
        Assert.Equal(left, st.DaysLeft);
        Assert.Equal(used, st.EmergencyUsed);
        Assert.Equal(mode == LicenseMode.Expired, st.Locked);
        Assert.Equal(mode == LicenseMode.Expired && !used, st.CanUseEmergency);
    }

    [Fact]
    public void Clock_moved_back_past_the_slack_locks_and_a_small_step_back_keeps_last_seen()
    {
        var rec = new TrialRecord(new DateOnly(2025, 3, 1), Day1.AddDays(3), null);

        // One minute beyond ClockSlack backwards locks, and the very same record instance comes
        // back.
        var (back, kept) = Trial.Evaluate(rec, false, Day1.AddDays(3) - Trial.ClockSlack - TimeSpan.FromMinutes(1));
        Assert.Equal(LicenseMode.ClockBack, back.Mode);
        Assert.True(back.Locked);
        Assert.Same(rec, kept);

        // A one-day step back still counts as Trial, and LastSeen keeps the later time instead of
        // following the clock backwards.
        var (small, saved) = Trial.Evaluate(rec, false, Day1.AddDays(2));
        Assert.Equal(LicenseMode.Trial, small.Mode);
        Assert.Equal(Day1.AddDays(3), saved.LastSeen);
    }

    [Fact]
    public void Broken_slots_with_no_record_start_expired_with_the_emergency_unused()
    {
        var (st, rec) = Trial.Evaluate(null, true, Day1);
        Assert.Equal(LicenseMode.Expired, st.Mode);
        Assert.True(st.CanUseEmergency);
        // 2025-02-22 is seven days before Day1's date, the same span that expires a trial above,
        // so a missing record with broken slots starts out expired.
        Assert.Equal(new DateOnly(2025, 2, 22), rec.Start);
    }

    // TrialStore: every readable copy merges to the earliest start, latest sighting and earliest emergency.
    [Fact]
    public void Store_merges_copies_so_no_copy_gains_time()
    {
        var em = Day1.AddDays(8);
        var a = new MemSlot(TrialStore.Encode(new TrialRecord(new DateOnly(2025, 3, 1), Day1.AddDays(2), null), Machine));
        var b = new MemSlot(TrialStore.Encode(new TrialRecord(new DateOnly(2025, 3, 4), Day1.AddDays(9), em), Machine));
        var c = new MemSlot();

        // The empty slot c is skipped rather than counted as tampering.
        var (rec, tampered) = new TrialStore([a, b, c], Machine).Load();
        Assert.False(tampered);
        Assert.Equal(new DateOnly(2025, 3, 1), rec!.Start);
        Assert.Equal(Day1.AddDays(9), rec.LastSeen);
        Assert.Equal(em, rec.EmergencyAt);
    }

    [Fact]
    public void Store_save_repairs_only_the_copies_that_differ()
    {
        var rec = new TrialRecord(new DateOnly(2025, 3, 1), Day1, null);
        var good = new MemSlot(TrialStore.Encode(rec, Machine));
        var bad = new MemSlot("garbage");
        var empty = new MemSlot();

        new TrialStore([good, bad, empty], Machine).Save(rec);
        // The good copy already matches, so it gets no write.
        Assert.Equal(0, good.Writes);
        Assert.Equal(good.Value, bad.Value);
        Assert.Equal(good.Value, empty.Value);
    }

    // slot texts -> tampered (some slot held text, none decoded) and whether a record survives
    [Theory]
    [InlineData(new[] { "", "  " }, false, false)]
    [InlineData(new[] { "not base64!", "" }, true, false)]
    [InlineData(new[] { "AAAAAAAAAAAAAA==", "other-pc" }, true, false)]
    [InlineData(new[] { "flipped", "good" }, false, true)]
    public void Store_reports_tampering_only_when_no_copy_is_trusted(string[] texts, bool tampered, bool hasRecord)
    {
        var rec = new TrialRecord(new DateOnly(2025, 3, 1), Day1, null);
        string good = TrialStore.Encode(rec, Machine);
        var bytes = Convert.FromBase64String(good);
        bytes[2] ^= 1;      // a changed date under the old MAC
        string Slot(string x) => x switch
        {
            "good" => good,
            "flipped" => Convert.ToBase64String(bytes),
            "other-pc" => TrialStore.Encode(rec, MachineId.FromSource("other-pc")),
            _ => x,
        };
        // One trusted copy is enough to clear tampering. Blank slots are not tampering, while text
        // that decodes for no copy of this machine is.
        var (got, bad) = new TrialStore(texts.Select(x => (IStoreSlot)new MemSlot(Slot(x))).ToList(), Machine).Load();
        Assert.Equal(tampered, bad);
        Assert.Equal(hasRecord, got is not null);
        if (hasRecord) Assert.Equal(rec.Start, got!.Start);
    }
}
