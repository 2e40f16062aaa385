namespace LorlaVel.Core.Policies;

/// <summary>
/// Chooses the ordinary-history ceiling from the storage actually available.
///
/// The cap is 4% of free space plus 4% of the ordinary history's current
/// footprint, never more than 4 GiB. When free space drops below a
/// half-gibibyte reserve, the cap shrinks so the history gives back the
/// shortfall. Once usage reaches the high-water mark, or under pressure, we
/// prune down to a lower mark to absorb bursts.
/// </summary>
public sealed record HistoryStorageBudget(long LimitBytes, long TargetBytes, bool UnderPressure, long AvailableBytes)
{
    private const double BudgetShare = 0.04;

    // Never cache more than this, no matter how spacious the disk.
    private const long MaximumBytes = 4L * 1024 * 1024 * 1024;

    // A half-gibibyte reserve below which pruning kicks in.
    private const long ReserveBytes = 512L * 1024 * 1024;
    private const double HighWater = 0.9;
    private const double LowWater = 0.78;

    public static HistoryStorageBudget Calculate(long availableBytes, long ordinaryBytes)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(availableBytes);
        ArgumentOutOfRangeException.ThrowIfNegative(ordinaryBytes);

        // Example: 10 GiB free plus 1 GiB of history gives 4% of 11 GiB, about 450 MB.
        long ceiling = Math.Min(MaximumBytes, (long)(availableBytes * BudgetShare + ordinaryBytes * BudgetShare));
        bool pressure = availableBytes < ReserveBytes;

        if (pressure)
            ceiling = Math.Min(ceiling, Math.Max(0, ordinaryBytes - (ReserveBytes - availableBytes)));

        // Below 90% of the ceiling the target is current usage, so nothing is pruned; a 1000 MB
        // ceiling with 950 MB used targets 780 MB.
        return new HistoryStorageBudget(
            ceiling,
            (ordinaryBytes >= ceiling * HighWater || pressure) ? (long)(ceiling * LowWater) : ordinaryBytes,
            pressure, availableBytes);
    }
}
