using Windows.Graphics.Imaging;
using Windows.Media.FaceAnalysis;
using Windows.Security.Cryptography;
using Normemex.Core.Ai;
using static Normemex.Core.Diagnostics;

namespace Normemex.App.Shell;

/// <summary>
/// Asks Windows' own face detector whether a 112x112 crop shows a face. Where the
/// detector cannot answer (not supported, slow to start or to answer, failing) the
/// answer is yes, so the caller keeps its call. A detector that hangs once is left
/// out until the app is opened again.
/// </summary>
public static class PersonCheck
{
    /// <summary>
    /// The grey canvas is twice the crop's side, so a 112 crop sits in it with a 56-pixel mid-grey
    /// margin on every side.
    /// </summary>
    private const int Side = 224;

    // One detector per thread.
    [ThreadStatic] private static FaceDetector? _detector;
    private const int WaitMs = 8000;
    private static int _failures;
    private static volatile bool _broken;

    /// <summary>
    /// Turns the check off for the rest of the run and notes why. Returns true, so the
    /// caller keeps its call.
    /// </summary>
    private static bool GiveUp(string why)
    {
        _broken = true;
        // WaitMs / 1000 gives "8" seconds.
        Shared.Note($"person check: {why} in {WaitMs / 1000} seconds: left out until the app is opened again");
        return true;
    }

    /// <summary>Whether the face detector exists on this machine and takes grey bitmaps.</summary>
    private static readonly Lazy<bool> _supported = new(() =>
    {
        try { return FaceDetector.IsSupported && FaceDetector.GetSupportedBitmapPixelFormats().Contains(BitmapPixelFormat.Gray8); }
        catch (Exception) { return false; }
    });

    /// <param name="rgb">112x112 RGB (from the crop dispatcher).</param>
    /// <returns>true when there is, by Windows' account, a face in the crop; also true when the detector cannot say (unsupported, hung, thrown), so the caller keeps the call.</returns>
    public static bool IsAPerson(byte[] rgb, int w, int h)
    {
        // Input that is not a full 112x112 RGB crop is never checked and counts as a face.
        if (!_supported.Value || w != 112 || h != 112 || rgb.Length < w * h * 3) return true;
        try
        {
            // _broken is static, so one hang turns the check off for every thread. From then on
            // every call answers yes without touching the detector.
            if (_broken) return true;
            if (_detector == null)
            {
                var cr = FaceDetector.CreateAsync().AsTask();
                // Each thread creates its own detector. Each creation has the full WaitMs to
                // start.
                if (!cr.Wait(WaitMs)) return GiveUp("Windows' face finder did not start");
                _detector = cr.Result;
            }
            // 224x224 grey: the crop in the middle of a mid-grey frame.
            var side = Side;
            var g = new byte[side * side];
            Array.Fill(g, (byte)128);
            // 56 = (224 - 112) / 2, which centres the crop on the canvas.
            var off = 56;
            for (var p = 0; p < 112; p++)
                for (var q = 0; q < 112; q++)
                {
                    var i = (p * 112 + q) * 3;
                    // Luma weights 0.299/0.587/0.114 sum to 1, so 255,255,255 gives 255. The clamp
                    // only absorbs rounding.
                    g[(p + off) * side + q + off] = (byte)Math.Clamp((int)Math.Round(
                        0.299 * rgb[i] + 0.587 * rgb[i + 1] + 0.114 * rgb[i + 2]), 0, 255);
                }
            using var bm = SoftwareBitmap.CreateCopyFromBuffer(CryptographicBuffer.CreateFromByteArray(g), BitmapPixelFormat.Gray8, side, side);
            var dt = _detector.DetectFacesAsync(bm).AsTask();
            if (!dt.Wait(WaitMs)) return GiveUp("Windows' face finder did not answer");
            return dt.Result.Count > 0;
        }
        catch (Exception x) when (x is not OutOfMemoryException)
        {
            // Notes the 1st, 101st, 201st… failure, so a steady fault does not flood the log.
            if (Interlocked.Increment(ref _failures) % 100 == 1)
                Shared.Note("person check: " + x.GetType().Name + ": " + x.Message);
            return true;
        }
    }
}
