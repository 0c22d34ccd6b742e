namespace Normemex.Core.Ai;

/// <summary>Decodes a picture, or a video's first frame, to RGB pixels for the models.</summary>
public interface IPixelLoader
{
    /// <summary>Three bytes a pixel, rows top to bottom; null when the file could not be decoded.</summary>
    (byte[] Rgb, int W, int H)? Load(string path, int shortSide);
}
