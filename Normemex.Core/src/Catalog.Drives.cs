namespace Normemex.Core;

// Drives: what is catalogued, what is plugged in, and what is ignored.
public sealed partial class Catalog
{
    /// <summary>Every catalogued drive, folders included, in the order they were added.</summary>
    public IReadOnlyList<Drive> Drives() =>
        Read(db => db.Query("SELECT * FROM drives ORDER BY id").Select(Normemex.Core.Drive.From).ToList());

    /// <summary>Null once the drive is removed.</summary>
    public Drive? Drive(long id) =>
        Read(db => db.QueryOne("SELECT * FROM drives WHERE id = ?", id) is { } r ? Normemex.Core.Drive.From(r) : null);

    /// <summary>The volume drive (not a folder) recorded as plugged in at <paramref name="root"/>.</summary>
    public Drive? DriveForMountPath(string root)
    {
        var norm = VolumeInfo.NormalizeRoot(root);
        return Drives().FirstOrDefault(d => d is { IsMounted: true, IsFolder: false }
            && string.Equals(VolumeInfo.NormalizeRoot(d.MountPath ?? ""), norm, StringComparison.OrdinalIgnoreCase));
    }

    static string FingerprintOf(VolumeInfo v) =>
        Fingerprint.Make(v.Filesystem, v.TotalBytes, Fingerprint.TopLevel(v.Root));

    public Drive AddDrive(VolumeInfo v, string name, string color, string? folderPath = null)
    {
        var top = Fingerprint.TopLevel(v.Root);
        long id = 0;
        Write(db =>
        {
            db.Execute("""
                INSERT INTO drives (uuid, fingerprint, top_level, name, color, filesystem, total_bytes, used_bytes,
                    first_seen, last_seen, folder_path, media_name, solid_state, faces_enabled)
                VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)
                """,
                v.Uuid, Fingerprint.Make(v.Filesystem, v.TotalBytes, top), System.Text.Json.JsonSerializer.Serialize(top),
                name, color, v.Filesystem, v.TotalBytes, v.UsedBytes, Clock.Now, Clock.Now, folderPath,
                v.Disk?.MediaName, v.Disk?.SolidState,
                // New drives read this from the pauseFaces preference.
                Setting("pauseFaces") != "1");
            id = db.LastInsertedRowId;
        });
        return Drive(id)!;
    }

