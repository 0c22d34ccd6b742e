using System.Text;
using System.Text.Json;

namespace Normemex.Core;

/// <summary>
/// Answers the search box: files whose name, folder, tags, text, scenes or speech hold the
/// query's words, within everything the query and the filter menus ask, ranked by how many words
/// each one holds, then what the vector leg finds similar.
/// </summary>
public sealed class Searcher(Catalog catalog)
{
    public Catalog Catalog { get; } = catalog;

    /// <summary>At most this many results.</summary>
    public int Limit { get; init; } = 200;

    /// <summary>Files similar in meaning to the query, strongest first, within its filters.</summary>
    public Func<ParsedQuery, IReadOnlyList<(long fileId, double score)>>? VectorLeg { get; init; }

    MediaVocabulary? _vocabulary;

    /// <summary>Camera words come from the catalogued cameras; this reads them again on next use.</summary>
    public void ResetVocabulary() => _vocabulary = null;

    MediaVocabulary Vocabulary => _vocabulary ??= new MediaVocabulary(Catalog.Facets().Cameras.Select(c => c.Name));

    /// <summary>
    /// Camera and format words, people's names, and the Camera, Format and Person menus, are Pro:
    /// below it the query is read without them.
    /// </summary>
    public IReadOnlyList<SearchResult> Search(string query, SearchFilters? filters = null) =>
        Find(query, filters, Catalog.Tier >= LicenseTier.Pro);

    /// <summary>The words of <paramref name="query"/> that Pro would read as a camera or a format.</summary>
    public IReadOnlyList<string> CameraAndFormatWords(string query) =>
        Parse(query, Catalog.Drives()).Filters.Media.Select(m => m.SaidAs ?? m.Value ?? "").Distinct().ToList();

    /// <summary>The query as Pro reads it: with camera and format words, and people's names.</summary>
    ParsedQuery Parse(string query, IReadOnlyList<Drive> drives) =>
        QueryParser.Parse(query, drives, Vocabulary, Catalog.Read(db => db.Query("SELECT id, name FROM people WHERE name <> ''")
            .Select(r => (r.Long("id"), r.Str("name"))).ToList()));

    /// <summary>
    /// Where words are looked for, most telling first: the rows joined to <c>f</c>, the text
    /// searched, and the time in the file a hit sits at.
    /// </summary>
    static readonly (string Why, string From, string Hay, string At)[] Legs =
    [
        ("name", "files f", "f.path", "NULL"),
        ("tag", "tags x JOIN files f ON f.id = x.file_id", "x.tag", "NULL"),
        ("text", "texts_fts JOIN texts x ON x.rowid = texts_fts.rowid JOIN files f ON f.id = x.file_id", "x.text", "NULL"),
        ("scene", "scenes x JOIN files f ON f.id = x.file_id", "x.text || ' ' || x.tags", "x.t"),
        ("said", "speech_segments x JOIN files f ON f.id = x.file_id", "x.text", "x.t0"),
    ];

    sealed record Hit(FileRecord File, double Score, int Leg, string Why, double? At);

