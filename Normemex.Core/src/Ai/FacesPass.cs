namespace Normemex.Core.Ai;

/// <summary>
/// Looks at pictures and clips and writes down the people in them, with a clear picture of each
/// person, the basis for finding one person's photos or jumping a clip to where that person is.
/// </summary>
/// <remarks>
/// <para>
/// A picture is loaded with its shorter side at most 1200 pixels and, when <see cref="TurnUpright"/>
/// is on, turned upright from the orientation the camera wrote before its faces are looked for.
/// </para>
/// <para>
/// A clip is read at 960 by 540, one frame every two seconds or every 240th of its length if that is
/// longer, and its faces are folded together by a <see cref="FaceCollector"/> so each person is kept once.
/// </para>
/// <para>
/// Files that came out empty because the person check turned faces down are remembered, and once the
/// check gives up they are marked unstarted so they are read again without it.
/// </para>
/// </remarks>
public sealed class FacesPass : IPass
{
    public Catalog Catalog { get; }
    /// <summary>The face models the detector is loaded from.</summary>
    public FaceModels Models { get; }
    public IPixelLoader Loader { get; }
    public string Name => "faces";

    /// <summary>Whether a file waits for its thumbnail pass before its faces are looked for.</summary>
    public bool WaitForThumbnails { get; set; } = true;

    /// <summary>
    /// Whether a picture is turned upright from the orientation its camera wrote before its faces are
    /// looked for.
    /// </summary>
    public bool TurnUpright { get; set; } = true;

    /// <summary>Whether the catalog has to confirm faces are ready before any work; otherwise installed models are enough.</summary>
    public bool RequireLicense { get; set; } = true;

    /// <summary>
    /// Guards _engine, _noEngineUntil and the Problem they set.
    /// </summary>
    readonly object _lock = new();
    FaceEngine? _engine;
    /// <summary>
    /// MinValue means no wait is in force.
    /// </summary>
    DateTime _noEngineUntil = DateTime.MinValue;

    public FacesPass(Catalog catalog, FaceModels models, IPixelLoader loader)
    {
        Catalog = catalog;
        Models = models;
        Loader = loader;
    }

    /// <summary>
    /// The detector, loaded on the first picture and kept after that. A failed load is not retried
    /// for a minute.
    /// </summary>
    FaceEngine? Engine
    {
        get
        {
            lock (_lock)
            {
                if (_engine is not null) return _engine;
                // Inside the wait no load is tried, and null is returned straight away.
                if (DateTime.UtcNow < _noEngineUntil) return null;
                try { _engine = FaceEngine.Load(Models); }
                catch (Exception e) when (e is not OutOfMemoryException)
                {
                    // Noted rather than swallowed, so why the models would not load is on record.
                    Diagnostics.Shared.Note("face models would not load: " + e.GetType().Name + ": " + e.Message);
                }
                if (_engine is null)
                {
                    _noEngineUntil = DateTime.UtcNow.AddMinutes(1);
                    Problem = "Find people can't start: the face models would not load on this PC.";
                }
                else Problem = null;
                return _engine;
            }
        }
    }

    /// <summary>Why nothing can be found at all, or <c>null</c> while everything is fine.</summary>
    public string? Problem { get; private set; }
    long _looked, _kept;

    /// <summary>Files this pass has finished since it was started, kept or not.</summary>
    public long Looked => Interlocked.Read(ref _looked);

    /// <summary>Faces this pass has stored since it was started.</summary>
    public long Kept => Interlocked.Read(ref _kept);

    int _rereadDone;
    /// <summary>
    /// A concurrent bag, like the Interlocked counters, as Look may run on more than one thread at
    /// a time.
    /// </summary>
    readonly System.Collections.Concurrent.ConcurrentBag<long> _emptiedByCheck = new();

    /// <summary>
    /// Let the detector go, while what it found is kept. The next look loads it again, and any wait
    /// left from an earlier failed load is cleared.
    /// </summary>
    public void Unload()
    {
        lock (_lock)
        {
            _engine?.Dispose();
            _engine = null;              // recreated on the next look
            _noEngineUntil = DateTime.MinValue;
        }
    }

    /// <summary>
    /// Whether there is anything to do here yet: with <see cref="RequireLicense"/> the catalog has to
    /// confirm faces are ready, otherwise the models only have to be installed.
    /// </summary>
    bool Ready => RequireLicense ? Catalog.FacesReady(Models) : Models.Installed;

    /// <inheritdoc/>
    /// <remarks>
    /// True while the folder asked for first (<see cref="Catalog.FacesFirst"/>) still has files waiting.
    /// </remarks>
    public bool Urgent => Ready && Catalog.FacesFirst is { } first && Catalog.Jobs(Waiting + " AND " + Catalog.FacesFirstSql(first), fresh: true, limit: 1).Count > 0;

    /// <summary>Files with no faces looked for yet, on folders that look for faces.</summary>
    const string Waiting = "f.pass_faces = 0 AND f.is_dir = 0 AND d.faces_enabled = 1 AND f.kind IN ('image', 'video')";

