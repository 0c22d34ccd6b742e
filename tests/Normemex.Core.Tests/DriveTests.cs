/*
 * Drives the drive manager through its main paths: adding folders, mounting and unmounting
 * removable volumes, telling known volumes from new or doubtful ones, ignoring and removing
 * drives, and the free plan's drive limit. It also covers name passes and the reindex's fast lane,
 * the job queue's filters on drive state, the pass states a new file starts with, and pruning of
 * system and generated entries. Events come back through DriveManager.OnEvent, and the tests read
 * them from a queue because name passes raise them from other threads.
 */
namespace Normemex.Core.Tests;

public class DriveTests
{
    /// <summary>
    /// Each helper volume has the same 1000-byte size, filesystem and external flags, so tests
    /// differ only in root, serial and label unless they change a field with a `with` expression.
    /// </summary>
    static VolumeInfo Volume(string root, string? uuid, string name = "Card") => new()
    {
        Root = root, Name = name, Uuid = uuid, Filesystem = "exFAT", TotalBytes = 1000, IsExternal = true, IsSystem = false,
    };

    /// <summary>Name passes run on their own threads, so events are kept in a queue that can be read meanwhile.</summary>
    static System.Collections.Concurrent.ConcurrentQueue<DriveEvent> Events(DriveManager m)
    {
        var events = new System.Collections.Concurrent.ConcurrentQueue<DriveEvent>();
        // The handler is attached before any mount, so the queue also holds events raised while
        // later calls run.
        m.OnEvent += events.Enqueue;
        return events;
    }

    /// <summary>What a volume's arrival raises, as opposed to the name pass that follows it.</summary>
    static bool Offered(DriveEvent e) => e is DriveEvent.NeedsOnboarding or DriveEvent.Ambiguous or DriveEvent.Mounted;

    [Fact]
    public async Task AddFolderCatalogsItsNamesAndAddingAgainReattaches()
    {
        using var t = new TempCatalog();
        var folder = t.Folder("Footage", ("a.mp4", "12345"), ("Trip/b.jpg", "123"), ("Trip/notes.txt", "hello"));
        var m = new DriveManager(t.Catalog);
        var d = m.AddFolder(folder)!;
        await m.Reindex(t.Catalog.Drive(d.Id)!)!;

        // Only the direct children of the root come back for "", and the files inside Trip are
        // reached by asking for "Trip".
        Assert.Equal(["Trip", "a.mp4"], t.Catalog.Children(d.Id, "").Select(f => f.Name));
        Assert.Equal(["b.jpg", "notes.txt"], t.Catalog.Children(d.Id, "Trip").Select(f => f.Name));
        var s = t.Catalog.Stats(d.Id);
        // The 13 bytes are a.mp4 (5) + b.jpg (3) + notes.txt (5); Trip counts as the one folder.
        Assert.Equal((3, 1, 13L), (s.Files, s.Folders, s.Bytes));
        Assert.Equal(1, s.ByKind[FileKind.Video]);
        Assert.Equal(1, s.ByKind[FileKind.Doc]);
        Assert.Equal(3, t.Catalog.Drive(d.Id)!.FileCount);
        // Adding the same folder a second time returns the existing drive rather than a new one.
        Assert.Equal(d.Id, m.AddFolder(folder)!.Id);
        Assert.Single(t.Catalog.Drives());
    }

