/*
 * Connects the clipboard watcher, history, vault, settings, windows, tray and Windows session
 * events, and keeps clipboard recording in line with settings, failures, pauses and session locks.
 * The constructor builds the services with lambdas that read settings.Current, so each one sees
 * the latest settings. It then creates the views and subscribes the handlers. StartAsync must run
 * afterwards to register the hotkey, start the maintenance timer and ask the first-run questions.
 * Most handlers post their work through the dispatcher before touching windows or view-model
 * state. UpdateRecording works out the paused flags from settings, storageFailed, pauseUntil, the
 * lock state and stopping, and ExitAsync tears everything down once.
 */
namespace LorlaVel.Desktop.Hosting;

using LorlaVel.Core.Data;
using LorlaVel.Core.Diagnostics;
using LorlaVel.Core.Models;
using LorlaVel.Core.Security;
using LorlaVel.Core.Settings;
using LorlaVel.Desktop.Controllers;
using LorlaVel.Desktop.Interop;
using LorlaVel.Desktop.Localization;
using LorlaVel.Desktop.Services;
using LorlaVel.Desktop.ViewModels;
using LorlaVel.Desktop.Views;
using Microsoft.Win32;
using System.Runtime.ExceptionServices;
using System.Windows;
using System.Windows.Threading;

internal sealed class DesktopSession
{
    private readonly Dispatcher dispatcher;
    private readonly DiagnosticLog log;
    private readonly SettingsService settings;
    private readonly HistoryService history;
    private readonly ClipboardWatcher clipboard;
    private readonly PrivateClipboardService privateClipboard;
    private readonly PasteDispatcher pasteDispatcher = new();
    private readonly VaultService vault;
    private readonly VaultController vaultController;
    private readonly SearchInteractionController interaction;
    private readonly SearchViewModel search;
    private readonly SettingsWindowController settingsWindowController;
    private readonly CopyFeedbackAnchorResolver copyFeedbackAnchor = new();
    private readonly HotkeyService hotkey = new();
    /// <summary>
    /// Ticks every second. Besides vault idle checks and history maintenance, each tick lets
    /// UpdateRecording notice that pauseUntil has passed.
    /// </summary>
    private readonly DispatcherTimer maintenanceTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Set by CreateViews, which the constructor calls, and replaced when the language changes;
    /// null! only silences nullable warnings until then.
    /// </summary>
    private SearchWindow searchWindow = null!;
    private FeedbackWindow feedbackWindow = null!;
    private TrayController tray = null!;
    /// <summary>
    /// End of a temporary pause. The default value is never later than now, so it means no pause.
    /// </summary>
    private DateTimeOffset pauseUntil;
    /// <summary>
    /// Time of the last tray warning about a capture failure, used to throttle those warnings to
    /// one every ten seconds.
    /// </summary>
    private DateTimeOffset lastCaptureWarning;
    /// <summary>
    /// Set when history storage fails; only EnableRecordingAsync clears it.
    /// </summary>
    private bool storageFailed;
    /// <summary>
    /// Set once by ExitAsync; handlers check it so they do nothing during teardown.
    /// </summary>
    private bool stopping;

