/*
 * Registers one global hotkey against a dedicated HwndSource window and raises Pressed whenever
 * that window receives the hotkey message; Register must run after construction, and again
 * whenever the chord changes.
 */
using System.Windows.Interop;
using LorlaVel.Core.Settings;
using LorlaVel.Desktop.Interop;

namespace LorlaVel.Desktop.Services;

// Observes WM_HOTKEY without stealing focus or keeping messages.
internal sealed class HotkeyService : IDisposable
{
    private const int HotkeyId = 1;
    private const int HotkeyMessage = 0x0312;
    private const uint NoRepeatModifier = 0x4000;

    private readonly HwndSource messages = new(
        new HwndSourceParameters("LorlaVel.Hotkey")
        {
            ParentWindow = new IntPtr(-3),
            WindowStyle = 0
        });

    internal event Action? Pressed;

    internal HotkeyService()
    {
        messages.AddHook(Hook);
    }

    internal bool Register(AppSettings settings)
    {
        // Unregistering first lets a settings change replace the previous chord under the same id;
        // the result is false when the system refuses the new chord.
        WindowsInterop.UnregisterHotKey(messages.Handle, HotkeyId);
        return WindowsInterop.RegisterHotKey(messages.Handle, HotkeyId,
            settings.HotkeyModifiers | NoRepeatModifier, settings.HotkeyKey);
    }

    private IntPtr Hook(IntPtr hwnd, int message, IntPtr wparam, IntPtr lparam, ref bool handled)
    {
        // The id in wparam is not compared, since this source registers only one hotkey.
        if (message == HotkeyMessage)
        {
            handled = true;
            Pressed?.Invoke();
        }

        return IntPtr.Zero;
    }

    public void Dispose()
    {
        // Unregistered while the handle is still valid, before the source that owns it is
        // destroyed.
        WindowsInterop.UnregisterHotKey(messages.Handle, HotkeyId);
        messages.Dispose();
    }
}
