using System.Globalization;
using System.Text.RegularExpressions;
using MetadataExtractor;
using MetadataExtractor.Formats.Exif;

namespace Normemex.Core;

/// <summary>
/// Technical shooting data pulled out of a media file - camera, lens, codec,
/// frame rate, when it was shot. Stored in its row's columns and rendered as
/// the quiet line of an entry caption.
/// </summary>
public sealed partial record MediaInfo
{
    public string? Make { get; set; }     // camera manufacturer
    public string? Model { get; set; }    // camera model
    public string? Lens { get; set; }
    public string? Codec { get; set; }    // ProRes, H.264, HEVC, RAW, JPEG…
    public string? Profile { get; set; }  // XAVC S, XAVC-I, XDCAM…
    public double? Fps { get; set; }
    public int? BitDepth { get; set; }
    public string? Hdr { get; set; }      // HLG, PQ, Dolby Vision
    public string? Log { get; set; }      // S-Log3, Log C, F-Log…
    public double? ShotAt { get; set; }   // capture time, unix seconds
    public int? Iso { get; set; }
    public double? FocalMm { get; set; }
    public int? AudioChannels { get; set; }
    public long? BitRate { get; set; }     // bits per second

    internal static MediaInfo From(Row r) => new()
    {
        Make = r.StrOrNull("make"),
        Model = r.StrOrNull("model"),
        Lens = r.StrOrNull("lens"),
        Codec = r.StrOrNull("codec"),
        Profile = r.StrOrNull("profile"),
        Fps = r.DblOrNull("fps"),
        BitDepth = r.IntOrNull("bit_depth"),
        Hdr = r.StrOrNull("hdr"),
        Log = r.StrOrNull("log"),
        ShotAt = r.DblOrNull("shot_at"),
        Iso = r.IntOrNull("iso"),
        FocalMm = r.DblOrNull("focal_mm"),
        AudioChannels = r.IntOrNull("audio_channels"),
        BitRate = r.LongOrNull("bit_rate"),
    };

    /// <summary>
    /// Bit depth, HDR, log, audio and bit rate don't count, so a record holding only those reads as
    /// empty.
    /// </summary>
    public bool IsEmpty =>
        Make == null && Model == null && Lens == null && Codec == null && Profile == null
        && Fps == null && ShotAt == null && Iso == null && FocalMm == null;

    /// <summary>Camera name, the thing caption search matches.</summary>
    public string? Camera => Model ?? Make;

    // --- rendering vocabulary ---

    public static readonly (string Label, int MinLongEdge, int MaxLongEdge)[] ResolutionBuckets =
    {
        ("8K", 7600, 100000), ("6K", 5700, 7600), ("5K", 5000, 5700),
        ("4K", 3800, 5000), ("2.7K", 2500, 3800), ("1080p", 1900, 2500),
        ("720p", 1200, 1900),
    };

    /// <summary>Judged on the longest edge, so portrait and mobile 4K read as 4K.</summary>
    public static string? ResolutionLabel(int? width, int? height)
    {
        // Null, zero or negative dimensions give no label.
        if (width is not > 0 || height is not > 0) return null;
        var longEdge = Math.Max(width.Value, height.Value);
        // Buckets are scanned in order and the first minimum reached wins, so the array must stay
        // sorted by descending minimum; the maximum isn't read here. 3840×2160 gives 4K, and a
        // long edge under 1200 gives SD.
        foreach (var (label, min, _) in ResolutionBuckets)
            if (longEdge >= min) return label;
        return "SD";
    }

    // Standard rates. Anything within 0.04% of one snaps to it, and anything
    // unrecognised keeps its own value rounded to centi-fps.
    static readonly double[] StandardRates =
        { 23.976, 24, 25, 29.97, 30, 47.952, 48, 50, 59.94, 60, 100, 119.88, 120, 239.76, 240 };

    public static double? SnapRate(double r)
    {
        // Zero, negative, NaN, infinite and values of 1000 or more give null.
        if (!double.IsFinite(r) || r <= 0.5 || r >= 1000) return null;
        var nearest = StandardRates.MinBy(x => Math.Abs(x - r));
        // Tolerance is 0.04% of the standard rate. 29.973 snaps to 29.97 (gap 0.003, allowed
        // 0.012), while 29.97 never snaps to 30 (gap 0.03).
        if (Math.Abs(nearest - r) <= nearest * 0.0004) return nearest;
        // Unmatched rates keep two decimals: 15.123 gives 15.12.
        return Math.Round(r * 100, MidpointRounding.AwayFromZero) / 100;
    }

