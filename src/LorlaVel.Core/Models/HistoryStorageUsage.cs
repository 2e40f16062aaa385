/*
 * Byte totals kept separately for ordinary history, favorites and the vault.
 */
namespace LorlaVel.Core.Models;

public sealed record HistoryStorageUsage(long OrdinaryBytes, long FavoriteBytes, long VaultBytes);
