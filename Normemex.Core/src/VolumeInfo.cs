namespace Normemex.Core;

/// <summary>
/// Everything known about one mounted volume.
///
/// What a drive IS: its Windows volume serial number plus its exact size in bytes.
/// Together that is something the filesystem itself wrote, survives a remount, and
/// practically never collides between two real drives.
///
/// What it is NOT: the drive letter. E: this week may be G: next week, and two drives
/// can hold the same letter at different times. Anything that identifies a volume by
/// its path would mix up one drive's files with another, which is the one mistake this
/// app must never make.
/// </summary>
public sealed record VolumeInfo
{
    /// <summary>
    /// Where it is mounted right now.
    /// For a mounted drive this is whatever Windows assigned this time: a volume mounted
    /// into a folder rather than given a drive letter still works, so this can be a folder.
    /// </summary>
    public required string Root { get; init; }

    /// <summary>
    /// Falls back to a generated label when the volume has none.
    /// </summary>
    public required string Name { get; init; }

    /// <summary>
    /// The volume serial number, with the size in bytes appended ('win-vsn:XXXXXXXX-bytes').
    ///
    /// A volume whose serial is zero or could not be read gets no identity: this stays null.
    /// </summary>
    public string? Uuid { get; init; }

    /// <summary>NTFS, exFAT, FAT32, ReFS. Normemex only cares which ones it can read.</summary>
    public required string Filesystem { get; init; }

    /// <summary>
    /// Stays 0 when the size could not be read.
    /// </summary>
    public long TotalBytes { get; init; }

    public long AvailableBytes { get; init; }

    /// <summary>
    /// Removable media only. Never the system drive and never a drive that could be C: -
    /// the Windows form of "internal drives are never catalogued by accident".
    /// </summary>
    public required bool IsExternal { get; init; }

    /// <summary>The drive Windows was installed on. Identified by matching the system root.</summary>
    public required bool IsSystem { get; init; }

    /// <summary>The drive's model, serial and bus, when Windows will say.</summary>
    public DiskDetails? Disk { get; init; }

    /// <summary>
    /// Clamped so a free figure larger than the total gives 0 rather than a negative.
    /// </summary>
    public long UsedBytes => Math.Max(0, TotalBytes - AvailableBytes);

    /// <summary>A filesystem Normemex can read the contents of: any known one other than RAW.</summary>
    public bool IsReadable =>
        Filesystem.Length > 0
        && !Filesystem.Equals("RAW", StringComparison.OrdinalIgnoreCase);

    /// <summary>Ready to put on a shelf: external, and the filesystem is recognisable.</summary>
    public bool CanCatalog => IsExternal && IsReadable;

    /// <summary>The identity string, in one place.</summary>
    public static string Identity(uint serial, long totalBytes) => $"win-vsn:{serial:X8}-{totalBytes}";

    /// <summary>
    /// Build the record for a drive root such as <c>E:\</c>.
    /// Returns null if there is no usable volume there (empty reader, busy, unformatted).
    /// </summary>
    public static VolumeInfo? ForDrive(string root)
    {
        // Off Windows the root is treated as a folder, so it gets no Uuid.
        if (!OperatingSystem.IsWindows()) return ForFolder(root);  // lets the tests and the folder path share this
        // Normalized first so Root and the system-root comparison see one spelling of the letter.
        root = NormalizeRoot(root);

        System.IO.DriveInfo drive;
        try
        {
            drive = new System.IO.DriveInfo(root);
            // A drive that is not ready, such as an empty card reader, yields no record.
            if (!drive.IsReady) return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }

        // This may be null; the serial and label then fall back to 0 and an empty string below.
        var info = WindowsDisks.VolumeInformation(root);
        DiskDetails? details = null;
        try
        {
            details = WindowsDisks.Details(root);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Advisory. The catalog works without it.
        }

        long total = 0, free = 0;
        try
        {
            total = drive.TotalSize;
            free = drive.AvailableFreeSpace;
        }
        catch (IOException) { }

        var isSystem = string.Equals(root, WindowsDisks.SystemRoot, StringComparison.OrdinalIgnoreCase);
        // A serial of 0 (unread or genuinely zero), or a size that could not be read, leaves Uuid
        // null, so the drive gets no identity rather than a second one.
        var serial = info?.Serial ?? 0;
        var volume = info?.VolumeName ?? "";
        // Without a label the name is built from the bus, for example "USB Drive (E:)". When
        // Details failed or returned null, IsExternal is false, so the drive cannot be catalogued.
        return new VolumeInfo
        {
            Root = root,
            Name = volume.Length > 0
                ? volume
                : details?.BusName switch
                {
                    "USB" => "USB Drive",
                    "SD card" or "memory card" => "Memory Card",
                    _ => "Drive",
                } + $" ({root.TrimEnd('\\')})",
            Uuid = serial != 0 && total > 0 ? Identity(serial, total) : null,
            Filesystem = info?.FileSystem ?? drive.DriveFormat,
            TotalBytes = total,
            AvailableBytes = free,
            IsExternal = details is not null
                && WindowsDisks.IsExternal(
                    details.DriveType, details.BusType, details.RemovableMedia,
                    details.DeviceHotplug, isSystem),
            IsSystem = isSystem,
            Disk = details,
        };
    }

