/*
 * Connects volume monitoring to the catalog. Mounts and unmounts reported by the monitor, plus
 * folders the catalog already tracks, are matched to catalog drives, marked mounted or unmounted,
 * and announced through OnEvent. Attaching a drive first fires opens queued while it was away,
 * then starts a background file-name pass. Each drive keeps one pass, held with its cancellation
 * source in a lock-guarded table. A new pass is chained after the drive's previous one, and
 * unmount, removal and disposal cancel it. Start subscribes to the monitor and seeds state from
 * the volumes and folders present at that moment.
 */
using Normemex.Core;

namespace Normemex.Core;

public sealed class DriveManager : IDisposable
{
    public Catalog Catalog { get; }
    public Indexer Indexer { get; }
    public event Action<DriveEvent>? OnEvent;
    public VolumeMonitor Monitor { get; } = new();
    /// <summary>
    /// Receives the path and the reveal flag; it defaults to OpenNow, which does nothing off
    /// Windows.
    /// </summary>
    public Action<string, bool> OpenFile { get; set; } = OpenNow;

    /// <summary>
    /// Maps a drive ID to its latest name pass and the source that cancels it; entries are added in
    /// Reindex and removed in CancelIndex, both under _lock.
    /// </summary>
    readonly Dictionary<long, (Task Task, CancellationTokenSource Cts)> _indexTasks = new();
    readonly object _lock = new();

    public DriveManager(Catalog catalog)
    {
        Catalog = catalog;
        Indexer = new Indexer(catalog);
    }

    /// <summary>
    /// Handlers run on whichever thread raises the event, including pool threads from Task.Run and
    /// pass continuations.
    /// </summary>
    void Emit(DriveEvent e) => OnEvent?.Invoke(e);

    public void Start(bool waitForVolumes = false)
    {
        // Clears every drive's mounted flag, so only what is found during this start is marked
        // mounted again.
        Catalog.MarkAllUnmounted();
        // A later mount also re-attaches tracked folders under the new root; the work runs on the
        // thread pool so the monitor's tick is not held up.
        Monitor.OnMount += root => Task.Run(() => MountedAt(root, withFolders: true));
        Monitor.OnUnmount += HandleUnmount;
        // Volumes present at start skip the folder scan because the second sequence attaches every
        // folder drive directly; all seeds run in parallel.
        var seeds = Monitor.Start().Select(root => Task.Run(() => MountedAt(root, false)))
            .Concat(Catalog.Drives().Where(d => d.IsFolder)
                .Select(d => Task.Run(() => AttachFolder(d))))
            .ToArray();
        // The wait covers only the seed tasks; the name passes they start keep running after Start
        // returns.
        if (waitForVolumes) Task.WaitAll(seeds);
        Emit(new DriveEvent.DrivesChanged());
    }

    void MountedAt(string root, bool withFolders)
    {
        var norm = VolumeInfo.NormalizeRoot(root);
        // Only folder drives not yet mounted whose path lies under the new root are attached.
        if (withFolders)
            foreach (var d in Catalog.Drives().Where(d => d.IsFolder && !d.IsMounted && UnderRoot(d.FolderPath!, norm)))
                AttachFolder(d);
        var v = VolumeInfo.ForDrive(root);
        // Internal volumes and roots without volume info stop here, after their folder drives were
        // handled above.
        if (v == null || !v.IsExternal) return;
        HandleMount(v);
    }

    public void HandleMount(VolumeInfo v)
    {
        if (!v.IsExternal) return;
        // Readability is checked before the ignore list, so an unreadable volume is reported even
        // when it is ignored.
        if (!v.IsReadable) { Emit(new DriveEvent.Unreadable(v)); return; }
        if (Catalog.IsIgnored(v)) return;

        // A known match attaches at once, an ambiguous one is handed to listeners with its
        // candidate and similarity, and anything else offers onboarding or reports the drive
        // limit.
        switch (Catalog.Match(v))
        {
            case DriveMatch.Known k: Attach(k.Drive.Id, v); break;
            case DriveMatch.Ambiguous a: Emit(new DriveEvent.Ambiguous(v, a.Candidate, a.Similarity)); break;
            default:
                if (Catalog.CanAddDrive()) Emit(new DriveEvent.NeedsOnboarding(v));
                else Emit(new DriveEvent.DriveLimitReached(v));
                break;
        }
    }

