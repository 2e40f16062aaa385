/*
 * Tracks the clipboard sequence number of the last private write and, when automatic clearing is
 * on, calls the clearIfOwned callback after VaultLimits.ClipboardClearDelay. Each Schedule cancels
 * the previous timer, so at most one pending clear exists at a time.
 */
using LorlaVel.Core.Security;

namespace LorlaVel.Desktop.Services;

// Clears a written item after its deadline, replacing only the sequence copied.
internal sealed class PrivateClipboardService
{
    private readonly Func<uint, Task> clearIfOwned;
    private readonly Action<Exception, string> report;
    private CancellationTokenSource? expiry;
    /// <summary>
    /// Sequence of the latest write still awaiting a clear; null once a clear has gone through.
    /// </summary>
    private uint? sequence;

    internal PrivateClipboardService(ClipboardOutput output, Action<Exception, string> report)
        : this(output.ClearIfOwnedAsync, report)
    {
    }

    internal PrivateClipboardService(Func<uint, Task> clearIfOwned, Action<Exception, string> report)
    {
        this.clearIfOwned = clearIfOwned;
        this.report = report;
    }

    internal void Schedule(uint copiedSequence, bool clearAutomatically)
    {
        CancelExpiry();
        sequence = copiedSequence;
        if (clearAutomatically)
        {
            expiry = new CancellationTokenSource();
            _ = ClearLaterAsync(copiedSequence, expiry.Token);
        }
    }

    internal void UpdateAutomaticClear(bool enabled)
    {
        if (sequence is { } current)
        {
            // Rescheduling restarts the full delay from now rather than from the original copy.
            Schedule(current, enabled);
        }
    }

    private async Task ClearLaterAsync(uint copiedSequence, CancellationToken token)
    {
        try
        {
            await Task.Delay(VaultLimits.ClipboardClearDelay, token);
            token.ThrowIfCancellationRequested();
            await ClearAsync(copiedSequence);
        }
        catch (OperationCanceledException)
        {
        }
    }

    internal Task ClearAsync()
    {
        return sequence is { } current ? ClearAsync(current) : Task.CompletedTask;
    }

    private async Task ClearAsync(uint copiedSequence)
    {
        // A stale timer or call for an older sequence does nothing once a newer write has replaced
        // it.
        if (sequence != copiedSequence)
        {
            return;
        }

        CancelExpiry();
        try
        {
            await clearIfOwned(copiedSequence);
            // A Schedule during the await may have installed a newer sequence, which must survive.
            if (sequence == copiedSequence)
            {
                sequence = null;
            }
        }
        catch (Exception exception) when (exception is IOException
            or System.ComponentModel.Win32Exception)
        {
            // On failure the sequence stays set, so a later ClearAsync can try again.
            report(exception, "ClearFailed");
        }
    }

    private void CancelExpiry()
    {
        expiry?.Cancel();
        // Disposed after cancelling so each Schedule leaves no live token source behind.
        expiry?.Dispose();
        expiry = null;
    }
}
