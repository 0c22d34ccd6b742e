namespace Normemex.Core;

/// <summary>A known drive. Local = tracked by volume UUID; Network = tracked by share URL;
/// Folder = a folder indexed in place as a searchable collection.</summary>
public sealed record Drive
{
    /// <summary>The palette offered by the colour picker.</summary>
    public static readonly string[] Colors = ["blue", "green", "orange", "red", "purple", "pink", "yellow", "teal", "gray"];

    public long Id { get; init; }
    /// <summary>Volume UUID (APFS/HFS+/ExFAT); null for network and folder collections.</summary>
    public string? Uuid { get; init; }
    public string Fingerprint { get; init; } = "";
    public IReadOnlyList<string> TopLevel { get; init; } = [];
    public string Name { get; init; } = "";
    /// <summary>
    /// The default is the first entry of Colors.
    /// </summary>
    public string Color { get; init; } = "blue";
    public string Filesystem { get; init; } = "";
    public long TotalBytes { get; init; }
    public long UsedBytes { get; init; }
    public DateTime FirstSeen { get; init; }
    public DateTime LastSeen { get; init; }
    public DateTime? LastIndexed { get; init; }
    public string? MountPath { get; init; }
    public bool IsMounted { get; init; }
    public int FileCount { get; init; }
    /// <summary>Reconciliation generation, bumped on every scan of this drive.</summary>
    public int ScanGen { get; init; }
    public bool OcrEnabled { get; init; }
    public bool TagsEnabled { get; init; }
    public bool Paused { get; init; }
    /// <summary>smb://host/share for network drives.</summary>
    public string? RemoteUrl { get; init; }
    /// <summary>Absolute folder path, for folder collections.</summary>
    public string? FolderPath { get; init; }
    /// <summary>Library source identity and label, for media collections.</summary>
    public string? MediaName { get; init; }
    /// <summary>For media collections: the library protocol.</summary>
    public string? Protocol { get; init; }
    /// <summary>Whether the volume is solid-state; null if the kernel could not tell us.</summary>
    public bool? SolidState { get; init; }
    /// <summary>Bytes sitting in the trash on this volume.</summary>
    public long? TrashBytes { get; init; }
    public DateTime? TrashChecked { get; init; }
    /// <summary>Face detection on. New drives read this from the pauseFaces preference;
    /// the default here governs drives migrated before that preference existed.</summary>
    public bool FacesEnabled { get; init; } = true;

    /// <summary>
    /// The kind comes from which column is set rather than a stored flag. A drive with neither
    /// RemoteUrl nor FolderPath counts as local.
    /// </summary>
    public bool IsNetwork => RemoteUrl != null;
    public bool IsFolder => FolderPath != null;
    /// <summary>Where the drive's files currently live on disk, or null offline.</summary>
    public string? MountRoot => IsMounted ? MountPath : null;

    /// <summary>
    /// Maps one row. A missing faces_enabled column reads as enabled, matching the property
    /// default, so rows from a schema without that column keep faces on. Any nonzero solid_state
    /// reads as true, and a null one stays null. Timestamps are stored as numbers and converted
    /// through Clock.ToDate.
    /// </summary>
    internal static Drive From(Row r) => new()
    {
        Id = r.Long("id"),
        Uuid = r.StrOrNull("uuid"),
        Fingerprint = r.Str("fingerprint"),
        // Tolerant of a missing or mangled cache: the full path remains in every file
        // record, this field only chooses which roots a scan may delist.
        TopLevel = ParseTop(r.StrOrNull("top_level")),
        Name = r.Str("name"),
        Color = r.Str("color"),
        Filesystem = r.Str("filesystem"),
        TotalBytes = r.Long("total_bytes"),
        UsedBytes = r.Long("used_bytes"),
        FirstSeen = Clock.ToDate(r.Dbl("first_seen")),
        LastSeen = Clock.ToDate(r.Dbl("last_seen")),
        LastIndexed = (r.DblOrNull("last_indexed") is { } v ? Clock.ToDate(v) : null),
        MountPath = r.StrOrNull("mount_path"),
        IsMounted = r.Bool("is_mounted"),
        FileCount = r.Int("file_count"),
        ScanGen = r.Int("scan_gen"),
        OcrEnabled = r.Bool("ocr_enabled"),
        TagsEnabled = r.Bool("tags_enabled"),
        Paused = r.Bool("paused"),
        RemoteUrl = r.StrOrNull("remote_url"),
        FolderPath = r.StrOrNull("folder_path"),
        MediaName = r.StrOrNull("media_name"),
        Protocol = r.StrOrNull("protocol"),
        SolidState = (r.LongOrNull("solid_state") is { } s ? s != 0 : null),
        TrashBytes = r.LongOrNull("trash_bytes"),
        TrashChecked = (r.DblOrNull("trash_checked") is { } t ? Clock.ToDate(t) : null),
        FacesEnabled = !r.Has("faces_enabled") || r.Bool("faces_enabled"),
    };

    private static IReadOnlyList<string> ParseTop(string? json)
    {
        // A null column reads as an empty array, and the JSON literal null deserializes to null,
        // so both give an empty list. Only malformed JSON is caught; any other exception
        // propagates.
        try { return System.Text.Json.JsonSerializer.Deserialize<List<string>>(json ?? "[]") ?? []; }
        catch (System.Text.Json.JsonException) { return new List<string>(); }
    }
}
