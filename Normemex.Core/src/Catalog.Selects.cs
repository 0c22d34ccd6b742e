namespace Normemex.Core;

/// <summary>The edit formats selects export to.</summary>
public enum SelectsFormat
{
    /// <summary>Final Cut Pro and DaVinci Resolve.</summary>
    Fcpxml,
    /// <summary>Premiere XML (xmeml v4), which Resolve reads too.</summary>
    Premiere,
    /// <summary>CMX 3600.</summary>
    Edl,
}

// Selects: ranges of clips marked for an edit, in the order the person puts them.
public sealed partial class Catalog
{
    /// <summary>
    /// Adds the range at the end of the list. In and out may come in either order; a range with
    /// no length is refused with an <see cref="ArgumentException"/> whose message the person reads.
    /// </summary>
    public void AddSelect(long fileId, double tIn, double tOut, string note, SelectMedia media)
    {
        var (from, to) = (Math.Min(tIn, tOut), Math.Max(tIn, tOut));
        if (to <= from) throw new ArgumentException("In and out are at the same moment, so there is nothing to add. Move one of them.");
        Write(db =>
        {
            var file = db.QueryOne("SELECT drive_id, name FROM files WHERE id = ?", fileId)
                ?? throw new ArgumentException("This file is no longer in the catalog.");
            db.Execute("""
                INSERT INTO selects (file_id, drive_id, name, t_in, t_out, note, position, created, media)
                VALUES (?, ?, ?, ?, ?, ?, (SELECT coalesce(max(position), 0) + 1 FROM selects), ?, ?)
                """, fileId, file.Long("drive_id"), file.Str("name"), from, to, note, Clock.Now, media.ToJson());
        });
    }

    /// <summary>Every select in the stored order.</summary>
    public IReadOnlyList<Select> Selects() => Read(db => db.Query("SELECT * FROM selects ORDER BY position, id")
        .Select(r => new Select(r.Long("id"), r.Long("file_id"), r.Long("drive_id"), r.Str("name"), r.Dbl("t_in"), r.Dbl("t_out"),
            r.Str("note"), r.Int("position"), Clock.ToDate(r.Dbl("created")), SelectMedia.FromJson(r.Str("media"))))
        .ToList());

    /// <summary>Puts the selects in the order of <paramref name="ids"/>.</summary>
    public void ReorderSelects(IReadOnlyList<long> ids) => Write(db =>
    {
        for (var i = 0; i < ids.Count; i++) db.Execute("UPDATE selects SET position = ? WHERE id = ?", i + 1, ids[i]);
    });

    public void SetSelectNote(long id, string note) => Write(db => db.Execute("UPDATE selects SET note = ? WHERE id = ?", note, id));

    /// <summary>The clip itself is not touched.</summary>
    public void RemoveSelect(long id) => Write(db => db.Execute("DELETE FROM selects WHERE id = ?", id));

    public void ClearSelects() => Write(db => db.Execute("DELETE FROM selects"));

    /// <summary>
    /// Where the clip is now when its drive is plugged in; otherwise the path it had when it was
    /// marked, so an editing program imports it as offline media and relinks it later.
    /// </summary>
    public string SelectPath(Select s)
    {
        var file = Read(db => db.QueryOne("SELECT * FROM files WHERE id = ?", s.FileId));
        return file is not null && Drive(s.DriveId) is { } drive ? FileRecord.From(file).FullPath(drive) ?? s.Media.Path : s.Media.Path;
    }
}
