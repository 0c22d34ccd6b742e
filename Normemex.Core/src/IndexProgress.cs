namespace Normemex.Core;

/// <summary>
/// What an indexing run is doing right now — enough for the library to show progress.
/// </summary>
public sealed class IndexProgress
{
    /// <summary>
    /// Init-only, so the drive stays fixed for this object while counters and path keep changing.
    /// </summary>
    public long DriveId { get; init; }
    public int Scanned { get; set; }
    public int Added { get; set; }
    public int Changed { get; set; }
    public int Removed { get; set; }
    public int Errors { get; set; }
    /// <summary>The file (or directory) being looked at right now.</summary>
    public string CurrentPath { get; set; } = "";
    public bool Finished { get; set; }
}