    /// <summary>Removes the drive, every row of its files, and its thumbnails. Nothing on the drive is touched.</summary>
    public void RemoveDrive(long id)
    {
        Write(db =>
        {
            DeleteFiles(db, "drive_id = ?", id);
            db.Execute("DELETE FROM selects WHERE drive_id = ?", id);
            db.Execute("DELETE FROM scanning WHERE drive_id = ?", id);
            db.Execute("DELETE FROM drives WHERE id = ?", id);
        });
        try { Directory.Delete(Path.Combine(Paths.Thumbs, id.ToString()), recursive: true); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Deletes the file rows that <paramref name="where"/> picks, with everything stored about them.</summary>
    internal static void DeleteFiles(Db db, string where, params object?[] args)
    {
        foreach (var table in new[] { "texts", "tags", "embeddings", "scenes", "speech_segments", "media", "faces", "read_failures", "pending_opens" })
            db.Execute($"DELETE FROM {table} WHERE file_id IN (SELECT id FROM files WHERE {where})", args);
        db.Execute($"DELETE FROM files WHERE {where}", args);
    }

    /// <summary>Changes only what is given.</summary>
    public void UpdateDrive(long id, string? name = null, string? color = null, bool? ocrEnabled = null, bool? tagsEnabled = null) => Write(db =>
    {
        if (name is not null) db.Execute("UPDATE drives SET name = ? WHERE id = ?", name, id);
        if (color is not null) db.Execute("UPDATE drives SET color = ? WHERE id = ?", color, id);
        if (ocrEnabled is { } ocr) db.Execute("UPDATE drives SET ocr_enabled = ? WHERE id = ?", ocr, id);
        if (tagsEnabled is { } tags) db.Execute("UPDATE drives SET tags_enabled = ? WHERE id = ?", tags, id);
    });

    public void MarkAllUnmounted() => Write(db => db.Execute("UPDATE drives SET is_mounted = 0"));

    public void MarkMounted(long driveId, VolumeInfo v) => Write(db => db.Execute(
        "UPDATE drives SET is_mounted = 1, mount_path = ?, last_seen = ? WHERE id = ?", v.Root, Clock.Now, driveId));

    /// <summary>
    /// Refreshes what the volume says about itself on each mount, its fingerprint included; the
    /// name pass keeps the top-level list.
    /// </summary>
    public void RecordMount(long driveId, VolumeInfo v) => Write(db => db.Execute("""
        UPDATE drives SET filesystem = ?, total_bytes = ?, used_bytes = ?, fingerprint = ?,
            solid_state = coalesce(?, solid_state), media_name = coalesce(?, media_name) WHERE id = ?
        """, v.Filesystem, v.TotalBytes, v.UsedBytes, FingerprintOf(v), v.Disk?.SolidState, v.Disk?.MediaName, driveId));

    /// <summary>Keeps the mount path, so the drive's last place is still known.</summary>
    public void MarkUnmounted(long driveId) => Write(db => db.Execute(
        "UPDATE drives SET is_mounted = 0, last_seen = ? WHERE id = ?", Clock.Now, driveId));

    /// <summary>
    /// A volume with a serial is known by it; one without is known by an identical fingerprint.
    /// An identityless volume whose label is a known drive's, with mostly the same top-level
    /// names, is only offered as that drive.
    /// </summary>
    public DriveMatch Match(VolumeInfo v)
    {
        var drives = Drives().Where(d => !d.IsFolder).ToList();
        if (v.Uuid is not null)
            return drives.FirstOrDefault(d => d.Uuid == v.Uuid) is { } byId ? new DriveMatch.Known(byId) : new DriveMatch.Unknown();
        var top = Fingerprint.TopLevel(v.Root);
        var fingerprint = Fingerprint.Make(v.Filesystem, v.TotalBytes, top);
        if (drives.FirstOrDefault(d => d.Uuid is null && d.Fingerprint == fingerprint) is { } same)
            return new DriveMatch.Known(same);
        var best = drives
            .Where(d => string.Equals(d.Name, v.Name, StringComparison.OrdinalIgnoreCase)
                || (d.MediaName is not null && d.MediaName == v.Disk?.MediaName))
            .Select(d => (Drive: d, Similarity: Fingerprint.Similarity(top, d.TopLevel)))
            .DefaultIfEmpty()
            .MaxBy(x => x.Similarity);
        return best.Drive is not null && best.Similarity >= 0.5
            ? new DriveMatch.Ambiguous(best.Drive, best.Similarity)
            : new DriveMatch.Unknown();
    }

    public bool IsIgnored(VolumeInfo v) =>
        Read(db => db.Int("SELECT count(*) FROM ignored WHERE key = ?", IgnoreKey(v))) > 0;

    /// <summary>The serial where the volume has one, else its fingerprint, as <c>DriveManager.Remove</c> writes it.</summary>
    public string IgnoreKey(VolumeInfo v) => v.Uuid ?? "fp:" + FingerprintOf(v);

    /// <summary>The entry keeps the name of the catalogued drive it came from, where there is one.</summary>
    public void SetIgnored(string key, bool ignored) => Write(db =>
    {
        if (!ignored) { db.Execute("DELETE FROM ignored WHERE key = ?", key); return; }
        db.Execute("""
            INSERT OR REPLACE INTO ignored (key, name)
            VALUES (?, (SELECT name FROM drives WHERE uuid = ? OR 'fp:' || fingerprint = ? ORDER BY id LIMIT 1))
            """, key, key, key);
    });

    /// <summary>The ignore list, with the name of the drive each entry came from where the catalog knew it.</summary>
    public IReadOnlyList<(string Key, string? Name)> IgnoredDrives() =>
        Read(db => db.Query("SELECT key, name FROM ignored ORDER BY rowid").Select(r => (r.Str("key"), r.StrOrNull("name"))).ToList());

    /// <summary>Measures the recycle bins of a plugged-in volume drive.</summary>
    public void MeasureTrash(long driveId)
    {
        if (Drive(driveId) is not { IsFolder: false, MountRoot: { } root }) return;
        var bytes = TrashSize.Measure(root);
        Write(db => db.Execute("UPDATE drives SET trash_bytes = ?, trash_checked = ? WHERE id = ?", bytes, Clock.Now, driveId));
    }
}
