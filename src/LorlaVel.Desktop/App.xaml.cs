/*
 * Writes a diagnostic log and keeps one running copy per Windows user. A later launch asks the
 * running copy to activate and then exits. The first launch builds the history store, vault,
 * settings and desktop session, and shows search when a later launch signals it. On exit it
 * releases the instance guard and logs the shutdown.
 */
using System.Security.Principal;
using System.Windows;

using LorlaVel.Core.Data;
using LorlaVel.Core.Diagnostics;
using LorlaVel.Core.Security;
using LorlaVel.Core.Settings;
using LorlaVel.Desktop.Hosting;
using LorlaVel.Desktop.Localization;

namespace LorlaVel.Desktop;

/// <summary>
/// The WPF entry point of LorlaVel. Keeps the program to a single instance and
/// assembles the desktop session with the history, the vault and the clipboard watcher.
/// </summary>
public partial class App : Application
{
    private SingleInstance? instance;
    private DiagnosticLog? log;
    private DesktopSession? session;

    protected override async void OnStartup(StartupEventArgs e)
    {
        // Install the WPF dispatcher handler before any code that could throw.
        DispatcherUnhandledException += (_, args) =>
            log?.Write(DiagnosticEvent.UnhandledFailure, args.Exception.HResult);

        log = DiagnosticLog.Create(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LorlaVel", "logs"));
        log.Write(DiagnosticEvent.ApplicationStarted);

        // The guard name carries the current user's SID, so each Windows account gets its own
        // instance.
        using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
            instance = new SingleInstance("LorlaVel." + identity.User!.Value);
        base.OnStartup(e);
        // A secondary launch builds no services and shuts down with exit code 0.
        if (!instance.IsPrimary)
        {
            instance.RequestActivation();
            Shutdown(0);
            return;
        }

        string directory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LorlaVel");
        // Builds the store, then the vault that depends on it, on the thread pool so the UI thread
        // stays free.
        HistoryStore store = await Task.Run(() => new HistoryStore(directory));
        VaultService vault = await Task.Run(() => new VaultService(store));
        SettingsStore settingsStore = new(Path.Combine(directory, "settings.json"));
        AppSettings settings = settingsStore.Load();
        UiText.SetLanguage(settings.Language);

        session = new DesktopSession(Dispatcher, log, store, vault, settingsStore, settings);
        // Activation may arrive from outside the UI thread, so the request is queued onto the
        // dispatcher unless shutdown has begun.
        instance.Listen(() =>
        {
            if (!Dispatcher.HasShutdownStarted)
                Dispatcher.BeginInvoke(new Func<Task>(() => session.ShowSearchAsync()));
        });
        // The "--background" argument turns into the start flag.
        await session.StartAsync(e.Args.Contains("--background"));
    }

    protected override void OnExit(ExitEventArgs e)
    {
        instance?.Dispose();
        log?.Write(DiagnosticEvent.ApplicationStopped);
        log?.Dispose();
        base.OnExit(e);
    }
}
