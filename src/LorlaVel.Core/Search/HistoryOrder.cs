/*
 * Ranks history and vault items against a search query and returns them sorted. MatchRank grades a
 * field, case-insensitively, as an exact, prefix, substring or no match. Each Rank keeps an item's
 * best field grade in a SearchRank together with its heat, favorite flag and last activity. The
 * Arrange methods then drop non-matches and sort by that rank.
 */
using LorlaVel.Core.Models;
using LorlaVel.Core.Policies;
using LorlaVel.Core.Security;

namespace LorlaVel.Core.Search;

public static class HistoryOrder
{
    private const int NoMatch = 0;
    private const int SubstringMatch = 1;
    private const int PrefixMatch = 2;
    private const int ExactMatch = 3;
    public const int FrequentLimit = 20;
    private const string ImageSearchKeyword = "PNG";

    public static bool Matches(string text, string query) =>
        MatchRank(text, query) > 0;

    public static int MatchRank(string text, string query)
    {
        query = query.Trim();
        // A blank query counts every field as a substring match, so nothing is filtered out.
        if (query.Length == 0) return SubstringMatch;
        if (string.Equals(text, query, StringComparison.OrdinalIgnoreCase)) return ExactMatch;
        if (text.StartsWith(query, StringComparison.OrdinalIgnoreCase)) return PrefixMatch;
        return text.Contains(query, StringComparison.OrdinalIgnoreCase) ? SubstringMatch : NoMatch;
    }

    public static SearchRank Rank(HistoryItem item, string query, long now, string? imageLabel = null)
    {
        // Items without text are searched under the keyword PNG.
        var match = MatchRank(item.Text ?? ImageSearchKeyword, query);
        match = Math.Max(match, Math.Max(MatchRank(item.CustomName ?? "", query), MatchRank(item.OcrText ?? "", query)));
        if (item.Kind == CapturedItem.ImageKind && imageLabel is not null)
            match = Math.Max(match, MatchRank(imageLabel, query));
        // The source only ever lifts an item to a substring match, even when it equals the query.
        if (!string.IsNullOrWhiteSpace(query) &&
            item.Source is not null &&
            Matches(item.Source, query))
            match = Math.Max(match, SubstringMatch);

        return new(!string.IsNullOrWhiteSpace(query), match,
            HistoryHeat.Score(HistoryHeat.Evidence(item), now), item.IsFavorite, item.LastActivity);
    }

    public static SearchRank Rank(VaultItem item, string query)
    {
        var match = Math.Max(MatchRank(item.Title, query),
            Math.Max(MatchRank(item.Value, query), MatchRank(item.Note, query)));
        // Vault items carry no heat and are never favorites; their last activity is their latest
        // use, or the default value when there is none.
        return new(!string.IsNullOrWhiteSpace(query), match, 0, false,
            item.Uses.DefaultIfEmpty().Max());
    }

    public static IReadOnlyList<HistoryItem> Arrange(IEnumerable<HistoryItem> items, string query,
        long? timestamp = null)
    {
        // The time is fixed once so that every item is scored against the same instant; equal
        // ranks put the higher id first.
        var now = timestamp ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        return items
            .Select(item => (item, Rank: Rank(item, query, now)))
            .Where(item => item.Rank.Match > 0)
            .OrderByDescending(item => item.Rank)
            .ThenByDescending(item => item.item.Id)
            .Select(item => item.item)
            .ToArray();
    }

    public static IReadOnlyList<HistoryItem> ArrangeFrequent(IEnumerable<HistoryItem> items,
        long? timestamp = null)
    {
        var now = timestamp ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Only items used on two or more days qualify; the hottest 20 are kept, with ties broken
        // by newer activity and then by higher id.
        return items
            .Where(item => HistoryHeat.IsFrequent(item, now))
            .Select(item => (item, Score: HistoryHeat.Score(HistoryHeat.Evidence(item), now)))
            .OrderByDescending(entry => entry.Score)
            .ThenByDescending(entry => entry.item.LastActivity)
            .ThenByDescending(entry => entry.item.Id)
            .Take(FrequentLimit)
            .Select(entry => entry.item)
            .ToArray();
    }

    /// <summary>
    /// Vault ids are strings, so ties are ordered ordinally and ascending.
    /// </summary>
    public static IReadOnlyList<VaultItem> ArrangePrivate(IEnumerable<VaultItem> items, string query) =>
        items
            .Select(item => (item, Rank: Rank(item, query)))
            .Where(item => item.Rank.Match > 0)
            .OrderByDescending(item => item.Rank)
            .ThenBy(item => item.item.Id, StringComparer.Ordinal)
            .Select(item => item.item)
            .ToArray();
}
