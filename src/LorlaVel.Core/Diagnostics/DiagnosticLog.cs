/*
 * Routes diagnostic events to an NLog target through a private LogFactory, so its configuration
 * stays separate from any global NLog setup. Create builds a size-rolled file target, Write picks
 * Info or Error by whether an error code is given, and Dispose flushes pending entries before
 * releasing the factory.
 */
using NLog;
using NLog.Config;
using NLog.Targets;

namespace LorlaVel.Core.Diagnostics;

public sealed class DiagnosticLog : IDisposable
{
    private readonly LogFactory factory;
    private readonly Logger logger;

    public DiagnosticLog(Target target)
    {
        var configuration = new LoggingConfiguration();
        configuration.AddRuleForAllLevels(target, "*");
        // ThrowExceptions set to false keeps logging failures from propagating to callers.
        factory = new LogFactory { ThrowExceptions = false, Configuration = configuration };
        logger = factory.GetLogger("LorlaVel");
    }

    public static DiagnosticLog Create(string directory)
    {
        Directory.CreateDirectory(directory);
        return new DiagnosticLog(new FileTarget("application")
        {
            FileName = Path.Combine(directory, "application.log"),
            Layout = "${date:format=o} ${level} ${message}",
            ArchiveAboveSize = 1024 * 1024,
            MaxArchiveFiles = 7,
            KeepFileOpen = false,
        });
    }

    public void Write(DiagnosticEvent entry, int? errorCode = null)
    {
        // Rejects numbers cast to DiagnosticEvent that name no defined member, before anything is
        // written.
        if (!Enum.IsDefined(entry)) throw new ArgumentOutOfRangeException(nameof(entry));
        logger.Log(errorCode is null ? LogLevel.Info : LogLevel.Error, "event={Event} error={Code}", entry, errorCode);
    }

    public void Dispose()
    {
        factory.Flush();
        factory.Dispose();
    }
}
