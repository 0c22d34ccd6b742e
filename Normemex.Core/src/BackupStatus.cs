/*
 * Counts items in three backup states and derives their total and the backed share.
 */
namespace Normemex.Core;

public sealed record BackupStatus(long Backed, long Alone, long Unknown)
{
    public long Total => Backed + Alone + Unknown;
    /// <summary>
    /// Null when the total is zero; for example, 2 of 3 backed rounds 66.7 to 67.
    /// </summary>
    public int? BackedPercent => Total == 0
        ? null : (int)Math.Round(100.0 * Backed / Total);
}
