namespace Normemex.Core;

/// <summary>One row of the per-drive file catalog.</summary>
public sealed record FileRecord
{
	public long Id { get; init; }
	public long DriveId { get; init; }
	public string Path { get; init; } = "";
	public string Name { get; init; } = "";
	public string Ext { get; init; } = "";
	public long Size { get; init; }
	public DateTime Modified { get; init; }
	public DateTime Created { get; init; }
	public FileKind Kind { get; init; }
	public bool IsDir { get; init; }

	// Per-file pass bitmasks.
	public int PassThumb { get; init; }
	public int PassText { get; init; }
	public int PassOcr { get; init; }
	public int PassTags { get; init; }
	public int PassVec { get; init; }

	// Media details, when known.
	public double? Duration { get; init; }
	public int? Width { get; init; }
	public int? Height { get; init; }

	/// <summary>Bitmask of external packages still owed for this file. 0 = none owed.
	/// Only read from queries that select a <c>pkg</c> column; every other query leaves it 0.</summary>
	public int Pkg { get; init; }

	/// <summary>True when the file owes package bit 1 and its <c>Size</c> is still 0.</summary>
	public bool SizePending => (Pkg & 1) != 0 && Size == 0;

	/// <summary>Parent directory path, "" for the root folder.</summary>
	public string ParentPath
	{
		get
		{
			// Catalog paths always use '/' whatever the OS, so split on that rather than the
			// platform separator.
			int slash = Path.LastIndexOf('/');
			// No slash means the file sits at the top level: "a/b/c.txt" gives "a/b", and "c.txt"
			// gives "".
			return slash < 0 ? "" : Path[..slash];
		}
	}

	/// <summary>The file's absolute path on <paramref name="d"/> = root path + the catalog's forward-slash relative path, 
	/// rebased onto this OS's separator in one step. Null when the drive isn't mounted here.</summary>
	public string? FullPath(Drive d)
	{
		string? root = d.MountRoot;
		// Separators are swapped before combining, so on Windows root "D:\" with "photos/a.jpg"
		// gives "D:\photos\a.jpg".
		return root == null ? null : System.IO.Path.Combine(root, Path.Replace('/', System.IO.Path.DirectorySeparatorChar));
	}

	/// <summary>
	/// Kind comes from a nullable column, and FileKinds.Parse decides what a missing value maps to.
	/// </summary>
	internal static FileRecord From(Row r) => new()
	{
		Id = r.Long("id"),
		DriveId = r.Long("drive_id"),
		Path = r.Str("path"),
		Name = r.Str("name"),
		Ext = r.Str("ext"),
		Size = r.Long("size"),
		Modified = Clock.ToDate(r.Dbl("modified")),
		Created = Clock.ToDate(r.Dbl("created")),
		Kind = FileKinds.Parse(r.StrOrNull("kind")),
		IsDir = r.Bool("is_dir"),
		PassThumb = r.Int("pass_thumb"),
		PassText = r.Int("pass_text"),
		PassOcr = r.Int("pass_ocr"),
		PassTags = r.Int("pass_tags"),
		PassVec = r.Int("pass_vec"),
		Duration = r.DblOrNull("duration"),
		Width = r.IntOrNull("width"),
		Height = r.IntOrNull("height"),
		Pkg = r.Has("pkg") ? r.Int("pkg") : 0,
	};
}

/// <summary>Headline counts for one archive/drive (the detail panel). <c>Pending.Passes</c> counts the
/// files that search inside files still waits for: their text or their camera and format details.</summary>
public sealed record DriveStats(
	int Files, int Folders, long Bytes,
	IReadOnlyDictionary<FileKind, int> ByKind,
	(int Thumbnails, int Passes, int Text, int Ocr, int Tags, int Embeddings) Pending,
	int PendingScenes,
	int Ready);

/// <summary>One unit of work a pass processes.</summary>
public sealed record Job(FileRecord File, Drive Drive)
{
	/// <summary>This file's absolute path under <c>Drive</c> = root + the catalog's relative
	/// forward-slash path rebased onto this OS's separator. Null when the drive isn't
	/// mounted here.</summary>
	public string? FullPath => File.FullPath(Drive);
}
