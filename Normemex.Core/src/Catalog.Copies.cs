namespace Normemex.Core;

/// <summary>Which sets the copies window lists.</summary>
public enum DuplicateFilter
{
    All,
    /// <summary>The same file on two or more drives.</summary>
    CrossDrive,
    /// <summary>Extra copies sitting on one drive.</summary>
    SameDrive,
}

// Copies: files whose size and sampled hash match, across drives and on one drive.
public sealed partial class Catalog
{
    /// <summary>
    /// Every set of two or more files with the same size and hash, as <c>sets</c>: copies, how
    /// many drives hold them, the most on one drive, and whether the set was marked OK at its
    /// present count. A review remembers the count it saw, so a further copy opens the set again.
    /// An empty hash (unreadable) or none (not checked) makes no set.
    /// </summary>
    const string SetsSql = """
        WITH per_drive AS (
            SELECT size, hash, drive_id, count(*) AS n FROM files WHERE is_dir = 0 AND hash <> '' GROUP BY size, hash, drive_id),
        grouped AS (
            SELECT size, hash, sum(n) AS copies, count(*) AS drives, max(n) AS most FROM per_drive
            GROUP BY size, hash HAVING sum(n) > 1),
        sets AS (
            SELECT g.*, coalesce(r.copies >= g.copies, 0) AS reviewed FROM grouped g
            LEFT JOIN duplicate_reviews r ON r.size = g.size AND r.hash = g.hash)
        """;

    /// <summary>
    /// The counts leave out sets marked OK. Each set's extra copies are split so the two byte
    /// totals add up to the waste: one copy per further drive counts as on another drive, the
    /// rest as extra on the same drive.
    /// </summary>
    public DuplicateSummary DuplicateSummary()
    {
        var r = Read(db => db.QueryOne($"""
            {SetsSql}
            SELECT count(*) FILTER (WHERE NOT reviewed) AS sets,
                coalesce(sum(copies) FILTER (WHERE NOT reviewed), 0) AS copies,
                coalesce(sum(size * (copies - 1)) FILTER (WHERE NOT reviewed), 0) AS wasted,
                count(*) FILTER (WHERE NOT reviewed AND drives > 1) AS cross_sets,
                coalesce(sum(size * (drives - 1)) FILTER (WHERE NOT reviewed AND drives > 1), 0) AS cross_bytes,
                count(*) FILTER (WHERE NOT reviewed AND most > 1) AS same_sets,
                coalesce(sum(size * (copies - drives)) FILTER (WHERE NOT reviewed AND most > 1), 0) AS same_bytes,
                count(*) FILTER (WHERE reviewed) AS reviewed
            FROM sets
            """))!;
        return new DuplicateSummary(r.Int("sets"), r.Int("copies"), r.Long("wasted"), r.Int("cross_sets"), r.Long("cross_bytes"),
            r.Int("same_sets"), r.Long("same_bytes"), r.Int("reviewed"), PendingHashes());
    }

    /// <summary>The 300 sets that waste the most space, as the window shows them.</summary>
    public IReadOnlyList<DuplicateSet> DuplicateSets(DuplicateFilter filter, bool includeReviewed)
    {
        var which = filter switch
        {
            DuplicateFilter.CrossDrive => "drives > 1",
            DuplicateFilter.SameDrive => "most > 1",
            _ => "1",
        };
        return Read(db => db.Query($"""
            {SetsSql}
            SELECT * FROM sets WHERE {which} {(includeReviewed ? "" : "AND NOT reviewed")}
            ORDER BY size * (copies - 1) DESC, size DESC, hash LIMIT 300
            """).Select(r => new DuplicateSet(r.Long("size"), r.Str("hash"), r.Int("copies"), r.Int("drives"), r.Int("most"),
                r.Bool("reviewed"))).ToList());
    }

    /// <summary>Every file in the set, by drive and path.</summary>
    public IReadOnlyList<FileRecord> DuplicateCopies(long size, string hash) => Read(db => db.Query(
        "SELECT * FROM files WHERE is_dir = 0 AND size = ? AND hash = ? ORDER BY drive_id, path", size, hash)
        .Select(FileRecord.From).ToList());

    /// <summary>Marks the set OK at the number of copies it has now, or takes the mark away.</summary>
    public void MarkDuplicateReviewed(DuplicateSet set, bool reviewed) => Write(db =>
    {
        if (!reviewed) db.Execute("DELETE FROM duplicate_reviews WHERE size = ? AND hash = ?", set.Size, set.Hash);
        else db.Execute("INSERT OR REPLACE INTO duplicate_reviews (size, hash, copies) VALUES (?, ?, ?)", set.Size, set.Hash, set.Copies);
    });

    /// <summary>
    /// The drive's bytes in three parts: also on another drive, only here, and still waiting for
    /// the copies pass. A file the pass never checks (too small, no file of its size, unreadable)
    /// counts as only here.
    /// </summary>
    public BackupStatus BackupStatus(long driveId)
    {
        var r = Read(db => db.QueryOne($"""
            SELECT coalesce(sum(f.size) FILTER (WHERE f.hash <> '' AND EXISTS (SELECT 1 FROM files o
                    WHERE o.size = f.size AND o.hash = f.hash AND o.drive_id <> f.drive_id AND o.is_dir = 0)), 0) AS backed,
                coalesce(sum(f.size) FILTER (WHERE {UnhashedSql}), 0) AS unknown,
                coalesce(sum(f.size), 0) AS total
            FROM files f WHERE f.drive_id = ? AND f.is_dir = 0
            """, SampleHash.MinSize, SampleHash.MinSize, driveId))!;
        return new BackupStatus(r.Long("backed"), r.Long("total") - r.Long("backed") - r.Long("unknown"), r.Long("unknown"));
    }
}