    /// <inheritdoc/>
    public IReadOnlyList<Job> NextJobs(int limit)
    {
        if (!Ready) return Array.Empty<Job>();
        // While the load is in its wait, Look would return without marking anything, so no jobs
        // are handed out to be skipped.
        lock (_lock) if (_engine is null && DateTime.UtcNow < _noEngineUntil) return Array.Empty<Job>();

        if (Catalog.FacesFirst is { } first)
        {
            string sql = Waiting + " AND " + Catalog.FacesFirstSql(first);
            // Pictures in the folder asked for first go before its clips; when none are left, any
            // waiting kind there is taken.
            var firstImage = Catalog.Jobs(sql + " AND f.kind = 'image'", fresh: true, limit);
            if (firstImage.Count == 0) firstImage = Catalog.Jobs(sql, fresh: true, limit);
            if (firstImage.Count > 0) return firstImage;
            var (left, all) = Catalog.FacesFirstProgress();
            if (left >= all)
            {
                Diagnostics.Shared.Note($"faces: finished the folder asked for first ({left:N0} of {all:N0})");
                // Once cleared, later calls go straight to the general query.
                Catalog.ClearFacesFirst();
            }
        }

        // The thumbnail wait applies only here, not to the folder asked for first.
        return Catalog.Jobs(Waiting + (WaitForThumbnails ? " AND f.pass_thumb <> 0" : ""), fresh: true, limit);
    }

    /// <inheritdoc/>
    public int MaxBatch => 8;

    /// <summary>The picture extensions whose faces are looked for.</summary>
    internal static readonly HashSet<string> PhotoExts = new(
        FileKinds.OcrImageExts.Concat(MediaInfo.RawPhotoExts), StringComparer.OrdinalIgnoreCase) { "avif" };

    /// <inheritdoc/>
    public void Process(Job job)
    {
        try { Look(job); }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            Diagnostics.Shared.Note($"faces: {job.File.Path}: {e.GetType().Name}: {e.Message}");
            // Only a drive that still answers makes the file count as failed. While the drive is away
            // the file stays waiting, so it is tried again once the drive is back.
            if (job.Drive.MountRoot is { } root && Directory.Exists(root))
                Catalog.SetPass("pass_faces", PassState.Failed, job.File.Id);
        }
    }

    void Look(Job job)
    {
        var engine = Engine;
        if (engine is null || job.FullPath is not { } path) return;
        if (!File.Exists(path))
        {
            // A missing file is marked only while its drive answers; otherwise it is left waiting.
            if (job.Drive.MountRoot is { } root && Directory.Exists(root)) Catalog.SetPass("pass_faces", PassState.Failed, job.File.Id);
            return;
        }

        // A rise in this count while this file comes out empty is what marks the file as emptied
        // by the check.
        long dropped = FaceEngine.CheckDropped;
        List<FoundFace> found;
        if (job.File.Kind == FileKind.Image)
        {
            // An extension that is not read is marked failed rather than left waiting, so it is
            // not offered again.
            if (!PhotoExts.Contains(job.File.Ext.ToLowerInvariant())) { Catalog.SetPass("pass_faces", PassState.Failed, job.File.Id); return; }
            if (Loader.Load(path, 1200) is not { } loaded)
            { Catalog.SetPass("pass_faces", PassState.Failed, job.File.Id); return; }
            var (rgb, w, h) = TurnUpright
                ? FaceEngine.Upright(loaded.Rgb, loaded.W, loaded.H, FaceEngine.Orientation(path))
                : loaded;
            // Pictures have no time, so t is null.
            found = engine.FacesIn(rgb, w, h, null);
        }
        else
        {
            // Without ffmpeg the clip is left waiting, not failed.
            if (!Ffmpeg.Available) return;
            // The length comes from the catalog, then from a probe, then 0, which gives the
            // 2-second minimum gap. For example, a 600 s clip gives a gap of 2.5 s and about 240
            // frames, and a 300 s clip gives 2 s and about 150 frames.
            double duration = job.File.Duration ?? Ffmpeg.Probe(path).Item1 ?? 0;
            double gap = Math.Max(2, duration / 240);
            FaceCollector people = new(engine);
            Ffmpeg.Frames(path, gap, 960, 540, (t, bgra) =>
            {
                people.Add(Pixels.BgraToRgb(bgra, 960, 540), 960, 540, t);
                return true;      // a clip with no one in it is read the whole way through
            }, timeoutMs: 1_800_000);

            // A decode cut short by the drive coming away stores nothing, so the file is left alone to be
            // read the next time it answers.
            if (!File.Exists(path) && (job.Drive.MountRoot is not { } root || !Directory.Exists(root))) return;
            found = people.Found;
        }
        Catalog.StoreFaces(job.Drive.Id, job.File.Id, found);

        // Counts only files that reached StoreFaces, with or without faces; the early returns
        // above are not counted.
        long looked = Interlocked.Increment(ref _looked);
        Interlocked.Add(ref _kept, found.Count);
        // The cap bounds memory; files emptied beyond 5000 are not read again. Nothing is added
        // once the check has given up, since the re-read has taken or will take its list.
        if (found.Count == 0 && FaceEngine.CheckDropped > dropped && !FaceEngine.CheckGaveUp && _emptiedByCheck.Count < 5000)
        {
            _emptiedByCheck.Add(job.File.Id);
        }
        // Once the check has given up, the files it emptied are read again once, without it.
        if (FaceEngine.CheckGaveUp && Interlocked.Exchange(ref _rereadDone, 1) == 0)
        {
            // The exchange lets only the first call that sees the check give up do this, once for
            // this pass. Distinct is needed because the bag can hold a file more than once.
            var orphans = _emptiedByCheck.Distinct().ToList();
            foreach (long file in orphans) Catalog.SetPass("pass_faces", PassState.Unstarted, file);
            Diagnostics.Shared.Note($"faces: reading {orphans.Count:N0} photos and clips again without the person check");
        }

        // Notes on the first file and then every 200th.
        if (looked == 1 || looked % 200 == 0)
            Diagnostics.Shared.Note($"faces: looked through {looked:N0} since opening, kept {Kept:N0} faces, person check turned down {FaceEngine.CheckDropped:N0}");
    }
}