    [Fact]
    public void ARemovableVolumeIsOnboardedRecognisedIgnoredAndRemoved()
    {
        using var t = new TempCatalog();
        var root = t.Folder("E", ("DCIM/c.jpg", "x"), ("Music/d.mp3", "y"));
        var m = new DriveManager(t.Catalog);
        var events = Events(m);
        var v = Volume(root, "win-vsn:0000ABCD-1000");

        // A volume with an unknown serial raises exactly one event, and it asks for onboarding.
        m.HandleMount(v);
        Assert.IsType<DriveEvent.NeedsOnboarding>(Assert.Single(events));
        // With waitForNames set, the call returns after the name pass, so the two files can be
        // counted at once.
        var d = m.CatalogNewDrive(v, "Card", "green", waitForNames: true);
        Assert.Equal(2, t.Catalog.Stats(d.Id).Files);

        events.Clear();
        // The unmount event carries the drive already marked as not mounted.
        m.HandleUnmount(root);
        Assert.False(Assert.Single(events.OfType<DriveEvent.Unmounted>()).Drive.IsMounted);
        events.Clear();
        // The same serial mounting again is recognised without a question and raises Mounted for
        // the existing drive.
        m.HandleMount(v);
        Assert.Equal(d.Id, Assert.Single(events.OfType<DriveEvent.Mounted>()).Drive.Id);

        // Without a serial, the same label and layout are only offered.
        events.Clear();
        // Even with a lower-case label and 999 total bytes instead of 1000, the drive is still put
        // forward as the candidate, but only as Ambiguous.
        m.HandleMount(Volume(root, null, "card") with { TotalBytes = 999 });
        Assert.Equal(d.Id, Assert.Single(events.OfType<DriveEvent.Ambiguous>()).Candidate.Id);

        var stranger = Volume(t.Folder("F"), "win-vsn:00000001-5");
        // An ignored volume raises none of the arrival events when it mounts.
        m.Ignore(stranger);
        events.Clear();
        m.HandleMount(stranger);
        Assert.DoesNotContain(events, Offered);

        // Removing a drive deletes its catalog row and its file rows; remounting its volume
        // afterwards offers nothing, so the volume is ignored too.
        m.Remove(t.Catalog.Drive(d.Id)!);
        Assert.Null(t.Catalog.Drive(d.Id));
        Assert.Empty(t.Catalog.Read(db => db.Query("SELECT id FROM files")));
        events.Clear();
        m.HandleMount(v);
        Assert.DoesNotContain(events, Offered);
        // Two ignored entries are kept, one named "Card" and one with no name.
        Assert.Equal([null, "Card"], t.Catalog.IgnoredDrives().Select(i => i.Name).Order());
    }

    [Fact]
    public void ASerialLessVolumeIsOnboardedAndOnceChosenIsKnownAtItsNextMount()
    {
        using var t = new TempCatalog();
        var root = t.Folder("G", ("Clips/a.mp4", "x"), ("Music/b.mp3", "y"));
        var m = new DriveManager(t.Catalog);
        var events = Events(m);
        var v = Volume(root, null, "Stick");

        m.HandleMount(v);
        Assert.IsType<DriveEvent.NeedsOnboarding>(Assert.Single(events));
        var d = m.CatalogNewDrive(v, "Stick", "blue", waitForNames: true);

        // Its layout changed while away, so it is only offered; once chosen it is known without a question.
        m.HandleUnmount(root);
        // The new top-level folder is the only change to the volume, and it is enough to stop a
        // silent match for a volume that has no serial.
        Directory.CreateDirectory(Path.Combine(root, "Photos"));
        events.Clear();
        m.HandleMount(v);
        var offer = Assert.Single(events.OfType<DriveEvent.Ambiguous>());
        // Merging the offered volume into the candidate is what lets the next mount be recognised
        // directly.
        m.MergeIntoExisting(offer.Volume, offer.Candidate.Id);
        m.HandleUnmount(root);
        events.Clear();
        m.HandleMount(v);
        Assert.DoesNotContain(events, e => e is DriveEvent.Ambiguous);
        Assert.Equal(d.Id, Assert.Single(events.OfType<DriveEvent.Mounted>()).Drive.Id);
    }

    [Fact]
    public void ANewNamePassWaitsForTheOneItSupersedes()
    {
        using var t = new TempCatalog();
        var m = new DriveManager(t.Catalog);
        using var gate = new ManualResetEventSlim();
        var held = 0;
        // The first pass is held at its first report.
        m.OnEvent += e => { if (e is DriveEvent.Indexing && Interlocked.Exchange(ref held, 1) == 0) gate.Wait(); };
        var d = m.AddFolder(t.Folder("A", ("a.txt", "1")))!;
        // Waits until the first pass is certainly held before the second reindex is asked for.
        Assert.True(SpinWait.SpinUntil(() => held == 1, 5000));
        var second = m.Reindex(t.Catalog.Drive(d.Id)!)!;
        // The second pass has not finished 300 ms later, which shows it waits for the held pass
        // and does not run beside it.
        Assert.False(second.Wait(300));
        gate.Set();
        second.Wait();
    }

    [Fact]
    public void OverlappingPollsOfTheVolumesReportEachChangeOnce()
    {
        using var gate = new ManualResetEventSlim();
        var polls = 0;
        // The first poll is slow and sees the older state.
        var monitor = new VolumeMonitor { Source = () => Interlocked.Increment(ref polls) == 1 && gate.Wait(5000) ? ["E"] : ["E", "F"] };
        var events = new System.Collections.Concurrent.ConcurrentQueue<string>();
        monitor.OnMount += r => events.Enqueue("+" + r);
        monitor.OnUnmount += r => events.Enqueue("-" + r);
        var slow = Task.Run(monitor.Tick);
        Assert.True(SpinWait.SpinUntil(() => polls == 1, 5000));
        // The second tick starts while the first is still inside Source, so the two polls overlap.
        var next = Task.Run(monitor.Tick);
        next.Wait(300);
        gate.Set();
        Task.WaitAll(slow, next);
        // Each change is reported once and in order: the slow poll's older list neither unmounts F
        // nor mounts E a second time.
        Assert.Equal(["+E", "+F"], events);
    }

