/*
 * Each test catalogs temporary folders through the same drive manager the program uses, then asks
 * a Searcher questions made of plain words, quoted phrases, filter words and SearchFilters menus.
 * Files come from TempCatalog, and Add turns a folder into a drive whose names are stored before
 * it returns, which the other test classes rely on too. Later tests write extracted text, tags,
 * scenes, speech and faces straight into the catalog to show that each of them leads a search back
 * to its file and explains why it matched.
 */
namespace Normemex.Core.Tests;

public class SearchTests
{
    /// <summary>Catalogs a folder of the given files the way the program does and waits for its names.</summary>
    internal static Drive Add(TempCatalog t, string name, params (string Path, string Text)[] files) =>
        Add(t, t.Folder(name, files));

    /// <summary>
    /// Opens a DriveManager only for this call, registers the folder as a drive, and looks the
    /// drive up again in the catalog by the returned Id.
    /// </summary>
    internal static Drive Add(TempCatalog t, string folder)
    {
        using var manager = new DriveManager(t.Catalog);
        var drive = t.Catalog.Drive(manager.AddFolder(folder)!.Id)!;
        // Reindex hands back a task, and blocking on it means the file names are stored before any
        // search runs; without the wait a query could see an empty drive.
        manager.Reindex(drive)!.Wait();
        return drive;
    }

    /// <summary>
    /// Sorting the names lets an assertion check which files matched without depending on their
    /// rank.
    /// </summary>
    static List<string> Names(IEnumerable<SearchResult> results) => results.Select(r => r.File.Name).Order().ToList();

    [Fact]
    public void QueryWordsAndFiltersNarrowTheResults()
    {
        using var t = new TempCatalog();
        var folder = t.Folder("work", ("holiday/beach party.mp4", "x"), ("holiday/beach notes.txt", "x"), ("music/beach.wav", "x"),
            ("big.mov", "x"), ("old beach.jpg", "x"));
        // Dating this file in 2019 makes it the only match for the "2019" word and for the 2019
        // date range further down.
        File.SetLastWriteTime(Path.Combine(folder, "old beach.jpg"), new DateTime(2019, 6, 1));
        // Setting the length gives a 600,000,000-byte file without writing its contents, so
        // "large" picks out big.mov alone.
        using (var big = File.OpenWrite(Path.Combine(folder, "big.mov"))) big.SetLength(600_000_000);
        var work = Add(t, folder);
        var archive = Add(t, "archive", ("beach tapes.mp4", "x"));
        var s = new Searcher(t.Catalog);

        // Five names hold "beach": party, notes, beach.wav and old beach.jpg on the work drive,
        // plus the tapes on the archive drive; big.mov does not.
        Assert.Equal(5, s.Search("beach").Count);
        Assert.Equal(["beach party.mp4"], Names(s.Search("\"beach party\"")));
        // The word naming the second drive's folder narrows the results to that drive's files.
        Assert.Equal(["beach tapes.mp4"], Names(s.Search("archive beach")));
        // "videos" keeps the two .mp4 names, and big.mov drops out only because it lacks "beach".
        Assert.Equal(["beach party.mp4", "beach tapes.mp4"], Names(s.Search("videos beach")));
        Assert.Equal(["beach.wav"], Names(s.Search(".wav")));
        Assert.Equal(["beach notes.txt"], Names(s.Search("ext:txt beach")));
        Assert.Equal(["beach notes.txt", "beach party.mp4"], Names(s.Search("in:holiday beach")));
        Assert.Equal(["big.mov"], Names(s.Search("large")));
        Assert.Equal(["old beach.jpg"], Names(s.Search("beach 2019")));
        // Once the drive is marked unmounted, the "plugged" word leaves its files out.
        t.Catalog.MarkUnmounted(archive.Id);
        Assert.DoesNotContain("beach tapes.mp4", Names(s.Search("plugged beach")));
        // The filter menus, built the way AppModel.BuildFilters builds them.
        Assert.Equal(["beach tapes.mp4"], Names(s.Search("beach", new SearchFilters { DriveIds = { archive.Id } })));
        Assert.Equal(["old beach.jpg"], Names(s.Search("beach", new SearchFilters
        {
            ModifiedAfter = new DateTimeOffset(new DateTime(2019, 1, 1)), ModifiedBefore = new DateTimeOffset(new DateTime(2020, 1, 1)),
        })));
        // The drive word asks for the archive while the menu allows only the work drive, so
        // nothing meets both.
        Assert.Empty(s.Search("archive beach", new SearchFilters { DriveIds = { work.Id } }));
    }

