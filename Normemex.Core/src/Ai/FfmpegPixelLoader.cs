namespace Normemex.Core.Ai;

/// Decodes an image — or a frame of a video — to raw RGB by shelling out to
/// FFmpeg.
public sealed class FfmpegPixelLoader : IPixelLoader
{
    public (byte[] Rgb, int W, int H)? Load(string path, int shortSide)
    {
        if (Ffmpeg.Path is null) return null;
        var size = shortSide;
        // Scale so the short side is `shortSide`, then centre-crop to a square.
        var (ok, bytes ) = Ffmpeg.RunBytes(["-v", "error", "-i", path,
            "-frames:v", "1",
            "-vf", $"scale={size}:{size}:force_original_aspect_ratio=increase,crop={size}:{size}",
            "-f", "rawvideo", "-pix_fmt", "rgb24", "-"], 120000);
        // Anything other than exactly size*size*3 bytes (a failed or short decode) counts as no
        // image. With -frames:v 1, a video yields only its first frame.
        if (!ok || bytes.Length != size * size * 3) return null;
        return (bytes, size, size);
    }
}