    [Fact]
    public void TheFreeVersionRefusesAThirdDrive()
    {
        using var t = new TempCatalog();
        var m = new DriveManager(t.Catalog);
        // Two drives fit; both ways of adding a third are refused.
        m.AddFolder(t.Folder("A"));
        m.AddFolder(t.Folder("B"));
        Assert.Throws<DriveLimitException>(() => m.AddFolder(t.Folder("C")));
        Assert.Throws<DriveLimitException>(() => m.CatalogNewDrive(Volume(t.Folder("D"), "win-vsn:1-1"), "D", "blue"));
    }

    [Fact]
    public void SwitchesRenameAndTrashAreStored()
    {
        using var t = new TempCatalog();
        var root = t.Folder("E", ("$RECYCLE.BIN/S-1/old.bin", "12345678"));
        var d = new DriveManager(t.Catalog).CatalogNewDrive(Volume(root, "win-vsn:2-2"), "Card", "blue", waitForNames: true);
        // Each call passes a single named argument, and the final read shows the earlier changes
        // were kept, so unnamed fields stay as they were.
        t.Catalog.UpdateDrive(d.Id, name: "Work");
        t.Catalog.UpdateDrive(d.Id, color: "red");
        t.Catalog.UpdateDrive(d.Id, ocrEnabled: false);
        t.Catalog.UpdateDrive(d.Id, tagsEnabled: false);
        var after = t.Catalog.Drive(d.Id)!;
        Assert.Equal(("Work", "red", false, false), (after.Name, after.Color, after.OcrEnabled, after.TagsEnabled));
        // The name pass measured the recycle bin and did not list it.
        Assert.Equal(8, after.TrashBytes);
        // The 8 bytes are the length of the one file in the recycle bin, and that file is not
        // counted among the drive's files.
        Assert.Equal(0, t.Catalog.Stats(d.Id).Files);
        File.Delete(Path.Combine(root, "$RECYCLE.BIN", "S-1", "old.bin"));
        // MeasureTrash reads the bin again, so removing the file brings the figure to 0.
        t.Catalog.MeasureTrash(d.Id);
        Assert.Equal(0, t.Catalog.Drive(d.Id)!.TrashBytes);
    }

    [Fact]
    public void AFileOnAnUnpluggedDriveOpensWhenItComesBack()
    {
        using var t = new TempCatalog();
        var root = t.Folder("E", ("a.txt", "x"));
        var m = new DriveManager(t.Catalog);
        var opened = new List<string>();
        // The callback replaces the real file opening and records the full path it is given.
        m.OpenFile = (path, _) => opened.Add(path);
        var events = Events(m);
        var v = Volume(root, "win-vsn:3-3");
        var d = m.CatalogNewDrive(v, "Card", "blue", waitForNames: true);
        var file = t.Catalog.Children(d.Id, "").Single();
        m.HandleUnmount(root);

        // Opening a file on an unmounted drive returns false and opens nothing yet; the request is
        // kept as pending for that drive.
        Assert.False(m.Open(file));
        Assert.Empty(opened);
        m.HandleMount(v);
        // The pending open runs at mount, with the mount root joined to the file's catalog path.
        Assert.Equal([Path.Combine(root, "a.txt")], opened);
        Assert.Single(events.OfType<DriveEvent.Opened>());
        Assert.Empty(t.Catalog.PendingOpens(d.Id));
    }

    [Fact]
    public async Task AReindexDelistsWhatIsGoneAndRestartsWhatChanged()
    {
        using var t = new TempCatalog();
        var folder = t.Folder("A", ("keep.txt", "1"), ("gone/x.txt", "2"), ("edit.txt", "3"));
        var m = new DriveManager(t.Catalog);
        var d = m.AddFolder(folder)!;
        await m.Reindex(t.Catalog.Drive(d.Id)!)!;
        // Every row is marked as having its text pass done, so the reindex's effect on pass states
        // can be seen.
        t.Catalog.Write(db => db.Execute("UPDATE files SET pass_text = 1"));
        Directory.Delete(Path.Combine(folder, "gone"), recursive: true);
        // "longer" replaces a single character, so the size changes.
        File.WriteAllText(Path.Combine(folder, "edit.txt"), "longer");

        var p = m.Indexer.FastLane(d.Id, folder, _ => { }, CancellationToken.None);
        // Removed counts the gone folder and the x.txt inside it, 2 in all; Changed counts
        // edit.txt.
        Assert.Equal((2, 1, true), (p.Removed, p.Changed, p.Finished));
        var files = t.Catalog.Children(d.Id, "").ToDictionary(f => f.Name);
        Assert.Equal(["edit.txt", "keep.txt"], files.Keys.Order());
        // Only the changed file has its text pass set back to 0; the untouched file keeps 1.
        Assert.Equal((0, 1), (files["edit.txt"].PassText, files["keep.txt"].PassText));
    }

