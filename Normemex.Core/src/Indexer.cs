/*
 * Walks a drive's folder tree and brings its files rows in line with what is on disk. Rows already
 * known are loaded by path before the walk, and entries are written in batches of 500, one
 * transaction each: a matching row is stamped with the new scan generation, a changed one gets
 * fresh sizes and times with its hash and pass states reset, and a new path is inserted. Once the
 * walk completes, rows under folders that could not be read are stamped too, rows still on an
 * older generation are removed, and the drive's totals are updated.
 */
namespace Normemex.Core;

/// <summary>
/// The file-name pass: walks a drive and brings its <c>files</c> rows in line with what is
/// there. Every row seen gets the drive's new scan generation; rows left on an older one are
/// gone from the drive and are delisted.
/// </summary>
public sealed class Indexer(Catalog catalog)
{
    public Catalog Catalog { get; } = catalog;

    /// <summary>Rows written per transaction, and how often progress is reported.</summary>
    const int Batch = 500;

    /// <summary>
    /// Matched case-insensitively and skipped wherever they appear; a skipped folder is never
    /// pushed, so nothing under it is walked.
    /// </summary>
    static readonly HashSet<string> WindowsSystem = new(StringComparer.OrdinalIgnoreCase)
    {
        "$RECYCLE.BIN", "RECYCLER", "System Volume Information", "pagefile.sys", "hiberfil.sys", "swapfile.sys",
        "desktop.ini", "thumbs.db",
    };

    static readonly HashSet<string> Generated = new(StringComparer.OrdinalIgnoreCase)
    {
        ".Spotlight-V100", ".Trashes", ".Trash", ".fseventsd", ".DS_Store", ".TemporaryItems", ".DocumentRevisions-V100",
        ".AppleDouble", "ehthumbs.db",
    };

    internal static bool WindowsSystemNames(string name) => WindowsSystem.Contains(name);

    /// <summary>Also macOS's "._" companion files and per-user ".Trash-1000" folders.</summary>
    internal static bool GeneratedNames(string name) =>
        Generated.Contains(name) || name.StartsWith("._", StringComparison.Ordinal) || name.StartsWith(".Trash-", StringComparison.Ordinal);

    /// <summary>Reads every name under <paramref name="root"/> into the catalog. A cancelled walk delists nothing.</summary>
    public IndexProgress FastLane(long driveId, string root, Action<IndexProgress> progress, CancellationToken ct)
    {
        var p = new IndexProgress { DriveId = driveId };
        // The finally below clears the flag even when Walk throws.
        Catalog.SetScanning(driveId, true);
        try
        {
            Walk(driveId, root, p, progress, ct);
        }
        finally { Catalog.SetScanning(driveId, false); }
        // A cancelled run skips the trash measure and the final report, and Finished stays false.
        if (ct.IsCancellationRequested) return p;
        // The sweep measures the recycle bins on every reindex.
        Catalog.MeasureTrash(driveId);
        p.Finished = true;
        progress(p);
        return p;
    }

    /// <summary>
    /// A row as it stood before this walk, compared against what is on disk to choose between seen,
    /// changed and new.
    /// </summary>
    sealed record Known(long Id, long Size, double Modified, bool IsDir);

