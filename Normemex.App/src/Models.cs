using System.IO;
using System.Linq;
using Normemex.Core;
using Brush = System.Windows.Media.Brush;

namespace Normemex.App;

/// <summary>A known drive, or a watched folder, as the sidebar shows it.</summary>
public sealed class DriveItem : Observable
{
    private Drive _drive;
    private double _markFraction;
    private string _activity = "", _mark = "", _markTip = "";

    public DriveItem(Drive d) => _drive = d;

    /// <summary>
    /// Raises with an empty name so bindings re-read every property at once, since all of them
    /// derive from Drive.
    /// </summary>
    public Drive Drive { get => _drive; set { _drive = value; Raise(""); } }

    public long Id => Drive.Id;
    public string Name => Drive.Name;
    public Brush ColorBrush => Theme.DriveBrush(Drive.Color);

    public bool IsMounted => Drive.IsMounted;

    /// <summary>
    /// The mount path loses its trailing backslash, so "E:\" reads as "E:".
    /// </summary>
    public string Status => !Drive.IsMounted
        ? "Unplugged · seen " + Fmt.Ago(Drive.LastSeen)
        : !Drive.IsFolder ? "Plugged in · " + Drive.MountPath?.TrimEnd('\\') : "Folder · " + Drive.FolderPath;

    public string SidebarStatus => !Drive.IsMounted
        ? "last seen " + Fmt.Ago(Drive.LastSeen)
        : !Drive.IsFolder ? "plugged in · " + Drive.MountPath?.TrimEnd('\\') : "folder · " + Drive.FolderPath;

    public string Counts =>
        Fmt.Count(Drive.FileCount, "file", "files") + " · " + Fmt.Bytes(Drive.UsedBytes);

    /// <summary>
    /// A drive with no files shows nothing rather than "0".
    /// </summary>
    public string CountText => Drive.FileCount > 0 ? Drive.FileCount.ToString("N0") : "";

    /// <summary>What the drive is busy with, inline in the sidebar. Empty otherwise.</summary>
    public string Activity { get => _activity; set => Set(ref _activity, value); }

    /// <summary>How full the drive is, as a short mark. Empty when the drive has none.
    /// <c>MarkFraction</c> draws the progress bar and <c>MarkTip</c> explains the figure.</summary>
    public string Mark { get => _mark; private set => Set(ref _mark, value); }
    public double MarkFraction { get => _markFraction; private set => Set(ref _markFraction, value); }
    public string MarkTip { get => _markTip; private set => Set(ref _markTip, value); }

    /// <summary>Moves the mark in one step: the three properties together.</summary>
    public void SetMark(string mark, double fraction, string tip)
    {
        // Each setter notifies on its own, so bindings can briefly see a new mark with the old
        // fraction or tip.
        Mark = mark; MarkFraction = fraction; MarkTip = tip;
    }
}

/// <summary>A file, as a row in the showcase grid.</summary>
public sealed class EntryItem : Observable
{
    private string? _thumb;
    private readonly string _thumbPath;

    public EntryItem(FileRecord file, Drive drive, string why, CatalogPaths paths,
                     double? sceneTime = null, string? mediaLine = null)
    {
        File = file;
        Drive = drive;
        Why = why;
        SceneTime = sceneTime;
        MediaLine = mediaLine ?? "";

        _thumbPath = paths.ThumbPath(drive.Id, file.Id);
        // The thumbnail is used only if the catalogue marks it done and the file is on disk.
        // Otherwise it stays null until RefreshThumb finds it.
        _thumb = file.PassThumb == 1 && System.IO.File.Exists(_thumbPath) ? _thumbPath : null;
    }

    /// <summary>The scene a search hit was found at, in seconds into the file.</summary>
    public double? SceneTime { get; }

    /// <summary>One line of what the file claims to be inside, such as camera and format.</summary>
    public string MediaLine { get; }

    public string MediaTip => MediaLine.Length > 0
        ? "Camera and format, read from the file. Pro can search by these: try “4k 60p” or a camera's name."
        : "";

    public FileRecord File { get; }
    public Drive Drive { get; }
    public string Why { get; }

    public string Name => File.Name;
    public bool IsDir => File.IsDir;
    public string Glyph => Fmt.Glyph(File);
    /// <summary>
    /// A size still being measured shows "…" instead of a number.
    /// </summary>
    public string Size => File.IsDir ? "" : File.SizePending ? "…" : Fmt.Bytes(File.Size);
    public string Modified => Fmt.Date(File.Modified);
    public string KindText => File.IsDir
        ? "Folder"
        : (File.Ext.Length > 0 ? File.Ext.ToUpperInvariant() + " " : "") + FileKinds.Raw(File.Kind);
    public string DriveName => Drive.Name;
    public Brush DriveBrush => Theme.DriveBrush(Drive.Color);
    public bool Unplugged => !Drive.IsMounted;

    public string PlugText => !Drive.IsMounted
        ? (Drive.IsNetwork ? "not connected" : "not plugged in")
        : !Drive.IsFolder ? (Drive.IsNetwork ? "connected" : "plugged in") : "on this PC";

    public string PlugTip => !Drive.IsMounted
        ? $"{Drive.Name} is {PlugText}. You can still find this file and see its preview. Plug the drive in to open it."
        : $"{Drive.Name} is {PlugText} now. Open, preview or show the file.";

    /// <summary>
    /// ParentPath uses "/" separators, so "a/b" shows as "Drive › a › b".
    /// </summary>
    public string Folder => File.ParentPath.Length > 0
        ? Drive.Name + " › " + File.ParentPath.Replace("/", " › ")
        : Drive.Name;

    /// <summary>
    /// Matches by filter or filename need no reason shown. Any reason not listed here is shown as
    /// it is.
    /// </summary>
    public string WhyText => Why switch
    {
        "" or "filter" => "",
        "filename" => "",
        "path" => "in a folder name",
        "similar" => "similar",
        _ => Why,
    };

    /// <summary>
    /// Empty parts are dropped, so a folder shows only its date, with no stray separator.
    /// </summary>
    public string Subtitle => string.Join(" · ",
        new[] { Size, Modified }.Where(s => s.Length > 0));

    /// <summary>A <c>1:06:40</c> over a grid tile: the scene a search hit was found in, or the
    /// file's duration otherwise. Null when there is neither.</summary>
    public string? TimeBadge =>
        SceneTime is { } t ? Fmt.Timecode(t) : File.Duration is { } d ? Fmt.Timecode(d) : null;

    public string? Thumb
    {
        get => _thumb;
        private set => Set(ref _thumb, value);
    }

    public bool HasThumb => _thumb != null;
    /// <summary>
    /// Folders never count as glyph-only, even without a thumbnail.
    /// </summary>
    public bool ShowsGlyphOnly => !IsDir && _thumb == null;

    /// <summary>Picks up a thumbnail that finished drawing after this row was built.</summary>
    public void RefreshThumb()
    {
        // HasThumb and ShowsGlyphOnly read the field directly, so they need their own change
        // notices after Thumb is set.
        if (_thumb == null && System.IO.File.Exists(_thumbPath))
        {
            Thumb = _thumbPath;
            Raise(nameof(HasThumb));
            Raise(nameof(ShowsGlyphOnly));
        }
    }
}

/// <summary>One step in the path bar above the file list.</summary>
public sealed class Crumb(string name, string path)
{
    public string Name { get; } = name;
    public string Path { get; } = path;
}
