using Normemex.Core.Scan;

namespace Normemex.Core;

/// <summary>Native text extraction pass: stores the text read straight from each file.</summary>
public sealed class TextPass(Catalog catalog) : IPass
{
    public Catalog Catalog { get; } = catalog;

    public string Name => "text";

    /// <summary>
    /// Only files that haven't been processed are picked, never directories. With enrichment off
    /// there are no jobs.
    /// </summary>
    public IReadOnlyList<Job> NextJobs(int limit) => Catalog.EnrichmentEnabled
        ? Catalog.Jobs("f.pass_text = 0 AND f.is_dir = 0", true, limit)
        : [];

    public void Process(Job job)
    {
        string? fullPath = job.FullPath;
        if (fullPath is null)
            return;
        if (!File.Exists(fullPath))
        {
            // A missing file is marked 2, so it is not picked again.
            Catalog.SetPass("pass_text", PassStatus.Skipped, job.File.Id);
            return;
        }
        string? text = TextExtractor.Extract(fullPath, job.File.Ext);
        Catalog.StoreText(job.File.Id, text, "native", "pass_text");
        // A PDF with enough native text needs no OCR
        if (job.File.Ext == "pdf" && text is not null && text.Length > 200)
            Catalog.SetPass("pass_ocr", PassStatus.Skipped, job.File.Id);
    }
}
