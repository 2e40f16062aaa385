/*
 * Turns usage evidence into a heat score that decays over days, and uses it to flag frequent
 * items, to suggest favorites and, in HistoryRetention, to pick eviction victims. Timestamps are
 * Unix milliseconds, and days are calendar dates in the given time zone, or in the local one when
 * none is passed.
 */
using LorlaVel.Core.Models;

namespace LorlaVel.Core.Policies;

public static class HistoryHeat
{
    public const int HalfLifeDays = 14;
    public const int UsageWindowDays = 90;
    public const int DailySessionLimit = 8;
    private const double CopyWeight = 1d;
    private const double RetrievalWeight = 2d;
    private const double DailyContributionLimit = 4d;

    private const int SuggestionWindowDays = 14;
    private const int SuggestionActiveDays = 3;
    private const int FrequentActiveDays = 2;
    public static readonly TimeSpan SessionGap = TimeSpan.FromMinutes(2);

    private static readonly TimeSpan SuggestionSpan = TimeSpan.FromHours(48);

    public static DateOnly Day(long timestamp, TimeZoneInfo? timeZone = null) =>
        DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(
            DateTimeOffset.FromUnixTimeMilliseconds(timestamp),
            timeZone ?? TimeZoneInfo.Local).DateTime);

    /// <summary>
    /// Items without recorded evidence fall back to their plain use timestamps, each treated as a
    /// zero-length external copy.
    /// </summary>
    public static IReadOnlyList<HistoryUse> Evidence(HistoryItem item) =>
        item.Evidence ?? item.Uses.Select(time => new HistoryUse(time, time, UsageSignal.ExternalCopy)).ToArray();

    /// <summary>
    /// Adds one contribution per calendar day of start time, counting only uses last seen in the
    /// past 90 days. Retrievals weigh 2 and other signals 1, capped at 4 per day, then halved for
    /// every 14 days since that day's latest use. Example: three retrievals last seen 14 days ago
    /// give min(6, 4) × 0.5 = 2.
    /// </summary>
    public static double Score(IEnumerable<HistoryUse> evidence, long now, TimeZoneInfo? timeZone = null)
    {
        var oldest = now - (long)TimeSpan.FromDays(UsageWindowDays).TotalMilliseconds;
        var value = 0d;
        foreach (var day in evidence.Where(use => use.LastSeenAt >= oldest && use.LastSeenAt <= now)
                     .GroupBy(use => Day(use.StartedAt, timeZone)))
        {
            var contribution = day.Sum(use => use.Signal == UsageSignal.Retrieval
                ? RetrievalWeight
                : CopyWeight);
            var inactive = TimeSpan.FromMilliseconds(now - day.Max(use => use.LastSeenAt)).TotalDays;
            value += Math.Min(contribution, DailyContributionLimit) * Math.Pow(0.5, inactive / HalfLifeDays);
        }
        return value;
    }

    /// <summary>
    /// An item is frequent when its uses fall on at least two distinct days, counting only uses
    /// last seen within 90 days.
    /// </summary>
    public static bool IsFrequent(HistoryItem item, long now, TimeZoneInfo? timeZone = null)
    {
        var oldest = now - (long)TimeSpan.FromDays(UsageWindowDays).TotalMilliseconds;
        var days = Evidence(item).Where(use => use.LastSeenAt >= oldest && use.LastSeenAt <= now)
            .Select(use => Day(use.StartedAt, timeZone)).Distinct().Count();
        return days >= FrequentActiveDays;
    }

    /// <summary>
    /// Only items that are not favorites and whose suggestion is not ignored qualify. Their uses
    /// started in the last 14 days must cover at least three distinct days and span 48 hours from
    /// earliest start to latest last-seen.
    /// </summary>
    public static bool SuggestFavorite(HistoryItem item, long now, TimeZoneInfo? timeZone = null)
    {
        if (item.IsFavorite || item.SuggestionIgnored) return false;
        var oldest = now - (long)TimeSpan.FromDays(SuggestionWindowDays).TotalMilliseconds;
        var evidence = Evidence(item).Where(use => use.StartedAt >= oldest && use.LastSeenAt <= now).ToArray();
        if (evidence.Length == 0) return false;
        return evidence.Select(use => Day(use.StartedAt, timeZone)).Distinct().Count() >= SuggestionActiveDays &&
            evidence.Max(use => use.LastSeenAt) - evidence.Min(use => use.StartedAt) >= SuggestionSpan.TotalMilliseconds;
    }
}

public sealed record RetentionEntry(
    long Id, long CopiedAt, long? UsedAt, bool IsFavorite,
    IReadOnlyList<HistoryUse> Evidence, long SizeBytes);

public static class HistoryRetention
{
    public const int BatchSize = 64;
    private const double SizePenaltyWeight = 0.1;
    private const double RecencyWeight = 0.5;
    private static readonly TimeSpan RecentProtection = TimeSpan.FromHours(24);

    /// <summary>
    /// Returns up to batchSize entry ids, least valuable first, and stops as soon as their sizes
    /// add up to bytesToReclaim; fewer come back if the candidates run out first.
    /// </summary>
    public static IReadOnlyList<long> SelectEvictions(IReadOnlyList<RetentionEntry> entries, long now,
        long bytesToReclaim, bool underPressure, IReadOnlySet<long> protectedItems, int batchSize = BatchSize)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(bytesToReclaim);
        ArgumentOutOfRangeException.ThrowIfLessThan(batchSize, 1);
        if (bytesToReclaim == 0) return [];

        var candidates =
            new List<(RetentionEntry entry, double value, long activity)>();
        foreach (var item in entries)
        {
            if (item.IsFavorite || protectedItems.Contains(item.Id)) continue;
            var activity = Math.Max(item.CopiedAt, item.UsedAt ?? item.CopiedAt);
            var inactive = TimeSpan.FromMilliseconds(Math.Max(0, now - activity));
            // Without pressure, anything active in the last 24 hours is spared; under pressure,
            // only favorites and protected ids are.
            if (!underPressure && inactive < RecentProtection) continue;
            var heat = HistoryHeat.Score(item.Evidence, now);
            var recency = RecencyWeight * Math.Pow(0.5, inactive.TotalDays / HistoryHeat.HalfLifeDays);
            // A 1 MiB entry divides its value by 1.1 and a 3 MiB one by 1.2, so larger entries go
            // sooner.
            var sizePenalty = 1 + SizePenaltyWeight * Math.Log2(1 + item.SizeBytes / 1_048_576d);
            candidates.Add((item, (heat + recency) / sizePenalty, activity));
        }

        var victims = new List<long>();
        long reclaimed = 0;
        // Ties fall to older activity, then larger size, then lower id, so the choice is
        // deterministic.
        foreach (var candidate in candidates.OrderBy(item => item.value)
                     .ThenBy(item => item.activity)
                     .ThenByDescending(item => item.entry.SizeBytes)
                     .ThenBy(item => item.entry.Id))
        {
            victims.Add(candidate.entry.Id);
            reclaimed += candidate.entry.SizeBytes;
            if (reclaimed >= bytesToReclaim || victims.Count == batchSize) break;
        }
        return victims;
    }
}