    /// <summary>Catalogs a newly seen volume as a drive.
    ///
    /// <para><paramref name="waitForNames"/> waits out the file-name pass before returning.</para></summary>
    public Drive CatalogNewDrive(VolumeInfo v, string name, string color, bool waitForNames = false)
    {
        if (!Catalog.CanAddDrive()) throw new DriveLimitException();
        // Clears any earlier ignore for this volume so HandleMount's ignore check no longer skips
        // it.
        Catalog.SetIgnored(Catalog.IgnoreKey(v), false);
        var d = Catalog.AddDrive(v, name, color);
        Attach(d.Id, v, waitForNames);
        return d;
    }

    /// <summary>Catalogs a folder the watcher should keep tabs on.</summary>
    public Drive? AddFolder(string path, string color = "blue")
    {
        var full = Path.GetFullPath(path);
        // Strip a trailing separator so comparisons line up.
        var root = Path.GetPathRoot(full);
        // "D:\Photos\" becomes "D:\Photos", while a bare root such as "D:\" keeps its separator
        // because its length equals the root's.
        if (root == null || full.Length > root.Length) full = full.TrimEnd('\\', '/');

        // A drive letter is a volume, not a folder.
        if (root != null && string.Equals(full.TrimEnd('\\', '/'), root.TrimEnd('\\', '/'),
                StringComparison.OrdinalIgnoreCase))
        {
            var letter = VolumeInfo.ForDrive(root);
            // An external drive letter goes through the normal mount path and returns null; a
            // non-external root falls through and is cataloged as a folder.
            if (letter is { IsExternal: true })
            {
                Catalog.SetIgnored(Catalog.IgnoreKey(letter), false);
                HandleMount(letter);
                return null;
            }
        }

        var v = VolumeInfo.ForFolder(full) ?? throw new DirectoryNotFoundException(full);
        // A folder already cataloged under this path, ignoring case and a trailing separator, is
        // re-attached rather than added again, and the drive limit is not checked.
        var existing = Catalog.Drives().FirstOrDefault(d =>
            string.Equals(d.FolderPath?.TrimEnd('\\', '/'), v.Root, StringComparison.OrdinalIgnoreCase));
        if (existing != null) { Attach(existing.Id, v); return existing; }
        if (!Catalog.CanAddDrive()) throw new DriveLimitException();

        var d = Catalog.AddDrive(v, v.Name, color, folderPath: v.Root);
        Attach(d.Id, v);
        return d;
    }