    /// <summary>
    /// Exact equality. It works for values returned by SnapRate, which hands back the array element
    /// itself.
    /// </summary>
    public static bool IsStandardRate(double r) => StandardRates.Contains(r);

    public static string RateLabel(double r) =>
        r.ToString("0.###", CultureInfo.InvariantCulture) + "p";

    /// <summary>
    /// A rate to the whole figure it rounds to, for aggregate buckets.
    /// </summary>
    public static int RateBucket(double r) => (int)Math.Round(r, MidpointRounding.AwayFromZero);

    /// <summary>
    /// 50 gives "50mm", 4.3 gives "4.3mm".
    /// </summary>
    public static string FocalLabel(double mm) => mm == Math.Round(mm)
        ? $"{(int)mm}mm"
        : mm.ToString("0.0", CultureInfo.InvariantCulture) + "mm";

    /// <summary>
    /// The quiet line of an entry's caption. Empty when there's
    /// nothing here; the caller drops the line.
    /// </summary>
    public string Line(FileKind kind, int? width, int? height)
    {
        var parts = new List<string>();
        var cam = Camera;
        if (cam != null) parts.Add(cam);
        // Photos return early, so resolution and frame rate never appear on an image line.
        if (kind == FileKind.Image)
        {
            // Photos: glass, up top, and the exposure values afterward.
            if (Lens != null) parts.Add(Lens);
            if (FocalMm is { } mm) parts.Add(FocalLabel(mm));
            if (Iso is { } iso) parts.Add($"ISO {iso}");
            if (Codec != null) parts.Add(Codec);
            return string.Join(" · ", parts);
        }
        var spec = new List<string>();
        var res = ResolutionLabel(width, height);
        if (res != null) spec.Add(res);
        if (Fps is { } fps) spec.Add(RateLabel(fps));
        // Resolution and rate share one group, as in "4K 23.976p · HEVC 10-bit HLG".
        if (spec.Count > 0) parts.Add(string.Join(" ", spec));
        var tech = new List<string>();
        // The profile, when present, is shown instead of the codec.
        if ((Profile ?? Codec) is { } codec) tech.Add(codec);
        // 10-bit is where real grading headroom starts and where a camera's
        // format menu spends its first category; 8-bit is just the default you
        // never choose (smaller files, every player), so it says nothing.
        if (BitDepth is > 8 and var depth) tech.Add($"{depth}-bit");
        // Only one of log and HDR is shown, log first.
        if (Log is { } log) tech.Add(log);
        else if (Hdr is { } hdr) tech.Add(hdr);
        if (tech.Count > 0) parts.Add(string.Join(" ", tech));
        return string.Join(" · ", parts);
    }

    /// <summary>Codec for tallies: "XAVC" and the ProRes tiers collapse to families.</summary>
    public static string? CodecFamily(string? codec, string? profile)
    {
        // The XAVC profile wins over the codec, so HEVC and H.264 XAVC clips both tally as "XAVC".
        if (profile?.StartsWith("XAVC", StringComparison.Ordinal) == true) return "XAVC";
        if (codec == null) return null;
        // ProRes RAW is tested before plain ProRes, or it would collapse into "ProRes".
        if (codec.StartsWith("ProRes RAW", StringComparison.Ordinal)) return "ProRes RAW";
        if (codec is "RAW" or "BRAW" or "R3D") return codec;
        if (codec.StartsWith("ProRes", StringComparison.Ordinal)) return "ProRes";
        if (codec.StartsWith("DNx", StringComparison.Ordinal)) return "DNx";
        return codec;
    }

    // ------------------------------------------------------------------
    // Extraction.
    // ------------------------------------------------------------------

