/*
 * Carries out search-window actions on the selected result: copying or pasting it, renaming,
 * excluding its source program, moving it to the private vault, locking or unlocking the vault,
 * deleting it and showing its details. ExecuteAsync picks the action by what the selection holds
 * and hands copy and paste to TakeAsync. TakeAsync snapshots the search state, rechecks that the
 * history row or vault entry is unchanged, writes the clipboard, then pastes or confirms and
 * records the use. History rows and private vault entries take separate paths throughout, chosen
 * by whether the result carries History or Private. Vault failures and native call failures are
 * passed to the report callback.
 */
using System.Runtime.InteropServices;
using System.Windows;
using LorlaVel.Desktop.ViewModels;
using LorlaVel.Desktop.Services;
using LorlaVel.Desktop.Views;
using LorlaVel.Core.Models;
using LorlaVel.Core.Security;
using LorlaVel.Core.Settings;
using LorlaVel.Desktop.Localization;

namespace LorlaVel.Desktop.Controllers;

internal sealed class SearchInteractionController
{
    private readonly SearchViewModel search;
    private readonly Func<string, Task>? excludeSource;
    private readonly HistoryService history;
    private readonly VaultService vault;
    private readonly VaultController vaultController;
    /// <summary>
    /// Takes the text, an optional image path, a sensitive flag and a predicate saying whether the
    /// write is still wanted, and returns the clipboard sequence number of the write, which
    /// TakeAsync uses to schedule private clearing.
    /// </summary>
    private readonly Func<string, string?, bool, Func<bool>, Task<uint>> writeClipboard;
    private readonly PrivateClipboardService privateClipboard;
    private readonly PasteDispatcher pasteDispatcher;
    private readonly Func<AppSettings> getSettings;
    private readonly Action<Exception, string> report;
    private readonly Action<string> notify;
    private readonly Action<SearchWindow> showCopied;
    private bool isBusy;
    /// <summary>
    /// Passed to the paste dispatcher as the paste destination; it is set from outside and may be
    /// null.
    /// </summary>
    internal TargetWindow? Target { get; set; }

    internal SearchInteractionController(
        SearchViewModel search,
        HistoryService history,
        VaultService vault,
        VaultController vaultController,
        Func<string, string?, bool, Func<bool>, Task<uint>> writeClipboard,
        PrivateClipboardService privateClipboard,
        PasteDispatcher pasteDispatcher,
        Func<AppSettings> getSettings,
        Action<Exception, string> report,
        Action<string> notify,
        Action<SearchWindow> showCopied,
        Func<string, Task>? excludeSource = null)
    {
        this.search = search;
        this.excludeSource = excludeSource;
        this.history = history;
        this.vault = vault;
        this.vaultController = vaultController;
        this.writeClipboard = writeClipboard;
        this.privateClipboard = privateClipboard;
        this.pasteDispatcher = pasteDispatcher;
        this.getSettings = getSettings;
        this.report = report;
        this.notify = notify;
        this.showCopied = showCopied;
    }

    // One action runs at a time; a failed one is reported, not thrown into the dispatcher.
    internal async Task ExecuteAsync(SearchAction action, SearchWindow window)
    {
        // A call made while an earlier action is still awaiting is dropped, not queued.
        if (isBusy) return;
        isBusy = true;
        try
        {
        // An action whose guard fails, such as Copy with nothing selected, matches no case and
        // does nothing.
        switch (action)
        {
            case SearchAction.Copy when search.Selected is { } item:
                await TakeAsync(item, false, window);
                break;
            case SearchAction.Paste when search.Selected is { } item:
                await TakeAsync(item, true, window);
                break;
            case SearchAction.ExcludeSource when search.Selected?.History?.SourceExecutable is { Length: > 0 } source:
                if (excludeSource is not null) await excludeSource(source);
                break;
            // Rename is split by kind: a history row gets a name prompt saved through the history
            // service, while a private entry opens the vault editor instead.
            case SearchAction.Rename when search.Selected?.History is { } named:
                await Prompt.ShowAsync(
                    UiText.Get("RenameTitle"), UiText.Get("RenameBody"), named.CustomName, window,
                    name => history.RenameAsync(named.Id, name));
                // Runs whether or not the prompt saved anything, so the list always shows the
                // stored name afterwards.
                await search.RefreshAsync();
                break;
            case SearchAction.Rename when search.Selected?.Private is { } entry:
                await vaultController.EditAsync(entry);
                break;
            case SearchAction.MovePrivate when search.CanMovePrivate && search.Selected is { } item:
                await vaultController.MoveAsync(item);
                break;
            case SearchAction.Vault:
                if (vault.IsUnlocked) vaultController.Lock();
                else await vaultController.EnsureUnlockedAsync();
                break;
            case SearchAction.Delete when search.Selected is { } item:
                await DeleteAsync(item, window);
                break;
            case SearchAction.Details when search.Selected is { History: not null } item:
                ShowDetails(item, window);
                break;
        }
        }
        catch (Exception ex) when (OperationError.IsVaultFailure(ex) || ex is ExternalException)
        {
            report(ex, "Error");
        }
        finally
        {
            isBusy = false;
        }
    }

