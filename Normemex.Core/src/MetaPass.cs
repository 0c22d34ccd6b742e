namespace Normemex.Core;

/// <summary>
/// Camera and format details: reads what each picture, clip and sound file says about how it
/// was made and keeps it in the <c>media</c> table for the caption line, the menus and search.
/// </summary>
public sealed class MetaPass(Catalog catalog) : IPass
{
    public Catalog Catalog { get; } = catalog;

    public string Name => "meta";

    public IReadOnlyList<Job> NextJobs(int limit) => Catalog.Jobs("f.pass_meta = 0 AND f.is_dir = 0", true, limit);

    public void Process(Job job)
    {
        if (job.FullPath is not { } path) return;
        // A missing file says nothing about itself either; a changed one loses what it said before.
        Catalog.StoreMedia(job.File.Id, File.Exists(path) ? MediaInfo.Read(path, job.File.Kind) : null);
    }
}
