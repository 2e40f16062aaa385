/*
 * SupportReport.Create returns the bytes of a zip archive. The tests open it in memory and parse
 * its entries as JSON. The third argument decides whether environment details and logged events
 * join the feedback. A real DiagnosticLog is written to a temporary folder first so that the
 * events entry can be checked.
 */
using System.IO.Compression;
using System.Text.Json;
using LorlaVel.Core.Diagnostics;
using LorlaVel.Core.Settings;
using LorlaVel.Core.Tests;
using LorlaVel.Desktop.Services;

namespace LorlaVel.Desktop.Tests;

public sealed class SupportReportTests
{
    private static ZipArchive Open(byte[] bytes) => new(new MemoryStream(bytes));

    [Fact]
    public void AReportHoldsTheFeedbackAndWithDiagnosticsTheLoggedEvents()
    {
        using var folder = new TempFolder();
        var logs = Path.Combine(folder.Path, "logs");
        // The log is disposed before any report is built from its folder.
        using (var log = DiagnosticLog.Create(logs))
        {
            log.Write(DiagnosticEvent.ApplicationStarted);
            // The second argument is an error code, and it appears as the event's error field.
            log.Write(DiagnosticEvent.StorageFailed, -5);
        }

        // The plain report leaves out the diagnostics, and the full report includes them.
        using var plain = Open(SupportReport.Create("It froze.", new AppSettings(), false, true, logs));
        using var full = Open(SupportReport.Create("It froze.", new AppSettings(), true, true, logs));

        Assert.Equal(["feedback.json"], plain.Entries.Select(entry => entry.FullName));
        Assert.Equal(["feedback.json", "environment.json", "events.json"], full.Entries.Select(entry => entry.FullName));
        using var feedback = JsonDocument.Parse(full.GetEntry("feedback.json")!.Open());
        Assert.Equal("It froze.", feedback.RootElement.GetProperty("description").GetString());
        using var events = JsonDocument.Parse(full.GetEntry("events.json")!.Open());
        // An event written without a code gives an empty error text.
        Assert.Equal(["ApplicationStarted:", "StorageFailed:-5"], events.RootElement.GetProperty("events").EnumerateArray()
            .Select(entry => entry.GetProperty("event").GetString() + ":" + entry.GetProperty("error").ToString()));
    }

    [Fact]
    public void AMissingDescriptionIsRefused() =>
        Assert.Throws<ArgumentException>(() => SupportReport.Create(" ", new AppSettings(), false, true, "logs"));
}