    internal static readonly Dictionary<string, string> FourCc =
        new(StringComparer.Ordinal)
        {
            ["avc1"] = "H.264", ["avc3"] = "H.264",
            ["hvc1"] = "HEVC", ["hev1"] = "HEVC", ["dvh1"] = "HEVC", ["dvhe"] = "HEVC",
            ["apch"] = "ProRes 422 HQ", ["apcn"] = "ProRes 422", ["apcs"] = "ProRes 422 LT",
            ["apco"] = "ProRes 422 Proxy", ["ap4h"] = "ProRes 4444", ["ap4x"] = "ProRes 4444 XQ",
            ["aprn"] = "ProRes RAW", ["aprh"] = "ProRes RAW HQ",
            ["AVdn"] = "DNxHD", ["AVdh"] = "DNxHR",
            ["mp4v"] = "MPEG-4", ["jpeg"] = "Motion JPEG", ["mjpa"] = "Motion JPEG",
            ["mjpb"] = "Motion JPEG", ["av01"] = "AV1", ["vp09"] = "VP9",
            ["dvc "] = "DV", ["dvcp"] = "DV", ["dv5n"] = "DVCPRO50", ["dv5p"] = "DVCPRO50",
            ["dvh2"] = "DVCPRO HD", ["dvh3"] = "DVCPRO HD", ["dvh5"] = "DVCPRO HD",
            ["dvh6"] = "DVCPRO HD", ["dvhp"] = "DVCPRO HD", ["dvhq"] = "DVCPRO HD",
            ["mp2v"] = "MPEG-2", ["CFHD"] = "CineForm", ["icod"] = "Apple Intermediate",
            ["rle "] = "Animation",
        };

    static readonly Dictionary<string, string> FfmpegCodec =
        new(StringComparer.Ordinal)
        {
            ["h264"] = "H.264", ["hevc"] = "HEVC", ["mpeg4"] = "MPEG-4",
            ["mjpeg"] = "Motion JPEG", ["av1"] = "AV1", ["vp9"] = "VP9",
            ["dvvideo"] = "DV", ["mpeg2video"] = "MPEG-2", ["cfhd"] = "CineForm",
            ["qtrle"] = "Animation",
        };

    internal static readonly HashSet<string> RawPhotoExts = new()
    {
        "arw", "cr2", "cr3", "nef", "nrw", "dng", "raf", "orf", "rw2",
        "pef", "srw", "x3f", "3fr", "erf", "mrw", "raw",
    };

    /// <summary>
    /// Default comparer, so lookups are case-sensitive and extensions must arrive lower-case.
    /// </summary>
    internal static readonly HashSet<string> ExifExts = new(RawPhotoExts)
    {
        "jpg", "jpeg", "heic", "heif", "tif", "tiff", "png", "avif", "webp",
    };

    static readonly (string Pattern, string Name)[] LogNames =
    {
        ("s-log3", "S-Log3"), ("slog3", "S-Log3"),
        ("s-log2", "S-Log2"), ("slog2", "S-Log2"),
        ("c-log3", "C-Log3"), ("clog3", "C-Log3"), ("canon-log-3", "C-Log3"),
        ("c-log2", "C-Log2"), ("clog2", "C-Log2"), ("canon-log-2", "C-Log2"),
        ("c-log", "C-Log"), ("canon-log", "C-Log"),
        ("v-log", "V-Log"), ("vlog", "V-Log"),
        ("n-log", "N-Log"), ("f-log", "F-Log"), ("d-log", "D-Log"),
        ("logc", "LogC"), ("log-c", "LogC"),
    };

    // ffmpeg prints tags as indented Name : Value lines.
    static readonly Regex TagRe = new(
        @"^\s{2,}([A-Za-z0-9_\.\-\u00A9]+)\s*:\s*(.*?)\s*$",
        RegexOptions.Multiline | RegexOptions.Compiled);

    static readonly Regex VideoLineRe = new(
        @"Stream #\S+.*?Video:\s*(\w+)(?:\s*\(([^)]*)\))?(?:\s*\(([A-Za-z0-9 ]{4})\s*/\s*0x[0-9A-Fa-f]+\))?,\s*([^\n]*)",
        RegexOptions.Compiled);
    static readonly Regex FpsRe = new(
        @"(\d+(?:\.\d+)?)\s*fps", RegexOptions.Compiled);
    static readonly Regex TbrRe = new(
        @"(\d+(?:\.\d+)?)\s*tbr", RegexOptions.Compiled);
    static readonly Regex KbRe = new(
        @"(\d+)\s*kb/s", RegexOptions.Compiled);
    static readonly Regex AudioLineRe = new(
        @"Stream #\S+.*?Audio:[^,\n]*,\s*\d+ Hz,\s*([^,\n]+)", RegexOptions.Compiled);

