/*
 * Sets a clip's in and out points through the catalog, then checks ordering, notes, removal and
 * export to FCPXML, Premiere XML and EDL. It also shows that SelectPath follows the live file
 * while its drive is mounted and falls back to the stored media path once the drive is gone.
 */
namespace Normemex.Core.Tests;

public class SelectsTests
{
    [Fact]
    public void SelectsAreKeptInOrderWithNotesAndExportToThreeFormats()
    {
        using var t = new TempCatalog();
        var added = SearchTests.Add(t, "A", ("shoot/clip.mov", "not really a film"));
        var clip = t.Catalog.Children(added.Id, "shoot").Single();
        // The stored media path points somewhere else on purpose, so the fallback after unmounting
        // can be told apart from the live path.
        var media = new SelectMedia { Path = @"E:\shoot\clip.mov", Duration = 60, HasVideo = true, HasAudio = true };

        // Marked the wrong way round, stored the right way.
        t.Catalog.AddSelect(clip.Id, 5, 2, "", media);
        t.Catalog.AddSelect(clip.Id, 10, 12.5, "", media);
        // An in point equal to its out point is refused.
        var ex = Assert.Throws<ArgumentException>(() => t.Catalog.AddSelect(clip.Id, 7, 7, "", media));
        Assert.Contains("same moment", ex.Message);
        var list = t.Catalog.Selects();
        Assert.Equal(2, list.Count);
        var (first, second) = (list[0], list[1]);
        // Marked as 5 and 2, the select is kept with in 2 and out 5, and it takes its name from
        // the file and its drive from the drive the file is on.
        Assert.Equal((2.0, 5.0, "clip.mov", added.Id), (first.In, first.Out, first.Name, first.DriveId));

        // The new order comes from the list of ids, first to last.
        t.Catalog.ReorderSelects([second.Id, first.Id]);
        Assert.Equal([second.Id, first.Id], t.Catalog.Selects().Select(s => s.Id));
        t.Catalog.SetSelectNote(second.Id, "good take");
        t.Catalog.RemoveSelect(first.Id);
        var kept = Assert.Single(t.Catalog.Selects());
        Assert.Equal((second.Id, "good take", 60.0), (kept.Id, kept.Note, kept.Media.Duration));

        var here = Path.Combine(t.Root, "A", "shoot", "clip.mov");
        Assert.Equal(here, t.Catalog.SelectPath(kept));
        var items = t.Catalog.Selects().Select(s => new SelectsExport.Item(s, t.Catalog.SelectPath(s))).ToList();
        Assert.Contains(SelectsExport.FileUrl(here), SelectsExport.Write(SelectsFormat.Fcpxml, items, "Test"));
        // The frame values imply a rate of 30 per second: 10 × 30 = 300 and 12.5 × 30 = 375, and
        // the EDL writes 12.5 s as 12 seconds plus 15 frames.
        Assert.Contains("<in>300</in><out>375</out>", SelectsExport.Write(SelectsFormat.Premiere, items, "Test"));
        Assert.Contains("00:00:10:00 00:00:12:15", SelectsExport.Write(SelectsFormat.Edl, items, "Test"));

        t.Catalog.MarkUnmounted(added.Id);
        // With the drive unmounted, the path recorded when the select was made is what is
        // returned.
        Assert.Equal(@"E:\shoot\clip.mov", t.Catalog.SelectPath(kept));
        t.Catalog.ClearSelects();
        Assert.Empty(t.Catalog.Selects());
    }
}
