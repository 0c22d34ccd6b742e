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
        // A missing file, and one that says nothing about itself, are finished without a result.
        var info = File.Exists(path) ? MediaInfo.Read(path, job.File.Kind) : null;
        if (info is null || info.IsEmpty) Catalog.SetPass("pass_meta", 2, job.File.Id);
        else Catalog.StoreMedia(job.File.Id, info);
    }
}
