namespace Normemex.Core;

// Files: the passes' work queue, their states, the text they store and what a drive holds.
public sealed partial class Catalog
{
    static readonly HashSet<string> PassColumns =
        ["pass_thumb", "pass_text", "pass_ocr", "pass_tags", "pass_vec", "pass_scene", "pass_speech", "pass_faces", "pass_meta"];

    /// <summary>A column name cannot be a parameter, so only the pass columns are let through.</summary>
    static string PassColumn(string column) => PassColumns.Contains(column)
        ? column : throw new ArgumentException("not a pass column: " + column, nameof(column));

    /// <summary>
    /// Up to <paramref name="limit"/> files that <paramref name="where"/> picks over <c>f</c>
    /// (files) and <c>d</c> (drives). <paramref name="mediaOnly"/> keeps to drives that are
    /// plugged in and not paused, <paramref name="fresh"/> to drives whose names are not being
    /// read right now, and <paramref name="sizeOrder"/> takes the smallest files first.
    /// </summary>
    public IReadOnlyList<Job> Jobs(string where, bool fresh = true, int limit = 100, bool mediaOnly = true, bool sizeOrder = false)
    {
        var rows = Read(db => db.Query($"""
            SELECT f.* FROM files f JOIN drives d ON d.id = f.drive_id
            WHERE ({where}) {(mediaOnly ? "AND d.is_mounted = 1 AND d.paused = 0" : "")} {(fresh ? NotScanningSql("f.drive_id") : "")}
            ORDER BY {(sizeOrder ? "f.size, f.id" : "f.id")} LIMIT ?
            """, limit).Select(FileRecord.From).ToList());
        if (rows.Count == 0) return [];
        var drives = Drives().ToDictionary(d => d.Id);
        return rows.Where(f => drives.ContainsKey(f.DriveId)).Select(f => new Job(f, drives[f.DriveId])).ToList();
    }

    /// <summary>0 waiting, 1 done, 2 finished without a result.</summary>
    public void SetPass(string column, int state, long fileId) =>
        Write(db => db.Execute($"UPDATE files SET {PassColumn(column)} = ? WHERE id = ?", state, fileId));

    /// <summary>A condition, starting with AND, that leaves out drives whose names are being read.</summary>
    public string NotScanningSql(string driveIdColumn) => $"AND {driveIdColumn} NOT IN (SELECT drive_id FROM scanning)";

    /// <summary>Marks a drive as being scanned, or no longer.</summary>
    internal void SetScanning(long driveId, bool scanning) => Write(db => db.Execute(scanning
        ? "INSERT OR IGNORE INTO scanning (drive_id) VALUES (?)"
        : "DELETE FROM scanning WHERE drive_id = ?", driveId));

    /// <summary>Counts only work that will be done: a pass that does not apply to a file starts it finished.</summary>
    public DriveStats Stats(long driveId) => Read(db =>
    {
        var r = db.QueryOne("""
            SELECT count(*) FILTER (WHERE f.is_dir = 0) AS files, count(*) FILTER (WHERE f.is_dir = 1) AS folders,
                coalesce(sum(f.size) FILTER (WHERE f.is_dir = 0), 0) AS bytes,
                count(*) FILTER (WHERE f.is_dir = 0 AND f.pass_thumb = 0) AS thumbs,
                count(*) FILTER (WHERE f.is_dir = 0 AND (f.pass_text = 0 OR f.pass_meta = 0)) AS passes,
                count(*) FILTER (WHERE f.is_dir = 0 AND f.pass_text = 0) AS text,
                count(*) FILTER (WHERE f.is_dir = 0 AND f.pass_ocr = 0 AND d.ocr_enabled = 1) AS ocr,
                count(*) FILTER (WHERE f.is_dir = 0 AND f.pass_tags = 0 AND d.tags_enabled = 1) AS tags,
                count(*) FILTER (WHERE f.is_dir = 0 AND f.pass_vec = 0) AS vec,
                count(*) FILTER (WHERE f.is_dir = 0 AND f.pass_scene = 0) AS scenes,
                count(*) FILTER (WHERE f.is_dir = 0 AND f.pass_thumb <> 0 AND f.pass_text <> 0 AND f.pass_meta <> 0) AS ready
            FROM files f JOIN drives d ON d.id = f.drive_id WHERE f.drive_id = ?
            """, driveId)!;
        var byKind = db.Query("SELECT kind, count(*) AS n FROM files WHERE drive_id = ? AND is_dir = 0 GROUP BY kind", driveId)
            .GroupBy(k => FileKinds.Parse(k.StrOrNull("kind")))
            .ToDictionary(g => g.Key, g => g.Sum(k => k.Int("n")));
        return new DriveStats(r.Int("files"), r.Int("folders"), r.Long("bytes"), byKind,
            (r.Int("thumbs"), r.Int("passes"), r.Int("text"), r.Int("ocr"), r.Int("tags"), r.Int("vec")),
            r.Int("scenes"), r.Int("ready"));
    });

