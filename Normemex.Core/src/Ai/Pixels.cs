/*
 * Turns decoded pixel buffers into what the models take: packed BGRA into packed RGB, and packed
 * RGB into a resized, centre-cropped planar float array. ToChw reads three bytes per pixel, so
 * BGRA input goes through BgraToRgb first.
 */
namespace Normemex.Core.Ai;

public static class Pixels
{
    /// Bilinear resize so the short side is `size`, then a centre crop to
    /// `size`×`size`, optionally normalised per channel.
    /// Output is CHW planar so the ONNX tensor is a straight copy.
    public static float[] ToChw(byte[] rgb, int w, int h, int size,
        float[]? mean = null, float[]? std = null)
    {
        // For a 640×480 source and size 224: scale is 0.4667, nw is 299, nh is 224, left is 37 and
        // top is 0, so the crop drops 37 columns on the left.
        var scale = (double)size / Math.Min(w, h);
        var nw = (int)Math.Round(w * scale);
        var nh = (int)Math.Round(h * scale);
        var left = (nw - size) / 2;
        var top = (nh - size) / 2;

        var chw = new float[3 * size * size];
        var plane = size * size;
        for (var oy = 0; oy < size; oy++)
        {
            // Maps the output pixel's centre back into source coordinates; the clamp keeps y0 and
            // y1 inside the image at the edges.
            var sy = Math.Clamp((oy + top + 0.5) / scale - 0.5, 0d, h - 1);
            var y0 = (int)sy;
            var y1 = Math.Min(y0 + 1, h - 1);
            var fy = sy - y0;
            for (var ox = 0; ox < size; ox++)
            {
                var sx = Math.Clamp((ox + left + 0.5) / scale - 0.5, 0d, w - 1);
                var x0 = (int)sx;
                var x1 = Math.Min(x0 + 1, w - 1);
                var fx = sx - x0;
                for (var c = 0; c < 3; c++)
                {
                    var v = (1 - fy) * ((1 - fx) * rgb[(y0 * w + x0) * 3 + c] + fx * rgb[(y0 * w + x1) * 3 + c])
                          +      fy * ((1 - fx) * rgb[(y1 * w + x0) * 3 + c] + fx * rgb[(y1 * w + x1) * 3 + c]);
                    var f = (float)(v / 255);
                    // Channel normalisation applies only when both mean and std are supplied;
                    // otherwise values stay in 0 to 1.
                    chw[c * plane + oy * size + ox] = mean is null || std is null ? f : (f - mean[c]) / std[c];
                }
            }
        }
        return chw;
    }

    /// BGRA → RGB, dropping alpha.
    public static byte[] BgraToRgb(byte[] bgra, int w, int h)
    {
        var n = w * h;
        var o = new byte[n * 3];
        // i steps four source bytes and j three output bytes; blue and red swap places.
        for (int i = 0, j = 0; i < n * 4; i += 4, j += 3)
        {
            o[j] = bgra[i + 2]; o[j + 1] = bgra[i + 1]; o[j + 2] = bgra[i];
        }
        return o;
    }
}