    internal DesktopSession(Dispatcher dispatcher, DiagnosticLog log, HistoryStore store, VaultService vault, SettingsStore settingsStore, AppSettings initial)
    {
        this.dispatcher = dispatcher;
        this.log = log;
        this.vault = vault;
        settings = new SettingsService(settingsStore, initial, hotkey);
        history = new HistoryService(store, () => settings.Current, null);
        clipboard = new ClipboardWatcher(() => settings.Current);
        var output = new ClipboardOutput(clipboard);
        privateClipboard = new PrivateClipboardService(output, Report);
        search = new SearchViewModel(history, vault, () => settings.Current, null);
        vaultController = new VaultController(vault, search, DialogOwner, Report);
        // The last callback adds an executable to the exclusion list with case-insensitive
        // de-duplication, so adding "App.exe" when "app.exe" is already listed leaves one entry.
        interaction = new SearchInteractionController(search, history, vault, vaultController, output.WriteAsync, privateClipboard, pasteDispatcher, () => settings.Current,
            Report, message => tray.Notify(message), window => feedbackWindow.Present(settings.Current, 0, false, true, window),
            executable => settings.UpdateAsync(current => current with { ExcludedApplications = [.. current.ExcludedApplications.Append(executable).Distinct(StringComparer.OrdinalIgnoreCase)] }));
        settingsWindowController = new SettingsWindowController(settings, vaultController, ClearHistoryAsync, style => feedbackWindow.Present(settings.Current with { FeedbackStyle = style }, 0, true, false), Report, history.ReadStorageAsync, () => ShowSearchAsync(true), async () => (await history.ReadAsync()).Count(item => !item.IsFavorite));
        // Views must exist before the subscriptions below, because those handlers use
        // searchWindow, feedbackWindow and tray.
        CreateViews();
        // Captured items go straight into the history queue, and history reports back through
        // Committed once they are stored.
        clipboard.Captured += history.Enqueue;
        clipboard.Copied += OnExternalCopy;
        clipboard.CaptureFailed += OnClipboardCaptureFailed;
        history.Committed += OnHistoryCommitted;
        history.Pruned += OnHistoryPruned;
        history.Failed += OnHistoryFailed;
        hotkey.Pressed += OnHotkeyPressed;
        settings.Changed += OnSettingsChanged;
        maintenanceTimer.Tick += OnMaintenanceTick;
        SystemEvents.SessionSwitch += OnSessionSwitch;
        SystemEvents.PowerModeChanged += OnPowerChanged;
    }

    /// <summary>
    /// The anchor is captured asynchronously, so by the time it returns the copy may be stale or
    /// the app may be shutting down.
    /// </summary>
    private async void OnExternalCopy(uint sequence)
    {
        if (stopping || !settings.Current.FeedbackEnabled) return;
        var anchor = await copyFeedbackAnchor.CaptureAsync();
        if (dispatcher.HasShutdownStarted) return;
        dispatcher.BeginInvoke(() =>
        {
            // Feedback is skipped if another clipboard change happened since this event (the
            // sequence number moved on) or if focus left the window where the anchor was taken.
            if (stopping || anchor is not { } captured || sequence != WindowsInterop.GetClipboardSequenceNumber() || captured.Source != WindowsInterop.GetForegroundWindow()) return;
            feedbackWindow.Present(settings.Current, 0, false, true, anchor: null, captured.Position);
        });
    }

    private void OnClipboardCaptureFailed(ClipboardCaptureResult failure) => dispatcher.BeginInvoke(() => OnCaptureFailed(failure));
    private void OnHistoryCommitted(HistoryItem item) => dispatcher.BeginInvoke(() => PresentCapturedItem(item));
    /// <summary>
    /// The search list is refreshed only while visible; otherwise the marked change is picked up by
    /// the RefreshAsync in ShowSearchAsync.
    /// </summary>
    private void OnHistoryPruned() => dispatcher.BeginInvoke(() => { search.MarkHistoryChanged(); if (!stopping && searchWindow.IsVisible) _ = search.RefreshAsync(); });
    private void PresentCapturedItem(HistoryItem item)
    {
        if (stopping) { return; }
        search.MarkHistoryChanged();
    }
    private void OnHistoryFailed(Exception error) => dispatcher.BeginInvoke(() =>
    {
        // Recording is paused before any rethrow, so no error leaves history capturing into failed
        // storage.
        storageFailed = true;
        UpdateRecording();
        // Errors that are not storage failures are rethrown on the dispatcher with their original
        // stack trace; storage failures are only reported.
        if (!OperationError.IsStorageFailure(error)) ExceptionDispatchInfo.Capture(error).Throw();
        Report(error, "StorageFailed");
    });

    private void OnHotkeyPressed()
    {
        // Keeps the hotkey from toggling search while the settings window is recording a new
        // hotkey.
        if (settingsWindowController.IsRecordingHotkey) return;
        if (searchWindow.IsVisible) searchWindow.Hide();
        else _ = ShowSearchAsync();
    }