    void AttachFolder(Drive d)
    {
        var path = d.FolderPath;
        if (path == null) return;
        VolumeInfo? v = null;
        try { v = VolumeInfo.ForFolder(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException) { }
        if (v != null) Attach(d.Id, v);
    }

    /// <summary>
    /// Root "/mnt/usb" matches "/mnt/usb" and "/mnt/usb/docs" but not "/mnt/usb2", because the
    /// character after the prefix must be a separator.
    /// </summary>
    static bool UnderRoot(string folder, string root) =>
        folder.StartsWith(root.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase)
        && (folder.Length == root.TrimEnd('\\', '/').Length
            || folder[root.TrimEnd('\\', '/').Length] is '/' or '\\');

    /// <summary>Used when the person has already chosen this drive.</summary>
    public void MergeIntoExisting(VolumeInfo v, long driveId) => Attach(driveId, v);

    public void Ignore(VolumeInfo v) => Catalog.SetIgnored(Catalog.IgnoreKey(v), true);

    public void Remove(Drive d)
    {
        // Stops the name pass, and waits for it, before the drive's rows go.
        if (CancelIndex(d.Id) is { } pass) Task.WaitAny(pass);
        // Uses the UUID as the ignore key, or "fp:" plus the fingerprint when the drive has no
        // UUID.
        Catalog.SetIgnored(d.Uuid ?? ("fp:" + d.Fingerprint), true);
        Catalog.RemoveDrive(d.Id);
        Emit(new DriveEvent.DrivesChanged());
    }

    public void HandleUnmount(string root)
    {
        var norm = VolumeInfo.NormalizeRoot(root);
        // Folder drives under the vanished root are cancelled and unmounted one by one, each with
        // its own Unmounted event.
        foreach (var d in Catalog.Drives().Where(d => d.IsFolder && d.IsMounted && UnderRoot(d.FolderPath!, norm)))
        {
            CancelIndex(d.Id);
            Catalog.MarkUnmounted(d.Id);
            // The drive is re-read so the event carries its unmounted state, and nothing is sent
            // if it was removed meanwhile.
            if (Catalog.Drive(d.Id) is { } cur) Emit(new DriveEvent.Unmounted(cur));
        }
        var drive = Catalog.DriveForMountPath(norm);
        // With no drive at this mount path, the method returns without DrivesChanged, even if
        // folder drives were unmounted above.
        if (drive == null) return;
        CancelIndex(drive.Id);
        Catalog.MarkUnmounted(drive.Id);
        if (Catalog.Drive(drive.Id) is { } d2) Emit(new DriveEvent.Unmounted(d2));
        Emit(new DriveEvent.DrivesChanged());
    }

    void Attach(long driveId, VolumeInfo v, bool waitForNames = false)
    {
        Catalog.MarkMounted(driveId, v);
        Catalog.RecordMount(driveId, v);
        var drive = Catalog.Drive(driveId);
        // A drive removed between marking and reading gets no events, opens or pass.
        if (drive == null) return;
        Emit(new DriveEvent.Mounted(drive));
        Emit(new DriveEvent.DrivesChanged());
        FirePendingOpens(drive);
        // Re-read on every (re)connect. Pending opens fire first: they read by ID, so they
        // do not wait on how long the walk takes.
        var task = Reindex(drive);
        // Blocks only when a pass was actually started; Reindex returns null for a drive without a
        // mount root.
        if (waitForNames) task?.Wait();
    }

    /// <summary>Supersedes any in flight pass, so a remount never leaves two writers on the catalog.</summary>
    public Task? Reindex(Drive drive)
    {
        var root = drive.MountRoot;
        // Without a mount root nothing is cancelled and no pass starts.
        if (root == null) return null;
        var cts = new CancellationTokenSource();
        Task task;
        // The old pass is cancelled and replaced under one lock, and the new one starts only once
        // the old one has ended.
        lock (_lock)
        {
            var old = CancelIndex(drive.Id) ?? Task.CompletedTask;
            task = old.ContinueWith(_ =>
            {
                try
                {
                    // Passing the token means a pass cancelled before it starts never runs; the lazy
                    // cancellation still waits for the pass before it. Other exception types propagate
                    // out of the task and skip the DrivesChanged below.
                    var p = Indexer.FastLane(drive.Id, root, p => Emit(new DriveEvent.Indexing(p)), cts.Token);
                    if (Catalog.Drive(drive.Id) is { } d) Emit(new DriveEvent.IndexFinished(d, p));
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException
                                                  or Microsoft.Data.Sqlite.SqliteException)
                {
                    // The failure only goes to trace output; no event reports it.
                    System.Diagnostics.Trace.WriteLine("reading file names stopped: " + drive.Name + ": " + e.Message);
                }
                Emit(new DriveEvent.DrivesChanged());
            }, cts.Token, TaskContinuationOptions.LongRunning | TaskContinuationOptions.LazyCancellation, TaskScheduler.Default);
            // Replaces the entry under the same lock that removed the old one.
            _indexTasks[drive.Id] = (task, cts);
        }
        return task;
    }

    /// <summary>Signals the drive's pass to stop and hands it back, so a caller can wait for it.</summary>
    Task? CancelIndex(long driveId)
    {
        lock (_lock)
            if (_indexTasks.Remove(driveId, out var entry))
            {
                // Cancel only signals; the pass ends once FastLane observes the token.
                entry.Cts.Cancel();
                return entry.Task;
            }
        return null;
    }

    public bool Open(FileRecord file, bool reveal = false)
    {
        var drive = Catalog.Drive(file.DriveId);
        // An unknown drive returns false without queuing anything.
        if (drive == null) return false;
        var path = file.FullPath(drive);
        if (path != null && (File.Exists(path) || Directory.Exists(path)))
        {
            OpenFile(path, reveal);
            return true;
        }
        // Queue it; it opens when the drive comes back.
        Catalog.QueueOpen(file.Id, reveal);
        return false;
    }

    void FirePendingOpens(Drive drive)
    {
        foreach (var (file, reveal) in Catalog.PendingOpens(drive.Id))
        {
            var path = file.FullPath(drive);
            if (path != null && (File.Exists(path) || Directory.Exists(path)))
            {
                OpenFile(path, reveal);
                Emit(new DriveEvent.Opened(file, drive));
            }
            // Cleared whether or not it opened, so a file that is gone is not retried on every
            // reconnect.
            Catalog.ClearPendingOpen(file.Id);
        }
    }

    public static void OpenNow(string path, bool reveal)
    {
        if (!OperatingSystem.IsWindows()) return;
        // Reveal runs explorer with /select to highlight the item; otherwise the shell opens it
        // with its associated program.
        if (reveal)
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"/select,\"{path}\"")
            { UseShellExecute = false })?.Dispose();
        else
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path)
            { UseShellExecute = true })?.Dispose();
    }

    public void Dispose()
    {
        // The monitor stops first, so no new mount starts a pass while the table is being cleared.
        Monitor.Dispose();
        lock (_lock)
        {
            foreach (var (_, cts) in _indexTasks.Values)
                cts.Cancel();
            _indexTasks.Clear();
        }
    }
}
