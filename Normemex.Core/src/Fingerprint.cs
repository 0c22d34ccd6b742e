using System.Security.Cryptography;
using System.Text;

namespace Normemex.Core;

/// <summary>
/// Recognising a drive Normemex has catalogued before, when its volume serial can't be
/// relied on. The filesystem's name, the volume size and the top-level layout stand in for it.
/// </summary>
public static class Fingerprint
{
    // Software and housekeeping folders that are not the drive's; leaving them out keeps
    // this still recognising a drive after Spotlight indexes it.
    private static readonly HashSet<string> Ignored = new(StringComparer.OrdinalIgnoreCase)
    {
        ".Spotlight-V100", ".Trashes", ".fseventsd", ".DS_Store",
        ".TemporaryItems", "System Volume Information", "$RECYCLE.BIN",
        ".DocumentRevisions-V100",
    };

    /// <summary>Top-level folder names, sorted, housekeeping removed.</summary>
    public static List<string> TopLevel(string root)
    {
        try
        {
            var options = new EnumerationOptions
            {
                IgnoreInaccessible = true,
                AttributesToSkip = FileAttributes.Hidden | FileAttributes.System,
            };
            // Ordinal sort gives the same order on every machine and culture, which Make depends
            // on. Dot-names are dropped as well as hidden and system entries.
            return new DirectoryInfo(root).EnumerateFileSystemInfos("*", options)
                .Select(i => i.Name)
                .Where(n => !n.StartsWith('.') && !Ignored.Contains(n))
                .OrderBy(n => n, StringComparer.Ordinal)
                .ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // An unreadable root gives an empty list, which Make still hashes.
            return [];
        }
    }

    /// <summary>Fingerprint from the filesystem name, the volume size, and what's on it.</summary>
    public static string Make(string filesystem, long totalBytes, IEnumerable<string> topLevel)
    {
        // The result depends on the order of topLevel, so pass TopLevel's sorted list. The 24 hex
        // characters are the first 12 bytes of the hash.
        var canonical = filesystem + totalBytes + string.Join("\n", topLevel);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(canonical)))
            .ToLowerInvariant()[..24];
    }

    /// <summary>
    /// How similar two sets of top-level names are, 0...1: the shared names over all names.
    /// Two copies of the same drive are usually near 1; an unrelated drive is near 0.
    /// Unlike the name and the size this is not an identity, so the caller treats a high score
    /// as confirmation, never as the match on its own.
    /// </summary>
    public static double Similarity(IEnumerable<string> a, IEnumerable<string> b)
    {
        // Duplicates collapse, and names compare case-sensitively, so "Photos" and "photos" count
        // as different.
        var A = a.ToHashSet();
        var B = b.ToHashSet();
        // Two empty sets score 1 to avoid 0/0; a single empty set scores 0. For example, {A,B,C}
        // against {B,C,D} shares 2 of 4 names, giving 0.5.
        if (A.Count == 0 && B.Count == 0) return 1;
        var common = A.Intersect(B).Count();
        var total = A.Union(B).Count();
        return (double)common / total;
    }
}
