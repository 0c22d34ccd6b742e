namespace Normemex.Core.Ai;

/// One vector per file, generated from *everything we know about
/// it* — its name, its folder, its kind, its tags, and what is inside it.
///
/// The tags are the whole reason text plus images are not enough: "where is
/// that picture of (Hot Air) Balloon" shares no word with `IMG_4512.jpg`, but
/// the picture was tagged balloon, and the file's document says so.
public sealed class EmbeddingPass : IPass
{
    public Catalog Catalog { get; }
    public Smart Smart { get; }
    public string Name => "meaning";

    public EmbeddingPass(Catalog catalog, Smart smart)
        => (Catalog, Smart) = (catalog, smart);

    public IReadOnlyList<Job> NextJobs(int limit)
    {
        if (!Catalog.EnrichmentEnabled || !Smart.Store.Installed) return [];
        // Wait for text and OCR — a PDF's meaning depends on its extracted text.
        return Catalog.Jobs("f.pass_vec = 0 AND f.is_dir = 0 AND f.pass_text <> 0 AND f.pass_ocr <> 0", false, limit);
    }

    /// Batch size.
    public int MaxBatch => 64;
    /// Everything this pass reads comes from the catalog, not the drive.
    public bool ReadsDrive => false;

    public void Process(Job job)
    {
        var f = job.File;
        // Images and videos already carry the CLIP vector from the tags pass.
        if (f.Kind is FileKind.Image or FileKind.Video)
        {
            // The tags pass has already set this to 2 for tagged files. This line covers images
            // and videos reached here by any other route.
            Catalog.SetPass("pass_vec", 2, f.Id); return;
        }
        var text = Catalog.Text(f.Id);
        if (f.Kind == FileKind.Other && text is null)
        {
            // Files of kind Other with no extracted text are skipped for good.
            Catalog.SetPass("pass_vec", 2, f.Id); return;
        }
        // Without the model the pass returns unmarked, so the file is retried later.
        if (Smart.Sentence is not { } sentence) return;

        // An empty string when the file has no tags, leaving that part of the document blank.
        var tags = string.Join(" ", Catalog.TagsOf(f.Id));
        Catalog.StoreVector(f.Id, sentence.Embed(SentenceModel.Document(f, tags, text)), SentenceModel.ModelName);
        Catalog.SetPass("pass_vec", 1, f.Id);
    }
}
