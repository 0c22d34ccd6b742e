using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Normemex.Core.Ai;

namespace Normemex.App.Shell;

/// <summary>
/// Pixel source through WPF's imaging codecs: decodes the first frame, scales it down
/// so the short side is at most the one asked for, and returns RGB24 bytes; null
/// when the file cannot be read or decoded.
/// </summary>
public sealed class WpfPixelLoader : IPixelLoader
{
    public (byte[] Rgb, int W, int H)? Load(string path, int shortSide)
    {
        try
        {
            BitmapSource frame;
            // FileShare.ReadWrite allows reading a file another process holds open. OnLoad decodes
            // fully before the stream is disposed.
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                frame = BitmapDecoder.Create(stream,
                    BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile,
                    BitmapCacheOption.OnLoad).Frames[0];

            // Example: 4000x3000 with shortSide 300 gives 0.1, so 400x300. Smaller images are
            // never enlarged.
            double scale = (double)shortSide / Math.Min(frame.PixelWidth, frame.PixelHeight);
            if (scale < 1)
                frame = new TransformedBitmap(frame, new ScaleTransform(scale, scale));

            // PreservePixelFormat keeps the source format, so every format is converted to RGB24
            // only here.
            var rgb = new FormatConvertedBitmap(frame, PixelFormats.Rgb24, null, 0);
            int w = rgb.PixelWidth, h = rgb.PixelHeight, stride = w * 3;
            var pixels = new byte[stride * h];
            rgb.CopyPixels(pixels, stride, 0);
            return (pixels, w, h);
        }
        catch (Exception ex) when (ex is IOException or NotSupportedException or ArgumentException
            or InvalidOperationException or UnauthorizedAccessException or COMException or FileFormatException)
        {
            return null;
        }
    }
}
