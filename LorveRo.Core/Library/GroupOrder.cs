using System;
using System.Collections.Generic;
using System.Linq;
using LorveRo.Model;

namespace LorveRo.Library;

/// <summary>
/// The drag order of a group card's members.
/// </summary>
public static class GroupOrder
{
    /// <summary>
    /// Members in the stored order; tracks the order does not list go last,
    /// sorted by search key.
    /// </summary>
    public static List<Track> Sort(IEnumerable<Track> members, IReadOnlyList<long> order)
    {
        Dictionary<long, int> pos = [];
        for (int i = 0; i < order.Count; i++)
        {
            // TryAdd keeps the first position of an id that is listed twice.
            pos.TryAdd(order[i], i);
        }
        // Unlisted tracks all get int.MaxValue, so they share last place and only the search key
        // orders them.
        return [.. members
            .OrderBy(t => pos.TryGetValue(t.Id, out int p) ? p : int.MaxValue)
            .ThenBy(t => t.SearchKey, StringComparer.Ordinal)];
    }

    /// <summary>
    /// Moved tracks at position `at` (null = the end), counting only tracks that
    /// are NOT being moved, clamped. The moved tracks keep their given order.
    /// Duplicates collapse.
    /// </summary>
    public static List<Track> Place(IReadOnlyList<Track> members, IEnumerable<Track> moving, int? at)
    {
        List<Track> group = [.. moving.Distinct()];
        HashSet<Track> set = [.. group];
        List<Track> rest = [.. members.Where(t => !set.Contains(t))];
        // Counts only non-moving tracks before at. With members A B C D, moving C and at 3, A and
        // B count, so index 2 in A B D gives A B C D.
        int index = at.HasValue
            ? members.Take(Math.Clamp(at.Value, 0, members.Count)).Count(t => !set.Contains(t))
            : rest.Count;
        rest.InsertRange(index, group);
        return rest;
    }

    /// <summary>
    /// One step one way or the other (dir -1 up, +1 down) for every selected
    /// track whose neighbour on that side is not selected.
    /// </summary>
    public static List<Track> Shift(IReadOnlyList<Track> members, IEnumerable<Track> selected, int dir)
    {
        List<Track> list = [.. members];
        HashSet<Track> sel = [.. selected];
        if (dir < 0)
        {
            // Ascending order lets a selected run move as a block: A B* C* becomes B* A C*, then
            // B* C* A.
            for (int i = 1; i < list.Count; i++)
            {
                if (sel.Contains(list[i]) && !sel.Contains(list[i - 1]))
                {
                    (list[i - 1], list[i]) = (list[i], list[i - 1]);
                }
            }
        }
        else
        {
            // Descending here for the same reason when moving down.
            for (int i = list.Count - 2; i >= 0; i--)
            {
                if (sel.Contains(list[i]) && !sel.Contains(list[i + 1]))
                {
                    (list[i + 1], list[i]) = (list[i], list[i + 1]);
                }
            }
        }
        return list;
    }

    /// <summary>
    /// The members' ids in order, with the stored ids that are not in the
    /// library kept near their old positions.
    /// </summary>
    public static List<long> Ids(IReadOnlyList<Track> members, IReadOnlyList<long> old, IReadOnlySet<long> inLibrary)
    {
        List<long> ids = [.. members.Select(t => t.Id)];
        HashSet<long> placed = [.. ids];
        for (int at = 0; at < old.Count; at++)
        {
            // placed.Add skips ids already in the list or repeated in old.
            if (!inLibrary.Contains(old[at]) && placed.Add(old[at]))
            {
                // Min keeps the insert in range once old is longer than ids.
                ids.Insert(Math.Min(at, ids.Count), old[at]);
            }
        }
        return ids;
    }

    /// <summary>
    /// Drop ids that are not members, and duplicates.
    /// </summary>
    public static List<long> Prune(
        IReadOnlyList<long> order,
        IReadOnlySet<long> members)
    {
        return [.. order.Where(members.Contains).Distinct()];
    }
}
