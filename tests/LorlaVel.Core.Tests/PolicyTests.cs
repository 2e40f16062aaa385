/*
 * Exercises the static ranking, frequent-list, favourite-suggestion, retention and storage-budget
 * policies with fixed millisecond timestamps instead of a clock, so each expected order can be
 * traced by hand. Every history item comes from one helper that stamps the same copy time. Only
 * match strength, uses, favourite flag and id tell items apart. Each test passes arrays to a
 * policy and compares the returned ids or values with exact expectations.
 */
using LorlaVel.Core.Models;
using LorlaVel.Core.Policies;
using LorlaVel.Core.Search;

namespace LorlaVel.Core.Tests;

public sealed class PolicyTests
{
    /// <summary>
    /// Now is noon today in local time, as Unix milliseconds, so Now minus n whole days stays
    /// inside the calendar day n days earlier even across a one-hour clock shift.
    /// </summary>
    private static readonly long Now = new DateTimeOffset(DateTime.Today.AddHours(12)).ToUnixTimeMilliseconds();
    private static readonly long Day = (long)TimeSpan.FromDays(1).TotalMilliseconds;

    /// <summary>
    /// Every item is text copied exactly one day before Now, and uses default to an empty array, so
    /// ties fall through to the later tie-breakers.
    /// </summary>
    private static HistoryItem Item(long id, string text, long[]? uses = null, string? source = null, string? name = null, bool favorite = false) =>
        new(id, CapturedItem.TextKind, text, null, favorite, Now - Day, uses ?? [], source, CustomName: name);

    [Fact]
    public void SearchRanksExactThenPrefixThenSubstringAndMatchesSourcesAndNames()
    {
        // Item 4 never matches, 5 matches only through its source and 6 only through its custom
        // name.
        var items = new[]
        {
            Item(1, "my invoice"), Item(2, "invoice"), Item(3, "invoice 42"), Item(4, "unrelated"),
            Item(5, "from mail", source: "Invoice app"), Item(6, "abc", name: "Invoice template"),
        };

        // The upper-case query matches case-insensitively: exact text 2 first, then the prefix
        // matches 6, 3 and 5, then the substring match 1. Item 4 is dropped.
        Assert.Equal([2L, 6, 3, 5, 1], HistoryOrder.Arrange(items, "INVOICE", Now).Select(item => item.Id));
        // A blank query filters nothing, and with equal copy times and no uses the order falls
        // back to descending id.
        Assert.Equal([6L, 5, 4, 3, 2, 1], HistoryOrder.Arrange(items, " ", Now).Select(item => item.Id));
    }

    [Fact]
    public void UseHeatBreaksTiesBeforeFavouritesAndRecency()
    {
        // All three match "note" as a prefix, so only the two uses, the favourite flag or recency
        // can separate them.
        var used = Item(1, "note a", [Now - Day, Now - 2 * Day]);
        var favorite = Item(2, "note b", favorite: true);
        var plain = Item(3, "note c");

        // The item used on two days outranks the favourite, which outranks the plain item.
        Assert.Equal([1L, 2, 3], HistoryOrder.Arrange([plain, favorite, used], "note", Now).Select(item => item.Id));
    }

    [Fact]
    public void TheFrequentListHoldsEntriesUsedOnTwoDaysHottestFirst()
    {
        var once = Item(1, "once", [Now - Day]);
        var twice = Item(2, "twice", [Now - Day, Now - 2 * Day]);
        var often = Item(3, "often", [Now, Now - Day, Now - 2 * Day]);
        // Two days of use a hundred days back don't qualify, and a single day of use ("once")
        // doesn't either.
        var stale = Item(4, "stale", [Now - 100 * Day, Now - 101 * Day]);

        // Three uses rank above two.
        Assert.Equal([3L, 2], HistoryOrder.ArrangeFrequent([once, twice, often, stale], Now).Select(item => item.Id));
        // Thirty qualifying items are cut down to FrequentLimit.
        Assert.Equal(HistoryOrder.FrequentLimit, HistoryOrder.ArrangeFrequent(
            Enumerable.Range(1, 30).Select(id => Item(id, "x", [Now, Now - Day])), Now).Count);
    }

