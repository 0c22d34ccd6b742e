/*
 * Checks duplicate detection across two drives. Files on both drives are hashed, grouped into copy
 * sets by size and hash, filtered by how the copies spread over the drives, summed, listed, marked
 * reviewed and brought back by a new copy. The backup figures are read before and after hashing,
 * so their change comes from the hashes stored.
 */
namespace Normemex.Core.Tests;

public class CopiesTests
{
    /// <summary>
    /// Each filler gives its own content, so files match only when they share a letter; X and Y are
    /// both 300,000 bytes long, so a shared size alone makes no copy.
    /// </summary>
    static readonly string X = new('x', 300_000), Y = new('y', 300_000), W = new('w', 280_000), Z = new('z', 400_000), V = new('v', 500_000);

    /// <summary>Hashes every file still unhashed through the copies pass (its queue is Pro-only, so the test starts behind it).</summary>
    static void HashAll(Catalog catalog)
    {
        var pass = new HashPass(catalog);
        // Only non-folder rows that have no hash yet are queued, so a second call after a reindex
        // hashes just the new files.
        foreach (var job in catalog.Jobs("f.is_dir = 0 AND f.hash IS NULL")) pass.Process(job);
    }

    [Fact]
    public void CopiesAcrossTwoDrivesAreFoundAddedUpReviewedAndBacked()
    {
        using var t = new TempCatalog();
        var a = SearchTests.Add(t, "A", ("a/clip.mov", X), ("a/copy.mov", X), ("w.mov", W), ("y.mov", Y), ("notes.txt", "hello"));
        var bPath = t.Folder("B", ("clip.mov", X), ("w.mov", W), ("z1.mov", Z), ("z2.mov", Z), ("gone1.bin", V), ("gone2.bin", V));
        var b = SearchTests.Add(t, bPath);

        // Before hashing, the 5 bytes of notes.txt sit in the middle figure and the other
        // 1,180,000 bytes of drive A sit in the last one.
        Assert.Equal(new BackupStatus(0, 5, 1_180_000), t.Catalog.BackupStatus(a.Id));
        // Unreadable files get an empty hash; two of them are not copies of each other.
        File.Delete(Path.Combine(bPath, "gone1.bin"));
        File.Delete(Path.Combine(bPath, "gone2.bin"));
        HashAll(t.Catalog);

        long[] Sizes(DuplicateFilter f, bool reviewed = false) => t.Catalog.DuplicateSets(f, reviewed).Select(s => s.Size).ToArray();
        // There are three sets: X three times over both drives, Z twice on B and W once on each
        // drive; the two deleted files share an empty hash and form no set.
        Assert.Equal([300_000, 400_000, 280_000], Sizes(DuplicateFilter.All));
        Assert.Equal([300_000, 280_000], Sizes(DuplicateFilter.CrossDrive));
        Assert.Equal([300_000, 400_000], Sizes(DuplicateFilter.SameDrive));
        var set = t.Catalog.DuplicateSets(DuplicateFilter.All, false)[0];
        Assert.Equal((3, 2, 2, false), (set.Copies, set.DriveCount, set.MostOnOneDrive, set.Reviewed));
        // The third figure, 1,280,000, is each set's bytes beyond its first copy: 2 × 300,000 +
        // 400,000 + 280,000.
        Assert.Equal(new DuplicateSummary(3, 7, 1_280_000, 2, 580_000, 2, 700_000, 0, 0), t.Catalog.DuplicateSummary());
        Assert.Equal([(a.Id, "a/clip.mov"), (a.Id, "a/copy.mov"), (b.Id, "clip.mov")],
            t.Catalog.DuplicateCopies(set.Size, set.Hash).Select(f => (f.DriveId, f.Path)));
        // Now 880,000 (both X files and w.mov, which all have a copy on B) moves to the first
        // figure, and y.mov with notes.txt give the 300,005.
        Assert.Equal(new BackupStatus(880_000, 300_005, 0), t.Catalog.BackupStatus(a.Id));

        t.Catalog.MarkDuplicateReviewed(set, true);
        // A reviewed set drops out of the unreviewed listing; asking with reviewed set to true
        // shows it again.
        Assert.Equal([400_000, 280_000], Sizes(DuplicateFilter.All));
        Assert.True(t.Catalog.DuplicateSets(DuplicateFilter.All, true)[0].Reviewed);
        var summary = t.Catalog.DuplicateSummary();
        Assert.Equal((2, 1), (summary.Sets, summary.Reviewed));

        // A further copy brings the set back.
        File.WriteAllText(Path.Combine(bPath, "again.mov"), X);
        using (var manager = new DriveManager(t.Catalog)) manager.Reindex(b)!.Wait();
        HashAll(t.Catalog);
        var back = t.Catalog.DuplicateSets(DuplicateFilter.All, false)[0];
        Assert.Equal((300_000L, 4, false), (back.Size, back.Copies, back.Reviewed));
    }
}
