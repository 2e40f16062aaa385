/*
 * Places text or an image on the Windows clipboard from the watcher's dispatcher thread, but only
 * after the watcher is ready. Every write carries a private marker format and returns the
 * clipboard sequence number. The caller later passes that number to ClearIfOwnedAsync, which
 * empties the clipboard only when nothing has replaced the content since.
 */
using LorlaVel.Core.Models;
using LorlaVel.Desktop.Interop;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;

namespace LorlaVel.Desktop.Services;

internal enum ClipboardCaptureStatus { Captured, Skipped, Busy, SourceUnavailable, ContentRejected, ReadFailed, ListenerStopped }

internal readonly record struct ClipboardCaptureResult(ClipboardCaptureStatus Status, CapturedItem? Item = null, int? HResult = null);

internal sealed class ClipboardOutput(ClipboardWatcher watcher)
{
    internal async Task<uint> WriteAsync(string? text, string? imagePath, bool sensitive, Func<bool>? permitted = null)
    {
        await watcher.Ready;
        return await watcher.Dispatcher.InvokeAsync(() =>
        {
            // The permission check runs on the dispatcher thread just before writing, so a late
            // revocation still cancels.
            if (permitted != null && !permitted()) throw new OperationCanceledException("Clipboard operation cancelled.");
            var data = new DataObject();
            data.SetData("LorlaVel.Owned", new MemoryStream([1]));
            // Text takes precedence. imagePath is read only when text is null and must then be
            // non-null.
            if (text != null) data.SetText(text, TextDataFormat.UnicodeText);
            else
            {
                var bytes = File.ReadAllBytes(imagePath!);
                using var stream = new MemoryStream(bytes);
                BitmapFrame image;
                // Decoding failures for unsupported formats are rethrown as InvalidDataException.
                try { image = BitmapFrame.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad); }
                catch (NotSupportedException error) { throw new InvalidDataException("Unsupported clipboard image.", error); }
                data.SetImage(image);
                // The original file bytes are also offered under "PNG" alongside the decoded
                // bitmap.
                data.SetData("PNG", new MemoryStream(bytes));
            }
            if (sensitive)
            {
                // These Windows formats mark sensitive content. A zero DWORD (four zero bytes)
                // opts out of clipboard history and cloud sync.
                data.SetData("ExcludeClipboardContentFromMonitorProcessing", new MemoryStream([1]));
                data.SetData("CanIncludeInClipboardHistory", new MemoryStream(new byte[4]));
                data.SetData("CanUploadToCloudClipboard", new MemoryStream(new byte[4]));
            }
            // Passing true asks that the data stay on the clipboard after this application exits.
            System.Windows.Clipboard.SetDataObject(data, true);
            return WindowsInterop.GetClipboardSequenceNumber();
        });
    }

    internal async Task ClearIfOwnedAsync(uint sequence)
    {
        await watcher.Ready;
        await watcher.Dispatcher.InvokeAsync(() =>
        {
            if (!WindowsInterop.OpenClipboard(nint.Zero)) throw new System.ComponentModel.Win32Exception();
            try
            {
                // A changed sequence number means another writer has replaced the content, so it
                // is left untouched.
                var stillOwned = WindowsInterop.GetClipboardSequenceNumber() == sequence && WindowsInterop.IsClipboardFormatAvailable(ClipboardReader.OwnFormat);
                if (stillOwned && !WindowsInterop.EmptyClipboard()) throw new System.ComponentModel.Win32Exception();
            }
            finally { WindowsInterop.CloseClipboard(); }
        });
    }
}
