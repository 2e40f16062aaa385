using System.Drawing;
using System.Runtime.InteropServices;
using LorlaVel.Desktop.Interop;
using WindowsAutomation = System.Windows.Automation;

namespace LorlaVel.Desktop.Services;

// Resolves a position near the material just copied. The foreground window
// source is rendered unconditionally; an available text position only narrows
// where it is placed within that source. The budget prevents a stalled
// provider from delaying capture or retaining separate async state after a
// later success.
internal sealed class CopyFeedbackAnchorResolver
{
    private static readonly TimeSpan AccessibilityBudget = TimeSpan.FromMilliseconds(150);

    // A timed-out native caret read can finish after a later copy; admitting
    // one UIA read at a time bounds that worst case to one thread.
    private readonly SemaphoreSlim accessibilitySlot = new(1, 1);

    /// <summary>
    /// Returns null when there is no foreground window, it belongs to this app, its bounds cannot
    /// be read, or focus moves away during the read.
    /// </summary>
    internal async Task<CopyFeedbackAnchor?> CaptureAsync()
    {
        var source = WindowsInterop.GetForegroundWindow();
        var thread = WindowsInterop.GetWindowThreadProcessId(source, out var process);
        if (source == IntPtr.Zero || process == Environment.ProcessId
            || !WindowsInterop.GetWindowRect(source, out var rect))
        {
            return null;
        }
        var sourceBounds = Rectangle.FromLTRB(rect.Left, rect.Top, rect.Right, rect.Bottom);

        // Size must be set before the call, or GetGUIThreadInfo fails.
        WindowsInterop.GuiThreadInfo native = new()
        {
            Size = Marshal.SizeOf<WindowsInterop.GuiThreadInfo>()
        };
        Point? caret = null;
        // A caret with zero height is treated as no caret.
        if (WindowsInterop.GetGUIThreadInfo(thread, ref native) && native.Caret != IntPtr.Zero &&
            native.CaretBounds.Bottom > native.CaretBounds.Top)
        {
            // Caret bounds are client coordinates of the caret's own window, so they are converted
            // through native.Caret rather than the source window. The bottom-left corner places
            // the point under the text line.
            var caretPoint = new WindowsInterop.NativePoint
            {
                X = native.CaretBounds.Left,
                Y = native.CaretBounds.Bottom
            };
            if (WindowsInterop.ClientToScreen(native.Caret, ref caretPoint) &&
                sourceBounds.Contains(caretPoint.X, caretPoint.Y))
            {
                caret = new Point(caretPoint.X, caretPoint.Y);
            }
        }

        Point? selection = null;
        // Wait(0) never blocks. If an earlier read still holds the slot, accessibility is skipped
        // and the pointer or fallback is used.
        if (caret == null && accessibilitySlot.Wait(0))
        {
            // The timeout releases the async caller immediately; this keeps
            // releasing its slot only when the read itself completes, so a
            // stalled provider cannot admit a second read.
            var read = Task.Run(() =>
            {
                try
                {
                    return ReadSelectionPosition(process, sourceBounds);
                }
                finally
                {
                    accessibilitySlot.Release();
                }
            });
            try
            {
                selection = await read.WaitAsync(AccessibilityBudget).ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
            }
        }

        // The provider may have yielded; reject a window that lost focus while
        // the read was outstanding before placement begins.
        if (WindowsInterop.GetForegroundWindow() != source)
        {
            return null;
        }

        var position = ChoosePosition(caret ?? selection, sourceBounds,
            System.Windows.Forms.Cursor.Position);
        return new CopyFeedbackAnchor(source, position);
    }

    internal static Point ChoosePosition(Point? textPosition, Rectangle source, Point pointer)
    {
        // A usable text point supplies only the feedback's relative offset; the
        // source fill occupies the whole window regardless of where the text is.
        if (textPosition is Point position && source.Contains(position))
        {
            return position;
        }

        if (source.Contains(pointer))
        {
            return pointer;
        }

        // The fallback sits 24 pixels in from the left and up from the bottom, clamped to half the
        // window. A 1000 × 800 window gives Left + 24, Bottom − 24; a 30 × 20 one gives Left + 15,
        // Bottom − 10. Height keeps at least 1 because Rectangle.Contains excludes the bottom
        // edge.
        return new Point(source.Left + Math.Min(24, Math.Max(0, source.Width / 2)),
            source.Bottom - Math.Min(24, Math.Max(1, source.Height / 2)));
    }

    // Accessibility can block or fault arbitrarily in source applications. The
    // caller owns the budget (WaitAsync) and the one-in-flight slot; this only
    // reads a focused element that belongs to the source process.
    private static Point? ReadSelectionPosition(uint process, Rectangle source)
    {
        try
        {
            var focused = WindowsAutomation.AutomationElement.FocusedElement;
            // Password fields return null even when they belong to the source process.
            if (focused is null
                || focused.Current.ProcessId != process
                || focused.Current.IsPassword)
            {
                return null;
            }

            if (!focused.TryGetCurrentPattern(
                    WindowsAutomation.TextPattern.Pattern, out var value)
                || value is not WindowsAutomation.TextPattern text)
            {
                return null;
            }

            foreach (var range in text.GetSelection())
            {
                var rectangles = range.GetBoundingRectangles();
                // Scanning backward takes the last on-screen line of the selection. Rectangles
                // outside the source window are ignored.
                for (var index = rectangles.Length - 1; index >= 0; index--)
                {
                    var rectangle = rectangles[index];
                    var position = new Point((int)rectangle.Left, (int)rectangle.Bottom);
                    if (!rectangle.IsEmpty && rectangle.Height > 0 && source.Contains(position))
                    {
                        return position;
                    }
                }
            }

            return null;
        }
        // Element and pattern acquisition are best-effort against applications
        // that misbehave in many distinct provider-specific ways.
        catch (Exception exception) when (exception is
            WindowsAutomation.ElementNotAvailableException or
            COMException or InvalidOperationException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
