/*
 * Serialises history persistence onto one background worker that drains a bounded channel of
 * actions, so every store call made through it runs one at a time in queue order. Captures enter
 * through a fire-and-forget path that drops work once a failure has been recorded. Reads and edits
 * go through an awaitable path that hands each result or exception back to its caller. Before a
 * capture is written, usage is measured against a budget and pruned when over target. A write that
 * would pass the limit or the free-space headroom faults the service until Resume clears it.
 */
using System.IO;
using System.Threading;
using System.Threading.Channels;
using LorlaVel.Core.Data;
using LorlaVel.Core.Models;
using LorlaVel.Core.Policies;
using LorlaVel.Core.Settings;

namespace LorlaVel.Desktop.Services;

/// <summary>
/// Usage as measured by the store, paired with the budget derived from that usage and the current
/// free disk space.
/// </summary>
internal sealed record HistoryStorageState(
    HistoryStorageUsage Usage,
    HistoryStorageBudget Budget);

// Owns SQLite work off the UI thread and keeps failures explicit.
internal sealed class HistoryService
{
    // Free space kept in reserve beyond the estimated size of a write.
    private const long WriteHeadroomBytes = 16 * 1024 * 1024;

    private readonly HistoryStore store;
    private readonly Func<AppSettings> getSettings;
    /// <summary>
    /// Free-space probe; it can be injected and otherwise reads the free space of the drive holding
    /// the store's data directory.
    /// </summary>
    private readonly Func<long> availableBytes;
    /// <summary>
    /// Environment.TickCount64 of the last accepted maintenance request; starts at zero.
    /// </summary>
    private long lastMaintenance;
    /// <summary>
    /// Capacity 128 with the default full mode, so TryWrite returns false when the queue is full
    /// while WriteAsync waits for room.
    /// </summary>
    private readonly Channel<Action> pendingOperations =
        Channel.CreateBounded<Action>(128);
    private readonly Task worker;
    /// <summary>
    /// Once set, captures and maintenance are dropped until Resume; scheduled reads and edits still
    /// run.
    /// </summary>
    private volatile bool isFaulted;

    internal event Action<HistoryItem>? Committed;
    internal event Action<Exception>? Failed;
    internal event Action? Pruned;

    internal HistoryService(HistoryStore store, Func<AppSettings> getSettings,
        Func<long>? availableBytes = null)
    {
        this.store = store;
        this.getSettings = getSettings;
        this.availableBytes = availableBytes ?? (() =>
            new DriveInfo(Path.GetPathRoot(store.DataDirectory)!).AvailableFreeSpace);
        worker = Task.Run(ProcessAsync);
    }

    internal void Enqueue(CapturedItem item)
    {
        // Stamped on the caller's thread before queueing, so the recorded time is when the copy
        // arrived, not when the worker reaches it.
        var copiedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        if (isFaulted || !getSettings().HistoryEnabled)
        {
            return;
        }

        // A full queue counts as a failure: the service faults and Failed is raised on the
        // caller's thread, so later captures are dropped until Resume.
        if (!pendingOperations.Writer.TryWrite(() => Record(item, copiedAt)))
        {
            isFaulted = true;
            Failed?.Invoke(new IOException("Capture queue full."));
        }
    }

    private void Record(CapturedItem capture, long copiedAt)
    {
        // Checked again on the worker because a failure or a settings change can land between
        // enqueue and execution.
        if (isFaulted || !getSettings().HistoryEnabled)
        {
            return;
        }

        try
        {
            var state = ReadStorage();
            // Pruning first and re-reading means the budget check below sees usage after the
            // prune.
            if (state.Usage.OrdinaryBytes > state.Budget.TargetBytes)
            {
                Prune(copiedAt, state);
                state = ReadStorage();
            }

            // Example: with LimitBytes at 100 MB, ordinary usage at 99 MB and an estimate of 2 MB,
            // 101 MB exceeds the limit and the write is refused; an estimate of zero skips both
            // checks.
            var potentialContent = store.EstimateNewContentBytes(capture);
            if (potentialContent > 0 && (state.Budget.AvailableBytes <
                    potentialContent + WriteHeadroomBytes ||
                state.Usage.OrdinaryBytes + potentialContent > state.Budget.LimitBytes))
            {
                throw new IOException("History storage budget reached.");
            }

            var history = store.Record(capture, copiedAt);
            Committed?.Invoke(history);
        }
        catch (Exception exception)
        {
            // Any failure, including the budget refusal above, faults the service; Committed and
            // Failed are raised on the worker thread.
            isFaulted = true;
            Failed?.Invoke(exception);
        }
    }

    private async Task ProcessAsync()
    {
        // Single consumer: operations never overlap, and the loop ends once the writer is
        // completed and the queue is drained.
        await foreach (var operation in pendingOperations.Reader.ReadAllAsync())
        {
            operation();
        }
    }