    [Fact]
    public async Task JobsSkipUnpluggedPausedAndScanningDrives()
    {
        using var t = new TempCatalog();
        var m = new DriveManager(t.Catalog);
        var d = m.AddFolder(t.Folder("A", ("a.txt", "1")))!;
        await m.Reindex(t.Catalog.Drive(d.Id)!)!;
        const string waiting = "f.pass_text = 0 AND f.is_dir = 0";
        Assert.Single(t.Catalog.Jobs(waiting));

        // While a drive is scanning, its files are left out of the default queue but still come
        // back with fresh set to false.
        t.Catalog.SetScanning(d.Id, true);
        Assert.Empty(t.Catalog.Jobs(waiting));
        Assert.Single(t.Catalog.Jobs(waiting, fresh: false));
        t.Catalog.SetScanning(d.Id, false);
        // Pausing the drive also empties the queue.
        t.Catalog.Write(db => db.Execute("UPDATE drives SET paused = 1"));
        Assert.Empty(t.Catalog.Jobs(waiting));
        t.Catalog.Write(db => db.Execute("UPDATE drives SET paused = 0"));
        // An unmounted drive gets no jobs unless mediaOnly is false.
        t.Catalog.MarkUnmounted(d.Id);
        Assert.Empty(t.Catalog.Jobs(waiting));
        Assert.Single(t.Catalog.Jobs(waiting, mediaOnly: false));
        // A column name that is not a pass is refused with ArgumentException.
        Assert.Throws<ArgumentException>(() => t.Catalog.SetPass("size", 1, 1));
    }

    [Fact]
    public void PassesThatDoNotApplyToAKindStartFinished()
    {
        using var t = new TempCatalog();
        var d = SearchTests.Add(t, "A", ("a.jpg", "1"), ("b.pdf", "2"), ("c.wav", "3"), ("d.mov", "4"), ("e.zip", "5"));
        // The nine pass columns are joined into one digit string per file, in the order named
        // below, with rows sorted by name.
        var states = t.Catalog.Read(db => db.Query("""
            SELECT name, pass_thumb || pass_text || pass_ocr || pass_tags || pass_vec || pass_scene || pass_speech
                || pass_faces || pass_meta AS s FROM files ORDER BY name
            """).Select(r => r.Str("s")));
        // thumbnails, text, OCR, tags, meaning, scenes, speech, faces, details
        Assert.Equal(["020002200", "000202222", "022202020", "022000000", "022202222"], states);
        // Only b.pdf has a 0 in the text place, so exactly one text job is pending.
        Assert.Equal(1, t.Catalog.Stats(d.Id).Pending.Text);
    }

    [Fact]
    public async Task PruningTakesOutSystemAndGeneratedFilesWithWhatIsInside()
    {
        using var t = new TempCatalog();
        var m = new DriveManager(t.Catalog);
        var d = m.AddFolder(t.Folder("A", ("a.txt", "1")))!;
        await m.Reindex(t.Catalog.Drive(d.Id)!)!;
        t.Catalog.Write(db =>
        {
            // Four rows are inserted directly: a system folder with one file inside it, and two
            // entries in a Trip folder that has no row of its own.
            foreach (var (path, parent, dir) in new[] { ("System Volume Information", "", 1), ("System Volume Information/x", "System Volume Information", 0),
                         ("Trip/._a.jpg", "Trip", 0), ("Trip/.DS_Store", "Trip", 0) })
                db.Execute("INSERT INTO files (drive_id, path, parent, name, is_dir) VALUES (?, ?, ?, ?, ?)", d.Id, path, parent, path.Split('/')[^1], dir);
        });
        // The five rows drop to 3: the system folder goes together with the file under it.
        t.Catalog.PruneWindowsSystemFiles();
        Assert.Equal(3, t.Catalog.Read(db => db.Int("SELECT count(*) FROM files")));
        // The generated entries go next, and only a.txt remains.
        t.Catalog.PruneGeneratedFiles();
        Assert.Equal(["a.txt"], t.Catalog.Read(db => db.Strings("SELECT path FROM files")));
    }
}
