using System.Text.Json;
using Microsoft.Data.Sqlite;
using Normemex.Core.Ai;

namespace Normemex.Core;

// Search support: what the smart passes and the meta pass store, and what the searcher and the
// camera and format menus read back.
public sealed partial class Catalog
{
    /// <summary>
    /// SQL functions over the same rules the menus and the vocabulary use, so a clause in SQL
    /// and a count in a menu never disagree.
    /// </summary>
    static void AddSearchFunctions(SqliteConnection connection)
    {
        connection.CreateFunction("camera_is", (string? name, string words) => name is not null && MediaVocabulary.Matches(name, words), isDeterministic: true);
        connection.CreateFunction("codec_family", (string? codec, string? profile) => MediaInfo.CodecFamily(codec, profile), isDeterministic: true);
        connection.CreateFunction("resolution_label", (long? width, long? height) => MediaInfo.ResolutionLabel((int?)width, (int?)height), isDeterministic: true);
    }

    /// <summary>Replaces the file's tags from <paramref name="source"/>. The caller marks its pass.</summary>
    public void StoreTags(long fileId, IReadOnlyList<(string Tag, float Confidence)> tags, string source) => Write(db =>
    {
        db.Execute("DELETE FROM tags WHERE file_id = ? AND source = ?", fileId, source);
        foreach (var (tag, confidence) in tags)
            db.Execute("INSERT INTO tags (file_id, tag, confidence, source) VALUES (?, ?, ?, ?)", fileId, tag, confidence, source);
    });

    /// <summary>The file's tags, surest first; empty when it has none.</summary>
    public IReadOnlyList<string> TagsOf(long fileId) =>
        Read(db => db.Strings("SELECT tag FROM tags WHERE file_id = ? ORDER BY confidence DESC", fileId));

    /// <summary>One vector per file and model; a new one replaces the old.</summary>
    public void StoreVector(long fileId, float[] vector, string model) => Write(db => db.Execute(
        "INSERT OR REPLACE INTO embeddings (file_id, model, dims, vector) VALUES (?, ?, ?, ?)",
        fileId, model, vector.Length, Vectors.ToBlob(vector)));

    /// <summary>Replaces the video's scenes (time, comma-joined tags, text read off the frame) and marks the pass done.</summary>
    public void StoreScenes(long fileId, IReadOnlyList<(double At, string Tags, string Text)> scenes) => Write(db =>
    {
        db.Execute("DELETE FROM scenes WHERE file_id = ?", fileId);
        foreach (var (at, tags, text) in scenes)
            db.Execute("INSERT INTO scenes (file_id, t, tags, text) VALUES (?, ?, ?, ?)", fileId, at, tags, text);
        db.Execute("UPDATE files SET pass_scene = 1 WHERE id = ?", fileId);
    });

    /// <summary>The video's scenes in time order: the text read off the frame, and the tags as stored.</summary>
    public IReadOnlyList<(double Time, string Summary, string Tags)> Scenes(long fileId) => Read(db => db.Query(
        "SELECT t, text, tags FROM scenes WHERE file_id = ? ORDER BY t", fileId)
        .Select(r => (r.Dbl("t"), r.Str("text"), r.Str("tags"))).ToList());

    /// <summary>
    /// Keeps what the file says about how it was made and marks the meta pass done; a file that
    /// says nothing (null or empty) keeps no row and is finished without a result.
    /// </summary>
    internal void StoreMedia(long fileId, MediaInfo? m) => Write(db =>
    {
        db.Execute("DELETE FROM media WHERE file_id = ?", fileId);
        if (m is { IsEmpty: false })
            db.Execute("""
                INSERT INTO media (file_id, make, model, lens, codec, profile, fps, bit_depth, hdr, log, shot_at,
                    iso, focal_mm, audio_channels, bit_rate) VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)
                """, fileId, m.Make, m.Model, m.Lens, m.Codec, m.Profile, m.Fps, m.BitDepth, m.Hdr, m.Log, m.ShotAt,
                m.Iso, m.FocalMm, m.AudioChannels, m.BitRate);
        db.Execute("UPDATE files SET pass_meta = ? WHERE id = ?", m is { IsEmpty: false } ? 1 : 2, fileId);
    });

    /// <summary>The caption's camera and format line of each file that has one.</summary>
    public IReadOnlyDictionary<long, string> MediaLines(IEnumerable<FileRecord> files)
    {
        var byId = files.DistinctBy(f => f.Id).ToDictionary(f => f.Id);
        if (byId.Count == 0) return new Dictionary<long, string>();
        var rows = Read(db => db.Query("SELECT * FROM media WHERE file_id IN (SELECT value FROM json_each(?))",
            JsonSerializer.Serialize(byId.Keys)));
        return rows
            .Select(r => (Id: r.Long("file_id"), File: byId[r.Long("file_id")], Info: MediaInfo.From(r)))
            .Select(x => (x.Id, Line: x.Info.Line(x.File.Kind, x.File.Width, x.File.Height)))
            .Where(x => x.Line.Length > 0)
            .ToDictionary(x => x.Id, x => x.Line);
    }

    /// <summary>
    /// Cameras of every picture and clip, and the resolutions, rates and codecs of the clips,
    /// each with how many files have it.
    /// </summary>
    public MediaFacets Facets() => Read(db =>
    {
        List<(string, int)> Tally(string sql) => db.Query(sql).Select(r => (r.Str("facet"), r.Int("n"))).ToList();
        return new MediaFacets(
            Tally("""
                SELECT coalesce(model, make) AS facet, count(*) AS n FROM media WHERE facet IS NOT NULL
                GROUP BY facet ORDER BY n DESC, facet
                """),
            Tally("""
                SELECT resolution_label(width, height) AS facet, count(*) AS n FROM files
                WHERE kind = 'video' AND is_dir = 0 AND facet IS NOT NULL GROUP BY facet ORDER BY n DESC, facet
                """),
            db.Query("""
                SELECT CAST(round(m.fps) AS INTEGER) AS facet, count(*) AS n FROM media m JOIN files f ON f.id = m.file_id
                WHERE f.kind = 'video' AND m.fps IS NOT NULL GROUP BY facet ORDER BY facet
                """).Select(r => (r.Int("facet"), r.Int("n"))).ToList(),
            Tally("""
                SELECT codec_family(m.codec, m.profile) AS facet, count(*) AS n FROM media m JOIN files f ON f.id = m.file_id
                WHERE f.kind = 'video' AND facet IS NOT NULL GROUP BY facet ORDER BY n DESC, facet
                """));
    });
}
