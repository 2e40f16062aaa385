/*
 * Image element that shows a bound screenshot path as a small thumbnail, decoding it off the UI
 * thread and publishing its pixel size as Description. Loading, unloading and changing ImagePath
 * all go through Reload, which cancels any earlier decode before starting a new one, so only the
 * latest request can set Source.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace LorlaVel.Desktop.Views;

// Screenshots are encoded PNGs. Bound the live decode independently of source resolution.
public sealed class HistoryThumbnail : Image
{
    /// <summary>
    /// Shared by every thumbnail, so at most two decodes run at once.
    /// </summary>
    private static readonly SemaphoreSlim DecodeGate = new(2, 2);
    private const int PixelLimit = 96;
    private CancellationTokenSource? cancellation;
    public static readonly DependencyProperty ImagePathProperty =
        DependencyProperty.Register(nameof(ImagePath), typeof(string), typeof(HistoryThumbnail), new PropertyMetadata(null, OnPathChanged));
    public static readonly DependencyProperty DescriptionProperty =
        DependencyProperty.Register(nameof(Description), typeof(string), typeof(HistoryThumbnail), new PropertyMetadata(""));
    public static readonly DependencyProperty HasImageProperty =
        DependencyProperty.Register(nameof(HasImage), typeof(bool), typeof(HistoryThumbnail), new PropertyMetadata(false));

    public string? ImagePath { get => (string?)GetValue(ImagePathProperty); set => SetValue(ImagePathProperty, value); }
    public string Description { get => (string)GetValue(DescriptionProperty); private set => SetValue(DescriptionProperty, value); }
    public bool HasImage { get => (bool)GetValue(HasImageProperty); private set => SetValue(HasImageProperty, value); }
    internal Task PendingLoad { get; private set; } = Task.CompletedTask;

    public HistoryThumbnail()
    {
        // Templated lists create and destroy this element while scrolling. Cancel decode work
        // immediately instead of waiting for property-change races or GC.
        Loaded += (_, _) => Reload();
        Unloaded += (_, _) => Clear();
    }

    private static void OnPathChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args) =>
        ((HistoryThumbnail)sender).Reload();

    private void Clear()
    {
        cancellation?.Cancel();
        cancellation?.Dispose();
        cancellation = null;
        Source = null;
        HasImage = false;
        Description = "";
    }
    private void Reload()
    {
        Clear();
        // Nothing loads while detached or without a path; Clear has already reset the display.
        if (!IsLoaded || ImagePath is not { } path)
            return;
        cancellation = new();
        PendingLoad = LoadAsync(path, cancellation.Token);
    }

    private async Task LoadAsync(string path, CancellationToken token)
    {
        // The wait sits outside try, so a cancelled wait, which holds no slot, never reaches the
        // Release in finally.
        await DecodeGate.WaitAsync(token);
        try
        {
            (BitmapImage image, string description) = await Task.Run(() =>
            {
                token.ThrowIfCancellationRequested();
                using FileStream stream = new(path, FileMode.Open, FileAccess.Read,
                    FileShare.Read | FileShare.Delete);
                // DelayCreation defers decoding, so this pass serves only to read the source's
                // pixel size.
                BitmapFrame metadata = BitmapDecoder.Create(stream, BitmapCreateOptions.DelayCreation,
                    BitmapCacheOption.None).Frames[0];
                // Scales the longer side to at most 96 without upscaling: 1920 × 1080 decodes at
                // 96 × 54, while 50 × 40 stays at its native size.
                double downscale = Math.Min(1,
                    (double)PixelLimit / Math.Max(metadata.PixelWidth, metadata.PixelHeight));
                string size = $"{metadata.PixelWidth} × {metadata.PixelHeight}";
                // Rewinds the stream after the metadata pass has read from it.
                stream.Position = 0;
                BitmapImage image = new();
                image.BeginInit();
                // OnLoad finishes decoding before the stream is disposed, and freezing lets the
                // image pass from the pool thread to the UI thread.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.DecodePixelWidth = Math.Max(1, (int)(metadata.PixelWidth * downscale));
                image.DecodePixelHeight = Math.Max(1, (int)(metadata.PixelHeight * downscale));
                image.StreamSource = stream;
                image.EndInit();
                image.Freeze();
                return (image, size);
            }, token);
            // The await resumes on the UI thread; a cancellation that arrived during decoding
            // discards the result instead of showing an outdated image.
            token.ThrowIfCancellationRequested();
            Source = image;
            HasImage = true;
            Description = description;
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception) when (exception is IOException or ArgumentException)
        {
            // A missing, unreadable or invalid path leaves the element showing no image.
            HasImage = false;
            Description = "";
        }
        finally
        {
            DecodeGate.Release();
        }
    }
}
