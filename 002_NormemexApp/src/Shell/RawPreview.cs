namespace Normemex.App.Shell;

/// <summary>
/// A camera raw file's embedded preview, used where the shell cannot show the file.
/// </summary>
public static class RawPreview
{
    // Camera raw extensions, lower case without the dot.
    public static readonly HashSet<string> Exts = new()
        { "arw", "cr2", "cr3", "nef", "nrw", "dng", "raf", "orf", "rw2", "pef", "srw", "x3f", "3fr", "erf", "mrw", "raw" };
}