    /// <summary>The files and folders directly in <paramref name="folder"/> ("" is the root), folders first.</summary>
    public IReadOnlyList<FileRecord> Children(long driveId, string folder) => Read(db => db.Query(
        "SELECT * FROM files WHERE drive_id = ? AND parent = ? ORDER BY is_dir DESC, name COLLATE NOCASE",
        driveId, folder).Select(FileRecord.From).ToList());

    // ---- Text ----------------------------------------------------------------------------------

    /// <summary>Replaces the file's text from <paramref name="source"/> (null: nothing readable) and marks the pass done.</summary>
    public void StoreText(long fileId, string? text, string source, string passColumn) => Write(db =>
    {
        db.Execute("DELETE FROM texts WHERE file_id = ? AND source = ?", fileId, source);
        if (text is not null)
            db.Execute("INSERT INTO texts (file_id, source, text) VALUES (?, ?, ?)",
                fileId, source, text[..Math.Min(text.Length, TextExtractor.MaxChars)]);
        db.Execute($"UPDATE files SET {PassColumn(passColumn)} = 1 WHERE id = ?", fileId);
    });

    /// <summary>The file's own text and what OCR read, or null when there is neither.</summary>
    public string? Text(long fileId)
    {
        var parts = Read(db => db.Strings("SELECT text FROM texts WHERE file_id = ? ORDER BY source", fileId));
        return parts.Count == 0 ? null : string.Join("\n", parts);
    }

    /// <summary>Speech applies to video and audio: how many there are on the drive, and how many still wait.</summary>
    public (int Total, int Left) SpeechProgress(long driveId) => Read(db =>
    {
        var r = db.QueryOne("""
            SELECT count(*) AS total, count(*) FILTER (WHERE pass_speech = 0) AS left FROM files
            WHERE drive_id = ? AND is_dir = 0 AND kind IN ('video', 'audio')
            """, driveId)!;
        return (r.Int("total"), r.Int("left"));
    });

    /// <summary>Files the copies pass still has to hash, plugged in or not.</summary>
    public int PendingHashes() => Read(db => db.Int(
        $"SELECT count(*) FROM files WHERE is_dir = 0 AND {UnhashedSql}", SampleHash.MinSize, SampleHash.MinSize));

    /// <summary>
    /// A file the copies pass still has to hash, over the columns of <c>files</c> unqualified,
    /// with <see cref="SampleHash.MinSize"/> for both placeholders.
    /// </summary>
    const string UnhashedSql = """
        pkg = 0 AND hash IS NULL AND size >= ?
          AND size IN (SELECT size FROM files WHERE is_dir = 0 AND size >= ? GROUP BY size HAVING count(*) > 1)
        """;

    // ---- Read failures and pending opens -----------------------------------------------------

    public void RecordReadFailure(long fileId, long driveId, string message) => Write(db => db.Execute(
        "INSERT OR REPLACE INTO read_failures (file_id, drive_id, message, at) VALUES (?, ?, ?, ?)",
        fileId, driveId, message, Clock.Now));

    public void ClearReadFailure(long fileId) => Write(db => db.Execute("DELETE FROM read_failures WHERE file_id = ?", fileId));

    public int ReadFailureCount(long driveId) => Read(db => db.Int("SELECT count(*) FROM read_failures WHERE drive_id = ?", driveId));

    public void QueueOpen(long fileId, bool reveal) => Write(db => db.Execute(
        "INSERT OR REPLACE INTO pending_opens (file_id, reveal, queued) VALUES (?, ?, ?)", fileId, reveal, Clock.Now));

    public IReadOnlyList<(FileRecord File, bool Reveal)> PendingOpens(long driveId) => Read(db => db.Query("""
        SELECT f.*, p.reveal FROM pending_opens p JOIN files f ON f.id = p.file_id WHERE f.drive_id = ? ORDER BY p.queued
        """, driveId).Select(r => (FileRecord.From(r), r.Bool("reveal"))).ToList());

    public void ClearPendingOpen(long fileId) => Write(db => db.Execute("DELETE FROM pending_opens WHERE file_id = ?", fileId));

    // ---- Pruning -----------------------------------------------------------------------------

    /// <summary>Takes out what Windows keeps on a drive for itself: recycle bins, volume information, page files.</summary>
    public void PruneWindowsSystemFiles() => Prune(Indexer.WindowsSystemNames);

    /// <summary>Takes out what other programs leave behind: Finder's and Spotlight's files, thumbnail caches.</summary>
    public void PruneGeneratedFiles() => Prune(Indexer.GeneratedNames);

    /// <summary>Deletes the rows of files and folders whose name <paramref name="skip"/> picks, with whatever lies inside.</summary>
    void Prune(Func<string, bool> skip)
    {
        var found = Read(db => db.Query("SELECT id, drive_id, path, is_dir, name FROM files")
            .Where(r => skip(r.Str("name"))).ToList());
        if (found.Count == 0) return;
        Write(db =>
        {
            foreach (var r in found)
            {
                DeleteFiles(db, "id = ?", r.Long("id"));
                if (r.Bool("is_dir"))
                    DeleteFiles(db, "drive_id = ? AND substr(path, 1, ?) = ?", r.Long("drive_id"), r.Str("path").Length + 1, r.Str("path") + "/");
            }
        });
    }
}
