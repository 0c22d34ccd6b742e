/*
 * Writes a JPEG thumbnail to outPath and reports the file's width, height and, for videos, its
 * duration in seconds. The Windows shell is tried first: FromShell reads sizes through
 * ReadProperties, asks the shell item for a thumbnail-only HBITMAP, turns it into an opaque Bgr24
 * bitmap in FromHBitmap and writes it through Save. When that yields null, Make tries ffmpeg for
 * videos and the embedded preview for camera raw images. The HBITMAP, the COM objects and every
 * PROPVARIANT are released in finally blocks on each path.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Normemex.Core;
using Normemex.Core.Ai;

namespace Normemex.App.Shell;

/// <summary>
/// Makes thumbnails with Windows itself: IShellItemImageFactory returns the same
/// picture Explorer shows, and the shell's property store gives the dimensions and
/// the duration. Videos the shell cannot show fall back to ffmpeg, camera raw files
/// to their embedded preview.
/// </summary>
public sealed class ShellThumbnailer : IThumbnailMaker
{
    /// <summary>
    /// GetImage is called with RESIZETOFIT and THUMBNAILONLY together, so the shell shrinks the
    /// picture to fit the square with its aspect kept, and fails instead of handing back an icon;
    /// files with no real thumbnail therefore reach the fallbacks in Make.
    /// </summary>
    private const int SIIGBF_RESIZETOFIT = 0;
    private const int SIIGBF_THUMBNAILONLY = 8;
    /// <summary>
    /// Asks the shell for a property store even when its handler cannot offer every property.
    /// </summary>
    private const int GPS_BESTEFFORT = 64;

    /// <summary>
    /// With PreserveSig false a failing HRESULT is thrown as an exception, which FromShell catches
    /// as COMException and turns into null.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
    private static extern void SHCreateItemFromParsingName(
        string pszPath, nint pbc, ref Guid riid,
        [MarshalAs(UnmanagedType.Interface)] out object ppv);

    /// <summary>
    /// This one returns its HRESULT, which ReadProperties checks before using the store.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHGetPropertyStoreFromParsingName(
        string pszPath, nint pbc, int flags, ref Guid riid,
        [MarshalAs(UnmanagedType.Interface)] out IPropertyStore ppv);

    [DllImport("ole32.dll")]
    private static extern int PropVariantClear(ref PropVariant pvar);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(nint hObject);

    /// <summary>
    /// Filled by GetObject only to learn the bitmap's width and height.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct BITMAP
    {
        public int bmType, bmWidth, bmHeight, bmWidthBytes;
        public ushort bmPlanes, bmBitsPixel;
        public nint bmBits;
    }

    [DllImport("gdi32.dll")]
    private static extern int GetObject(nint h, int c, out BITMAP pv);

    /// <summary>
    /// Describes the layout GetDIBits should write: FromHBitmap asks for 32 bits per pixel,
    /// uncompressed and top-down.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct BITMAPINFOHEADER
    {
        public int biSize, biWidth, biHeight;
        public ushort biPlanes, biBitCount;
        public uint biCompression, biSizeImage;
        public int biXPelsPerMeter, biYPelsPerMeter;
        public uint biClrUsed, biClrImportant;
    }

    [DllImport("gdi32.dll")]
    private static extern int GetDIBits(nint hdc, nint hbm, uint start, uint lines,
        [Out] byte[] bits, ref BITMAPINFOHEADER bmi, uint usage);

    [DllImport("user32.dll")]
    private static extern nint GetDC(nint hWnd);

    [DllImport("user32.dll")]
    private static extern int ReleaseDC(nint hWnd, nint hDC);

    /// <summary>
    /// Only GetImage is declared; it is the interface's sole method, so the vtable slot matches.
    /// </summary>
    [ComImport, Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItemImageFactory
    {
        [PreserveSig]
        int GetImage(NativeSize size, int flags, out nint phbm);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct NativeSize { public int Cx, Cy; }

    private static readonly PropertyKey PKEY_Media_Duration = new(
        new Guid("64440490-4C8B-11D1-8B70-080036B11A03"), 3);
    private static readonly PropertyKey PKEY_Video_FrameWidth = new(
        new Guid("64440491-4C8B-11D1-8B70-080036B11A03"), 3);
    private static readonly PropertyKey PKEY_Video_FrameHeight = new(
        new Guid("64440491-4C8B-11D1-8B70-080036B11A03"), 4);
    private static readonly PropertyKey PKEY_Image_HorizontalSize = new(
        new Guid("6444048F-4C8B-11D1-8B70-080036B11A03"), 3);
    private static readonly PropertyKey PKEY_Image_VerticalSize = new(
        new Guid("6444048F-4C8B-11D1-8B70-080036B11A03"), 4);

    /// <summary>
    /// The methods must stay in this order to match the interface's vtable, even though only
    /// GetValue is called.
    /// </summary>
    [ComImport, Guid("886d8eeb-8cf2-4446-8d02-cdba1dbdcf99"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IPropertyStore
    {
        [PreserveSig] int GetCount(out uint cProps);
        [PreserveSig] int GetAt(uint iProp, out PropertyKey pkey);
        [PreserveSig] int GetValue(ref PropertyKey key, out PropVariant pv);
        [PreserveSig] int SetValue(ref PropertyKey key, ref PropVariant pv);
        [PreserveSig] int Commit();
    }

    private struct PropertyKey
    {
        public Guid fmtid;
        public uint pid;
        public PropertyKey(Guid f, uint p) { fmtid = f; pid = p; }
    }

    /// <summary>
    /// Only the type tag at offset 0 and the value at offset 8 are read; the fixed size lets
    /// PropVariantClear work on the whole structure.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 24)]
    private struct PropVariant
    {
        [FieldOffset(0)] public ushort vt;
        // The 32- and 64-bit integers share the value slot.
        [FieldOffset(8)] public uint uintVal;
        [FieldOffset(8)] public ulong ulongVal;
    }

    /// <summary>
    /// Any other variant type makes ReadULong return null.
    /// </summary>
    private const ushort VT_I4 = 3, VT_UI4 = 19, VT_I8 = 20, VT_UI8 = 21;

    /// <returns>Null when the shell can neither show the file nor explain it — the caller then leaves its fallback in charge.</returns>
    public ThumbInfo? Make(string fullPath, FileKind kind, int maxSize, string outPath)
    {
        var info = FromShell(fullPath, kind, maxSize, outPath);
        if (info != null)
        {
            // The shell knew no duration: ffmpeg fills it in, keeping what the shell did know.
            if (kind == FileKind.Video && info.Duration is null && Ffmpeg.Available)
            {
                // Probe may return nulls in any slot; the shell's width and height win over
                // ffmpeg's, while the duration is always taken from ffmpeg here.
                var (duration, width, height) = Ffmpeg.Probe(fullPath);
                info = info with { Duration = duration, Width = info.Width ?? width, Height = info.Height ?? height };
            }
            return info;
        }

        // Video the shell could not show: ffmpeg takes a frame a tenth of the way in,
        // or the first one for clips of two seconds or less.
        if (kind == FileKind.Video && Ffmpeg.Available)
        {
            var (duration, width, height) = Ffmpeg.Probe(fullPath);
            // For a 30-second clip the frame is taken at 3 seconds; a 1.5-second clip or one with
            // no known duration uses 0.
            var at = duration is double d && d > 2 ? d * 0.1 : 0;
            // Frame writes the thumbnail to outPath itself; false means nothing usable was
            // written, so null is returned.
            if (!Ffmpeg.Frame(fullPath, at, maxSize, outPath)) return null;
            return new ThumbInfo(width, height, duration);
        }

        // Camera raw files the shell could not show: their embedded preview, scaled
        // down, reported at its own size.
        if (kind == FileKind.Image && RawPreview.Exts.Contains(Path.GetExtension(fullPath).TrimStart('.').ToLowerInvariant()))
        {
            var embedded = RawPreview.Find(fullPath);
            if (embedded == null) return null;
            var raw = embedded;
            // For a 6000x4000 preview and maxSize 256, k is about 0.043, giving 256x171; a preview
            // already within maxSize gives k of 1 or more and is saved unscaled.
            var k = (double)maxSize / Math.Max(embedded.PixelWidth, embedded.PixelHeight);
            if (k < 1) raw = new TransformedBitmap(embedded, new ScaleTransform(k, k));
            Save(raw, outPath);
            // The size reported is the embedded preview's, which may be smaller than the image the
            // camera recorded.
            return new ThumbInfo(embedded.PixelWidth, embedded.PixelHeight, null);
        }
        return null;
    }

    private static void Save(BitmapSource bitmap, string outPath)
    {
        // Every thumbnail path in this class, except the ffmpeg one, goes through this encoder at
        // quality 82.
        var encoder = new JpegBitmapEncoder { QualityLevel = 82 };
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        // Through a temp file, so no half-written thumbnail is ever read.
        var tmp = outPath + ".tmp";
        using (var stream = File.Create(tmp))
            encoder.Save(stream);
        // Overwrite is allowed, so a thumbnail from an earlier run is replaced.
        File.Move(tmp, outPath, true);
    }

    private ThumbInfo? FromShell(string fullPath, FileKind kind, int maxSize, string outPath)
    {
        // Read first so its sizes can be returned with the thumbnail; ReadProperties never throws
        // COMException out.
        var info = ReadProperties(fullPath, kind);
        nint hbmp = 0;
        try
        {
            var iid = typeof(IShellItemImageFactory).GUID;
            // Throws COMException when the path cannot be parsed into a shell item.
            SHCreateItemFromParsingName(fullPath, 0, ref iid, out var item);
            var factory = (IShellItemImageFactory)item;
            try
            {
                // A failing HRESULT or an empty handle means the shell has no thumbnail; null lets
                // Make fall back.
                if (factory.GetImage(new NativeSize { Cx = maxSize, Cy = maxSize },
                        SIIGBF_RESIZETOFIT | SIIGBF_THUMBNAILONLY, out hbmp) != 0 || hbmp == 0)
                    return null;
            }
            finally
            {
                // The factory is released before conversion; the HBITMAP belongs to this method
                // and outlives it until the outer finally deletes it.
                Marshal.ReleaseComObject(factory);
            }
            // A bitmap with no positive width or height, or one whose bits cannot be read, gives
            // null.
            var bitmap = FromHBitmap(hbmp);
            if (bitmap == null) return null;
            Save(bitmap, outPath);
            // No size in the properties: the thumbnail's own size stands in for images.
            if (info.Width is null && kind == FileKind.Image)
                info = info with { Width = bitmap.PixelWidth, Height = bitmap.PixelHeight };
            return info;
        }
        catch (COMException) { return null; }
        catch (InvalidCastException) { return null; }
        catch (ArgumentException) { return null; }
        finally
        {
            // Deleted on every exit once GetImage has set it, including after returns and
            // exceptions.
            if (hbmp != 0) DeleteObject(hbmp);
        }
    }

    private static BitmapSource? FromHBitmap(nint hbmp)
    {
        // GetObject returns 0 on failure; a bitmap with a zero or negative size is refused.
        if (GetObject(hbmp, Marshal.SizeOf<BITMAP>(), out var bmp) == 0
            || bmp.bmWidth <= 0 || bmp.bmHeight <= 0) return null;
        int w = bmp.bmWidth, h = Math.Abs(bmp.bmHeight);
        // The negative height asks for top-down rows, so row 0 is the top row, as BitmapSource
        // expects.
        var bi = new BITMAPINFOHEADER
        {
            biSize = Marshal.SizeOf<BITMAPINFOHEADER>(),
            biWidth = w, biHeight = -h, biPlanes = 1, biBitCount = 32, biCompression = 0,
        };
        // At 32 bits per pixel every row is already a multiple of 4 bytes, so rows sit back to
        // back with no padding.
        var bgra = new byte[w * h * 4];
        var dc = GetDC(0);
        try
        {
            // GetDIBits reports the number of rows copied; 0 means nothing was read.
            if (GetDIBits(dc, hbmp, 0, (uint)h, bgra, ref bi, 0) == 0) return null;
        }
        finally
        {
            ReleaseDC(0, dc);
        }
        // Flatten the premultiplied alpha over white. A bitmap whose alpha is all zero
        // has no alpha at all and is taken as opaque.
        bool usesAlpha = false;
        for (int i = 3; i < bgra.Length; i += 4)
            if (bgra[i] != 0) { usesAlpha = true; break; }
        var rgb = new byte[w * h * 3];
        for (int s = 0, d = 0; s < bgra.Length; s += 4, d += 3)
        {
            // A premultiplied blue of 100 at alpha 128 gains 127 of white and becomes 227; with
            // alpha unused, a is 255 and the colour is kept.
            int a = usesAlpha ? bgra[s + 3] : 255;
            int white = 255 - a;
            rgb[d] = (byte)Math.Min(255, bgra[s] + white);
            rgb[d + 1] = (byte)Math.Min(255, bgra[s + 1] + white);
            rgb[d + 2] = (byte)Math.Min(255, bgra[s + 2] + white);
        }
        // Bytes are written in B, G, R order, matching Bgr24 with a stride of three bytes per
        // pixel.
        var image = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgr24, null, rgb, w * 3);
        image.Freeze();
        return image;
    }

    /// <summary>
    /// Dimensions (and for videos the duration in seconds) from the shell's property
    /// store; empty for other kinds and where the store cannot be read.
    /// </summary>
    private static ThumbInfo ReadProperties(string path, FileKind kind)
    {
        // Only images and videos have sizes worth reading; other kinds get an empty ThumbInfo.
        if (kind is not (FileKind.Image or FileKind.Video)) return new ThumbInfo(null, null, null);
        IPropertyStore? store = null;
        try
        {
            var iid = typeof(IPropertyStore).GUID;
            if (SHGetPropertyStoreFromParsingName(path, 0, GPS_BESTEFFORT, ref iid, out store) != 0
                || store == null)
                return new ThumbInfo(null, null, null);
            if (kind == FileKind.Video)
            {
                var duration = ReadULong(store, PKEY_Media_Duration);
                var width = ReadInt(store, PKEY_Video_FrameWidth);
                var height = ReadInt(store, PKEY_Video_FrameHeight);
                // The duration counts 100-nanosecond units, so 50,000,000 becomes 5.0 seconds; a
                // zero or missing value stays null.
                double? seconds = duration is ulong ticks and > 0 ? ticks / 10_000_000.0 : null;
                return new ThumbInfo(width, height, seconds);
            }
            // For images the horizontal and vertical sizes stand for width and height; no duration
            // is read.
            return new ThumbInfo(ReadInt(store, PKEY_Image_HorizontalSize), ReadInt(store, PKEY_Image_VerticalSize), null);
        }
        catch (COMException) { return new ThumbInfo(null, null, null); }
        finally
        {
            if (store != null) Marshal.ReleaseComObject(store);
        }
    }

    private static int? ReadInt(IPropertyStore store, PropertyKey key)
    {
        var value = ReadULong(store, key);
        // Zero and values of int.MaxValue or more are treated as unknown and give null.
        return value is ulong v and > 0 and < int.MaxValue ? (int)v : null;
    }

    private static ulong? ReadULong(IPropertyStore store, PropertyKey key)
    {
        var value = default(PropVariant);
        try
        {
            // A failing GetValue gives null; the finally still clears the default value.
            if (store.GetValue(ref key, out value) != 0) return null;
            // Signed values are reinterpreted from the same slot and negative ones become 0, so -5
            // as VT_I4 reads as 0.
            return value.vt switch
            {
                VT_UI4 => value.uintVal,
                VT_UI8 => value.ulongVal,
                VT_I4 => (ulong)Math.Max(0, (int)value.uintVal),
                VT_I8 => (ulong)Math.Max(0L, (long)value.ulongVal),
                _ => null,
            };
        }
        finally
        {
            // Frees whatever the store placed in the variant, on success and on failure.
            PropVariantClear(ref value);
        }
    }
}
