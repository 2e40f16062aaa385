/*
 * Reads the Windows clipboard into a captured item of text or PNG image, or into a status saying
 * why nothing was kept. ObserveCopy only checks which formats are present. Read opens the
 * clipboard, skips content marked by this app or by opt-out formats, applies process exclusions,
 * and copies bytes before closing. Bitmap content is only header-checked while the clipboard is
 * open: WPF fetches the image after the clipboard is closed, and it is encoded as PNG. PNG bytes
 * from the clipboard are also decoded and re-encoded, and a one-entry cache holds the last source
 * description.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Media.Imaging;
using LorlaVel.Core.Data;
using LorlaVel.Core.Models;
using LorlaVel.Desktop.Interop;
namespace LorlaVel.Desktop.Services;

internal static class ClipboardReader
{
    /// <summary>
    /// Registered by name, so every process that registers the same string gets the same ID;
    /// content carrying it is skipped by both ObserveCopy and ReadOpened.
    /// </summary>
    internal static readonly uint OwnFormat = WindowsInterop.RegisterClipboardFormat("LorlaVel.Owned");
    /// <summary>
    /// Pixel cap, checked against the DIB header and again before any encode; for example 4000×3000
    /// = 12,000,000 passes, while 4001×3000 fails.
    /// </summary>
    private const long MaxDecodedPixels = 12_000_000;
    /// <summary>
    /// 40 is the smallest DIB header IsSupportedDibHeader accepts; the terminator allowance lets
    /// text of exactly MaxTextBytes still fit together with its two-byte null.
    /// </summary>
    private const int BitmapInfoHeaderBytes = 40, MaxDibBytes = 64 * 1024 * 1024, UnicodeTerminatorBytes = 2;
    /// <summary>
    /// If this format is present, the content is skipped outright; the history and cloud formats
    /// below cause a skip only when IsDenied finds their value zero or short.
    /// </summary>
    private static readonly uint ExcludedFormat = WindowsInterop.RegisterClipboardFormat("ExcludeClipboardContentFromMonitorProcessing");
    private static readonly uint HistoryFormat = WindowsInterop.RegisterClipboardFormat("CanIncludeInClipboardHistory");
    private static readonly uint CloudFormat = WindowsInterop.RegisterClipboardFormat("CanUploadToCloudClipboard");
    private static readonly uint PngFormat = WindowsInterop.RegisterClipboardFormat("PNG");
    /// <summary>
    /// One-entry cache for DescribeSource, keyed on process ID plus process name, so a reused ID
    /// belonging to a different program misses the cache.
    /// </summary>
    private static uint cachedSourceProcessId;
    private static string? cachedSourceProcessName, cachedSource;

    /// <summary>
    /// Cheap check used before Read. It returns Busy when the clipboard can't be opened, Skipped
    /// for own or unsupported content, and Captured when text, PNG or either bitmap format is
    /// present; no data is copied.
    /// </summary>
    internal static ClipboardCaptureStatus ObserveCopy(nint owner)
    {
        if (!WindowsInterop.OpenClipboard(owner))
            return ClipboardCaptureStatus.Busy;
        try
        {
            if (WindowsInterop.IsClipboardFormatAvailable(OwnFormat))
                return ClipboardCaptureStatus.Skipped;
            var content = WindowsInterop.IsClipboardFormatAvailable(13) || WindowsInterop.IsClipboardFormatAvailable(PngFormat)
                || WindowsInterop.IsClipboardFormatAvailable(8) || WindowsInterop.IsClipboardFormatAvailable(17);
            return content ? ClipboardCaptureStatus.Captured : ClipboardCaptureStatus.Skipped;
        }
        finally
        {
            WindowsInterop.CloseClipboard();
        }
    }

    /// <summary>
    /// Turns exceptions into statuses, and the catch order matters. The open-failure COM code
    /// becomes Busy, bad or oversized data becomes ContentRejected, and other I/O or external
    /// errors become ReadFailed. A Win32Exception from locking memory lands in the last catch
    /// because it derives from ExternalException.
    /// </summary>
    internal static ClipboardCaptureResult Read(nint owner, string[] exclusions, uint foregroundProcessId = 0)
    {
        try
        {
            var result = ReadCore(owner, exclusions, foregroundProcessId);
            // Validation runs inside the try, so any exception it throws of a type caught below is
            // reported as a status.
            if (result.Item is { } item)
                HistoryStore.Validate(item);
            return result;
        }
        catch (ExternalException exception) when (exception.ErrorCode == unchecked((int)0x800401D0))
        {
            return new(ClipboardCaptureStatus.Busy, HResult: exception.HResult);
        }
        catch (InvalidDataException exception)
        {
            return new(ClipboardCaptureStatus.ContentRejected, HResult: exception.HResult);
        }
        catch (Exception exception) when (exception is NotSupportedException or FileFormatException)
        {
            return new(ClipboardCaptureStatus.ContentRejected, HResult: exception.HResult);
        }
        catch (IOException exception)
        {
            return new(ClipboardCaptureStatus.ReadFailed, HResult: exception.HResult);
        }
        catch (ExternalException exception)
        {
            return new(ClipboardCaptureStatus.ReadFailed, HResult: exception.HResult);
        }
    }

    /// <summary>
    /// Splits the work around the clipboard lock. ReadOpened copies raw data while the clipboard is
    /// open, and the WPF image fetch and PNG re-encoding run only after CloseClipboard, so this
    /// thread no longer holds the clipboard during them.
    /// </summary>
    private static ClipboardCaptureResult ReadCore(nint owner, string[] exclusions, uint foregroundProcessId)
    {
        if (!WindowsInterop.OpenClipboard(owner))
            return new(ClipboardCaptureStatus.Busy);

        ClipboardCaptureResult result;
        bool readBitmap, bitmapHasAlpha;
        string? source, sourceExecutable;
        try
        { result = ReadOpened(exclusions, foregroundProcessId, out readBitmap, out bitmapHasAlpha, out source, out sourceExecutable); }
        finally
        {
            WindowsInterop.CloseClipboard();
        }

        // Bitmap path: ReadOpened has only checked the header, so the image is fetched now; a null
        // image gives Skipped.
        if (readBitmap)
        {
            var image = System.Windows.Clipboard.GetImage();
            return image is null
                ? new(ClipboardCaptureStatus.Skipped)
                : new(ClipboardCaptureStatus.Captured, new(CapturedItem.ImageKind, Png: EncodeBitmap(image, bitmapHasAlpha),
                    Source: source, SourceExecutable: sourceExecutable));
        }

        // PNG bytes from another app are decoded and re-encoded, which applies the pixel and size
        // caps in Encode; decode failures surface as NotSupportedException or FileFormatException
        // and become ContentRejected in Read.
        if (result.Item?.Png is { } chromiumPng)
            return result with { Item = result.Item with { Png = NormalizePng(chromiumPng) } };
        return result;
    }

    // Format IDs never keep clipboard memory usable afterward, so formats and bytes are copied while open.
    private static ClipboardCaptureResult ReadOpened(string[] exclusions, uint foregroundProcessId, out bool readBitmap,
        out bool bitmapHasAlpha, out string? source, out string? sourceExecutable)
    {
        readBitmap = bitmapHasAlpha = false;
        source = sourceExecutable = null;
        // Own content and opt-out markers end the read before any data is copied or any process is
        // looked up.
        if (WindowsInterop.IsClipboardFormatAvailable(OwnFormat) || WindowsInterop.IsClipboardFormatAvailable(ExcludedFormat) ||
            IsDenied(HistoryFormat) || IsDenied(CloudFormat))
            return new(ClipboardCaptureStatus.Skipped);

        // Priority is PNG, then Unicode text, then bitmap, and only one kind is captured per copy.
        var hasPng = WindowsInterop.IsClipboardFormatAvailable(PngFormat);
        var hasUnicode = WindowsInterop.IsClipboardFormatAvailable(13);
        var hasBitmap = WindowsInterop.IsClipboardFormatAvailable(8) || WindowsInterop.IsClipboardFormatAvailable(17);
        if (!hasPng && !hasUnicode && !hasBitmap)
            return new(ClipboardCaptureStatus.Skipped);

        // The owner's process ID is 0 when there is no owner window; the foreground process noted
        // at notification time is then the fallback for both the exclusion check and the source.
        WindowsInterop.GetWindowThreadProcessId(WindowsInterop.GetClipboardOwner(), out var ownerProcessId);
        // When exclusions exist but the copying process can't be identified, nothing is captured
        // and SourceUnavailable is returned.
        if (!TryGetSourceExclusion(ownerProcessId, foregroundProcessId, exclusions, out var excluded))
            return new(ClipboardCaptureStatus.SourceUnavailable);
        if (excluded)
            return new(ClipboardCaptureStatus.Skipped);
        source = DescribeSource(ownerProcessId != 0 ? ownerProcessId : foregroundProcessId);
        sourceExecutable = DescribeSourceExecutable(ownerProcessId != 0 ? ownerProcessId : foregroundProcessId);

        if (hasPng)
        {
            var bytes = ReadBytes(PngFormat, CapturedItem.MaxImageBytes);
            return new(ClipboardCaptureStatus.Captured, new(CapturedItem.ImageKind, Png: bytes,
                Source: source, SourceExecutable: sourceExecutable));
        }

        if (hasUnicode)
        {
            // GlobalSize can exceed the text itself, so everything from the first null character
            // on is cut; for example "hi\0\0" gives "hi".
            var text = Encoding.Unicode.GetString(ReadBytes(13, CapturedItem.MaxTextBytes + UnicodeTerminatorBytes));
            var terminator = text.IndexOf('\0');
            if (terminator >= 0)
                text = text[..terminator];
            return string.IsNullOrWhiteSpace(text)
                ? new(ClipboardCaptureStatus.Skipped)
                : new(ClipboardCaptureStatus.Captured, new(CapturedItem.TextKind, text, Source: source,
                    SourceExecutable: sourceExecutable));
        }

        // Only the header is checked here; readBitmap tells ReadCore to fetch the image after
        // closing, so this Captured result has no item yet.
        bitmapHasAlpha = ValidateBitmapHeader();
        readBitmap = true;
        return new(ClipboardCaptureStatus.Captured);
    }

    /// <summary>
    /// Returns false when exclusions can't be checked; otherwise it returns true and sets excluded.
    /// An empty list succeeds without any lookup. Rooted entries are compared to the full
    /// executable path, and other entries to the process name plus .exe, with .exe appended when
    /// missing and case ignored; for example "notepad" matches notepad.exe.
    /// </summary>
    internal static bool TryGetSourceExclusion(uint ownerProcessId, uint foregroundProcessId,
        string[] exclusions, out bool excluded)
    {
        excluded = false;
        if (exclusions.Length == 0)
            return true;

        var processId = ownerProcessId != 0 ? ownerProcessId : foregroundProcessId;
        // A zero ID, or a fallback that points at this process, can't identify the copying app, so
        // the check fails. Because && binds tighter, an owner that is this process is still looked
        // up.
        if (processId == 0 || ownerProcessId == 0 && processId == Environment.ProcessId)
            return false;
        try
        {
            using var process = Process.GetProcessById((int)processId);
            var name = process.ProcessName + ".exe";
            foreach (var exclusion in exclusions)
            {
                var candidate = name;
                if (Path.IsPathRooted(exclusion))
                {
                    // Some processes don't expose MainModule; a rooted exclusion then fails the
                    // whole check rather than being ignored.
                    candidate = process.MainModule?.FileName;
                    if (candidate is null)
                        return false;
                }
                var expected = !Path.IsPathRooted(exclusion) && !exclusion.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                    ? exclusion + ".exe" : exclusion;
                if (!string.Equals(candidate, expected, StringComparison.OrdinalIgnoreCase))
                    continue;
                excluded = true;
                return true;
            }
            return true;
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or Win32Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Returns the plain process name plus .exe, or null for no process, this process, or a process
    /// that can't be opened.
    /// </summary>
    private static string? DescribeSourceExecutable(uint processId)
    {
        if (processId == 0 || processId == Environment.ProcessId)
            return null;
        try
        {
            using var process = Process.GetProcessById((int)processId);
            return process.ProcessName + ".exe";
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or Win32Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Prefers the executable's file description over the process name. The result is trimmed and
    /// cut to HistoryStore.MaxSourceLength, and an empty result becomes null. The result is cached,
    /// so repeated copies from the same process skip module access.
    /// </summary>
    internal static string? DescribeSource(uint processId)
    {
        if (processId == 0 || processId == Environment.ProcessId)
            return null;
        try
        {
            using var process = Process.GetProcessById((int)processId);
            if (cachedSourceProcessId == processId && cachedSourceProcessName == process.ProcessName)
                return cachedSource;
            string name = process.ProcessName;
            try
            {
                var description = process.MainModule?.FileVersionInfo.FileDescription?.Trim();
                if (!string.IsNullOrEmpty(description))
                    name = description;
            }
            catch (Win32Exception)
            {
                // Processes that deny module access keep their process name.
            }
            name = name.Trim();
            if (name.Length > HistoryStore.MaxSourceLength)
                name = name[..HistoryStore.MaxSourceLength].TrimEnd();
            cachedSourceProcessId = processId;
            cachedSourceProcessName = process.ProcessName;
            cachedSource = name.Length == 0 ? null : name;
            return cachedSource;
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or Win32Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns false when the marker is absent. A value larger than four bytes makes ReadBytes
    /// throw; a shorter value or a zero value counts as denied.
    /// </summary>
    private static bool IsDenied(uint format)
    {
        if (!WindowsInterop.IsClipboardFormatAvailable(format))
            return false;
        var bytes = ReadBytes(format, sizeof(uint));
        return bytes.Length != sizeof(uint) || BitConverter.ToUInt32(bytes) == 0;
    }

    /// <summary>
    /// Copies a clipboard memory block into a managed array while the clipboard is open. A missing
    /// handle, a zero size or a size over the maximum throws InvalidDataException, which Read
    /// reports as ContentRejected. The unlock runs even if the copy throws.
    /// </summary>
    private static byte[] ReadBytes(uint format, int maximum)
    {
        var handle = WindowsInterop.GetClipboardData(format);
        var size = WindowsInterop.GlobalSize(handle).ToUInt64();
        if (handle == IntPtr.Zero || size == 0 || size > (ulong)maximum)
            throw new InvalidDataException("Clipboard size exceeds limit.");
        var pointer = WindowsInterop.GlobalLock(handle);
        if (pointer == IntPtr.Zero)
            throw new Win32Exception();
        try
        {
            // The cast stays in range because size was already checked against an int maximum.
            var bytes = new byte[(int)size];
            Marshal.Copy(pointer, bytes, 0, bytes.Length);
            return bytes;
        }
        finally
        {
            WindowsInterop.GlobalUnlock(handle);
        }
    }

    /// <summary>
    /// Prefers format 17 over 8 when both exist. It checks header size, dimensions and pixel count
    /// before WPF decodes anything, and it returns whether a nonzero alpha mask is present, which
    /// only headers of 56 bytes or more carry.
    /// </summary>
    private static bool ValidateBitmapHeader()
    {
        var format = WindowsInterop.IsClipboardFormatAvailable(17) ? 17u : 8u;
        var handle = WindowsInterop.GetClipboardData(format);
        var size = WindowsInterop.GlobalSize(handle).ToUInt64();
        if (size < BitmapInfoHeaderBytes || size > MaxDibBytes)
            throw new InvalidDataException("Bitmap size exceeds limit.");
        var pointer = WindowsInterop.GlobalLock(handle);
        if (pointer == IntPtr.Zero)
            throw new Win32Exception();
        try
        {
            var headerSize = Marshal.ReadInt32(pointer);
            long width = Marshal.ReadInt32(pointer, 4);
            // A negative DIB height is valid and marks top-down row order, so only its magnitude
            // is checked.
            long height = Math.Abs((long)Marshal.ReadInt32(pointer, 8));
            if (!IsSupportedDibHeader(headerSize, size, width, height))
                throw new InvalidDataException("Bitmap dimensions exceed limit.");
            var alphaMask = headerSize >= 56 ? Marshal.ReadInt32(pointer, 52) : 0;
            return alphaMask != 0;
        }
        finally
        {
            WindowsInterop.GlobalUnlock(handle);
        }
    }

    private static bool IsSupportedDibHeader(int headerSize, ulong length, long width, long height)
    {
        return headerSize >= BitmapInfoHeaderBytes && (ulong)headerSize <= length &&
            width > 0 && height > 0 && width * height <= MaxDecodedPixels;
    }

    /// <summary>
    /// Decodes only the first frame and re-encodes it through Encode, so any further frames are
    /// dropped and the limits apply to the result.
    /// </summary>
    internal static byte[] NormalizePng(byte[] bytes)
    {
        using var stream = new MemoryStream(bytes);
        var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.Default);
        return Encode(decoder.Frames[0]);
    }

    /// <summary>
    /// Without an alpha mask, 32-bit BGRA pixels are rebuilt as Bgr32 so that their alpha byte is
    /// ignored and the PNG comes out opaque.
    /// </summary>
    internal static byte[] EncodeBitmap(BitmapSource image, bool hasAlpha)
    {
        if (!hasAlpha && (image.Format == System.Windows.Media.PixelFormats.Bgra32 || image.Format == System.Windows.Media.PixelFormats.Pbgra32))
        {
            if ((long)image.PixelWidth * image.PixelHeight > MaxDecodedPixels)
                throw new InvalidDataException("Image dimensions exceed limit.");
            // For example, a width of 1000 gives a stride of 4000, and 1000 rows then need
            // 4,000,000 bytes; checked arithmetic throws instead of wrapping.
            var stride = checked(image.PixelWidth * 4);
            var bytes = new byte[checked(stride * image.PixelHeight)];
            image.CopyPixels(bytes, stride, 0);
            image = BitmapSource.Create(image.PixelWidth, image.PixelHeight, image.DpiX, image.DpiY,
                System.Windows.Media.PixelFormats.Bgr32, null, bytes, stride);
        }
        return Encode(image);
    }

    /// <summary>
    /// Final guard for every PNG produced: the pixel cap is checked before encoding and
    /// MaxImageBytes on the encoded output.
    /// </summary>
    private static byte[] Encode(BitmapSource image)
    {
        if ((long)image.PixelWidth * image.PixelHeight > MaxDecodedPixels)
            throw new InvalidDataException("Image dimensions exceed limit.");
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(image));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        if (stream.Length > CapturedItem.MaxImageBytes)
            throw new InvalidDataException("Image size exceeds limit.");
        return stream.ToArray();
    }
}
