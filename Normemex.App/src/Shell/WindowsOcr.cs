/*
 * Reads text from images with the Windows OCR engine, from a file on disk or from a BGRA pixel
 * buffer, blocking the calling thread on each asynchronous call. Each thread keeps its own engine,
 * created on first use; both read paths decode into a SoftwareBitmap and pass it to Recognize,
 * which joins the recognised lines with newlines. Images under 32 pixels on either side, and any
 * failure other than running out of memory, give null.
 */
using System.Runtime.CompilerServices;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Security.Cryptography;
using Windows.Storage;
using Windows.Storage.Streams;
using Normemex.Core;

namespace Normemex.App.Shell;

/// <summary>
/// Optical text recognition through Windows' own engine (Windows.Media.Ocr), in the
/// user's profile languages or else English. Where no engine can be created,
/// <see cref="Available"/> is false and every read returns null.
/// </summary>
public sealed class WindowsOcr : IOcrEngine
{
    // One engine per thread.
    [ThreadStatic] private static OcrEngine? _engine;

    /// <summary>
    /// Probes once by building an engine and dropping it; engines used for reading are made per
    /// thread by Engine.
    /// </summary>
    private static readonly Lazy<bool> _available = new(() => Create() is not null);

    public bool Available => _available.Value;

    private static OcrEngine? Create()
    {
        // Any exception while creating counts as no engine.
        try { return OcrEngine.TryCreateFromUserProfileLanguages() ?? OcrEngine.TryCreateFromLanguage(new Windows.Globalization.Language("en-US")); }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// A null result is stored too, so a thread without an engine tries to create one again on its
    /// next call.
    /// </summary>
    private static OcrEngine? Engine => _engine ??= Create();

    public string? ReadImageFile(string path, int maxPixel)
    {
        var engine = Engine;
        if (engine == null) return null;
        try
        {
            // BitmapDecoder straight from the stream; photos go through the downscale path.
            var file = StorageFile.GetFileFromPathAsync(path).AsTask().GetAwaiter().GetResult();
            using var stream = file.OpenReadAsync().AsTask().GetAwaiter().GetResult();
            var decoder = BitmapDecoder.CreateAsync(stream).AsTask().GetAwaiter().GetResult();
            uint w = decoder.PixelWidth, h = decoder.PixelHeight;
            if (w < 32 || h < 32) return null;
            // The tighter of maxPixel and the engine's limit is applied to the long side: a limit
            // of 2000 on a 4000x3000 photo gives 0.5 and 2000x1500.
            double scale = Math.Min(maxPixel, OcrEngine.MaxImageDimension) / (double)Math.Max(w, h);
            // Capped at 1 so small images are never enlarged.
            scale = Math.Min(1, scale);
            var transform = new BitmapTransform
            {
                ScaledWidth = (uint)Math.Max(1, w * scale),
                ScaledHeight = (uint)Math.Max(1, h * scale),
                InterpolationMode = BitmapInterpolationMode.Fant, // best for downscale
            };
            // Exif orientation is applied so text reaches the engine upright.
            using var softwareBitmap = decoder.GetSoftwareBitmapAsync(
                BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied, transform,
                ExifOrientationMode.RespectExifOrientation, ColorManagementMode.DoNotColorManage)
                .AsTask().GetAwaiter().GetResult();
            return Recognize(engine, softwareBitmap);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { return null; }
    }

    public string? ReadPixels(byte[] bgra, int width, int height)
    {
        var engine = Engine;
        // The buffer must hold width times height times 4 bytes of premultiplied BGRA.
        if (engine == null || width < 32 || height < 32) return null;
        try
        {
            using var bitmap = SoftwareBitmap.CreateCopyFromBuffer(
                CryptographicBuffer.CreateFromByteArray(bgra), BitmapPixelFormat.Bgra8, width, height, BitmapAlphaMode.Premultiplied);
            return Recognize(engine, bitmap);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { return null; }
    }

    private static string? Recognize(OcrEngine engine, SoftwareBitmap bitmap)
    {
        var result = engine.RecognizeAsync(bitmap).AsTask().GetAwaiter().GetResult();
        // An image with no recognised lines gives an empty string, not null.
        return string.Join("\n", result.Lines.Select(l => l.Text));
    }
}