    private void OnMaintenanceTick(object? sender, EventArgs e)
    {
        vaultController.CheckIdle();
        history.RequestMaintenance();
        UpdateRecording();
    }

    internal async Task StartAsync(bool background)
    {
        // Waits for the clipboard listener before anything that reads clipboard.HasFailed or
        // IsHistoryPaused.
        await clipboard.Ready;
        // A failed hotkey registration is reported in the tray, but startup carries on.
        if (!hotkey.Register(settings.Current)) tray.Notify(UiText.Get("HotkeyFailed"));
        UpdateRecording();
        maintenanceTimer.Start();
        // On first run, this shows the privacy prompt; until it is accepted, UpdateRecording keeps
        // history paused.
        if (!settings.Current.PrivacyAccepted) await EnableRecordingAsync();
        if (!settings.Current.StartupAsked)
        {
            // No is the default button, so dismissing the question leaves start with Windows off.
            var enabled = MessageBox.Show(UiText.Get("StartupQuestion"), "LorlaVel", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes;
            await settings.UpdateAsync(current => current with { StartupAsked = true, StartWithWindows = enabled });
        }
        if (!background) await ShowSearchAsync();
    }

    private void CreateViews()
    {
        searchWindow = new SearchWindow { DataContext = search };
        searchWindow.ActionRequested += async action => await interaction.ExecuteAsync(action, searchWindow);
        searchWindow.SettingsRequested += settingsWindowController.Show;
        feedbackWindow = new FeedbackWindow(WindowPlacement.IsFullscreen, entry => log.Write(entry));
        tray = new TrayController(dispatcher, () => _ = ShowSearchAsync(), () => _ = ExitAsync(), settingsWindowController.Show, TogglePause);
        // Runs again after a language change, so MainWindow always points at the current search
        // window.
        Application.Current.MainWindow = searchWindow;
    }

    internal async Task ShowSearchAsync(bool returningFromSettings = false)
    {
        // Search is not opened while the session is locked or the app is stopping.
        if (stopping || pasteDispatcher.IsSessionLocked) return;
        if (!searchWindow.IsVisible)
        {
            // The paste target is captured before the popup takes focus. Returning from settings
            // keeps the earlier target and selection.
            if (!returningFromSettings) interaction.Target = PasteDispatcher.CaptureTarget();
            search.Status = RecordingStatus();
            if (!returningFromSettings) search.Selected = null;
            await search.RefreshAsync();
            // A window the user has moved stays where it was, pulled back on screen if needed;
            // otherwise it is placed near the paste target or the current foreground window.
            if (searchWindow.HasUserPlacement) WindowPlacement.KeepVisible(searchWindow);
            else WindowPlacement.Position(searchWindow, interaction.Target?.Handle ?? WindowsInterop.GetForegroundWindow());
            searchWindow.WindowStartupLocation = WindowStartupLocation.Manual;
            searchWindow.ShowPopup();
        }
        // Runs even when already visible, so the hotkey or tray brings an open window forward with
        // the search box focused.
        searchWindow.Activate();
        searchWindow.SearchBox.Focus();
    }

    private async Task ClearHistoryAsync()
    {
        // Capture stops during the clear so no new item is written into history while it is
        // emptied.
        clipboard.IsPaused = true;
        // The finally block recomputes IsPaused through UpdateRecording even when clearing throws.
        try
        {
            // A no-op at Background priority on the watcher's dispatcher finishes only after the
            // higher-priority work already queued there, so captures already in flight land before
            // the clear.
            await clipboard.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Background);
            await history.ClearAsync();
            await search.RefreshAsync();
        }
        finally { UpdateRecording(); }
    }

    private async Task EnableRecordingAsync()
    {
        // A stopped listener cannot be restarted here, so the user is only told.
        if (clipboard.HasFailed) { tray.Notify(UiText.Get("ClipboardListenerStopped")); return; }
        if (!settings.Current.PrivacyAccepted)
        {
            // Declining leaves PrivacyAccepted false, so recording stays paused.
            if (MessageBox.Show(UiText.Get("Privacy"), "LorlaVel", MessageBoxButton.YesNo, MessageBoxImage.Information) != MessageBoxResult.Yes) return;
            await settings.UpdateAsync(current => current with { PrivacyAccepted = true });
        }
        // Turning recording on clears a storage failure and any timed pause.
        storageFailed = false; pauseUntil = default;
        if (!settings.Current.HistoryEnabled) await settings.UpdateAsync(current => current with { HistoryEnabled = true });
        history.Resume();
        UpdateRecording();
    }

