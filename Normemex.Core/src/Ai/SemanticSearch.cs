using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics.Tensors;

namespace Normemex.Core.Ai;

/// <summary>
/// "a kid unwrapping presents in a dark room" finds the folder of Christmas
/// videos even though neither word appears anywhere.
/// CLIP reads a clip as it sees it, sentence over what it heard, and the two
/// searches never merge scores; their rankings are interleaved.
/// </summary>
public sealed class SemanticSearch
{
    public Catalog Catalog { get; }
    public Smart Smart { get; }

    public SemanticSearch(Catalog catalog, Smart smart)
    {
        Catalog = catalog;
        Smart = smart;
    }

    /// <summary>How many of the best matches each model's scan keeps.</summary>
    public int Candidates { get; set; } = 100;

    /// <summary>Below this a match is noise, not a similarity worth showing.</summary>
    public float ClipMin { get; set; } = 0.24f;

    /// <summary>
    /// MiniLM scores unrelated film synopses in the 0.23 range. A transcript
    /// should match the query's meaning, not merely share its grammar.
    /// </summary>
    public float SentenceMin { get; set; } = 0.35f;

    /// <summary>Strongest first. An unavailable engine simply contributes none.</summary>
    public IReadOnlyList<(long fileId, double score)> Search(ParsedQuery q)
    {
        if (!Catalog.EnrichmentEnabled || !Smart.Store.Installed) return Array.Empty<(long, double)>();

        // Terms come first, then phrases, joined into one sentence for both models. An empty query
        // returns nothing instead of being embedded.
        var text = string.Join(" ", q.Terms.Concat(q.Phrases));
        if (text.Length == 0) return Array.Empty<(long, double)>();

        var lists = new List<List<(long, double)>>();

        if (Smart.Clip is { } clip)
            lists.Add(Scan(ClipModel.ModelName, clip.EmbedText(text), ClipMin, q.Filters));

        if (Smart.Sentence is { } sentence)
            lists.Add(Scan(SentenceModel.ModelName, sentence.Embed(text), SentenceMin, q.Filters));

        // Ranks, not scores: the two models' cosines live on different
        // scales, so their lists are interleaved.
        var merged = new List<(long, double)>();
        // At each rank CLIP's entry comes first, because it was added first. Lists [A1, A2, A3]
        // and [B1] give A1, B1, A2, A3. A file found by both models appears once per list.
        var depth = lists.Count == 0 ? 0 : lists.Max(l => l.Count);
        for (var rank = 0; rank < depth; rank++)
            foreach (var list in lists)
                if (rank < list.Count) merged.Add(list[rank]);

        return merged;
    }

    /// <summary>
    /// Dot product of the query with every stored vector of this model and
    /// size that passes the filters. Keeps the best <see cref="Candidates"/>,
    /// strongest first.
    /// </summary>
    public List<(long fileId, double score)> Scan(string model, float[] query, float minSim, SearchFilters? filters)
    {
        var (whereSql, parms) = Searcher.FilterSql(filters);
        // The order must match the placeholders: model, dims, then the filter parameters in the
        // order whereSql uses them.
        var all = new List<object?> { model, query.Length };
        all.AddRange(parms);

        List<(long, double)> Prune(List<(long id, double score)> found) =>
            found.OrderByDescending(x => x.score).Take(Candidates).ToList();

        return Catalog.Read(db =>
        {
            var found = new List<(long id, double score)>();
            foreach (var row in db.Cursor(
                $"""
                SELECT e.file_id AS id, e.vector AS v FROM embeddings e
                JOIN files f ON f.id = e.file_id JOIN drives d ON d.id = f.drive_id
                WHERE e.model = ? AND e.dims = ? {whereSql}
                """, [.. all]))
            {
                // The result is read as a cosine, which holds when both vectors are unit length.
                var score = TensorPrimitives.Dot(Vectors.FromBlob(row.Blob("v")), query);
                if (score < minSim) continue;
                found.Add((row.Long("id"), score));
                // Trimming only past four times Candidates (401 rows at 100) bounds memory without
                // sorting on every row. Prune keeps the strongest, so nothing that would survive
                // is lost.
                if (found.Count > Candidates * 4) found = Prune(found);
            }
            return Prune(found);
        }, "Scan");
    }
}
