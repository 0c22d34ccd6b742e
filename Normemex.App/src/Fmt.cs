using Normemex.Core;

namespace Normemex.App;

/// <summary>Numbers, sizes and times as the window words them.</summary>
public static class Fmt
{
    /// <summary>"1 file", "1,234 files".</summary>
    public static string Count(long n, string one, string many) => n == 1 ? "1 " + one : $"{n:N0} {many}";

    /// <summary>Decimal units, as Windows' own disk sizes and the diagnostic report: "17.2 GB".</summary>
    public static string Bytes(long bytes)
    {
        string[] units = ["KB", "MB", "GB", "TB", "PB"];
        if (bytes < 1000) return Count(bytes, "byte", "bytes");
        double value = bytes;
        int i = -1;
        while (value >= 1000 && i < units.Length - 1) { value /= 1000; i++; }
        return $"{value:0.#} {units[i]}";
    }

    /// <summary>"5 minutes ago", "3 days ago"; a month or more gives the date.</summary>
    public static string Ago(DateTime utc)
    {
        var span = DateTime.UtcNow - utc;
        if (span.TotalMinutes < 1) return "just now";
        if (span.TotalHours < 1) return Count((long)span.TotalMinutes, "minute", "minutes") + " ago";
        if (span.TotalDays < 1) return Count((long)span.TotalHours, "hour", "hours") + " ago";
        if (span.TotalDays < 30) return Count((long)span.TotalDays, "day", "days") + " ago";
        return "on " + Date(utc);
    }

    /// <summary>The short local date of the person's own culture.</summary>
    public static string Date(DateTime utc) => utc.ToLocalTime().ToShortDateString();

    /// <summary>A symbol for the row when it has no thumbnail.</summary>
    public static string Glyph(FileRecord f) => f.IsDir ? "📁" : f.Kind switch
    {
        FileKind.Image => "🖼",
        FileKind.Video => "🎬",
        FileKind.Audio => "🎵",
        _ => "📄",
    };

    /// <summary>"6:40", or "1:06:40" past an hour.</summary>
    public static string Timecode(double seconds)
    {
        var t = TimeSpan.FromSeconds(Math.Max(0, Math.Floor(seconds)));
        return t.TotalHours >= 1 ? $"{(int)t.TotalHours}:{t:mm\\:ss}" : $"{(int)t.TotalMinutes}:{t:ss}";
    }
}
