/*
 * Runs a dedicated STA thread with a hidden window that receives clipboard update messages and
 * turns them into capture attempts. Each update records the sequence number and the foreground
 * process, then CaptureAsync runs on that thread's dispatcher. It checks with
 * ClipboardReader.ObserveCopy, raises Copied, then reads through ClipboardReader.Read when
 * recording is allowed and raises Captured or CaptureFailed. Sequence numbers keep stale reads
 * from being reported. An unexpected exception marks the watcher failed, pauses it and shuts the
 * dispatcher down.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using LorlaVel.Core.Models;
using LorlaVel.Core.Settings;
using LorlaVel.Desktop.Interop;

namespace LorlaVel.Desktop.Services;

internal readonly record struct CopyFeedbackAnchor(nint Source, System.Drawing.Point Position);

internal sealed class ClipboardWatcher : IDisposable
{
    /// <summary>
    /// Attempts per update; the waits between them are 20, 40, 80, 160 and 160 ms, with no wait
    /// after the last attempt.
    /// </summary>
    private const int CaptureAttempts = 6;
    private const int ClipboardUpdateMessage = 0x031D;
    /// <summary>
    /// Completes once the listener is registered, or faults with the startup error; asynchronous
    /// continuations keep awaiters from running on the STA thread.
    /// </summary>
    private readonly TaskCompletionSource ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly Thread thread;
    private readonly Func<AppSettings> settings;
    private HwndSource? source;
    /// <summary>
    /// lastSequence is the last sequence handled. The notified fields snapshot the latest
    /// notification so that the foreground process is only used for those same clipboard contents.
    /// </summary>
    private uint lastSequence, notifiedSequence, notifiedForegroundProcessId;
    /// <summary>
    /// Stops overlapping captures while one is waiting out its retry delay.
    /// </summary>
    private bool isReading;
    private uint feedbackSequence;
    /// <summary>
    /// Written from more than one thread, hence volatile; the watcher starts paused until a caller
    /// unpauses it.
    /// </summary>
    private volatile bool isPaused = true, isHistoryPaused, hasFailed;

    internal event Action<CapturedItem>? Captured;
    internal event Action<uint>? Copied;
    internal bool IsHistoryPaused { get => isHistoryPaused; set => isHistoryPaused = value; }
    internal event Action<ClipboardCaptureResult>? CaptureFailed;
    internal Dispatcher Dispatcher { get; private set; } = null!;
    /// <summary>
    /// Once hasFailed is set, the watcher can't be unpaused.
    /// </summary>
    internal bool IsPaused { get => isPaused; set => isPaused = value || hasFailed; }
    internal bool HasFailed => hasFailed;
    internal Task Ready => ready.Task;

    internal ClipboardWatcher(Func<AppSettings> settings)
    {
        this.settings = settings;
        thread = new(Run) { IsBackground = true, Name = "LorlaVel clipboard STA" };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    private void Run()
    {
        try
        {
            Dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
            source = new(new("LorlaVel.Clipboard") { ParentWindow = new IntPtr(-3), WindowStyle = 0 });
            source.AddHook(Hook);
            if (!WindowsInterop.AddClipboardFormatListener(source.Handle))
                throw new Win32Exception();
            ready.SetResult();
            System.Windows.Threading.Dispatcher.Run();
        }
        catch (Exception exception)
        {
            hasFailed = true;
            // Before Ready completes, the error goes to whoever awaits Ready; afterward it is
            // reported as ListenerStopped.
            if (!ready.TrySetException(exception))
            {
                isPaused = true;
                CaptureFailed?.Invoke(new(ClipboardCaptureStatus.ListenerStopped, HResult: exception.HResult));
            }
        }
        finally
        {
            // Removes the listener and the window on every exit, including shutdowns requested by
            // Dispose or CaptureAsync.
            if (source is not null)
            {
                WindowsInterop.RemoveClipboardFormatListener(source.Handle);
                source.Dispose();
            }
        }
    }

    private nint Hook(nint hwnd, int message, nint wparam, nint lparam, ref bool handled)
    {
        if (message == ClipboardUpdateMessage)
        {
            notifiedSequence = WindowsInterop.GetClipboardSequenceNumber();
            WindowsInterop.GetWindowThreadProcessId(WindowsInterop.GetForegroundWindow(), out notifiedForegroundProcessId);
            // An update that arrives during a capture isn't lost: the finally block in
            // CaptureAsync queues another run when the sequence has moved.
            if (!isReading)
                _ = CaptureAsync();
        }
        return IntPtr.Zero;
    }

    private async Task CaptureAsync()
    {
        isReading = true;
        var sequence = WindowsInterop.GetClipboardSequenceNumber();
        try
        {
            // An unchanged sequence means this content was already handled.
            if (sequence == lastSequence || isPaused)
                return;

            for (var attempt = 0; attempt < CaptureAttempts; attempt++)
            {
                if (isPaused)
                    return;
                sequence = WindowsInterop.GetClipboardSequenceNumber();
                var status = ClipboardReader.ObserveCopy(source!.Handle);
                if (status == ClipboardCaptureStatus.Busy)
                {
                    if (attempt < CaptureAttempts - 1)
                        await Task.Delay(20 * (1 << Math.Min(attempt, 3)));
                    continue;
                }
                // Copied fires once per sequence, only if the clipboard didn't change during
                // ObserveCopy, and even when history recording is off.
                if (status == ClipboardCaptureStatus.Captured &&
                    feedbackSequence != sequence && sequence == WindowsInterop.GetClipboardSequenceNumber())
                {
                    feedbackSequence = sequence;
                    Copied?.Invoke(sequence);
                }
                if (status == ClipboardCaptureStatus.Skipped)
                    return;
                if (!IsRecordingAllowed())
                    return;
                // If the clipboard changed since the notification, the noted foreground process
                // may belong to a different copy, so 0 is passed instead.
                var foregroundProcessId = sequence == notifiedSequence ? notifiedForegroundProcessId : 0;
                var exclusions = settings().ExcludedApplications;
                var result = ClipboardReader.Read(source!.Handle, exclusions, foregroundProcessId);
                if (result.Status != ClipboardCaptureStatus.Busy)
                {
                    // The item is dropped if the clipboard changed during the read or the watcher
                    // was paused; permission is checked again because settings may have changed
                    // meanwhile.
                    if (result.Item is { } item && !isPaused && sequence == WindowsInterop.GetClipboardSequenceNumber())
                    {
                        if (IsRecordingAllowed())
                        {
                            Captured?.Invoke(item);
                        }
                    }
                    else if (result.Status is not (ClipboardCaptureStatus.Captured or ClipboardCaptureStatus.Skipped))
                        CaptureFailed?.Invoke(result);
                    return;
                }
                if (attempt < CaptureAttempts - 1)
                    await Task.Delay(20 * (1 << Math.Min(attempt, 3)));
            }
            // Every attempt found the clipboard busy.
            CaptureFailed?.Invoke(new(ClipboardCaptureStatus.Busy));
        }
        catch (Exception exception)
        {
            hasFailed = true;
            isPaused = true;
            CaptureFailed?.Invoke(new(ClipboardCaptureStatus.ListenerStopped, HResult: exception.HResult));
            Dispatcher.BeginInvokeShutdown(DispatcherPriority.Background);
        }
        finally
        {
            // Stores the sequence from the last attempt; if the clipboard has moved on since, a
            // fresh capture is queued so that changes made during this one are picked up.
            lastSequence = sequence;
            isReading = false;
            if (!isPaused && WindowsInterop.GetClipboardSequenceNumber() != lastSequence)
                Dispatcher.BeginInvoke(CaptureAsync);
        }
    }

    /// <summary>
    /// Recording needs history not paused, history enabled and privacy accepted; settings are read
    /// fresh on each call.
    /// </summary>
    private bool IsRecordingAllowed()
    {
        if (isHistoryPaused)
            return false;
        var current = settings();
        return current.HistoryEnabled && current.PrivacyAccepted;
    }

    /// <summary>
    /// Shutdown is sent only if the thread started successfully. The join waits at most three
    /// seconds, and Run's finally block releases the window.
    /// </summary>
    public void Dispose()
    {
        isPaused = true;
        if (ready.Task.IsCompletedSuccessfully)
        {
            Dispatcher.BeginInvokeShutdown(DispatcherPriority.Send);
            thread.Join(TimeSpan.FromSeconds(3));
        }
    }
}
