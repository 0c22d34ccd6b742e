namespace Normemex.Core;

/// <summary>Locate the recycle folders present under a root. The walk that measures
/// their size can be bounded by a time limit so a recycle bin with hundreds of
/// thousands of entries can't tie up a caller indefinitely.</summary>
public static class TrashSize
{
    public static List<string> Folders(string root)
    {
        // Fixed names of Windows and macOS recycle folders. Per-user .Trash-* folders are added
        // below.
        var names = new List<string> { "$RECYCLE.BIN", "RECYCLER", ".Trashes", ".Trash" };
        try
        {
            // AttributesToSkip is None so hidden or system .Trash-* folders are still found.
            names.AddRange(Directory.EnumerateDirectories(root, ".Trash-*",
                new EnumerationOptions { IgnoreInaccessible = true, AttributesToSkip = FileAttributes.None })
                .Select(Path.GetFileName).OfType<string>());
        }
        catch (Exception)
        {
        }
        // Only folders that exist are kept, and names differing only in case collapse to one.
        return names.Select(n => Path.Combine(root, n)).Where(Directory.Exists)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>Sum the sizes of every file under the recycle folders. <paramref name="limit"/>
    /// bounds the walk (default 2 minutes); on timeout the running total so far is returned.</summary>
    public static long Measure(string root, TimeSpan? limit = null)
    {
        var deadline = DateTime.UtcNow + (limit ?? TimeSpan.FromMinutes(2));
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.ReparsePoint,
            ReturnSpecialDirectories = false,
        };
        long total = 0;
        int entries = 0;
        foreach (string folder in Folders(root))
        {
            try
            {
                foreach (var entry in new DirectoryInfo(folder).EnumerateFiles("*", options))
                {
                    // A file that vanishes or is denied mid-walk adds nothing.
                    try { total += entry.Length; }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                    // The clock is checked every 500 entries, so the deadline can be overshot by
                    // up to 499 entries.
                    if (++entries % 500 == 0 && DateTime.UtcNow > deadline)
                        return total;
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        return total;
    }
}