    /// <summary>The search itself, reading camera and format words and people when <paramref name="pro"/>.</summary>
    internal IReadOnlyList<SearchResult> Find(string query, SearchFilters? filters, bool pro)
    {
        var drives = Catalog.Drives();
        var q = pro ? Parse(query, drives) : QueryParser.Parse(query, drives);
        if (filters is not null) q.Filters = SearchFilters.Merge(q.Filters, pro ? filters : filters with { Media = [], PersonIds = [] });
        if (q.Filters.Impossible) return [];
        var (where, filterArgs) = FilterSql(q.Filters);
        var terms = q.Terms.Select(t => t.ToLowerInvariant()).Distinct().ToList();
        var phrases = q.Phrases.Select(p => p.ToLowerInvariant()).Distinct().ToList();
        var words = terms.Concat(phrases).ToList();
        var hits = new Dictionary<long, Hit>();

        if (words.Count == 0)
        {
            // Filters alone list the files they leave, newest first; nothing at all finds nothing.
            if (where.Length == 0) return [];
            var files = Catalog.Read(db => db.Query(
                $"SELECT f.* FROM files f JOIN drives d ON d.id = f.drive_id WHERE f.is_dir = 0 {where} ORDER BY f.modified DESC LIMIT ?",
                [.. filterArgs, Limit]).Select(FileRecord.From).ToList());
            foreach (var f in files) hits[f.Id] = new(f, 0, 0, "filter", null);
        }
        else
        {
            for (int leg = 0; leg < Legs.Length; leg++)
                foreach (var hit in FindIn(leg, terms, phrases, where, filterArgs))
                    // An earlier leg keeps a file when a later one finds no more of the words.
                    if (!hits.TryGetValue(hit.File.Id, out var had) || had.Score < hit.Score) hits[hit.File.Id] = hit;
        }

        var ranked = hits.Values.OrderByDescending(h => h.Score).ThenBy(h => h.Leg)
            .ThenByDescending(h => h.File.Modified).Take(Limit).ToList();
        if (words.Count > 0 && ranked.Count < Limit && VectorLeg?.Invoke(q) is { Count: > 0 } similar)
        {
            var ids = similar.Select(s => s.fileId).Where(id => !hits.ContainsKey(id)).Distinct().Take(Limit - ranked.Count).ToList();
            var byId = Catalog.Read(db => db.Query("SELECT * FROM files WHERE id IN (SELECT value FROM json_each(?))",
                JsonSerializer.Serialize(ids)).Select(FileRecord.From).ToDictionary(f => f.Id));
            var scores = similar.DistinctBy(s => s.fileId).ToDictionary(s => s.fileId, s => s.score);
            ranked.AddRange(ids.Where(byId.ContainsKey).Select(id => new Hit(byId[id], scores[id], Legs.Length, "similar", null)));
        }

        var driveById = drives.ToDictionary(d => d.Id);
        var lines = Catalog.MediaLines(ranked.Select(h => h.File));
        return ranked.Where(h => driveById.ContainsKey(h.File.DriveId))
            .Select(h => new SearchResult(h.File, driveById[h.File.DriveId], h.Score, h.Why)
            {
                SceneTime = h.At,
                MediaLine = lines.GetValueOrDefault(h.File.Id),
            }).ToList();
    }

    /// <summary>
    /// The files one leg finds: every phrase and at least one term in its text, scored by how
    /// many of the words are there, each file once at its best row.
    /// </summary>
    List<Hit> FindIn(int leg, List<string> terms, List<string> phrases, string where, IEnumerable<object?> filterArgs)
    {
        var (why, from, hay, at) = Legs[leg];
        var words = terms.Concat(phrases).ToList();
        var found = $"instr(lower({hay}), ?) > 0";
        var score = string.Join(" + ", words.Select(_ => $"({found})"));
        var need = string.Join(" AND ", phrases.Select(_ => found)
            .Concat(terms.Count > 0 ? ["(" + string.Join(" OR ", terms.Select(_ => found)) + ")"] : []));
        var args = new List<object?>(words);
        var match = "";
        if (why == "text")
        {
            // The full-text index narrows the rows; a word with no letter or digit in it is no
            // token the index holds.
            string Quote(string w) => "\"" + w.Replace("\"", "\"\"") + "\"";
            bool Token(string w) => w.Any(char.IsLetterOrDigit);
            var loose = string.Join(" OR ", terms.Where(Token).Select(t => Quote(t) + "*"));
            var fts = string.Join(" AND ", phrases.Where(Token).Select(Quote)
                .Concat(loose.Length > 0 ? ["(" + loose + ")"] : []));
            if (fts.Length == 0) return [];
            match = "texts_fts MATCH ? AND";
            args.Add(fts);
        }
        args.AddRange(phrases);
        args.AddRange(terms);
        args.AddRange(filterArgs);
        args.Add(Limit);
        var rows = Catalog.Read(db => db.Query($"""
            SELECT f.*, max({score}) AS hits, {at} AS at, {hay} AS hay FROM {from} JOIN drives d ON d.id = f.drive_id
            WHERE {match} {need} {where}
            GROUP BY f.id ORDER BY hits DESC, f.modified DESC LIMIT ?
            """, [.. args]));
        return rows.Select(r =>
        {
            var f = FileRecord.From(r);
            var text = r.Str("hay");
            return new Hit(f, r.Int("hits"), leg, why switch
            {
                // A file found by its folders but not by every word in its own name is "path".
                "name" => words.Count(w => f.Name.Contains(w, StringComparison.OrdinalIgnoreCase)) == r.Int("hits") ? "filename" : "path",
                "tag" => "tag: " + text,
                "text" => "text: " + string.Join(", ", words.Where(w => text.Contains(w, StringComparison.OrdinalIgnoreCase))),
                "scene" => "scene: " + text.Trim(),
                _ => "said: “" + text.Trim() + "”",
            }, r.DblOrNull("at"));
        }).ToList();
    }