    private void TogglePause()
    {
        // When paused for any reason, the tray toggle tries to turn recording back on. Otherwise
        // it pauses for 15 minutes: a toggle at 10:00 UTC sets pauseUntil to 10:15, and the first
        // timer tick after that resumes recording.
        if (clipboard.IsHistoryPaused) { _ = EnableRecordingAsync(); return; }
        pauseUntil = DateTimeOffset.UtcNow.AddMinutes(15);
        UpdateRecording();
    }

    private void UpdateRecording()
    {
        var paused = !settings.Current.PrivacyAccepted || !settings.Current.HistoryEnabled || storageFailed || pauseUntil > DateTimeOffset.UtcNow || clipboard.HasFailed;
        // Compared before assignment, so the status text changes only on a real change between
        // paused and recording.
        var changed = clipboard.IsHistoryPaused != paused;
        clipboard.IsHistoryPaused = paused;
        // IsPaused stops capture entirely while locked or stopping, separately from the history
        // pause above.
        clipboard.IsPaused = pasteDispatcher.IsSessionLocked || stopping;
        tray.SetPaused(paused);
        if (changed) search.Status = RecordingStatus();
    }

    /// <summary>
    /// The first matching state wins: listener stopped, then storage failure, then paused,
    /// otherwise no text.
    /// </summary>
    private string RecordingStatus() => clipboard.HasFailed ? UiText.Get("ClipboardListenerStopped") : storageFailed ? UiText.Get("StorageFailed") : clipboard.IsHistoryPaused ? UiText.Get("Paused") : "";
    private void OnCaptureFailed(ClipboardCaptureResult failure)
    {
        // Status is set explicitly because UpdateRecording changes it only when the paused flag
        // flips, and the flag may already be set for another reason.
        if (failure.Status == ClipboardCaptureStatus.ListenerStopped) { UpdateRecording(); search.Status = RecordingStatus(); }
        // Any status not listed falls back to the generic read-failed event and text.
        var (eventType, key) = failure.Status switch
        {
            ClipboardCaptureStatus.Busy => (DiagnosticEvent.ClipboardBusy, "ClipboardBusy"),
            ClipboardCaptureStatus.SourceUnavailable => (DiagnosticEvent.ClipboardSourceUnavailable, "ClipboardSourceUnavailable"),
            ClipboardCaptureStatus.ContentRejected => (DiagnosticEvent.ClipboardContentRejected, "ClipboardContentRejected"),
            ClipboardCaptureStatus.ListenerStopped => (DiagnosticEvent.ClipboardListenerStopped, "ClipboardListenerStopped"),
            _ => (DiagnosticEvent.ClipboardReadFailed, "ClipboardReadFailed"),
        };
        log.Write(eventType, failure.HResult);
        // Only ListenerStopped bypasses the throttle. For example, Busy at 0 s notifies, Busy
        // again at 4 s is only logged, and Busy at 11 s notifies again. The timestamp moves only
        // when a warning is shown.
        if (failure.Status != ClipboardCaptureStatus.ListenerStopped && DateTimeOffset.UtcNow - lastCaptureWarning < TimeSpan.FromSeconds(10)) return;
        lastCaptureWarning = DateTimeOffset.UtcNow;
        tray.Notify(UiText.Get(key));
    }

