/*
 * Runs OCR on files whose native text pass has already run, but only while enrichment is enabled
 * and the engine is available. PDFs have up to three rendered pages read from pixels, and other
 * files are read as one image capped at 2400. Whatever text was gathered, even after a caught IO
 * or Docnet error, is stored through StoreText and marks pass_ocr.
 */
using Docnet.Core.Exceptions;
using Normemex.Core.Scan;

namespace Normemex.Core;

/// <summary>Reads the text in a picture.</summary>
public interface IOcrEngine
{
    bool Available { get; }
    string? ReadPixels(byte[] pixels, int width, int height);
    string? ReadImageFile(string path, int maxPixel);
}

/// <summary>OCR pass: reads text from images and the first pages of PDFs.</summary>
public sealed class OcrPass(Catalog catalog, IOcrEngine engine) : IPass
{
    public Catalog Catalog { get; } = catalog;

    public IOcrEngine Engine { get; } = engine;

    public string Name => "ocr";

    /// <summary>
    /// Requiring pass_text to be nonzero keeps OCR behind the text pass.
    /// </summary>
    public IReadOnlyList<Job> NextJobs(int limit) =>
        Catalog.EnrichmentEnabled && Engine.Available
            ? Catalog.Jobs("f.pass_ocr = 0 AND f.is_dir = 0 AND d.ocr_enabled = 1 AND f.pass_text <> 0",
                true, limit)
            : [];

    public void Process(Job job)
    {
        string? path = job.FullPath;
        if (path is null)
            return;
        if (!File.Exists(path))
        {
            Catalog.SetPass("pass_ocr", PassStatus.Skipped, job.File.Id);
            return;
        }
        var text = new System.Text.StringBuilder();
        try
        {
            if (job.File.Ext == "pdf")
            {
                foreach (var (rgba, w, h) in TextExtractor.RenderPdfPages(path, pages: 3))
                {
                    string? page = Engine.ReadPixels(rgba, w, h);
                    if (page is not null)
                        text.Append(page).Append('\n');
                    if (text.Length >= TextExtractor.MaxChars)
                        break;
                }
            }
            else if (Engine.ReadImageFile(path, 2400) is { } one)
                text.Append(one);
        }
        catch (Exception e) when (e is IOException or DocnetException)
        {
            // Locked or corrupt source: IO errors are recorded for a later retry
            if (e is IOException)
                Catalog.RecordReadFailure(job.File.Id, job.Drive.Id, e.Message);
        }
        string full = text.ToString().Trim();
        // Trimmed text under 12 characters is stored as null. For example, 11 characters of noise
        // are dropped.
        Catalog.StoreText(job.File.Id,
            full.Length >= 12 ? full[..Math.Min(full.Length, TextExtractor.MaxChars)] : null,
            "ocr", "pass_ocr");
    }
}