    [Fact]
    public void AWordInADocumentsTextFindsIt()
    {
        using var t = new TempCatalog();
        Add(t, "docs", ("report.txt", "The quarterly zebra figures are in."), ("other.txt", "nothing here"));
        // TextPass reads and stores each document's text here, because only stored text can be
        // searched.
        foreach (var job in t.Catalog.Jobs("f.pass_text = 0 AND f.is_dir = 0")) new TextPass(t.Catalog).Process(job);

        var hit = Assert.Single(new Searcher(t.Catalog).Search("zebra"));
        Assert.Equal(("report.txt", "text: zebra"), (hit.File.Name, hit.Why));
        // The index follows the stored text: text read again without the word no longer finds it.
        t.Catalog.StoreText(hit.File.Id, null, "native", "pass_text");
        Assert.Empty(new Searcher(t.Catalog).Search("zebra"));
    }

    [Fact]
    public void MoreWordsRankFirstAndAPhraseMustBeThere()
    {
        using var t = new TempCatalog();
        Add(t, "f", ("red fox.txt", ""), ("red fox jumps.txt", ""), ("blue.txt", ""), ("trip/fox.txt", ""));
        var s = new Searcher(t.Catalog);

        var ranked = s.Search("red fox jumps");
        // Ranked order is kept here on purpose: the file holding all three words comes before the
        // one holding two.
        Assert.Equal(["red fox jumps.txt", "red fox.txt"], ranked.Take(2).Select(r => r.File.Name));
        Assert.Equal(["fox.txt", "red fox jumps.txt", "red fox.txt"], Names(s.Search("fox")));
        // red fox.txt has both words but not the quoted phrase, so it is dropped.
        Assert.Equal(["red fox jumps.txt"], Names(s.Search("\"fox jumps\" red")));
        // A file found through its folder says so.
        var first = s.Search("trip fox")[0];
        Assert.Equal(("fox.txt", "path"), (first.File.Name, first.Why));
        // A query made only of punctuation finds nothing.
        Assert.Empty(s.Search("!!!"));
    }

    [Fact]
    public void TagsScenesSpeechAndPeopleFindTheirFiles()
    {
        using var t = new TempCatalog();
        Add(t, "f", ("a.mp4", ""), ("b.mp4", ""), ("c.jpg", ""), ("d.jpg", ""));
        // Maps each file name to its row id, and every name in this folder is different.
        var ids = t.Catalog.Read(db => db.Query("SELECT id, name FROM files").ToDictionary(r => r.Str("name"), r => r.Long("id")));
        t.Catalog.StoreTags(ids["c.jpg"], [("mountain", 0.9f)], "clip");
        // Scenes are stored as time, caption and on-screen text, and the second scene's on-screen
        // text holds the word searched for below.
        t.Catalog.StoreScenes(ids["a.mp4"], [(4.0, "lighthouse, coast", ""), (12.5, "dock", "HARBOUR TOURS")]);
        t.Catalog.Write(db =>
        {
            db.Execute("INSERT INTO speech_segments (file_id, t0, t1, text) VALUES (?, 30, 33, 'we met the walrus')", ids["b.mp4"]);
            db.Execute("INSERT INTO people (id, name) VALUES (7, 'Ann Lee')");
            // Links d.jpg to person 7, which is what the name search follows.
            db.Execute("INSERT INTO faces (file_id, drive_id, vector, model, person_id) VALUES (?, 1, x'00', 'm', 7)", ids["d.jpg"]);
        });
        var s = new Searcher(t.Catalog);

        Assert.Equal("tag: mountain", Assert.Single(s.Search("mountain")).Why);
        var scene = Assert.Single(s.Search("harbour"));
        // The hit carries the scene's time, and the reason puts the on-screen text before the
        // caption.
        Assert.Equal((12.5, "scene: HARBOUR TOURS dock"), (scene.SceneTime, scene.Why));
        var said = Assert.Single(s.Search("walrus"));
        // A speech hit carries the start of its segment, 30 s, as its time.
        Assert.Equal((30.0, "b.mp4"), (said.SceneTime, said.File.Name));
        // People are Pro: behind the gate the name finds the person's files, below it nothing.
        Assert.Equal(["d.jpg"], Names(s.Find("ann lee", null, true)));
        Assert.Empty(s.Search("ann lee"));
        // Scenes returns the two text fields in the reverse of the order StoreScenes took them.
        Assert.Equal([(4.0, "", "lighthouse, coast"), (12.5, "HARBOUR TOURS", "dock")], t.Catalog.Scenes(ids["a.mp4"]));
    }
}
