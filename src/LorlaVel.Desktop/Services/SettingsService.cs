/*
 * Serializes settings changes. Each update runs under a one-slot semaphore, applies its side
 * effects (hotkey registration and the startup entry), and saves through the store. Only after
 * that does it publish the new settings and raise Changed with the old and new values. If any step
 * fails, the hotkey and startup changes are reverted to the previous values and the exception
 * propagates, leaving Current unchanged.
 */
using System.ComponentModel;
using LorlaVel.Core.Settings;

namespace LorlaVel.Desktop.Services;

internal sealed class SettingsService
{
    private readonly SemaphoreSlim saveLock = new(1, 1);
    private readonly SettingsStore store;
    private readonly Func<AppSettings, bool> registerHotkey;
    private readonly Action<bool> setStartupEnabled;
    private AppSettings current;

    internal event Action<AppSettings, AppSettings>? Changed;

    /// <summary>
    /// The volatile read lets other threads see the latest published settings without taking the
    /// lock.
    /// </summary>
    internal AppSettings Current => Volatile.Read(ref current);

    internal SettingsService(SettingsStore store, AppSettings initial, HotkeyService hotkeyService)
        : this(store, initial, hotkeyService.Register, StartupService.SetEnabled) { }

    internal SettingsService(
        SettingsStore store,
        AppSettings initial,
        Func<AppSettings, bool> registerHotkey,
        Action<bool> setStartupEnabled)
    {
        this.store = store;
        current = initial;
        this.registerHotkey = registerHotkey;
        this.setStartupEnabled = setStartupEnabled;
    }

    internal Task SaveAsync(AppSettings next) => UpdateAsync(_ => next);

    internal async Task UpdateAsync(Func<AppSettings, AppSettings> update)
    {
        await saveLock.WaitAsync();
        try
        {
            // Reading Current inside the lock makes each concurrent update build on the previous
            // result instead of overwriting it.
            var previous = Current;
            var next = update(previous);
            await ApplyAndPersistAsync(previous, next);

            Volatile.Write(ref current, next);
            Changed?.Invoke(previous, next);
        }
        finally
        {
            saveLock.Release();
        }
    }

    private async Task ApplyAndPersistAsync(AppSettings previous, AppSettings next)
    {
        // Only parts that actually changed are reapplied, so saving an unchanged hotkey does not
        // register it again.
        var hotkeyChanged =
            next.HotkeyKey != previous.HotkeyKey ||
            next.HotkeyModifiers != previous.HotkeyModifiers;
        var startupChanged = next.StartWithWindows != previous.StartWithWindows;
        try
        {
            if (hotkeyChanged && !registerHotkey(next))
                throw new Win32Exception("Hotkey registration failed.");
            if (startupChanged) setStartupEnabled(next.StartWithWindows);
            await Task.Run(() => store.Save(next));
        }
        catch
        {
            // Rollback restores the startup entry even when restoring the hotkey fails. In that
            // case the restoration exception propagates instead of the original one.
            try
            {
                if (hotkeyChanged && !registerHotkey(previous))
                    throw new Win32Exception("Hotkey restoration failed.");
            }
            finally
            {
                if (startupChanged) setStartupEnabled(previous.StartWithWindows);
            }
            throw;
        }
    }
}