    private async Task TakeAsync(SearchResult item, bool paste, SearchWindow window)
    {
        // The search state is captured before any await, so the clipboard predicate can detect
        // changes made while the reads and the write are in progress.
        var text = search.CurrentText;
        var imagePath = search.CurrentImagePath;
        var representation = search.ActiveRepresentation;
        var ocrVersion = search.OcrVersion;
        var queryRevision = search.QueryRevision;
        var privateSession = vaultController.SessionVersion;
        // One protection spans the content read, clipboard write, paste, and
        // use increment.
        using var protection = item.History is null ? null : history.Protect(item.History.Id);
        if (item.History is { } ordinary)
        {
            var candidate = (await history.ReadAsync()).FirstOrDefault(row => row.Id == ordinary.Id);
            // A changed ContentVersion or a changed selection refreshes the list and copies
            // nothing; a deleted row gives a null candidate and takes the same path.
            if (candidate?.ContentVersion != ordinary.ContentVersion || search.Selected?.Id != item.Id)
            {
                await search.RefreshAsync();
                return;
            }
        }
        window.ClearCopyConfirmation();
        var sensitive = item.Private is not null;
        // A private entry is taken only while the vault is unlocked and the session is not locked;
        // otherwise the call returns silently.
        if (sensitive && (!vault.IsUnlocked || vaultController.SessionLocked)) return;
        if (item.Private is { } privateItem)
        {
            var current = await Task.Run(() => vault.Read().FirstOrDefault(row => row.Id == privateItem.Id));
            // Comparing against the session version captured at the start catches a lock and
            // reopen that happened during the read.
            if (current is null || current.Value != privateItem.Value
                || privateSession != vaultController.SessionVersion)
            {
                await search.RefreshAsync();
                return;
            }
        }
        uint copiedSequence;
        try
        {
            // The predicate holds only while the window is visible, the same item is selected, and
            // the query, the representation, the OCR version (for extracted text only) and, for
            // private items, the vault session all match the snapshot.
            copiedSequence = await writeClipboard(text, imagePath, sensitive, () =>
                window.IsVisible
                && search.Selected?.Id == item.Id
                && search.QueryRevision == queryRevision
                && search.ActiveRepresentation == representation
                && (representation != ContentRepresentation.ExtractedText || search.OcrVersion == ocrVersion)
                && (!sensitive || vault.IsUnlocked && !vaultController.SessionLocked
                    && privateSession == vaultController.SessionVersion));
        }
        catch (OperationCanceledException)
        {
            // Cancellation ends the action with no confirmation, no paste and no recorded use.
            return;
        }
        // Start the cleanup timer only for the exact clipboard sequence just
        // written.
        if (sensitive)
        {
            privateClipboard.Schedule(copiedSequence, getSettings().ClearPrivateClipboard);
            // If the vault locked while the clipboard was being written, the private value is
            // cleared at once rather than waiting for the timer.
            if (!vault.IsUnlocked || vaultController.SessionLocked)
            {
                await privateClipboard.ClearAsync();
                return;
            }
        }
        if (paste)
        {
            // Paste hides the window and shows the copied notice before pasting into Target; if
            // the dispatcher reports failure, the user is told to paste by hand.
            window.Hide();
            showCopied(window);
            if (!await pasteDispatcher.TryPasteAsync(Target))
                notify(UiText.Get("ManualPaste"));
        }
        else
        {
            window.ShowCopyConfirmation(getSettings().ReduceMotion);
        }
        // Use is recorded only after a completed clipboard write, for both copy and paste.
        if (item.History is { } used)
        {
            await history.UseAsync(used.Id);
            search.MarkHistoryChanged();
        }
        else if (vault.IsUnlocked && privateSession == vaultController.SessionVersion)
        {
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // Vault work stays off the UI thread.
            await Task.Run(() =>
            {
                // Checked again inside the task, because the vault may lock between scheduling the
                // task and running it.
                if (!vault.IsUnlocked || privateSession != vaultController.SessionVersion) return;
                var current = vault.Read().FirstOrDefault(row => row.Id == item.Private!.Id);
                if (current is null) return;
                const long thirtyDaysMs = 30L * 24 * 60 * 60 * 1000;
                // Uses older than 30 days (2,592,000,000 ms) are dropped and now is appended; with
                // now = 3,000,000,000, a use at 100,000,000 is dropped and one at 500,000,000 is
                // kept.
                var uses = current.Uses.Where(time => time >= now - thirtyDaysMs)
                    .Append(now).ToArray();
                vault.Save(current with { Uses = uses });
            });
        }
    }
    /// <summary>
    /// Asks for OK first; a history row is deleted through the history service, otherwise the
    /// private entry is deleted from the vault on a worker thread, and the list is refreshed after
    /// either deletion.
    /// </summary>
    private async Task DeleteAsync(SearchResult item, Window owner)
    {
        if (MessageBox.Show(owner, UiText.Get("DeleteConfirm"), "LorlaVel", MessageBoxButton.OKCancel) != MessageBoxResult.OK)
            return;
        if (item.History is { } history)
            await this.history.DeleteAsync(history.Id);
        else
            await Task.Run(() => vault.Delete(item.Private!.Id));
        await search.RefreshAsync();
    }

    /// <summary>
    /// Called only for items with a History row, which the guard in ExecuteAsync ensures;
    /// ShowDialog blocks until the details window closes.
    /// </summary>
    private static void ShowDetails(SearchResult item, Window owner) =>
        new HistoryDetailsWindow(item.History!, owner).ShowDialog();
}
