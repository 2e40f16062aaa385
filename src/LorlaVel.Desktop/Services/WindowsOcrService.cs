/*
 * Runs Windows OCR on an image file, one recognition at a time. It reports the outcome as
 * recognized text, no text, an unavailable language or unavailable OCR. RecognizeAsync waits on a
 * gate and then runs the work on the thread pool. The core picks an engine, decodes and downscales
 * the image, flattens transparency onto white, and joins the recognized lines with newlines. COM
 * failures become the Unavailable outcome instead of exceptions.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage.Streams;

namespace LorlaVel.Desktop.Services;

internal enum OcrOutcome { Recognized, NoText, LanguageUnavailable, Unavailable }

internal sealed record OcrTextResult(
    OcrOutcome Outcome,
    string Text = "");

internal sealed record OcrLanguageChoice(string Tag, string DisplayName);

internal sealed class WindowsOcrService
{
    /// <summary>
    /// Caps decoded width times height at 16 million pixels, on top of the engine's per-side limit.
    /// </summary>
    private const double MaximumPixels = 16_000_000;
    private readonly SemaphoreSlim recognitionGate = new(1, 1);

    /// <summary>
    /// Returns an empty list when the OCR API fails with a COMException.
    /// </summary>
    internal static IReadOnlyList<OcrLanguageChoice> GetLanguages()
    {
        try
        {
            return OcrEngine.AvailableRecognizerLanguages
                .Select(language => new OcrLanguageChoice(
                    language.LanguageTag, language.DisplayName))
                .ToArray();
        }
        catch (COMException)
        {
            return [];
        }
    }

    internal async Task<OcrTextResult> RecognizeAsync(
        string path, string languageTag, CancellationToken cancellationToken)
    {
        // Cancellation while waiting throws before the gate is taken, so the finally release never
        // runs for a slot that was not acquired.
        await recognitionGate.WaitAsync(cancellationToken);
        try
        {
            return await Task.Run(
                () => RecognizeCoreAsync(path, languageTag, cancellationToken),
                cancellationToken);
        }
        finally { recognitionGate.Release(); }
    }

    private static async Task<OcrTextResult> RecognizeCoreAsync(
        string path, string languageTag, CancellationToken cancellationToken)
    {
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // An empty tag means the user's profile languages, and if none works the first
            // installed recognizer language is tried. A non-empty tag that cannot be created
            // yields LanguageUnavailable with no fallback.
            var engine = string.IsNullOrEmpty(languageTag)
                ? OcrEngine.TryCreateFromUserProfileLanguages()
                : OcrEngine.TryCreateFromLanguage(new Language(languageTag));
            if (engine is null && string.IsNullOrEmpty(languageTag))
            {
                var language = OcrEngine.AvailableRecognizerLanguages.FirstOrDefault();
                if (language is not null) engine = OcrEngine.TryCreateFromLanguage(language);
            }
            if (engine is null)
                return new OcrTextResult(OcrOutcome.LanguageUnavailable);

            using var input = File.OpenRead(path);
            using IRandomAccessStream stream = input.AsRandomAccessStream();
            var decoder = await BitmapDecoder.CreateAsync(stream).AsTask(cancellationToken);
            // The scale never exceeds 1 and meets both limits. An 8000×6000 image has 48 million
            // pixels, so the pixel cap alone gives sqrt(1/3)≈0.577, about 4618×3464, unless the
            // per-side limit demands less.
            var scale = Math.Min(
                1,
                Math.Min(
                    OcrEngine.MaxImageDimension / (double)Math.Max(
                        decoder.PixelWidth, decoder.PixelHeight),
                    Math.Sqrt(MaximumPixels / ((double)decoder.PixelWidth *
                        decoder.PixelHeight))));
            // Floor keeps the result within both limits, and Max(1, …) keeps each side at least
            // one pixel for extreme aspect ratios.
            var transform = new BitmapTransform
            {
                ScaledWidth = Math.Max(1, (uint)Math.Floor(decoder.PixelWidth * scale)),
                ScaledHeight = Math.Max(1, (uint)Math.Floor(decoder.PixelHeight * scale)),
                InterpolationMode = BitmapInterpolationMode.Fant
            };
            using SoftwareBitmap bitmap = await decoder.GetSoftwareBitmapAsync(
                BitmapPixelFormat.Bgra8,
                BitmapAlphaMode.Premultiplied,
                transform,
                ExifOrientationMode.RespectExifOrientation,
                ColorManagementMode.ColorManageToSRgb).AsTask(cancellationToken);
            // Flattening means fully transparent regions, stored as zeros in premultiplied form,
            // become white instead of black.
            CompositeOnWhite(bitmap);
            var result = await engine.RecognizeAsync(bitmap).AsTask(cancellationToken);
            // Checked again because the OCR call may complete after cancellation was requested.
            cancellationToken.ThrowIfCancellationRequested();
            var text = string.Join(
                Environment.NewLine, result.Lines.Select(line => line.Text));
            return string.IsNullOrWhiteSpace(text)
                ? new OcrTextResult(OcrOutcome.NoText)
                : new OcrTextResult(OcrOutcome.Recognized, text);
        }
        catch (COMException)
        {
            return new OcrTextResult(OcrOutcome.Unavailable);
        }
    }

    private static void CompositeOnWhite(SoftwareBitmap bitmap)
    {
        // checked makes an overflowing buffer size throw instead of wrapping. The buffer holds
        // four bytes per pixel in B, G, R, A order.
        var pixels = new byte[checked(bitmap.PixelWidth * bitmap.PixelHeight * 4)];
        bitmap.CopyToBuffer(pixels.AsBuffer());
        for (var index = 0; index < pixels.Length; index += 4)
        {
            // With premultiplied alpha, adding 255 minus alpha to each color blends the pixel over
            // white. A half-transparent red pixel (0,0,128,128) becomes (127,127,255,255).
            var coverage = 255 - pixels[index + 3];
            pixels[index] = (byte)Math.Min(255, pixels[index] + coverage);
            pixels[index + 1] = (byte)Math.Min(255, pixels[index + 1] + coverage);
            pixels[index + 2] = (byte)Math.Min(255, pixels[index + 2] + coverage);
            pixels[index + 3] = 255;
        }
        bitmap.CopyFromBuffer(pixels.AsBuffer());
    }
}
