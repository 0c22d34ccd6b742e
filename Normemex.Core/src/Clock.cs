namespace Normemex.Core;

/// Times are REAL unix seconds (fractional). Dates before 1971 are not treated as
/// real dates and map to 0.
internal static class Clock
{
    public static double Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;

    /// <summary>
    /// Years before 1971 give 0. Kind is overwritten as Utc, so a local time is read unconverted.
    /// </summary>
    public static double Seconds(DateTime utc) =>
        utc.Year >= 1971
            ? new DateTimeOffset(DateTime.SpecifyKind(utc, DateTimeKind.Utc))
                .ToUnixTimeMilliseconds() / 1000.0
            : 0;

    public static DateTime ToDate(double seconds) =>
        DateTimeOffset.FromUnixTimeMilliseconds((long)(seconds * 1000)).UtcDateTime;
}