    /// <summary>
    /// Reads what the file itself says about how it was made. Null for
    /// unreadable or unsupported files - the caption simply has no tech line.
    /// </summary>
    public static MediaInfo? Read(string path, FileKind kind)
    {
        var ext = FileKinds.ExtOf(Path.GetFileName(path));
        return kind switch
        {
            FileKind.Image when ExifExts.Contains(ext) => Photo(path, ext),
            FileKind.Video => Video(path, ext),
            _ => null,
        };
    }

    /// <summary>The format word a photo's line shows.</summary>
    internal static string? PhotoFormat(string ext) => ext.ToLowerInvariant() switch
    {
        "heic" or "heif" => "HEIC",
        "jpeg" or "jpg" => "JPEG",
        "tiff" or "tif" => "TIFF",
        "png" => "PNG",
        "avif" => "AVIF",
        "webp" => "WebP",
        var e when RawPhotoExts.Contains(e) => "RAW",
        _ => null,
    };

    /// <summary>
    /// Drops control characters and trims; a blank comes back null and a
    /// long value is cut to 80 characters.
    /// </summary>
    internal static string? Clean(string? s)
    {
        if (s == null) return null;
        // Characters below 0x20 and DEL are removed before trimming.
        var cleaned = new string(s.Where(ch => ch >= 0x20 && ch != 0x7f).ToArray()).Trim();
        if (cleaned.Length == 0) return null;
        return cleaned.Length <= 80 ? cleaned : cleaned[..80];
    }

    internal static string? SidecarPath(string file)
    {
        // With no directory part, candidates are bare names resolved against the current
        // directory.
        var dir = Path.GetDirectoryName(file) ?? "";
        var stem = Path.GetFileNameWithoutExtension(file);
        // Sony sidecars sit beside the clip as <stem>M01.XML; the plain .XML
        // is tried after.
        foreach (var name in new[] { stem + "M01.XML", stem + "M01.xml", stem + ".XML", stem + ".xml" })
        {
            var candidate = Path.Combine(dir, name);
            // A candidate equal to the file itself is skipped, so an .XML passed in never returns
            // itself.
            if (!string.Equals(candidate, file, StringComparison.OrdinalIgnoreCase)
                && File.Exists(candidate)) return candidate;
        }
        return null;
    }

    /// <summary>
    /// An attribute of the first matching element, whichever order the
    /// attributes come in; the match spans line breaks inside the tag.
    /// </summary>
    internal static string? XmlAttribute(string xml, string element, string attribute)
    {
        // The lazy [^>]* keeps the match inside the element's own opening tag. Only double-quoted
        // values are read.
        var m = Regex.Match(xml, $@"<{Regex.Escape(element)}\b[^>]*?\b{Regex.Escape(attribute)}\s*=\s*""([^""]*)""",
            RegexOptions.IgnoreCase);
        return m.Success ? Clean(m.Groups[1].Value) : null;
    }

    internal static string? XmlItem(string xml, string name)
    {
        // Needs the name attribute before value within the Item tag.
        var m = Regex.Match(xml, "<Item\\b[^>]*?\\bname\\s*=\\s*\"" + Regex.Escape(name)
            + "\"[^>]*?\\bvalue\\s*=\\s*\"([^\"]*)\"", RegexOptions.IgnoreCase);
        return m.Success ? Clean(m.Groups[1].Value) : null;
    }

    internal void ApplySidecar(string xml, string ext)
    {
        // Sidecar values overwrite what is already set, except ShotAt, which is only filled when
        // empty.
        if (XmlAttribute(xml, "Device", "manufacturer") is { } make) Make = make;
        if (XmlAttribute(xml, "Device", "modelName") is { } model) Model = model;
        if (XmlAttribute(xml, "Lens", "modelName") is { } lens) Lens = lens;
        if (XmlAttribute(xml, "VideoFrame", "videoCodec") is { } codec)
        {
            var (c, profile, bits) = SonyFormat(codec, ext);
            if (c != null) Codec = c;
            if (profile != null) Profile = profile;
            if (bits != null) BitDepth = bits;
        }
        // captureFps is preferred over formatFps. "59.94p" or "50i" lose their suffix before
        // parsing.
        if ((XmlAttribute(xml, "VideoFrame", "captureFps")
             ?? XmlAttribute(xml, "VideoFrame", "formatFps")) is { } fps
            && double.TryParse(fps.ToLowerInvariant().Trim('p', 'i', ' '),
                NumberStyles.Float, CultureInfo.InvariantCulture, out var rate)
            && SnapRate(rate) is { } snapped)
            Fps = snapped;
        if (XmlItem(xml, "CaptureGammaEquation") is { } gamma)
        {
            // A log curve wins; HLG is recorded only when no log name matches.
            if (LogName(gamma) is { } log) Log = log;
            else if (gamma.Contains("hlg", StringComparison.OrdinalIgnoreCase)) Hdr = "HLG";
        }
        if (ShotAt == null && XmlAttribute(xml, "CreationDate", "value") is { } created)
            ShotAt = ParseIso(created);
    }

