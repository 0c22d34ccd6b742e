/*
 * Tests the work passes and the pieces around them. The text pass reads plain text, RTF and a PDF
 * built here, and the copies pass hashes files and marks the unreadable ones. The scheduler runs a
 * batch and still finishes a dealt batch after Dispose. The tests end with the diagnostic report
 * and the refusal of bad licence keys. Small IThumbnailMaker and IPass types stand in for real
 * thumbnailing and real jobs.
 */
using System.Text;

namespace Normemex.Core.Tests;

public class PassTests
{
    /// <summary>A one-page PDF whose page shows <paramref name="text"/>.</summary>
    static byte[] Pdf(string text)
    {
        // The text goes inside a PDF string literal and is encoded as ASCII, so it has to be ASCII
        // with balanced parentheses; because every character is one byte, content.Length is also
        // the stream's byte length.
        var content = $"BT /F1 24 Tf 72 700 Td ({text}) Tj ET";
        string[] objects =
        [
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> >>",
            $"<< /Length {content.Length} >>\nstream\n{content}\nendstream",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
        ];
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (int i = 0; i < objects.Length; i++)
        {
            // Each object's byte offset is taken just before its "n 0 obj" header, which is the
            // position the cross-reference table needs.
            offsets.Add(pdf.Length);
            pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        int xref = pdf.Length;
        // The table starts with the free entry for object 0, so it lists objects.Length + 1
        // entries.
        pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
        // Each entry is a 10-digit offset and generation 00000, padded to the fixed 20-byte line
        // that PDF readers expect.
        foreach (var o in offsets) pdf.Append($"{o:D10} 00000 n \n");
        pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.ASCII.GetBytes(pdf.ToString());
    }

    [Fact]
    public void TheTextPassStoresTheTextOfPlainFilesAndPdfs()
    {
        using var t = new TempCatalog();
        var d = SearchTests.Add(t, "A", ("notes.txt", "harbour lights at dusk"), ("scan.pdf", ""),
            ("letter.rtf", @"{\rtf1{\*\revtbl{Unknown;}}Dear Ann}"));
        // The file is catalogued empty and then overwritten with the built PDF before the pass
        // reads it.
        File.WriteAllBytes(Path.Combine(d.MountRoot!, "scan.pdf"), Pdf("Invoice for the lighthouse"));
        var pass = new TextPass(t.Catalog);
        // The pass's own query, behind its Personal gate.
        foreach (var job in t.Catalog.Jobs("f.pass_text = 0 AND f.is_dir = 0")) pass.Process(job);

        var files = t.Catalog.Children(d.Id, "").ToDictionary(f => f.Name);
        Assert.Equal("harbour lights at dusk", t.Catalog.Text(files["notes.txt"].Id));
        Assert.Contains("lighthouse", t.Catalog.Text(files["scan.pdf"].Id));
        // A destination the reader does not know is dropped with its group.
        Assert.Equal("Dear Ann", t.Catalog.Text(files["letter.rtf"].Id));
        Assert.All(files.Values, f => Assert.Equal(1, f.PassText));
        // Short PDF text still wants OCR.
        Assert.Equal(0, files["scan.pdf"].PassOcr);
        Assert.Equal(0, t.Catalog.Stats(d.Id).Pending.Text);
    }

    [Fact]
    public void TheCopiesPassHashesAndMarksUnreadableFiles()
    {
        using var t = new TempCatalog();
        var d = SearchTests.Add(t, "A", ("a.bin", new string('a', 300_000)), ("b.bin", new string('b', 300_000)));
        var pass = new HashPass(t.Catalog);
        Assert.Empty(pass.NextJobs(10)); // copies are Pro
        var jobs = t.Catalog.Children(d.Id, "").Select(f => new Job(f, d)).ToList();
        // The file is deleted after its job is built, so the pass meets a catalogued file it
        // cannot read.
        File.Delete(Path.Combine(d.MountRoot!, "b.bin"));
        foreach (var job in jobs) pass.Process(job);

        var hashes = t.Catalog.Read(db => db.Strings("SELECT hash FROM files ORDER BY name"));
        // The rows are sorted by name: a.bin gets the same hash that SampleHash computes, and the
        // unreadable b.bin gets an empty string.
        Assert.Equal([SampleHash.Compute(Path.Combine(d.MountRoot!, "a.bin")), ""], hashes);
        Assert.Equal(0, t.Catalog.PendingHashes());
        // After this run no file is waiting for a hash, and the drive's read-failure count is 0.
        Assert.Equal(0, t.Catalog.ReadFailureCount(d.Id));
    }

    sealed class CopyMaker : IThumbnailMaker
    {
        public ThumbInfo? Make(string fullPath, FileKind kind, int maxSize, string outPath)
        {
            // The source itself is copied as the thumbnail, and a fixed 64 × 48 size with no
            // duration is reported.
            File.Copy(fullPath, outPath, overwrite: true);
            return new ThumbInfo(64, 48, null);
        }
    }

    [Fact]
    public void TheSchedulerRunsABatchAndReportsItsState()
    {
        using var t = new TempCatalog();
        var d = SearchTests.Add(t, "A", ("a.jpg", "x"), ("b.jpg", "y"));
        using var scheduler = new Scheduler(t.Catalog);
        scheduler.Passes.Add(new ThumbnailPass(t.Catalog, new CopyMaker()));
        var states = new List<SchedulerState>();
        scheduler.StateChanged += states.Add;

        // The two pictures give two processed jobs and a single state report for the thumbnail
        // pass.
        Assert.Equal(2, scheduler.RunUntilIdle());
        Assert.Equal(new SchedulerState("thumbnails", 2, null), Assert.Single(states));
        Assert.All(t.Catalog.Children(d.Id, ""), f =>
        {
            Assert.Equal((1, 64), (f.PassThumb, f.Width));
            Assert.True(File.Exists(t.Catalog.Paths.ThumbPath(d.Id, f.Id)));
        });
        Assert.Equal(0, t.Catalog.Stats(d.Id).Pending.Thumbnails);
    }

    /// <summary>Hands out one batch of three jobs, each held until the gate opens.</summary>
    sealed class HeldPass(Job job, ManualResetEventSlim gate) : IPass
    {
        /// <summary>
        /// Done is increased with Interlocked, because worker threads call Process at the same time
        /// as the test reads it.
        /// </summary>
        public int Done;
        bool _dealt;
        public string Name => "held";
        public IReadOnlyList<Job> NextJobs(int limit)
        {
            // The first call deals the three jobs, and every later call returns none.
            if (_dealt) return [];
            _dealt = true;
            return [job, job, job];
        }
        /// <summary>
        /// Each job blocks until the gate opens, which keeps the batch unfinished while the test
        /// disposes the scheduler.
        /// </summary>
        public void Process(Job j) { gate.Wait(); Interlocked.Increment(ref Done); }
    }

    [Fact]
    public void DisposingTheSchedulerWhileItDealsABatchLetsTheBatchFinish()
    {
        using var t = new TempCatalog();
        var d = SearchTests.Add(t, "A", ("a.txt", "x"));
        using var gate = new ManualResetEventSlim();
        var pass = new HeldPass(new Job(t.Catalog.Children(d.Id, "").Single(), d), gate);
        // A single worker leaves one job running and the other two still waiting to be dealt.
        var scheduler = new Scheduler(t.Catalog) { Workers = 1 };
        scheduler.Passes.Add(pass);
        scheduler.Start();
        // One worker is on the first job, and the next waits to be dealt.
        Assert.True(SpinWait.SpinUntil(() => scheduler.Working().Count == 1, 5000));
        scheduler.Dispose();
        gate.Set();
        // All three jobs finish after Dispose, including the two that had not started yet.
        Assert.True(SpinWait.SpinUntil(() => pass.Done == 3, 5000));
    }

    [Fact]
    public void TheDiagnosticReportNamesDrivesTheirWorkAndTheLog()
    {
        using var t = new TempCatalog();
        var d = SearchTests.Add(t, "A", ("a.txt", "x"));
        // Diagnostics.Shared is static, so Folder is set back to null right after the report is
        // built.
        Diagnostics.Shared.Folder = t.Root;
        Diagnostics.Shared.Note("something worth knowing");
        var report = Diagnostics.Report(t.Catalog, null, "1.2.0");
        Diagnostics.Shared.Folder = null;

        Assert.Contains($"#{d.Id} A: plugged in at {d.MountPath}", report);
        // The one text file is counted as waiting for both thumbnails and text.
        Assert.Contains("waiting: thumbnails 1, text 1, OCR 0", report);
        Assert.Contains("Plan: Free", report);
        Assert.Contains("something worth knowing", report);
    }

    [Fact]
    public void AMalformedOrForgedKeyIsRefusedAndNothingIsKept()
    {
        using var t = new TempCatalog();
        Assert.Equal(LicenseTier.Free, t.Catalog.Tier);
        Assert.False(t.Catalog.EnrichmentEnabled);

        var malformed = Assert.Throws<LicenseKeyException>(() => t.Catalog.StoreLicense("hello"));
        Assert.Equal("That doesn't look like a Normemex key (GS1-…).", malformed.Message);
        var payload = Convert.ToBase64String("""{"t":"pro","e":"a@b.c","i":1,"u":2}"""u8.ToArray());
        // This key has the GS1- form and a payload that decodes, yet it is still refused as not
        // valid.
        var forged = Assert.Throws<LicenseKeyException>(() => t.Catalog.StoreLicense($"GS1-{payload}.{Convert.ToBase64String(new byte[64])}"));
        Assert.StartsWith("This key isn't valid.", forged.Message);

        Assert.Null(t.Catalog.StoredLicense());
        Assert.Equal(LicenseTier.Free, t.Catalog.Tier);
        // After both refusals no licence is stored, the tier stays Free, and a drive can still be
        // added.
        Assert.True(t.Catalog.CanAddDrive());
    }
}
