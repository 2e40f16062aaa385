/*
 * Drives HistoryService over a real HistoryStore. Captures are enqueued and processed off the
 * calling thread, so the tests observe results through the Committed and Failed events. Each event
 * sets a TaskCompletionSource that the test awaits with a ten-second timeout. Free space comes
 * from a lambda that reads a field, so a test can make the disk look full partway through.
 */
using LorlaVel.Core.Data;
using LorlaVel.Core.Models;
using LorlaVel.Core.Settings;
using LorlaVel.Core.Tests;
using LorlaVel.Desktop.Services;

namespace LorlaVel.Desktop.Tests;

public sealed class HistoryServiceTests : IDisposable
{
    private const long GiB = 1024L * 1024 * 1024;
    private readonly TempFolder folder = new();
    private readonly HistoryStore store;
    /// <summary>
    /// The lambda reads this field on each call, so changing it affects later captures.
    /// </summary>
    private long available = 100 * GiB;
    private readonly HistoryService history;

    public HistoryServiceTests()
    {
        store = new HistoryStore(folder.Path);
        history = new HistoryService(store, () => new AppSettings(), () => available);
    }

    public void Dispose()
    {
        // Waits for the service to stop before the folder and its database are deleted.
        history.StopAsync().Wait();
        folder.Dispose();
    }

    private static CapturedItem Text(string text) => new(CapturedItem.TextKind, text);

    [Fact]
    public async Task AQueuedCaptureIsCommittedAndRaised()
    {
        var committed = new TaskCompletionSource<HistoryItem>();
        // TrySetResult ignores any later raise instead of throwing.
        history.Committed += item => committed.TrySetResult(item);

        history.Enqueue(Text("copied"));

        Assert.Equal("copied", (await committed.Task.WaitAsync(TimeSpan.FromSeconds(10))).Text);
        Assert.Equal("copied", Assert.Single(await history.ReadAsync()).Text);
    }

    [Fact]
    public async Task ACaptureOverTheBudgetFaultsTheServiceUntilResume()
    {
        var failed = new TaskCompletionSource<Exception>();
        var committed = new TaskCompletionSource<HistoryItem>();
        history.Failed += error => failed.TrySetResult(error);
        history.Committed += item => committed.TrySetResult(item);
        // With 1 MiB free the capture exceeds the budget and is reported as an IOException.
        available = 1024 * 1024;

        history.Enqueue(Text("too much"));
        Assert.IsType<IOException>(await failed.Task.WaitAsync(TimeSpan.FromSeconds(10)));

        available = 100 * GiB;
        // While faulted, captures are dropped, not deferred. Nothing is stored, and the first
        // commit after Resume is "after resume".
        history.Enqueue(Text("ignored while faulted"));
        Assert.Empty(await history.ReadAsync());

        history.Resume();
        history.Enqueue(Text("after resume"));
        Assert.Equal("after resume", (await committed.Task.WaitAsync(TimeSpan.FromSeconds(10))).Text);
    }

    [Fact]
    public async Task OperationsReachTheStoreInTheOrderTheyWereAsked()
    {
        // These entries are recorded straight into the store, bypassing the service queue.
        var kept = store.Record(Text("kept"), 1_000);
        var deleted = store.Record(Text("deleted"), 1_000);
        var cleared = store.Record(Text("cleared"), 1_000);

        // All six operations start without awaiting in between. The expected end state holds only
        // if they reach the store in call order: "second" wins the rename and the final Clear
        // leaves only the favourited entry.
        await Task.WhenAll(
            history.FavoriteAsync(kept.Id, true),
            history.RenameAsync(kept.Id, "first"),
            history.RenameAsync(kept.Id, "second"),
            history.UseAsync(cleared.Id),
            history.DeleteAsync(deleted.Id),
            history.ClearAsync());

        var item = Assert.Single(await history.ReadAsync());
        Assert.Equal((kept.Id, "second", true), (item.Id, item.CustomName, item.IsFavorite));
    }
}