    void Walk(long driveId, string root, IndexProgress p, Action<IndexProgress> progress, CancellationToken ct)
    {
        int gen = 0;
        var known = new Dictionary<string, Known>(StringComparer.Ordinal);
        Catalog.Write(db =>
        {
            // Raising the generation and reading it in one write makes every stamp from this walk
            // higher than any older one: at 7 it becomes 8, and rows left at 7 are removed at the
            // end.
            db.Execute("UPDATE drives SET scan_gen = scan_gen + 1 WHERE id = ?", driveId);
            gen = db.Int("SELECT scan_gen FROM drives WHERE id = ?", driveId);
            // Keys are compared ordinally, so paths differing only in case are different rows.
            foreach (var r in db.Cursor("SELECT id, path, size, modified, is_dir FROM files WHERE drive_id = ?", driveId))
                known[r.Str("path")] = new(r.Long("id"), r.Long("size"), r.Dbl("modified"), r.Bool("is_dir"));
        });

        var batch = new List<(string Path, FileSystemInfo Info)>();
        var unreadable = new List<string>();
        // With IgnoreInaccessible off, a folder that cannot be read throws into the catch below
        // instead of silently looking empty; reparse points such as links and junctions are not
        // followed.
        var options = new EnumerationOptions { IgnoreInaccessible = false, AttributesToSkip = FileAttributes.ReparsePoint };
        // A stack makes the walk depth-first; Rel is the path below root with '/' separators, ""
        // for root itself.
        var folders = new Stack<(string Full, string Rel)>();
        folders.Push((root, ""));
        while (folders.Count > 0)
        {
            // Returning here skips the removal step, which is what keeps a cancelled walk from
            // delisting anything.
            if (ct.IsCancellationRequested) return;
            var (full, rel) = folders.Pop();
            try
            {
                foreach (var info in new DirectoryInfo(full).EnumerateFileSystemInfos("*", options))
                {
                    if (WindowsSystemNames(info.Name) || GeneratedNames(info.Name)) continue;
                    // E.g. rel "Photos" and name "a.jpg" give "Photos/a.jpg".
                    var path = rel.Length == 0 ? info.Name : rel + "/" + info.Name;
                    // Folders get rows of their own as well as being queued for walking.
                    if (info is DirectoryInfo) folders.Push((info.FullName, path));
                    batch.Add((path, info));
                    // Store empties the batch after writing it, so progress is reported once per
                    // 500 entries.
                    if (batch.Count >= Batch) { Store(driveId, gen, batch, known, p); progress(p); }
                    if (ct.IsCancellationRequested) return;
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException)
            {
                // What sits in a folder that could not be read is kept, not delisted.
                p.Errors++;
                // The root's rel is "", which restamps the whole drive below.
                unreadable.Add(rel);
            }
        }
        // Writes the last, partial batch.
        Store(driveId, gen, batch, known, p);

        Catalog.Write(db =>
        {
            // Stamps every row under an unreadable folder as seen: for rel "Photos" the test is
            // substr(path, 1, 7) = 'Photos/'; for the root, rel "" makes the first term true for
            // every row.
            foreach (var rel in unreadable)
                db.Execute("UPDATE files SET scan_gen = ? WHERE drive_id = ? AND (? = '' OR substr(path, 1, ?) = ?)",
                    gen, driveId, rel, rel.Length + 1, rel + "/");
            // Counted before the removal so the report says how many went.
            p.Removed = db.Int("SELECT count(*) FROM files WHERE drive_id = ? AND scan_gen < ?", driveId, gen);
            Catalog.DeleteFiles(db, "drive_id = ? AND scan_gen < ?", driveId, gen);
            // file_count leaves out folder rows.
            db.Execute("UPDATE drives SET file_count = (SELECT count(*) FROM files WHERE drive_id = ? AND is_dir = 0), " +
                "last_indexed = ?, top_level = ? WHERE id = ?",
                driveId, Clock.Now, System.Text.Json.JsonSerializer.Serialize(Fingerprint.TopLevel(root)), driveId);
        });
    }

    /// <summary>Writes one batch: new rows, changed rows with their passes started again, and the rest stamped as seen.</summary>
    void Store(long driveId, int gen, List<(string Path, FileSystemInfo Info)> batch, Dictionary<string, Known> known, IndexProgress p)
    {
        // Nothing to write; avoids an empty transaction.
        if (batch.Count == 0) return;
        Catalog.Write(db =>
        {
            // The three statements are prepared once and reused for every entry in the batch.
            using var seen = db.Prepare("UPDATE files SET scan_gen = ? WHERE id = ?");
            using var change = db.Prepare($"UPDATE files SET size = ?, modified = ?, created = ?, hash = NULL, scan_gen = ?, {PassSet} WHERE id = ?");
            using var add = db.Prepare($"""
                INSERT INTO files (drive_id, path, parent, name, ext, size, modified, created, kind, is_dir, scan_gen,
                    pass_thumb, pass_text, pass_ocr, pass_tags, pass_vec, pass_scene, pass_speech, pass_faces, pass_meta)
                VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)
                """);
            foreach (var (path, info) in batch)
            {
                p.Scanned++;
                p.CurrentPath = path;
                bool isDir = info is DirectoryInfo;
                long size = info is FileInfo file ? file.Length : 0;
                double modified = Clock.Seconds(info.LastWriteTimeUtc), created = Clock.Seconds(info.CreationTimeUtc);
                var ext = isDir ? "" : FileKinds.ExtOf(info.Name);
                // Folders finish every pass at once (2), so they never wait on any.
                var states = isDir ? [2, 2, 2, 2, 2, 2, 2, 2, 2] : StartStates(ext);
                // A known row is reused only when it is still the same type, file or folder.
                if (known.TryGetValue(path, out var k) && k.IsDir == isDir)
                {
                    // Unchanged means equal size and a write time within 0.002 seconds.
                    if (k.Size == size && Math.Abs(k.Modified - modified) < 0.002) seen.Execute(gen, k.Id);
                    else { change.Execute([size, modified, created, gen, .. states.Cast<object?>(), k.Id]); p.Changed++; }
                    continue;
                }
                // The parent is everything before the last slash: "Photos/2020/a.jpg" gives
                // "Photos/2020", and a top-level name gives "".
                var slash = path.LastIndexOf('/');
                add.Execute([driveId, path, slash < 0 ? "" : path[..slash], info.Name, ext, size, modified, created,
                    isDir ? null : FileKinds.Raw(FileKinds.KindOf(ext)), isDir, gen, .. states.Cast<object?>()]);
                p.Added++;
            }
        });
        // Cleared so Walk can refill the same list.
        batch.Clear();
    }

    /// <summary>
    /// Column order matches StartStates and the INSERT.
    /// </summary>
    const string PassSet = "pass_thumb = ?, pass_text = ?, pass_ocr = ?, pass_tags = ?, pass_vec = ?, " +
        "pass_scene = ?, pass_speech = ?, pass_faces = ?, pass_meta = ?";

    /// <summary>
    /// Each pass starts waiting (0) where it applies to the file's kind and finished without a
    /// result (2) where it does not, so a drive's waiting work can reach zero.
    /// </summary>
    internal static int[] StartStates(string ext)
    {
        // E.g. "mov" is video: text and OCR get 2, the other seven 0. "pdf" is a document:
        // thumbnails, text, OCR and meaning get 0, the rest 2. An unknown extension waits only for
        // thumbnails and meaning.
        var kind = FileKinds.KindOf(ext);
        int When(bool applies) => applies ? 0 : 2;
        bool picture = kind is FileKind.Image or FileKind.Video, media = picture || kind == FileKind.Audio;
        return
        [
            0,                                                        // thumbnails
            When(kind == FileKind.Doc),                               // text
            When(FileKinds.OcrImageExts.Contains(ext) || ext == "pdf"), // OCR
            When(picture),                                            // tags
            0,                                                        // meaning
            When(kind == FileKind.Video),                             // scenes
            When(kind is FileKind.Video or FileKind.Audio),           // speech
            When(picture),                                            // faces
            When(media),                                              // camera and format details
        ];
    }
}
