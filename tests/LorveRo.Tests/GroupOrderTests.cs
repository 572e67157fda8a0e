using LorveRo.Library;
using LorveRo.Model;

namespace LorveRo.Tests;

public class GroupOrderTests
{
    // Tracks a..e with ids 1..5; a test names them by letter.
    static readonly Track[] All = [.. "abcde".Select((c, i) => new Track { Id = i + 1, Name = c.ToString() })];
    static List<Track> T(string s) => [.. s.Select(c => All[c - 'a'])];
    static string S(IEnumerable<Track> l) => string.Concat(l.Select(t => t.Name));

    [Fact]
    public void Sort_keeps_the_stored_order_and_puts_unlisted_tracks_last_by_name()
    {
        // id 3 listed twice keeps its first place; 9 is not a member.
        Assert.Equal("ceabd", S(GroupOrder.Sort(T("dbace"), [3, 9, 5, 3])));
    }

    // members, moving, at (-1 = null: the end) -> result
    [Theory]
    [InlineData("abcd", "da", 2, "bdac")]
    [InlineData("abcd", "b", -1, "acdb")]
    [InlineData("abcd", "cc", -5, "cabd")]
    public void Place_counts_only_tracks_that_stay_and_clamps(string members, string moving, int at, string expected)
        => Assert.Equal(expected, S(GroupOrder.Place(T(members), T(moving), at == -1 ? null : at)));

    // members, selected, dir -> result: a selected run moves as a block, an edge stops it.
    [Theory]
    [InlineData("abcde", "bc", -1, "bcade")]
    [InlineData("abcde", "bc", 1, "adbce")]
    [InlineData("abcde", "ad", -1, "abdce")]
    [InlineData("abcde", "be", 1, "acbde")]
    public void Shift_moves_each_selected_run_one_step(string members, string selected, int dir, string expected)
        => Assert.Equal(expected, S(GroupOrder.Shift(T(members), T(selected), dir)));

    [Fact]
    public void Ids_keeps_stored_ids_not_in_the_library_near_their_old_place()
    {
        // 7 and 8 are gone from the library (kept for when they come back) and go back to their
        // old index; 4 is in the library but no longer a member, so it drops.
        Assert.Equal(new long[] { 7, 2, 1, 8, 3 }, GroupOrder.Ids(T("bac"), [7, 4, 1, 8, 7], new HashSet<long> { 1, 2, 3, 4 }));
    }

    [Fact]
    public void Prune_drops_non_members_and_repeats()
        => Assert.Equal(new long[] { 3, 1 }, GroupOrder.Prune([3, 9, 1, 3], new HashSet<long> { 1, 3 }));
}
