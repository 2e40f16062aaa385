/*
 * Builds a support report as an in-memory ZIP of indented JSON entries and writes it to disk
 * through a temporary file. Create always adds feedback.json with the description and the version.
 * When diagnostics are requested, it also adds environment.json with OS, runtime and selected
 * settings, plus events.json parsed from the newest application logs. Save writes to a uniquely
 * named temp file beside the destination and then moves it over the destination.
 */
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using LorlaVel.Core.Diagnostics;
using LorlaVel.Core.Settings;

namespace LorlaVel.Desktop.Services;

internal static class SupportReport
{
    internal static void Save(string destination, byte[] bytes)
    {
        // The random suffix keeps concurrent saves from sharing a temp file, and placing it beside
        // the destination keeps the move on the same volume.
        var temp = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // The finally delete clears the temp file when writing or moving fails. After a successful
        // move it finds nothing, and File.Delete does not throw for a missing file.
        try
        {
            File.WriteAllBytes(temp, bytes);
            File.Move(temp, destination, overwrite: true);
        }
        finally { File.Delete(temp); }
    }

    internal static byte[] Create(
        string description, AppSettings settings, bool includeDiagnostics,
        bool systemAnimations, string logDirectory)
    {
        // Whitespace-only text is rejected like empty text, and the 4000 limit counts UTF-16
        // chars.
        if (string.IsNullOrWhiteSpace(description) || description.Length > 4000)
            throw new ArgumentException(
                "A description of up to 4000 characters is required.",
                nameof(description));

        using var stream = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable after the archive is disposed. Disposal must
        // come before ToArray so the ZIP's central directory is written.
        using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true))
        {
            WriteJson(archive, "feedback.json", new
            {
                schema = 1,
                id = Guid.NewGuid(),
                createdAtUtc = DateTimeOffset.UtcNow,
                version = typeof(SupportReport).Assembly
                    .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion,
                description,
                diagnosticsIncluded = includeDiagnostics
            });
            if (includeDiagnostics)
            {
                WriteJson(archive, "environment.json", new
                {
                    os = Environment.OSVersion.Version.ToString(),
                    runtime = Environment.Version.ToString(),
                    feedbackEnabled = settings.FeedbackEnabled,
                    feedbackStyle = settings.FeedbackStyle,
                    reduceMotion = settings.ReduceMotion,
                    systemAnimations,
                    historyEnabled = settings.HistoryEnabled
                });
                WriteJson(archive, "events.json", ReadEvents(logDirectory));
            }
        }
        return stream.ToArray();
    }

    private static object ReadEvents(string directory)
    {
        var events = new List<object>();
        var omitted = false;
        // A missing log directory is reported as omitted logs with an empty event list.
        if (!Directory.Exists(directory))
            return new { events, omittedUnreadableLogs = true };
        // Takes the eight most recently written matching logs, newest first.
        foreach (var path in Directory.EnumerateFiles(directory, "application*.log")
                     .OrderByDescending(File.GetLastWriteTimeUtc).Take(8))
        {
            try
            {
                using var file = new FileStream(
                    path, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete);
                // Reads at most the last 128 KiB (131072 bytes) of each log, so a 50 KiB file is
                // read whole from position 0.
                file.Position = Math.Max(0, file.Length - 128 * 1024);
                using var reader = new StreamReader(file);
                // skip the partial line left by the seek.
                if (file.Position > 0)
                    reader.ReadLine();
                while (reader.ReadLine() is { } line)
                {
                    // Keeps only lines made of a timestamp, Info or Error, a letters-only event
                    // name and an optional integer or NULL error code. The 100 ms timeout bounds
                    // matching time per line.
                    var match = Regex.Match(
                        line,
                        @"^(?<time>\S+) (?:Info|Error) event=(?<event>[A-Za-z]+) error=(?<code>-?\d+|NULL)?$",
                        RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
                    // Lines whose time does not parse, or whose event is not a defined
                    // DiagnosticEvent name, are skipped without marking anything as omitted.
                    if (!match.Success || !DateTimeOffset.TryParse(match.Groups["time"].Value, out var timestamp) ||
                        !Enum.TryParse<DiagnosticEvent>(match.Groups["event"].Value, out var diagnosticEvent) ||
                        !Enum.IsDefined(diagnosticEvent))
                        continue;
                    // NULL, an empty code or one too large for int gives null, while "-5" becomes
                    // -5.
                    int? code = int.TryParse(match.Groups["code"].Value, out var value) ? value : null;
                    events.Add(new { timeUtc = timestamp.ToUniversalTime(),
                        @event = diagnosticEvent.ToString(), error = code });
                }
            }
            // a single unreadable log must not discard the rest of the report.
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                omitted = true;
            }
        }
        return new { events, omittedUnreadableLogs = omitted };
    }

    private static void WriteJson(ZipArchive archive, string name, object value)
    {
        // Each entry stream is disposed before the next entry is created, because ZipArchive in
        // Create mode allows only one open entry at a time.
        using var entry = archive.CreateEntry(name).Open();
        JsonSerializer.Serialize(entry, value, new JsonSerializerOptions { WriteIndented = true });
    }
}
