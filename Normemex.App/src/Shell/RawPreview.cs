using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Media.Imaging;

namespace Normemex.App.Shell;

/// <summary>
/// A camera raw file's embedded preview, used where the shell cannot show the file.
/// </summary>
public static class RawPreview
{
    // Camera raw extensions, lower case without the dot.
    public static readonly HashSet<string> Exts = new()
        { "arw", "cr2", "cr3", "nef", "nrw", "dng", "raf", "orf", "rw2", "pef", "srw", "x3f", "3fr", "erf", "mrw", "raw" };

    /// <summary>
    /// The largest JPEG stored inside the file: camera raw formats carry the camera's own preview
    /// as plain JPEG data. Null when none decodes.
    /// </summary>
    public static BitmapSource? Find(string path)
    {
        byte[] data;
        try { data = File.ReadAllBytes(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }

        // Every JPEG starts FF D8 FF. The decoder reads up to the image's own end marker.
        ReadOnlySpan<byte> start = [0xFF, 0xD8, 0xFF];
        BitmapSource? best = null;
        for (int at = data.AsSpan().IndexOf(start); at >= 0;)
        {
            try
            {
                var frame = new JpegBitmapDecoder(new MemoryStream(data, at, data.Length - at, false),
                    BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames[0];
                if (best is null || (long)frame.PixelWidth * frame.PixelHeight > (long)best.PixelWidth * best.PixelHeight)
                    best = frame;
            }
            catch (Exception e) when (e is NotSupportedException or FileFormatException or ArgumentException
                                        or COMException or IOException or OverflowException) { }
            int next = data.AsSpan(at + 1).IndexOf(start);
            at = next < 0 ? -1 : at + 1 + next;
        }
        best?.Freeze();
        return best;
    }
}