    private async Task<T> ScheduleAsync<T>(Func<T> operation)
    {
        // Continuations run asynchronously so an awaiting caller does not resume on the worker
        // thread and hold up the next queued operation.
        var completion = new TaskCompletionSource<T>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        // Unlike Enqueue, this waits for room when the queue is full instead of faulting the
        // service; an operation's exception reaches only this caller and leaves isFaulted
        // untouched.
        await pendingOperations.Writer.WriteAsync(() =>
        {
            try
            {
                completion.SetResult(operation());
            }
            catch (Exception exception)
            {
                completion.SetException(exception);
            }
        });
        return await completion.Task;
    }

    internal Task<IReadOnlyList<HistoryItem>> ReadAsync() =>
        ScheduleAsync(store.Read);

    /// <summary>
    /// Runs directly on the caller's thread rather than through the queue.
    /// </summary>
    internal IDisposable Protect(long id) => store.Protect(id);

    internal Task IgnoreSuggestionAsync(long id) =>
        ScheduleAsync(() =>
        {
            store.IgnoreSuggestion(id);
            return true;
        });

    private HistoryStorageState ReadStorage()
    {
        var usage = store.GetStorageUsage();
        var budget = HistoryStorageBudget.Calculate(availableBytes(), usage.OrdinaryBytes);
        return new HistoryStorageState(usage, budget);
    }

    internal Task<HistoryStorageState> ReadStorageAsync() => ScheduleAsync(ReadStorage);

    // Maintenance uses a bounded queue, a bounded policy batch, and a cooldown
    // so overlapping triggers cannot cause an unbounded cleanup sweep.
    internal void RequestMaintenance()
    {
        var now = Environment.TickCount64;
        // Example: a request at tick 100000 after one accepted at 85000 is ignored, since 15000 ms
        // is under the 30-second cooldown.
        if (isFaulted || now - Interlocked.Read(ref lastMaintenance) <
                TimeSpan.FromSeconds(30).TotalMilliseconds)
        {
            return;
        }

        Interlocked.Exchange(ref lastMaintenance, now);
        // If the queue is full the maintenance job is dropped without notice, though the cooldown
        // has already restarted.
        pendingOperations.Writer.TryWrite(() =>
        {
            try
            {
                store.CleanImages();
                var state = ReadStorage();
                Prune(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), state);
            }
            catch (Exception exception)
            {
                isFaulted = true;
                Failed?.Invoke(exception);
            }
        });
    }

    internal Task FavoriteAsync(long id, bool favorite) =>
        ScheduleAsync(() =>
        {
            store.Favorite(id, favorite);
            return true;
        });

    internal Task RenameAsync(long id, string? name) =>
        ScheduleAsync(() =>
        {
            store.Rename(id, name);
            return true;
        });

    internal Task<bool> SaveOcrAsync(long id, string version, string text) =>
        ScheduleAsync(() =>
        {
            // The version check discards OCR text computed for content that has since changed.
            var item = store.Read().FirstOrDefault(item => item.Id == id);
            if (item is null || item.ContentVersion != version)
            {
                return false;
            }

            var state = ReadStorage();
            var textBytes = System.Text.Encoding.UTF8.GetByteCount(text);
            // Growth is measured against the stored OCR text, so it can be negative; for example,
            // 1500 new bytes replacing 1000 grows ordinary usage by 500.
            var ordinaryGrowth = textBytes -
                System.Text.Encoding.UTF8.GetByteCount(item.OcrText ?? "");
            // Free space must cover the whole text plus headroom; favourites are exempt only from
            // the ordinary-usage limit.
            if (state.Budget.AvailableBytes < textBytes + WriteHeadroomBytes ||
                (!item.IsFavorite && state.Usage.OrdinaryBytes + ordinaryGrowth >
                    state.Budget.LimitBytes))
            {
                throw new IOException("History storage budget reached.");
            }

            return store.SaveOcr(id, version, text);
        });

    // A policy membership change reloads bounded panel pages because pruned
    // rows, summed image storage, and referenced image files all vanish
    // together. Single-item mutations keep their delta-only row refresh.
    private void Prune(long now, HistoryStorageState state)
    {
        // Asks the store to free the excess over the target, never a negative amount, and flags
        // when the budget reports pressure.
        var pruned = store.PruneBatch(now,
            Math.Max(0, state.Usage.OrdinaryBytes - state.Budget.TargetBytes),
            state.Budget.UnderPressure);
        if (pruned > 0)
        {
            Pruned?.Invoke();
        }
    }

    internal Task DeleteAsync(long id) =>
        ScheduleAsync(() =>
        {
            store.Delete(id);
            return true;
        });

    internal Task UseAsync(long id) =>
        ScheduleAsync(() =>
        {
            store.Use(id, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            return true;
        });

    internal Task ClearAsync() =>
        ScheduleAsync(() =>
        {
            store.Clear();
            return true;
        });

    internal void Resume()
    {
        // Only clears the flag; captures dropped while faulted are not restored.
        isFaulted = false;
    }

    internal async Task StopAsync()
    {
        // Completing the writer lets the worker finish the operations already queued before the
        // returned task completes.
        pendingOperations.Writer.TryComplete();
        await worker;
    }
}
