/*
 * Places WPF windows in device-independent units, dividing each monitor's pixel working area by
 * the window's DPI scale before clamping the window inside it. CenterOverSearch, Position and
 * PositionNearPointer pick a spot (over the search card, centered or anchored on a target's
 * monitor, or beside the pointer) and keep it within the working area, while KeepVisible reclamps
 * an already placed window. SetBounds writes a DIP rectangle to the native window in pixels, and
 * FrequentBounds computes a widened rectangle for a side pane. IsFullscreen reports whether the
 * shell's notification state, or another process's foreground window covering its monitor, signals
 * fullscreen.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace LorlaVel.Desktop.Views;

internal static class WindowPlacement
{
    /// <summary>
    /// Offsets in DIPs from the pointer: right and below by default; the above gap is used only
    /// when the window flips over the pointer.
    /// </summary>
    private const double PointerGapX = 14;
    private const double PointerGapY = 22;
    private const double PointerGapAbove = 6;

    internal static void CenterOverSearch(Window dialog)
    {
        if (dialog.Owner is not SearchWindow search) return;

        // Owned Utility windows become center-owner relative when Width is set
        // before showing. Manual placement keeps this owner contract stable.
        dialog.WindowStartupLocation = WindowStartupLocation.Manual;
        // Actual sizes are known only after layout, so centering on the search card waits for
        // Loaded, and KeepVisible then pulls the dialog back onto the screen.
        dialog.Loaded += delegate
        {
            var bounds = search.CardBounds;
            dialog.Left = bounds.Left + (bounds.Width - dialog.ActualWidth) / 2;
            dialog.Top = bounds.Top + (bounds.Height - dialog.ActualHeight) / 2;
            KeepVisible(dialog);
        };
    }

    internal static void SetBounds(Window window, Rect bounds)
    {
        var handle = new WindowInteropHelper(window).EnsureHandle();
        // DIPs become device pixels at DPI/96; at 144 DPI the scale is 1.5, so 400 wide becomes
        // 600.
        var scale = Interop.WindowsInterop.GetDpiForWindow(handle) / 96.0;
        if (!Interop.WindowsInterop.GetWindowRect(handle, out var frame))
            throw new Win32Exception(Marshal.GetLastWin32Error());

        // Positions are offsets from the real frame rectangle: bounds 10 DIPs right of window.Left
        // on a frame at 300 pixels, at scale 1.5, gives left 315.
        var left = (int)Math.Round(frame.Left + (bounds.Left - window.Left) * scale);
        var top = (int)Math.Round(frame.Top + (bounds.Top - window.Top) * scale);
        var width = (int)Math.Round(bounds.Width * scale);
        var height = (int)Math.Round(bounds.Height * scale);
        if (!Interop.WindowsInterop.SetWindowPos(
                handle,
                IntPtr.Zero,
                left,
                top,
                width,
                height,
                Interop.WindowsInterop.WindowPositionFlags.NoZOrder |
                Interop.WindowsInterop.WindowPositionFlags.NoActivate |
                Interop.WindowsInterop.WindowPositionFlags.NoCopyBits))
            throw new Win32Exception(Marshal.GetLastWin32Error());
    }

    /// <summary>
    /// Grows the window leftward by the pane width, or returns null when both no longer fit the
    /// work area width.
    /// </summary>
    internal static Rect? FrequentBounds(Rect window, Rect workArea, double paneWidth)
    {
        var totalWidth = window.Width + paneWidth;
        if (totalWidth > workArea.Width) return null;
        // The width check above keeps the clamp range valid; window Left 100, width 500 and pane
        // 300 in 0..1920 give left 0 and width 800.
        var left = Math.Clamp(window.Left - paneWidth, workArea.Left, workArea.Right - totalWidth);
        return new Rect(left, window.Top, totalWidth, window.Height);
    }

    internal static void KeepVisible(Window window)
    {
        var workingArea = System.Windows.Forms.Screen
            .FromHandle(new WindowInteropHelper(window).EnsureHandle()).WorkingArea;
        var dpi = VisualTreeHelper.GetDpi(window);
        var left = workingArea.Left / dpi.DpiScaleX;
        var top = workingArea.Top / dpi.DpiScaleY;
        // WorkingArea is in device pixels, so it is divided by the DPI scale; minimums are lowered
        // first because a larger MinWidth or MinHeight would override the capped Width or Height.
        window.MinWidth = Math.Min(window.MinWidth, workingArea.Width / dpi.DpiScaleX);
        window.MinHeight = Math.Min(window.MinHeight, workingArea.Height / dpi.DpiScaleY);
        window.Width = Math.Min(window.Width, workingArea.Width / dpi.DpiScaleX);
        window.Height = Math.Min(window.Height, workingArea.Height / dpi.DpiScaleY);
        // Math.Max keeps the upper bound at least the lower one, which Math.Clamp requires.
        window.Left = Math.Clamp(window.Left, left, Math.Max(left, workingArea.Right / dpi.DpiScaleX - window.Width));
        window.Top = Math.Clamp(window.Top, top, Math.Max(top, workingArea.Bottom / dpi.DpiScaleY - window.Height));
    }

    internal static void Position(Window window, IntPtr target, Rect? anchor = null)
    {
        new WindowInteropHelper(window).EnsureHandle();
        var workingArea = System.Windows.Forms.Screen
            .FromHandle(target).WorkingArea;
        // Moves the window onto the target's working area before reading its DPI, so the scale
        // below is that monitor's.
        window.Left = workingArea.Left;
        window.Top = workingArea.Top;
        var dpi = VisualTreeHelper.GetDpi(window);
        var areaLeft = workingArea.Left / dpi.DpiScaleX;
        var areaTop = workingArea.Top / dpi.DpiScaleY;
        var areaWidth = workingArea.Width / dpi.DpiScaleX;
        var areaHeight = workingArea.Height / dpi.DpiScaleY;
        window.MinWidth = Math.Min(window.MinWidth, areaWidth);
        window.MinHeight = Math.Min(window.MinHeight, areaHeight);
        window.Width = Math.Min(window.Width, areaWidth);
        window.Height = Math.Min(window.Height, areaHeight);

        var horizontal = (areaWidth - window.Width) / 2;
        // Without an anchor the window is centered horizontally with its middle at 36% of the
        // height (area 1000, window 400 gives 160); an anchor centers it over the rect with
        // bottoms aligned.
        var vertical = areaHeight * .36 - window.Height / 2;
        if (anchor is { } rect)
        {
            horizontal = rect.Left - areaLeft + (rect.Width - window.Width) / 2;
            vertical = rect.Bottom - areaTop - window.Height;
        }

        window.Left = Math.Clamp(
            areaLeft + horizontal,
            areaLeft,
            Math.Max(areaLeft, areaLeft + areaWidth - window.Width));
        // The top edge wins over the bottom limit when the window is taller than the area.
        window.Top = Math.Max(
            areaTop,
            Math.Min(areaTop + areaHeight - window.Height, areaTop + vertical));
    }

    internal static void PositionNearPointer(Window window, System.Drawing.Point pointer)
    {
        new WindowInteropHelper(window).EnsureHandle();
        var workingArea = System.Windows.Forms.Screen
            .FromPoint(pointer).WorkingArea;
        window.Left = workingArea.Left;
        window.Top = workingArea.Top;
        var dpi = VisualTreeHelper.GetDpi(window);
        var areaLeft = workingArea.Left / dpi.DpiScaleX;
        var areaTop = workingArea.Top / dpi.DpiScaleY;
        var areaRight = workingArea.Right / dpi.DpiScaleX;
        var areaBottom = workingArea.Bottom / dpi.DpiScaleY;
        var pointerX = pointer.X / dpi.DpiScaleX;
        var pointerY = pointer.Y / dpi.DpiScaleY;
        var left = pointerX + PointerGapX;
        // Flips to the other side of the pointer when the default spot overflows: pointer x 1900,
        // width 300 and area right 1920 give 1914, so left becomes 1586.
        if (left + window.Width > areaRight) left = pointerX - PointerGapX - window.Width;
        var top = pointerY + PointerGapY;
        if (top + window.Height > areaBottom) top = pointerY - PointerGapAbove - window.Height;
        window.Left = Math.Clamp(left, areaLeft, Math.Max(areaLeft, areaRight - window.Width));
        window.Top = Math.Clamp(top, areaTop, Math.Max(areaTop, areaBottom - window.Height));
    }

    internal static bool IsFullscreen()
    {
        // A successful query reporting any state other than AcceptsNotifications counts as
        // fullscreen without looking at windows.
        if (Interop.WindowsInterop.SHQueryUserNotificationState(out var notificationState) == 0 &&
            notificationState != Interop.WindowsInterop.UserNotificationState.AcceptsNotifications)
            return true;

        var foreground = Interop.WindowsInterop.GetForegroundWindow();
        if (foreground == IntPtr.Zero ||
            !Interop.WindowsInterop.GetWindowRect(foreground, out var window)) return false;
        Interop.WindowsInterop.GetWindowThreadProcessId(foreground, out var process);
        // The app's own windows never count.
        if (process == Environment.ProcessId) return false;
        // The shell's desktop (Progman, or the WorkerW that hosts its icons) spans the monitor but is no app.
        var windowClass = new System.Text.StringBuilder(16);
        Interop.WindowsInterop.GetClassName(foreground, windowClass, windowClass.Capacity);
        if (windowClass.ToString() is "Progman" or "WorkerW") return false;
        var monitor = Interop.WindowsInterop.MonitorFromWindow(
            foreground,
            Interop.WindowsInterop.DefaultToNearest);
        var info = new Interop.WindowsInterop.MonitorInfo
        {
            Size = Marshal.SizeOf<Interop.WindowsInterop.MonitorInfo>()
        };
        // Compares with the whole monitor, not the work area, so a window must also cover the
        // taskbar area to count.
        return Interop.WindowsInterop.GetMonitorInfo(monitor, ref info) &&
            window.Left <= info.Monitor.Left &&
            window.Top <= info.Monitor.Top &&
            window.Right >= info.Monitor.Right &&
            window.Bottom >= info.Monitor.Bottom;
    }
}