    /// <summary>
    /// Names are SDK enum spellings: HEVC_422_10BIT, AVC_... The container is the
    /// other half of the answer - MP4 is prosumer XAVC S-I, MXF professional
    /// XAVC-I - so callers pass the file's extension down.
    /// </summary>
    internal static (string? Codec, string? Profile, int? BitDepth) SonyFormat(string v, string ext)
    {
        var name = v.ToUpperInvariant();
        var mxf = ext.Equals("mxf", StringComparison.OrdinalIgnoreCase);
        if (name.StartsWith("HEVC", StringComparison.Ordinal))
            return ("HEVC", "XAVC HS", name.Contains("10") || name.Contains("422") ? 10 : null);
        if (name.StartsWith("AVC", StringComparison.Ordinal))
        {
            // H422IP has to be tested before the plain H422 check below, because "H422" is a
            // substring of it and would turn XAVC S-I into XAVC S.
            if (name.Contains("H422IP")) return ("H.264", mxf ? "XAVC-I" : "XAVC S-I", 10);
            return ("H.264", mxf ? "XAVC-L" : "XAVC S", name.Contains("H422") || name.Contains("HP10") ? 10 : null);
        }
        if (name.StartsWith("MPEG2", StringComparison.Ordinal)) return ("MPEG-2", "XDCAM", null);
        return (null, null, null);
    }

    internal static string? LogName(string s)
    {
        // Underscores and spaces become hyphens so "S_Log3" and "s log3" meet the "s-log3"
        // pattern. LogNames is scanned in order, so longer names such as "c-log3" must stay ahead
        // of their prefixes like "c-log".
        var k = s.ToLowerInvariant().Replace('_', '-').Replace(' ', '-');
        foreach (var (pat, name) in LogNames)
            if (k.Contains(pat)) return name;
        return null;
    }

