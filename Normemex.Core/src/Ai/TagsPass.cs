using Normemex.Core.Scan;

namespace Normemex.Core.Ai;

/// The labels CLIP sees in the image.
///
/// These are what stop a user from having to *name* a file to find it. A
/// lake photo gets "lake, mountain, dock" stored, so searching "mountain"
/// works even though the word appears in neither the name nor the folder.
public sealed class TagsPass : IPass
{
    public Catalog Catalog { get; }
    public Smart Smart { get; }
    public IPixelLoader Loader { get; }
    public string Name => "tags";
    public bool WaitForThumbnails { get; set; } = true;

    public TagsPass(Catalog catalog, Smart smart, IPixelLoader loader)
        => (Catalog, Smart, Loader) = (catalog, smart, loader);

    public IReadOnlyList<Job> NextJobs(int limit)
    {
        // Nothing is queued until every model is whole, so files keep pass_tags = 0 and are picked
        // up later.
        if (!Catalog.EnrichmentEnabled || !Smart.Store.Installed) return [];
        // Everything that can *be* seen. Video included — a frame is a frame.
        return Catalog.Jobs("f.pass_tags = 0 AND f.is_dir = 0 AND d.tags_enabled = 1"
            + " AND f.kind IN ('image', 'video')"
            + (WaitForThumbnails ? " AND f.pass_thumb <> 0" : ""), mediaOnly: !WaitForThumbnails, limit: limit);
    }

    public void Process(Job job)
    {
        // Returns without marking, so the file stays pending and is retried once CLIP loads.
        var clip = Smart.Clip; if (clip is null) return;
        var thumb = Catalog.Paths.ThumbPath(job.Drive.Id, job.File.Id);
        // The original file is used only for images. A video with no thumbnail gets no tags.
        string? source = File.Exists(thumb) ? thumb
            : job.File.Kind == FileKind.Image && job.FullPath is { } orig && File.Exists(orig) ? orig
            : null;
        if (source is null || Loader.Load(source, ClipModel.Size) is not (var rgb, var w, var h))
        {
            // No pixels to look at: mark the pass skipped so it is not retried.
            Catalog.SetPass("pass_tags", PassStatus.Skipped, job.File.Id); return;
        }

        var image = clip.EmbedImage(rgb, w, h);
        var tags = clip.Tags(image).Select(t => (Smart.CleanTag(t.Label), t.Confidence)).ToList();
        Catalog.StoreTags(job.File.Id, tags, "clip");
        Catalog.StoreVector(job.File.Id, image, ClipModel.ModelName);
        // pass_vec = 2 stops the meaning pass from replacing this CLIP vector with a sentence
        // vector.
        Catalog.Write(db => db.Execute("UPDATE files SET pass_tags = 1, pass_vec = 2 WHERE id = ?", job.File.Id));
    }
}