    [Fact]
    public void AFavouriteIsSuggestedAfterThreeActiveDaysOverTwoDays()
    {
        var item = Item(1, "x", [Now, Now - Day, Now - 2 * Day]);

        // Uses on three separate days within the window trigger the suggestion. An ignored
        // suggestion or only two days of use does not.
        Assert.True(HistoryHeat.SuggestFavorite(item, Now));
        Assert.False(HistoryHeat.SuggestFavorite(item with { SuggestionIgnored = true }, Now));
        Assert.False(HistoryHeat.SuggestFavorite(item with { Uses = [Now, Now - Day] }, Now));
    }

    [Fact]
    public void RetentionEvictsColdLargeEntriesFirstAndSparesFavouritesProtectedAndRecentOnes()
    {
        // Each use time becomes a Retrieval HistoryUse with the same value in both time fields,
        // and the last argument is the entry's size in bytes.
        RetentionEntry Entry(long id, long copied, long size, bool favorite = false, long[]? uses = null) =>
            new(id, copied, null, favorite, (uses ?? []).Select(time => new HistoryUse(time, time, UsageSignal.Retrieval)).ToArray(), size);
        // Entries 1 to 5 were copied ten days ago and entry 6 one second ago. Entry 3 is 10 MB and
        // entry 4 is a favourite.
        var entries = new[]
        {
            Entry(1, Now - 10 * Day, 100, uses: [Now - Day, Now - 2 * Day]),
            Entry(2, Now - 10 * Day, 100),
            Entry(3, Now - 10 * Day, 10_000_000),
            Entry(4, Now - 10 * Day, 100, favorite: true),
            Entry(5, Now - 10 * Day, 100),
            Entry(6, Now - 1000, 100),
        };

        // A requested amount of 1 is met by one eviction, and the large cold entry 3 goes first.
        Assert.Equal([3L], HistoryRetention.SelectEvictions(entries, Now, 1, false, new HashSet<long>()));
        // With no limit the order is 3, then the unused 2, then the used 1. The favourite 4, entry
        // 5 in the protected set and the recent entry 6 are spared.
        Assert.Equal([3L, 2, 1], HistoryRetention.SelectEvictions(entries, Now, long.MaxValue, false, new HashSet<long> { 5 }));
        // Setting the flag to true lets the recently copied entry 6 be evicted too.
        Assert.Contains(6L, HistoryRetention.SelectEvictions(entries, Now, long.MaxValue, true, new HashSet<long>()));
        // An amount of 0 selects nothing even when recent entries are allowed.
        Assert.Empty(HistoryRetention.SelectEvictions(entries, Now, 0, true, new HashSet<long>()));
        // The trailing argument caps how many ids come back.
        Assert.Equal(2, HistoryRetention.SelectEvictions(entries, Now, long.MaxValue, true, new HashSet<long>(), 2).Count);
    }

    [Fact]
    public void TheStorageBudgetFollowsFreeSpaceAndPrunesUnderPressure()
    {
        const long GiB = 1024L * 1024 * 1024;
        // With 100 GiB free and a 1 GiB second argument, the limit is 4 GiB and the target is 1
        // GiB, with no pressure.
        var roomy = HistoryStorageBudget.Calculate(100 * GiB, GiB);
        Assert.Equal((4 * GiB, GiB, false), (roomy.LimitBytes, roomy.TargetBytes, roomy.UnderPressure));

        var full = HistoryStorageBudget.Calculate(10 * GiB, (long)(0.4 * GiB));
        // At 10 GiB free the target is 78% of the limit.
        Assert.Equal((long)(full.LimitBytes * 0.78), full.TargetBytes);

        const long MiB = 1024 * 1024;
        var pressed = HistoryStorageBudget.Calculate(500 * MiB, 20 * MiB);
        // At 500 MiB free the limit falls to 8 MiB, the target is 78% of that and the budget
        // reports pressure. A negative free-space figure throws.
        Assert.Equal((8 * MiB, (long)(8 * MiB * 0.78), true), (pressed.LimitBytes, pressed.TargetBytes, pressed.UnderPressure));
        Assert.Throws<ArgumentOutOfRangeException>(() => HistoryStorageBudget.Calculate(-1, 0));
    }
}
