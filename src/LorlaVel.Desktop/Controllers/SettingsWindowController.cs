/*
 * Owns at most one settings window: Show creates it with a view model bound to the settings
 * service or brings the open one forward, and its Closed event clears the reference so the next
 * Show builds a new window. Actions from the window arrive through ActionRequested and run in
 * ExecuteAsync, covering history clearing, vault actions, support export and returning to the
 * history view. Vault state is pushed into the view model on the vault's StateChanged event and on
 * each storage refresh. RefreshLanguage rebuilds the window in place, reusing its view model,
 * bounds and selected tab.
 */
using Microsoft.Win32;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls.Primitives;
using LorlaVel.Core.Settings;
using LorlaVel.Desktop.Localization;
using LorlaVel.Desktop.ViewModels;
using LorlaVel.Desktop.Services;
using LorlaVel.Desktop.Views;

namespace LorlaVel.Desktop.Controllers;

internal sealed class SettingsWindowController
{
    private readonly SettingsService settings;
    private readonly VaultController vault;
    private readonly Func<Task> clearHistory;
    private readonly Action<string> previewFeedback;
    private readonly Action<Exception, string> report;
    private readonly Func<Task<HistoryStorageState>>? readStorage;
    private readonly Func<Task>? returnToHistory;
    private readonly Func<Task<int>>? readClearCount;
    private bool returningToHistory;
    private SettingsWindow? window;
    internal bool IsRecordingHotkey => window?.IsRecordingHotkey == true;
    /// <summary>
    /// Null when the window is closed or hidden, so callers can parent dialogs on it only while it
    /// is shown.
    /// </summary>
    internal Window? Owner => window is { IsVisible: true } ? window : null;

    internal SettingsWindowController(
        SettingsService settings,
        VaultController vault,
        Func<Task> clearHistory,
        Action<string> previewFeedback,
        Action<Exception, string> report,
        Func<Task<HistoryStorageState>>? readStorage = null,
        Func<Task>? returnToHistory = null,
        Func<Task<int>>? readClearCount = null)
    {
        this.settings = settings;
        this.vault = vault;
        this.clearHistory = clearHistory;
        this.previewFeedback = previewFeedback;
        this.report = report;
        this.readStorage = readStorage;
        this.returnToHistory = returnToHistory;
        this.readClearCount = readClearCount;
        // Subscribed for the controller's lifetime; RefreshVaultState does nothing while no window
        // is open.
        vault.StateChanged += RefreshVaultState;
    }

    internal void Show()
    {
        // A second Show reuses the open window and only refreshes its storage figures.
        if (window is not null)
        {
            window.Activate();
            // Started without awaiting; storage failures are caught inside the refresh.
            _ = RefreshStorageAsync();
            return;
        }
        var model = new SettingsViewModel(() => settings.Current, settings.UpdateAsync,
            previewFeedback);
        window = new SettingsWindow { DataContext = model };
        RefreshVaultState();
        window.ActionRequested += OnActionRequested;
        window.Closed += OnClosed;
        window.Show();
        _ = RefreshStorageAsync();
    }
    internal void Close() => window?.Close();

    internal async Task<bool> FlushAsync()
    {
        // With no open window there is nothing to save, so the result is true; otherwise it waits
        // for pending saves and reports whether all succeeded.
        if (window?.DataContext is not SettingsViewModel model) return true;
        await model.WaitForPendingSavesAsync();
        return !model.HasSaveError;
    }

    internal void RefreshLanguage()
    {
        if (window is null) return;
        var current = window;
        // The same view model moves to the new window, so unsaved edits and pending saves carry
        // over.
        var model = (SettingsViewModel)current.DataContext;
        var selectedTab = current.SettingsTabs.SelectedIndex;
        // AllowClose is set before each close the controller makes itself, here and in
        // ReturnToHistoryAsync.
        current.AllowClose = true;
        current.Close();
        // Manual placement with the old position and size keeps the rebuilt window where the user
        // left it.
        window = new SettingsWindow
        {
            DataContext = model,
            Left = current.Left,
            Top = current.Top,
            Width = current.Width,
            Height = current.Height,
            WindowStartupLocation = WindowStartupLocation.Manual
        };
        window.SettingsTabs.SelectedIndex = selectedTab;
        window.ActionRequested += OnActionRequested;
        window.Closed += OnClosed;
        window.Show();
        _ = RefreshStorageAsync();
    }

    private async Task RefreshStorageAsync()
    {
        RefreshVaultState();
        if (readStorage is null || window?.DataContext is not SettingsViewModel model) return;
        try
        {
            var state = await readStorage();
            // Byte counts are divided by 1,048,576; for example, 5,242,880 used bytes and a
            // 104,857,600-byte limit format as 5 and 100.
            model.StorageSummary = string.Format(
                UiText.Get("StorageUsage"),
                state.Usage.OrdinaryBytes / 1_048_576.0,
                state.Budget.LimitBytes / 1_048_576.0);
        }
        catch (Exception ex) when (OperationError.IsStorageFailure(ex))
        {
            model.StorageSummary = UiText.Get("StorageUnavailable");
        }
    }