    /// <summary>
    /// The filters as conditions over <c>f</c> (files) and <c>d</c> (drives), each starting with
    /// AND; empty when nothing is asked.
    /// </summary>
    public static (string Sql, IEnumerable<object?> Args) FilterSql(SearchFilters? filters)
    {
        var sql = new StringBuilder();
        var args = new List<object?>();
        if (filters is null) return ("", args);
        void Add(string clause, params object?[] values) { sql.Append(" AND ").Append(clause); args.AddRange(values); }
        // A set goes in as one JSON array, whatever its size.
        void In<T>(string column, IEnumerable<T> values)
        {
            if (values.Any()) Add($"{column} IN (SELECT value FROM json_each(?))", JsonSerializer.Serialize(values));
        }
        string Media(string condition) => $"EXISTS (SELECT 1 FROM media m WHERE m.file_id = f.id AND {condition})";

        if (filters.Impossible) Add("0");
        In("f.drive_id", filters.DriveIds);
        In("f.kind", filters.Kinds.Select(FileKinds.Raw));
        In("f.ext", filters.Exts);
        In("CAST(strftime('%Y', f.modified, 'unixepoch', 'localtime') AS INTEGER)", filters.Years);
        if (filters.FolderPrefix?.Trim('/') is { Length: > 0 } folder)
            Add("substr(lower(f.path), 1, ?) = ?", folder.Length + 1, folder.ToLowerInvariant() + "/");
        if (filters.MinSize is { } min) Add("f.size >= ?", min);
        if (filters.MaxSize is { } max) Add("f.size <= ?", max);
        if (filters.MountedOnly) Add("d.is_mounted = 1");
        if (filters.HasText is { } hasText) Add((hasText ? "" : "NOT ") + "EXISTS (SELECT 1 FROM texts t WHERE t.file_id = f.id)");
        if (filters.ModifiedAfter is { } after) Add("f.modified >= ?", after.ToUnixTimeMilliseconds() / 1000.0);
        if (filters.ModifiedBefore is { } before) Add("f.modified < ?", before.ToUnixTimeMilliseconds() / 1000.0);
        foreach (var m in filters.Media)
            switch (m.What)
            {
                // A camera picked from the menu is its exact name; a typed one is words of it.
                case MediaWhat.Camera when m.SaidAs is null: Add(Media("coalesce(m.model, m.make) = ?"), m.Value); break;
                case MediaWhat.Camera: Add(Media("camera_is(coalesce(m.model, m.make), ?)"), m.Value); break;
                case MediaWhat.Resolution: Add("f.kind = 'video' AND resolution_label(f.width, f.height) = ?", m.Value); break;
                case MediaWhat.Rate: Add(Media("CAST(round(m.fps) AS INTEGER) = ?"), m.Fps); break;
                case MediaWhat.Codec: Add(Media("codec_family(m.codec, m.profile) = ?"), m.Value); break;
            }
        if (filters.PersonIds.Count > 0)
            Add("EXISTS (SELECT 1 FROM faces x WHERE x.file_id = f.id AND x.person_id IN (SELECT value FROM json_each(?)))",
                JsonSerializer.Serialize(filters.PersonIds));
        return (sql.ToString(), args);
    }
}
