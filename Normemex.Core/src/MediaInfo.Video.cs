namespace Normemex.Core;

public sealed partial record MediaInfo
{
    /// <summary>
    /// A clip: its sidecar first, then ffmpeg's description, which keeps the camera and lens the
    /// sidecar named. Null when neither can be read.
    /// </summary>
    internal static MediaInfo? Video(string path, string ext)
    {
        var sidecar = SidecarPath(path);
        var text = Ai.Ffmpeg.Describe(path);
        if (text is null && sidecar is null) return null;
        var info = new MediaInfo();
        if (sidecar is not null) info.ApplySidecar(File.ReadAllText(sidecar), ext);
        if (text is not null) info.ApplyFfmpeg(text);
        return info;
    }
}
