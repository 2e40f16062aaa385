/*
 * Positional record with value equality, holding StartedAt, LastSeenAt and a UsageSignal.
 */
namespace LorlaVel.Core.Models;

public sealed record HistoryUse(long StartedAt, long LastSeenAt, UsageSignal Signal);
