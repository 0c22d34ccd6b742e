using Normemex.Core.Scan;

namespace Normemex.Core;

/// <summary>Dimensions and duration reported by a thumbnail maker.</summary>
public sealed record ThumbInfo(int? Width, int? Height, double? Duration);

/// <summary>Makes a thumbnail of one file at <c>outPath</c>; null when it could not.</summary>
public interface IThumbnailMaker
{
    ThumbInfo? Make(string fullPath, FileKind kind, int maxSize, string outPath);
}

/// <summary>Thumbnail pass: writes the preview into the thumb cache and records
/// dimensions/duration, clearing a recorded read failure afterwards.</summary>
public sealed class ThumbnailPass(Catalog catalog, IThumbnailMaker maker) : IPass
{
    public const int MaxSize = 512;

    public Catalog Catalog { get; } = catalog;

    public IThumbnailMaker Maker { get; } = maker;

    public string Name => "thumbnails";

    public IReadOnlyList<Job> NextJobs(int limit) =>
        Catalog.Jobs("f.pass_thumb = 0 AND f.is_dir = 0", true, limit);

    public void Process(Job job)
    {
        string? source = job.FullPath;
        if (source is null)
            return;
        // A path that exists as either a file or a directory goes ahead.
        if (!File.Exists(source) && !Directory.Exists(source))
        {
            Finish(job, PassStatus.Skipped, null); // gone
            return;
        }
        string output = Catalog.Paths.ThumbPath(job.Drive.Id, job.File.Id);
        try
        {
            // The cache subfolder must exist before the maker writes into it.
            Directory.CreateDirectory(Path.GetDirectoryName(output)!);
            var info = Maker.Make(source, job.File.Kind, MaxSize, output);
            // Success needs both the returned info and the output file. Anything else is recorded
            // as state 2.
            bool ok = info is not null && File.Exists(output);
            Finish(job, ok ? 1 : PassStatus.Skipped, info);
            // Any completed attempt, including state 2, clears an earlier read failure.
            Catalog.ClearReadFailure(job.File.Id);
        }
        catch (IOException e)
        {
            // Locked or read error: recorded for a later retry.
            Catalog.RecordReadFailure(job.File.Id, job.Drive.Id, e.Message);
            // The pass is closed as 2. A later retry depends on the recorded failure.
            Finish(job, PassStatus.Skipped, null);
        }
        catch (UnauthorizedAccessException)
        {
            Finish(job, PassStatus.Skipped, null);
        }
    }

    /// <summary>
    /// coalesce keeps stored width, height and duration when info or one of its fields is null.
    /// </summary>
    private void Finish(Job job, int state, ThumbInfo? info) => Catalog.Write(db => db.Execute(
        """
        UPDATE files SET pass_thumb = ?, width = coalesce(?, width), height = coalesce(?, height), duration = coalesce(?, duration)
        WHERE id = ?
        """, state, info?.Width, info?.Height, info?.Duration, job.File.Id), "Finish");
}