    private void OnClosed(object? sender, EventArgs e) => window = null;
    private void RefreshVaultState()
    {
        if (window?.DataContext is SettingsViewModel model)
        {
            model.VaultExists = vault.Exists;
            model.VaultIsUnlocked = vault.IsUnlocked;
        }
    }
    /// <summary>
    /// Event handler entry for actions; ExecuteAsync catches vault failures, but other exceptions
    /// are not caught here.
    /// </summary>
    private async void OnActionRequested(SettingsAction action) => await ExecuteAsync(action);

    private async Task ExecuteAsync(SettingsAction action)
    {
        try
        {
        switch (action)
        {
            case SettingsAction.ClearHistory:
                // When a count reader is supplied, the count is read before the prompt, so the
                // confirmation can say how many items will be cleared.
                var confirm = readClearCount is null
                    ? UiText.Get("ClearConfirm")
                    : string.Format(UiText.Get("ClearConfirmCount"), await readClearCount());
                // Relies on the window still being open, since the action was raised by it.
                if (MessageBox.Show(
                    window!, confirm,
                    "LorlaVel", MessageBoxButton.OKCancel) == MessageBoxResult.OK)
                {
                    await clearHistory();
                    await RefreshStorageAsync();
                }
                break;
            case SettingsAction.NewPrivate:
                await vault.EditAsync(null);
                break;
            case SettingsAction.Vault:
                if (vault.IsUnlocked) vault.Lock();
                else await vault.EnsureUnlockedAsync();
                // Pushes the new vault state right away, alongside the StateChanged event.
                RefreshVaultState();
                break;
            case SettingsAction.ChangePassword:
                await vault.ChangePasswordAsync();
                break;
            case SettingsAction.ExportSupport:
                await ExportSupportAsync();
                break;
            case SettingsAction.OpenSupportWebsite:
                OpenSupportWebsite();
                break;
            case SettingsAction.ReturnToHistory:
                await ReturnToHistoryAsync();
                break;
        }
        }
        catch (Exception ex) when (OperationError.IsVaultFailure(ex))
        {
            report(ex, "Error");
        }
    }

    internal async Task ReturnToHistoryAsync()
    {
        // The flag blocks a second return while one is in progress; nothing happens without an
        // open window or a return callback.
        if (returningToHistory || window is null || returnToHistory is null) return;
        returningToHistory = true;
        try
        {
            // If a save failed, the window stays open and history is not shown.
            if (!await FlushAsync()) return;
            // Checked again because the window may have closed while saves were being awaited.
            if (window is not null)
            {
                window.AllowClose = true;
                window.Close();
            }
            await returnToHistory();
        }
        finally
        {
            returningToHistory = false;
        }
    }

    private async Task ExportSupportAsync()
    {
        var owner = window;
        // The disabled button doubles as a busy flag, so a request made during an export is
        // ignored.
        if (owner is null || !owner.ExportSupport.IsEnabled) return;
        var description = owner.SupportDescription.Text.Trim();
        if (string.IsNullOrWhiteSpace(description))
        {
            owner.SupportStatus.Text = UiText.Get("SupportRequired");
            owner.SupportDescription.Focus();
            return;
        }
        var dialog = new SaveFileDialog
        {
            FileName = $"LorlaVel-feedback-{DateTime.Now:yyyyMMdd-HHmmss}.zip",
            Filter = "ZIP (*.zip)|*.zip",
            DefaultExt = ".zip"
        };
        if (dialog.ShowDialog(owner) != true) return;
        owner.ExportSupport.IsEnabled = false;
        owner.SupportStatus.Text = UiText.Get("SupportExporting");
        // Control values, settings and the log folder are read on the UI thread before the
        // background task, which only builds and saves the package.
        var includeDiagnostics = owner.SupportDiagnostics.IsChecked == true;
        var systemAnimations = SystemParameters.ClientAreaAnimation;
        var snapshot = settings.Current;
        var logDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "LorlaVel", "logs");
        try
        {
            await Task.Run(() =>
            {
                var package = SupportReport.Create(
                    description, snapshot, includeDiagnostics, systemAnimations,
                    logDirectory);
                SupportReport.Save(dialog.FileName, package);
            });
            owner.SupportStatus.Text = UiText.Get("SupportExported");
        }
        // Surface the failure instead of a misleading success.
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            owner.SupportStatus.Text = UiText.Get("SupportExportFailed");
        }
        finally
        {
            // Re-enabled after both success and failure; exceptions other than IO and access
            // errors still propagate after this runs.
            owner.ExportSupport.IsEnabled = true;
        }
    }

    private void OpenSupportWebsite()
    {
        try
        {
            // The site is chosen from the current UI culture's language; a Win32Exception from
            // opening it is reported under SupportOpenFailed.
            SupportWebsite.Open(UiLanguages.FromCulture(CultureInfo.CurrentUICulture));
        }
        catch (Win32Exception ex)
        {
            report(ex, "SupportOpenFailed");
        }
    }
}