    internal static double? ParseIso(string s)
    {
        s = s.Trim();
        // XML wants a colon in the zone; some cameras write a bare +1000.
        var m = Regex.Match(s, @"([+-]\d{2})(\d{2})$");
        // "+1000" becomes "+10:00": the last five characters are replaced by sign, hours, colon,
        // minutes. Strings with no zone are read as UTC.
        if (m.Success && !s.EndsWith("Z", StringComparison.Ordinal)) s = s[..^5] + m.Groups[1].Value + ":" + m.Groups[2].Value;
        return DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var d)
            ? d.ToUnixTimeMilliseconds() / 1000.0 : null;
    }

    internal static double? ParseExifDate(string s)
    {
        // 2024:05:31 14:02:33, or occasionally with sub-second crud after.
        var parts = s.Length > 19 ? s[..19] : s;
        // Only the first 19 characters are read, so sub-second digits and anything after them are
        // dropped. All six fields must be integers.
        var f = parts.Split(new[] { ':', ' ', '-', 'T' }, StringSplitOptions.RemoveEmptyEntries);
        if (f.Length != 6 || !f.All(x => int.TryParse(x, out _))) return null;
        var n = f.Select(int.Parse).ToArray();
        // Zeroed date parts mean the camera's clock was never set.
        if (n[0] <= 1970 || n[1] is < 1 or > 12 || n[2] is < 1 or > 31) return null;
        // Fields that pass the checks but can't form a date, like day 31 in a 30-day month or hour
        // 24, throw and give null. The time is taken as UTC.
        try { return new DateTimeOffset(n[0], n[1], n[2], n[3], n[4], n[5], TimeSpan.Zero).ToUnixTimeSeconds(); }
        catch (ArgumentOutOfRangeException) { return null; }
    }

    internal static MediaInfo? Photo(string path, string ext)
    {
        var info = new MediaInfo { Codec = PhotoFormat(ext) };
        try
        {
            // Only the listed exception types are swallowed; any other propagates.
            var dirs = ImageMetadataReader.ReadMetadata(path);
            var ifd0 = dirs.OfType<ExifIfd0Directory>().FirstOrDefault();
            var exif = dirs.OfType<ExifSubIfdDirectory>().FirstOrDefault();
            info.Make = Clean(ifd0?.GetString(ExifDirectoryBase.TagMake));
            info.Model = Clean(ifd0?.GetString(ExifDirectoryBase.TagModel));
            info.Lens = Clean(exif?.GetString(ExifDirectoryBase.TagLensModel));
            // Taken beats generic; zeroed dates read as unset.
            var date = exif?.GetString(ExifDirectoryBase.TagDateTimeOriginal)
                ?? ifd0?.GetString(ExifDirectoryBase.TagDateTime);
            if (date != null) info.ShotAt = ParseExifDate(date);
            // An ISO of zero or below is treated as unset.
            if (exif != null
                && exif.TryGetInt32(ExifDirectoryBase.TagIsoEquivalent, out var iso)
                && iso > 0) info.Iso = iso;
            if (exif != null
                && exif.TryGetDouble(ExifDirectoryBase.TagFocalLength, out var f) && f > 0)
                info.FocalMm = Math.Round(f * 10, MidpointRounding.AwayFromZero) / 10;
        }
        catch (Exception ex) when (ex is ImageProcessingException or IOException
            or UnauthorizedAccessException or ArgumentException or InvalidOperationException)
        {
            // No readable metadata - the format word alone, or nothing at all.
        }
        // The format word from the extension survives only if at least one real metadata field was
        // read. A file with no readable EXIF comes back with every field null, never as a null
        // result.
        if (info.Make == null && info.Model == null && info.Lens == null
            && info.ShotAt == null && info.Iso == null && info.FocalMm == null)
            info.Codec = null;
        return info;
    }

    internal void ApplyFfmpeg(string text)
    {
        // Tags are read only from the header before the first stream, so stream-level tags are
        // ignored.
        var cut = text.IndexOf("Stream #", StringComparison.Ordinal);
        var head = cut < 0 ? text : text[..cut];
        // A muxer plus a brand tag can both carry a make - first wins.
        string? created = null, sdkCreated = null;
        foreach (Match m in TagRe.Matches(head))
        {
            var key = m.Groups[1].Value.ToLowerInvariant();
            var val = m.Groups[2].Value;
            // Each tag feeds at most one field, and a field already set, such as from a sidecar,
            // is kept.
            if (Make == null && (key == "make" || key == "©mak"
                || key.EndsWith("quicktime.make", StringComparison.Ordinal)
                || key.EndsWith("android.manufacturer", StringComparison.Ordinal)))
                Make = Clean(val);
            else if (Model == null && (key == "model" || key == "©mod"
                || key.EndsWith("quicktime.model", StringComparison.Ordinal)
                || key.EndsWith("android.model", StringComparison.Ordinal)))
                Model = Clean(val);
            else if (Lens == null && (key.Contains("lens_model") || key.EndsWith("lens.model", StringComparison.Ordinal)))
                Lens = Clean(val);
            else if (created == null && key.EndsWith("quicktime.creationdate", StringComparison.Ordinal))
                created = val;                       // preferred
            else if (sdkCreated == null && key == "creation_time")
                sdkCreated = val;
        }
        if (ShotAt == null && (created ?? sdkCreated) is { } date)
            ShotAt = ParseIso(date);

        foreach (Match m in VideoLineRe.Matches(text))
        {
            var v = m.Value;
            // Only the first real video stream counts; the loop breaks after it.
            if (v.Contains("(attached pic)")) continue;  // album art, not the video
            var codec = m.Groups[1].Value;
            var profile = m.Groups[2].Success ? m.Groups[2].Value : "";
            var tag = m.Groups[3].Success ? m.Groups[3].Value : "";
            var spec = m.Groups[4].Value;
            // When a stream has no profile, ffmpeg's first parenthesis is the "(apch / 0x...)" tag
            // itself, so group 2 holds it and group 3 misses. This moves it across and clears the
            // profile.
            if (tag.Length == 0 && Regex.Match(profile, @"^([A-Za-z0-9 ]{4})\s*/\s*0x") is { Success: true } mtag)
            { tag = mtag.Groups[1].Value; profile = ""; }   // raw codec line
            // The exact tag is tried first, then the lower-cased one, so "AVC1" finds avc1.
            // Mixed-case keys like "AVdn" only match exactly.
            var label = FourCc.GetValueOrDefault(tag)
                ?? FourCc.GetValueOrDefault(tag.ToLowerInvariant())
                ?? (codec switch
                {
                    "prores" => profile switch
                    {
                        "HQ" => "ProRes 422 HQ", "LT" => "ProRes 422 LT", "Proxy" => "ProRes 422 Proxy",
                        "4444" => "ProRes 4444", "4444 XQ" or "XQ" => "ProRes 4444 XQ",
                        _ => "ProRes 422",
                    },
                    "prores_raw" => "ProRes RAW",
                    "dnxhd" => profile.Contains("DNXHR", StringComparison.OrdinalIgnoreCase) ? "DNxHR" : "DNxHD",
                    _ => FfmpegCodec.GetValueOrDefault(codec),
                });
            // Assigned even when no label was found, so a codec set earlier is replaced, null
            // included.
            Codec = label;
            // ProRes carries its depth in the tier: 4444 and RAW are 12-bit,
            // the 422 family 10-bit.
            if (Codec is { } c && (c.StartsWith("ProRes 4444", StringComparison.Ordinal)
                || c.StartsWith("ProRes RAW", StringComparison.Ordinal))) BitDepth = 12;
            else if (Codec is { } c2 && c2.StartsWith("ProRes", StringComparison.Ordinal)) BitDepth = 10;
            var pix = spec.Split(',', '(')[0].Trim();
            // Otherwise the pixel format says the depth.
            if (BitDepth == null && Regex.Match(pix, @"p(1[0246])(?:le|be)?$") is { Success: true } pd)
                BitDepth = int.Parse(pd.Groups[1].Value);
            if (spec.Contains("arib-std-b67")) Hdr = "HLG";
            else if (spec.Contains("smpte2084")) Hdr = "PQ";
            // Dolby Vision rides an HDR10-family stream as a side-data
            // record; it names the HDR only where nothing else did.
            if (tag is "dvh1" or "dvhe" || text.Contains("DOVI configuration record"))
                Hdr ??= "Dolby Vision";
            // A non-standard fps reading gives way to a tbr that lands on a standard rate. For
            // example, "29.5 fps" with "30 tbr" stores 30. Where neither reading is standard, fps
            // stands, and tbr fills in only when fps is missing.
            var fps = ParseRate(FpsRe.Match(spec));
            var tbr = ParseRate(TbrRe.Match(spec));
            if (fps is { } finding && IsStandardRate(finding)) { /* kept */ }
            else if (tbr is { } transport && IsStandardRate(transport)) fps = transport;
            else fps ??= tbr;                    // tbn is the clock, not the rate
            // A non-standard fps reading defers to a standard-rate tbr; where
            // neither is standard the fps reading stands.
            Fps = fps;
            if (KbRe.Match(spec) is { Success: true } kb)
                BitRate = long.Parse(kb.Groups[1].Value) * 1000;
            break;
        }
        // Reads the layout of the first audio stream only. An unlisted layout with no "N channels"
        // form sets AudioChannels to null.
        if (AudioLineRe.Match(text) is { Success: true } am
            && am.Groups[1].Value.Trim().ToLowerInvariant() is var ln)
            AudioChannels = ln switch
            {
                "mono" => 1, "stereo" => 2, "2.1" => 3, "quad" or "4.0" => 4, "5.0" => 5,
                "5.1" or "5.1(side)" => 6, "7.1" => 8,
                _ => Regex.Match(ln, @"^(\d+) channels") is { Success: true } c
                    ? int.Parse(c.Groups[1].Value) : null,
            };
    }

    /// <summary>
    /// A failed match gives null. Parsed values go through SnapRate, so out-of-range rates are also
    /// null.
    /// </summary>
    internal static double? ParseRate(Match m) =>
        m.Success && double.TryParse(m.Groups[1].Value, NumberStyles.Float,
            CultureInfo.InvariantCulture, out var d) ? SnapRate(d) : null;
}
