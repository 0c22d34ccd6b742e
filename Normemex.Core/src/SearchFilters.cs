namespace Normemex.Core;

/// Hard constraints the parser pulls out of a query.
public sealed record SearchFilters
{
    /// <summary>
    /// An empty set puts no limit on drives.
    /// </summary>
    public HashSet<long> DriveIds { get; init; } = [];
    public HashSet<FileKind> Kinds { get; init; } = [];
    public HashSet<string> Exts { get; init; } = [];
    public HashSet<int> Years { get; init; } = [];
    public string? FolderPrefix { get; set; }
    public long? MinSize { get; set; }
    public long? MaxSize { get; set; }
    public bool MountedOnly { get; set; }
    public bool? HasText { get; set; }
    public DateTimeOffset? ModifiedAfter { get; set; }
    public DateTimeOffset? ModifiedBefore { get; set; }

    public List<MediaWord> Media { get; init; } = [];
    public HashSet<long> PersonIds { get; init; } = [];

    /// <summary>
    /// Set when two readings of a query cannot both hold.
    /// </summary>
    public bool Impossible { get; set; }

    /// Combines two readings of the same query: drive and kind sets are
    /// intersected when both give them, the other sets are joined, date
    /// bounds are narrowed, and b's single values win over a's.
    public static SearchFilters Merge(SearchFilters a, SearchFilters b)
    {
        // Copies a, so any value not set below comes from a.
        SearchFilters m = a with
        {
            DriveIds = Narrow(a.DriveIds, b.DriveIds),
            Kinds = Narrow(a.Kinds, b.Kinds),
            Exts = a.Exts.Union(b.Exts).ToHashSet(),
            Years = a.Years.Union(b.Years).ToHashSet(),
            Media = [.. a.Media, .. b.Media.Where(m => !a.Media.Contains(m))],
            PersonIds = a.PersonIds.Union(b.PersonIds).ToHashSet(),
        };
        // Both readings named drives or kinds and none are shared. For example, drives {1,2} and
        // {3} leave nothing.
        m.Impossible = a.Impossible || b.Impossible
            || (a.DriveIds.Count > 0 && b.DriveIds.Count > 0 && m.DriveIds.Count == 0)
            || (a.Kinds.Count > 0 && b.Kinds.Count > 0 && m.Kinds.Count == 0);
        // The later lower bound and the earlier upper bound win; a missing bound leaves the other
        // one in place.
        m.ModifiedAfter = Max(a.ModifiedAfter, b.ModifiedAfter);
        m.ModifiedBefore = Min(a.ModifiedBefore, b.ModifiedBefore);
        m.FolderPrefix = b.FolderPrefix ?? a.FolderPrefix;
        m.MinSize = b.MinSize ?? a.MinSize;
        m.MaxSize = b.MaxSize ?? a.MaxSize;
        // Either reading asking for mounted drives is enough.
        m.MountedOnly = a.MountedOnly || b.MountedOnly;
        m.HasText = b.HasText ?? a.HasText;
        return m;
    }

    /// <summary>
    /// An empty set counts as no constraint, so {} and {2,3} give {2,3} and {1,2} and {2,3} give
    /// {2}. A new set is returned every time.
    /// </summary>
    static HashSet<T> Narrow<T>(HashSet<T> a, HashSet<T> b) =>
        a.Count == 0 ? [.. b] : b.Count == 0 ? [.. a] : a.Intersect(b).ToHashSet();

    /// <summary>
    /// Null means no bound, and two nulls give null.
    /// </summary>
    static DateTimeOffset? Max(DateTimeOffset? a, DateTimeOffset? b) =>
        a is null || b is null ? a ?? b : a > b ? a : b;
    static DateTimeOffset? Min(DateTimeOffset? a, DateTimeOffset? b) =>
        a is null || b is null ? a ?? b : a < b ? a : b;
}

/// The rest of the sentence, broken into words and phrases.
public sealed class ParsedQuery
{
    public List<string> Terms { get; } = [];      // loose keywords — OR'd, ranked by how many match
    public List<string> Phrases { get; } = [];    // "quoted words"
    public SearchFilters Filters { get; set; } = new();
    public string Raw { get; init; } = "";
}

public sealed class SearchResult(FileRecord file, Drive drive, double score, string why)
{
    public FileRecord File { get; } = file;
    public Drive Drive { get; } = drive;
    public long Id => File.Id;
    public double Score { get; } = score;
    public string Why { get; set; } = why;

    /// For videos: where in the runtime the match sits, seconds in.
    public double? SceneTime { get; set; }

    /// A display line for the match; when set it is shown as the title
    /// instead of the file name.
    public string? MediaLine { get; set; }
}
