/*
 * Tests PrivateClipboardService with a recording clear delegate and a recording report callback in
 * place of the real clipboard and UI. Scheduling records a clipboard sequence number, and a later
 * clear acts on the latest one at most once. A failure inside the delegate reaches the report
 * callback as a key rather than an exception.
 */
using System.ComponentModel;
using LorlaVel.Desktop.Services;

namespace LorlaVel.Desktop.Tests;

public sealed class PrivateClipboardServiceTests
{
    [Fact]
    public async Task ClearingClearsOnlyTheScheduledSequenceOnce()
    {
        var cleared = new List<uint>();
        var service = new PrivateClipboardService(sequence => { cleared.Add(sequence); return Task.CompletedTask; }, (_, _) => { });

        // A clear with nothing scheduled does nothing.
        await service.ClearAsync();
        service.Schedule(41, false);
        // The later schedule replaces 41, and the second clear after it finds nothing left to
        // clear.
        service.Schedule(42, false);
        await service.ClearAsync();
        await service.ClearAsync();

        Assert.Equal([42u], cleared);
    }

    [Fact]
    public async Task AFailedClearIsReported()
    {
        var reported = new List<string>();
        // The delegate always throws, so any clear attempt fails.
        var service = new PrivateClipboardService(_ => throw new Win32Exception(5), (_, key) => reported.Add(key));
        service.Schedule(7, false);

        await service.ClearAsync();

        // The exception is caught and reported under the key "ClearFailed" instead of escaping
        // ClearAsync.
        Assert.Equal(["ClearFailed"], reported);
    }
}
