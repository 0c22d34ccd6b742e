namespace Normemex.Core.Scan;

/// <summary>Pass states beyond waiting (0) and done (1), as <c>Catalog.SetPass</c> takes them.</summary>
public static class PassStatus
{
    /// <summary>Finished without a result (too big, gone, or unreadable), so the file is not picked again.</summary>
    public const int Skipped = 2;
}
