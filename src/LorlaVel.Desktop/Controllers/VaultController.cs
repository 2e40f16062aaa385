/*
 * Puts every vault operation behind an unlock dialog, and reacts to locking by clearing private
 * search results and closing any open entry editor. EnsureUnlockedAsync is the gate the other
 * public methods await first. It creates the vault when none exists and otherwise unlocks it, then
 * bumps SessionVersion, refreshes search and raises StateChanged. Lock and CheckIdle share
 * OnLocked, which makes the same bump and notification. The editor field links EditAsync to
 * OnLocked, so a lock can shut an open editor.
 */
using System.Windows;
using LorlaVel.Core.Models;
using LorlaVel.Core.Security;
using LorlaVel.Desktop.Services;
using LorlaVel.Desktop.ViewModels;
using LorlaVel.Desktop.Views;

namespace LorlaVel.Desktop.Controllers;

// Opens the vault's dialogs and keeps the search results and the settings page in step with its state.
internal sealed class VaultController
{
    private readonly VaultService vault;
    private readonly SearchViewModel search;
    private readonly Func<Window?> owner;
    private readonly Action<Exception, string> report;
    private EntryEditorWindow? editor;

    internal event Action? StateChanged;
    internal bool Exists => vault.Exists;
    internal bool IsUnlocked => vault.IsUnlocked;
    /// <summary>
    /// When set, EnsureUnlockedAsync returns false without showing the password dialog.
    /// </summary>
    internal bool SessionLocked { get; set; }
    /// <summary>
    /// Incremented on each unlock and each lock, so a caller holding an older value can tell the
    /// session has changed.
    /// </summary>
    internal int SessionVersion { get; private set; }

    internal VaultController(VaultService vault, SearchViewModel search, Func<Window?> owner, Action<Exception, string> report)
    {
        this.vault = vault;
        this.search = search;
        this.owner = owner;
        this.report = report;
    }

    internal async Task<bool> EnsureUnlockedAsync()
    {
        if (vault.IsUnlocked) return true;
        if (SessionLocked) return false;
        bool create;
        // Reading Exists can throw. A vault failure is reported under the VaultFailure key and
        // counts as not unlocked.
        try { create = !vault.Exists; }
        catch (Exception error) when (OperationError.IsVaultFailure(error))
        {
            report(error, "VaultFailure");
            return false;
        }
        var dialog = new PasswordWindow(confirm: create, create ? "CreateVault" : "VaultTitle") { Owner = owner() };
        // Runs Create or Unlock on a pool thread. Which of the two runs is fixed by create,
        // captured before the dialog opened.
        dialog.SubmitAsync = password => Task.Run(() =>
        {
            if (create) vault.Create(password);
            else vault.Unlock(password);
            return true;
        });
        // Any result but true, such as cancelling, leaves the vault as it was and returns false.
        if (dialog.ShowDialog() != true) return false;
        SessionVersion++;
        await search.RefreshAsync();
        StateChanged?.Invoke();
        return true;
    }

    internal void Lock()
    {
        vault.Lock();
        OnLocked();
    }

    internal void CheckIdle()
    {
        if (vault.LockIfIdle()) OnLocked();
    }

    private void OnLocked()
    {
        SessionVersion++;
        search.ClearPrivateResults();
        if (editor is not null)
        {
            // ForceClose is set before Close on the editor left open by EditAsync.
            editor.ForceClose = true;
            editor.Close();
        }
        StateChanged?.Invoke();
    }

    internal async Task ChangePasswordAsync()
    {
        if (!await EnsureUnlockedAsync()) return;
        var dialog = new PasswordWindow(confirm: true, "ChangePassword") { Owner = owner() };
        dialog.SubmitAsync = password => Task.Run(() =>
        {
            vault.ChangePassword(password);
            return true;
        });
        dialog.ShowDialog();
    }

    internal async Task EditAsync(VaultItem? item)
    {
        if (!await EnsureUnlockedAsync()) return;
        // A null item means a new entry: a fresh id of 32 hex digits with no dashes (Guid format
        // N) and empty fields.
        await EditAsync(item ?? new VaultItem(Guid.NewGuid().ToString("N"), "", "", "", []), null);
    }

    internal async Task MoveAsync(SearchResult entry)
    {
        // Only a text history entry with non-null text can move. The kind is checked before
        // EnsureUnlockedAsync, so a wrong kind returns without ever asking for a password.
        if (entry.History is not { Kind: CapturedItem.TextKind, Text: { } text } history || !await EnsureUnlockedAsync()) return;
        await EditAsync(new VaultItem(Guid.NewGuid().ToString("N"), entry.Title, text, "", []), history.Id);
    }

    private async Task EditAsync(VaultItem item, long? moveFromHistory)
    {
        var dialog = new EntryEditorWindow(item) { Owner = owner() };
        // moveFromHistory goes to Save with the item: null for a plain edit, the history id when
        // moving.
        dialog.SaveAsync = changed => Task.Run(() => vault.Save(changed, moveFromHistory));
        editor = dialog;
        var saved = dialog.ShowDialog() == true;
        // The field is cleared only if it still points to this dialog, so a later editor is never
        // dropped.
        if (editor == dialog) editor = null;
        // Search refreshes only after a save. A cancelled editor leaves results as they are.
        if (saved) await search.RefreshAsync();
    }
}