    /// <summary>
    /// Write a drive letter the way the OS names one: uppercase and with the backslash
    /// ("e:" and "E:/" both become "E:\"), so the same drive is never catalogued twice.
    /// </summary>
    public static string NormalizeRoot(string root)
    {
        var r = root.Trim();
        // Only "X:", "X:\" and "X:/" are rewritten, for example "e:" to "E:\". Anything else,
        // including folder paths, comes back exactly as passed, untrimmed.
        var isLetter = r.Length is 2 or 3 && char.IsAsciiLetter(r[0]) && r[1] == ':'
            && (r.Length == 2 || r[2] is '\\' or '/');
        return isLetter ? $"{char.ToUpperInvariant(r[0])}:\\" : root;
    }

    /// <summary>
    /// A folder a user granted access to. It has no volume identity of its own, so it
    /// gets no Uuid; size and filesystem come from the volume it sits on.
    /// </summary>
    public static VolumeInfo? ForFolder(string path)
    {
        var full = Path.GetFullPath(path);
        if (!Directory.Exists(full)) return null;
        long total = 0, free = 0;
        var fs = "";
        try
        {
            // Size, free space and format are for the whole volume the folder sits on, not for the
            // folder itself.
            var d = new System.IO.DriveInfo(Path.GetPathRoot(full) ?? full);
            total = d.TotalSize;
            free = d.AvailableFreeSpace;
            fs = d.DriveFormat;
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException) { }
        // The trailing separator is trimmed so "D:\Footage\" yields "Footage". A drive root yields
        // an empty name, so the full path is used instead.
        var name = Path.GetFileName(full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        return new VolumeInfo
        {
            Root = full,
            Name = name.Length > 0 ? name : full,
            Uuid = null,
            Filesystem = fs,
            TotalBytes = total,
            AvailableBytes = free,
            IsExternal = true,
            IsSystem = false,
        };
    }

    /// <summary>All removable and fixed drives Windows has mounted right now.</summary>
    public static List<VolumeInfo> Mounted()
    {
        if (!OperatingSystem.IsWindows()) return [];
        var results = new List<VolumeInfo>();
        foreach (var d in System.IO.DriveInfo.GetDrives())
        {
            if (!Candidate(d)) continue;
            // Drives that are not ready or that fail to probe are left out without notice.
            if (ForDrive(d.Name) is { } info) results.Add(info);
        }
        return results;
    }

    /// <summary>
    /// The roots that are mounted right now, uppercase and with a trailing backslash.
    /// Everything that decides whether a drive is still around goes through this ONE list,
    /// because a disagreement between two such checks is how a drive gets forgotten while
    /// it is still plugged in.
    /// </summary>
    public static HashSet<string> MountedRoots()
    {
        if (!OperatingSystem.IsWindows()) return [];
        var roots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var d in System.IO.DriveInfo.GetDrives())
        {
            if (!Candidate(d)) continue;
            try
            {
                // Normalized the same way as ForDrive's Root, so a VolumeInfo.Root can be looked
                // up in this set.
                if (d.IsReady) roots.Add(NormalizeRoot(d.Name));
            }
            catch (IOException) { }
        }
        return roots;
    }

    // Every drive the probe can ever find: removable and fixed drives only. Network shares,
    // optical drives and RAM disks are left out.
    private static bool Candidate(System.IO.DriveInfo d)
    {
        try
        {
            // Reading DriveType can throw for a vanished drive; such drives are excluded.
            return d.DriveType is System.IO.DriveType.Removable or System.IO.DriveType.Fixed;
        }
        catch (IOException)
        {
            return false;
        }
    }
}
