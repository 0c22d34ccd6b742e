namespace Normemex.Core.Ai;

/// <summary>
/// Loads a picture through ffmpeg as RGB pixels, scaled down so its shorter side is at most the size
/// asked for.
/// </summary>
public sealed class FfmpegPictureLoader : IPixelLoader
{
    public (byte[] Rgb, int W, int H)? Load(string path, int shortSide)
    {
        if (Ffmpeg.Path is null) return null;
        var (_, ow, oh) = Ffmpeg.Probe(path);
        if (ow is not > 0 || oh is not > 0) return null;

        // The factor is never above 1, so small pictures are not enlarged. For example, 4000 by
        // 3000 with a short side of 1200 gives 0.4, which is 1600 by 1200.
        double scale = Math.Min(1.0, (double)shortSide / Math.Min(ow.Value, oh.Value));
        int w = Math.Max(1, (int)Math.Round(ow.Value * scale));
        int h = Math.Max(1, (int)Math.Round(oh.Value * scale));

        var (ok, raw) = Ffmpeg.RunBytes(new[]
        {
            "-v", "error", "-i", path, "-frames:v", "1", "-vf", $"scale={w}:{h}", "-f", "rawvideo", "-pix_fmt", "rgb24", "-",
        }, 120_000);
        // rgb24 is 3 bytes a pixel, so any other length means a short or failed decode.
        if (!ok || raw.Length != w * h * 3) return null;

        return (raw, w, h);
    }
}