    private void OnSettingsChanged(AppSettings previous, AppSettings current)
    {
        log.Write(DiagnosticEvent.SettingsSaved);
        search.RefreshSettings();
        if (previous.ClearPrivateClipboard != current.ClearPrivateClipboard) privateClipboard.UpdateAutomaticClear(current.ClearPrivateClipboard);
        // The rebuild is posted, so it runs after this handler returns. The vault is locked and
        // private results are cleared, and the new windows and tray are built in the new language.
        if (previous.Language != current.Language)
        {
            dispatcher.BeginInvoke(() =>
            {
                vaultController.Lock();
                searchWindow.IsExiting = true; searchWindow.Close(); feedbackWindow.Close(); tray.Dispose();
                UiText.SetLanguage(settings.Current.Language); settingsWindowController.RefreshLanguage(); CreateViews();
                search.ClearPrivateResults(); UpdateRecording();
            });
        }
        // Applies the new settings at once; the posted rebuild calls it again so the new tray gets
        // the paused state.
        UpdateRecording();
    }

    /// <summary>
    /// Dialogs belong to the settings window while it is open, and to the search window otherwise.
    /// </summary>
    private Window? DialogOwner() => settingsWindowController.Owner ?? searchWindow;

    private void OnSessionSwitch(object? sender, SessionSwitchEventArgs e)
    {
        // Lock, remote disconnect and console disconnect count as locked; any other switch reason
        // unlocks.
        var locked = e.Reason is SessionSwitchReason.SessionLock or SessionSwitchReason.RemoteDisconnect or SessionSwitchReason.ConsoleDisconnect;
        dispatcher.BeginInvoke(() => SetSessionLocked(locked));
    }
    private void OnPowerChanged(object? sender, PowerModeChangedEventArgs e)
    {
        // Suspend is treated like a lock and Resume like an unlock; other power modes are ignored.
        if (e.Mode == PowerModes.Suspend) dispatcher.BeginInvoke(() => SetSessionLocked(true));
        else if (e.Mode == PowerModes.Resume) dispatcher.BeginInvoke(() => SetSessionLocked(false));
    }

    private void SetSessionLocked(bool locked)
    {
        pasteDispatcher.IsSessionLocked = locked;
        vaultController.SessionLocked = locked;
        // On lock, the vault closes, both windows hide, and the private clipboard is cleared if
        // that option is on.
        if (locked)
        {
            vaultController.Lock();
            searchWindow.Hide(); feedbackWindow.Hide();
            if (settings.Current.ClearPrivateClipboard) _ = privateClipboard.ClearAsync();
        }
        UpdateRecording();
    }

    private void Report(Exception error, string key)
    {
        // Can be called from any thread; off the UI thread, it posts itself to the dispatcher and
        // returns.
        if (!dispatcher.CheckAccess()) { dispatcher.BeginInvoke(() => Report(error, key)); return; }
        log.Write(DiagnosticEvent.OperationFailed, error.HResult);
        search.Status = UiText.Get(key);
        tray.Notify(UiText.Get(key));
    }

    internal async Task ExitAsync()
    {
        if (stopping)
            return;
        // If the flush reports false, exit is abandoned and the settings window is shown again.
        // stopping stays false, so exit can be tried again.
        if (!await settingsWindowController.FlushAsync())
        {
            settingsWindowController.Show();
            return;
        }
        // Set before teardown so the handlers bail out and UpdateRecording pauses capture.
        stopping = true;
        // Teardown errors are only logged, and the finally block always unsubscribes from the
        // static SystemEvents and shuts the application down.
        try
        {
            maintenanceTimer.Stop();
            UpdateRecording();
            clipboard.IsPaused = true;
            vaultController.Lock();
            if (settings.Current.ClearPrivateClipboard)
                await privateClipboard.ClearAsync();
            clipboard.Dispose();
            // History stops only after the watcher is disposed, so no new capture reaches it while
            // it shuts down.
            await history.StopAsync();
        }
        catch (Exception error) { log.Write(DiagnosticEvent.OperationFailed, error.HResult); }
        finally
        {
            SystemEvents.SessionSwitch -= OnSessionSwitch;
            SystemEvents.PowerModeChanged -= OnPowerChanged;
            hotkey.Dispose(); vault.Dispose(); tray.Dispose(); settingsWindowController.Close(); feedbackWindow.Close(); searchWindow.IsExiting = true;
            Application.Current.Shutdown();
        }
    }
}
