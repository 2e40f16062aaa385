/*
 * Records the foreground window of another process as a paste target, then later brings it back to
 * the foreground and injects a fixed four-event key chord. Before and after the focus change,
 * CanPaste checks several things. The session must be unlocked and the input desktop must be the
 * one named Default. The window must still belong to the same process instance, and that process's
 * token check must pass. Any failed check, or any listed key still held, abandons the paste and
 * returns false.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using LorlaVel.Desktop.Interop;

namespace LorlaVel.Desktop.Services;

/// <summary>
/// Process id plus UTC start ticks identify one process instance, so a recycled id fails the
/// comparison in CanPaste.
/// </summary>
internal sealed record TargetWindow(IntPtr Handle, int ProcessId, long Started);

// Restores focus to the captured target and sends exactly one fixed chord.
internal sealed class PasteDispatcher
{
    private const int DesktopNameCapacity = 256;
    private const string DefaultDesktopName = "Default";
    private static readonly TimeSpan ForegroundSettleDelay = TimeSpan.FromMilliseconds(100);

    internal bool IsSessionLocked { get; set; }

    internal static TargetWindow? CaptureTarget()
    {
        var foreground = WindowsInterop.GetForegroundWindow();
        _ = WindowsInterop.GetWindowThreadProcessId(foreground, out var process);
        // Returns null when no window has focus, its owner cannot be read, or the window belongs
        // to this process.
        if (foreground == IntPtr.Zero || process == 0 || process == Environment.ProcessId)
        {
            return null;
        }

        try
        {
            using var candidate = Process.GetProcessById((int)process);
            return new TargetWindow(foreground, (int)process, candidate.StartTime.ToUniversalTime().Ticks);
        }
        catch (Exception exception) when (exception is ArgumentException
            or System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            return null;
        }
    }

    internal async Task<bool> TryPasteAsync(TargetWindow target)
    {
        if (!CanPaste(target))
        {
            return false;
        }

        if (!WindowsInterop.SetForegroundWindow(target.Handle))
        {
            return false;
        }

        // Gives the focus change time to settle; every check repeats afterwards because the
        // window, desktop or process may have changed during the delay.
        await Task.Delay(ForegroundSettleDelay);
        if (!CanPaste(target) || WindowsInterop.GetForegroundWindow() != target.Handle)
        {
            return false;
        }

        const uint KeyDown = 0x0000;
        const uint KeyUp = 0x0002;
        // Presses the first key, presses and releases the second, then releases the first.
        var inputs = new[]
        {
            Key(0x11, KeyDown),
            Key(0x56, KeyDown),
            Key(0x56, KeyUp),
            Key(0x11, KeyUp)
        };
        // A key from this list still held down (a negative GetAsyncKeyState result) would combine
        // with the injected chord, so the paste is refused.
        foreach (var modifier in new ushort[] { 0x10, 0x11, 0x12, 0x5B, 0x5C })
        {
            if (WindowsInterop.GetAsyncKeyState(modifier) < 0)
            {
                return false;
            }
        }
        // SendInput returns how many events it inserted; only all four counts as success.
        return WindowsInterop.SendInput(
            (uint)inputs.Length, inputs, Marshal.SizeOf<WindowsInterop.Input>()) == inputs.Length;
    }

    private bool CanPaste(TargetWindow? target)
    {
        if (target is null || IsSessionLocked || !WindowsInterop.IsWindow(target.Handle))
        {
            return false;
        }

        const uint DesktopReadObjects = 0x0001;
        const int UserObjectName = 2;
        // The current input desktop's name must equal Default exactly; failing to read the name
        // also refuses.
        var desktop = WindowsInterop.OpenInputDesktop(0, false, DesktopReadObjects);
        if (desktop == IntPtr.Zero)
        {
            return false;
        }

        try
        {
            var builder = new StringBuilder(DesktopNameCapacity);
            if (!WindowsInterop.GetUserObjectInformation(desktop, UserObjectName, builder,
                    builder.Capacity * sizeof(char), out _) || builder.ToString() != DefaultDesktopName)
            {
                return false;
            }
        }
        finally
        {
            WindowsInterop.CloseDesktop(desktop);
        }

        _ = WindowsInterop.GetWindowThreadProcessId(target.Handle, out var process);
        if (process != target.ProcessId)
        {
            return false;
        }

        try
        {
            using var candidate = Process.GetProcessById(target.ProcessId);
            // An exited process or a different start time means the id now names another process.
            if (candidate.HasExited || candidate.StartTime.ToUniversalTime().Ticks != target.Started)
            {
                return false;
            }

            if (!WindowsInterop.OpenProcessToken(candidate.Handle, 8, out var token))
            {
                return false;
            }
            try
            {
                // Succeeds only when the four-byte value read from the token is zero.
                return WindowsInterop.GetTokenInformation(token, 20, out var elevated, 4, out _) &&
                    elevated == 0;
            }
            finally
            {
                WindowsInterop.CloseHandle(token);
            }
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException
            or System.ComponentModel.Win32Exception)
        {
            return false;
        }
    }

    private static WindowsInterop.Input Key(ushort virtualKey, uint flags) =>
        new() { Type = 1, Key = virtualKey, Flags = flags };
}
