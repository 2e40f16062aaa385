using System.Security.Principal;
using System.Windows;

using LorlaVel.Core.Capture;
using LorlaVel.Core.Data;
using LorlaVel.Core.Diagnostics;
using LorlaVel.Core.Operations;
using LorlaVel.Core.Security;
using LorlaVel.Core.Settings;
using LorlaVel.Desktop.Autostart;
using LorlaVel.Desktop.Hosting;
using LorlaVel.Desktop.Input;
using LorlaVel.Desktop.Operations;
using LorlaVel.Desktop.Search;
using LorlaVel.Desktop.Shell;

namespace LorlaVel.Desktop;

/// <summary>
/// Ponto de entrada WPF do LorlaVel. Garante a instância única do shell e
/// monta a sessão do desktop com o histórico, o vault e o monitor de captura.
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
            log!.Write(DiagnosticEvent.Error, args.Exception.HResult);

        string appData = Environment.GetFolderPath(
            Environment.SpecialFolder.ApplicationData);
        string directory = Path.Combine(appData, "LorlaVel");

        log = DiagnosticLog.Create(new DiagnosticLogOptions(directory));

        log.Write(DiagnosticEvent.SessionStarted);

        log.Write(DiagnosticEvent.LaunchStarted);

        instance = new SingleInstance(
            activate: () =>
            {
                if (!Dispatcher.HasShutdownStarted)
                {
                    Dispatcher.BeginInvoke(new Func<Task>(
                        () => session!.ShowSearchAsync(startedByUser: false)));
                }
            });
        if (!instance.TryAcquire())
        {
            base.OnStartup(e);
            Shutdown(0);
            return;
        }

        using WindowsIdentity identity = WindowsIdentity.GetCurrent();

        DecryptionResult settingsResult = SettingsStore.Load(directory);

        HistoryStore store = await Task.Run(() => new HistoryStore(directory));
        VaultService vault = await Task.Run(() => new VaultService(store));
        AppSettings? settings = settingsResult.Settings;

        if (!settingsResult.IsQuarantined && settings is not null)
        {
            SettingsStore settingsStore = new(directory, settings);
            settingsStore.Replace(settings);
            await settingsStore.Save();
        }

        settings ??= SettingsStore.CreateDefault();
        var runtime = new SettingsRuntime(settings);
        IOperationService operations = new OperationService();
        ClipboardCommitCoordinator commitCoordinator = new(operations);

        ClipboardMonitor monitor = new(
            new WpfClipboardReader(new WpfClipboardWriteHandle(operations)),
            store,
            new CaptureOptions(
                runtime.CurrentSnapshot.Captures),
            log,
            vault);
        monitor.CommitCoordinator = commitCoordinator;
        session = new DesktopSession(
            store,
            monitor,
            new SearchService(store, vault, settings: runtime.CurrentSnapshot),
            new OverlayController(),
            new ModalPasteExecutor<WpfClipboardWriteHandle>(
                new WpfClipboardWriteHandle(operations),
                monitor,
                commitCoordinator),
            ElevatedContext: new WindowsPrincipal(identity)
                .IsInRole(WindowsBuiltInRole.Administrator));
        session.Monitor.Start();

        Instances.Current = instance;
        Instances.Session = session;

        base.OnStartup(e);
        log.Write(DiagnosticEvent.Ready);

        if (e.Args.Contains(StartupRegistration.StartupArgument))
        {
            log.Write(DiagnosticEvent.StartedFromStartup);
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        instance?.Dispose();
        log?.Write(DiagnosticEvent.Closed);
        log?.Dispose();
        base.OnExit(e);
    }
}
