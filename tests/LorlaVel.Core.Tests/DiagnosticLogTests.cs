/*
 * Checks that the diagnostic log writes one line per known event: Info for plain events, Error
 * with its code for failures. It also checks that an unknown event is rejected without writing.
 */
using LorlaVel.Core.Diagnostics;

namespace LorlaVel.Core.Tests;

public sealed class DiagnosticLogTests
{
    [Fact]
    public void EventsAreWrittenAsInfoAndFailuresAsErrorsWithTheirCode()
    {
        using var folder = new TempFolder();
        using (var log = DiagnosticLog.Create(Path.Combine(folder.Path, "logs")))
        {
            log.Write(DiagnosticEvent.ApplicationStarted);
            log.Write(DiagnosticEvent.StorageFailed, -2147024784);
            // The rejected event adds no line, so the file still holds exactly two.
            Assert.Throws<ArgumentOutOfRangeException>(() => log.Write((DiagnosticEvent)999));
        }

        var lines = File.ReadAllLines(Path.Combine(folder.Path, "logs", "application.log"));

        Assert.Equal(2, lines.Length);
        // A missing error code is written as NULL after a leading token with no spaces.
        Assert.Matches(@"^\S+ Info event=ApplicationStarted error=NULL$", lines[0]);
        Assert.Matches(@"^\S+ Error event=StorageFailed error=-2147024784$", lines[1]);
    }
}
