using System.Globalization;
using System.Security;
using System.Text;

namespace Normemex.Core;

// Export picks as an edit – shot order, a sequence duration, per-clip notes – in three formats: FCPXML for Final Cut Pro, Premiere XML (xmeml v4)
// for Premiere and Resolve, and CMX 3600 EDL. Every clip keeps its source timecode, and a clip with a note carries it along. Pure data transform;
// the sequence rate defaults to 30p.
public static class SelectsExport
{
    public sealed record Item(Select Select, string Path);

    /// <summary>
    /// Anything other than Fcpxml or Premiere maps to "edl", matching the fallback arm of Write.
    /// </summary>
    public static string Extension(SelectsFormat f) => f == SelectsFormat.Fcpxml ? "fcpxml" : f == SelectsFormat.Premiere ? "xml" : "edl";

    public static string Write(SelectsFormat format, IReadOnlyList<Item> items, string title) => format switch
    {
        SelectsFormat.Fcpxml => Fcpxml(items, title),
        SelectsFormat.Premiere => PremiereXml(items, title),
        _ => Edl(items, title),
    };

    /// <summary>
    /// A fixed en-US culture keeps month names and AM/PM independent of the machine locale.
    /// </summary>
    public static string DefaultTitle(DateTime? now = null) => "Normemex Selects " + (now ?? DateTime.Now).ToString("MMM d, yyyy 'at' h:mm tt", CultureInfo.GetCultureInfo("en-US"));

    /// <summary>
    /// SecurityElement.Escape covers &amp;, &lt;, &gt;, " and ', so one helper serves both
    /// attribute values and element text.
    /// </summary>
    private static string X(string s) => SecurityElement.Escape(s) ?? "";

    // Absolute local path as a file:// URL; segments are escaped but the drive colon is left as-is.
    public static string FileUrl(string path)
    {
        var segments = path.Replace('\\', '/').Split('/').Select((seg, i) =>
            i == 0 && seg.Length == 2 && seg[1] == ':' ? seg : Uri.EscapeDataString(seg));
        return "file:///" + string.Join("/", segments).TrimStart('/');
    }

    // Path URL in the file://localhost/ form, with the drive colon escaped as %3a.
    public static string PremiereUrl(string path)
    {
        var segments = path.Replace('\\', '/').Split('/').Select((seg, i) =>
            i == 0 && seg.Length == 2 && seg[1] == ':' ? seg[0] + "%3a" : Uri.EscapeDataString(seg));
        return "file://localhost/" + string.Join("/", segments).TrimStart('/');
    }

    /// <summary>
    /// Halves round away from zero: 1.5 s at 30000/1001 is 44.955, giving 45 frames.
    /// </summary>
    private static long Frames(double seconds, int num, int den) => (long)Math.Round(seconds * num / den, MidpointRounding.AwayFromZero);
    // Rational time for a whole number of frames in the given timebase, so every clip starts and ends on a frame boundary. Keep zero canonical as "0s".
    private static string Rat(long frames, int num, int den) => frames == 0 ? "0s" : $"{frames * den}/{num}s";

    // Start timecode from an SMPTE string ("01:00:12:09" or "01:00:12;09"). Returns 0 and non-drop for anything unparsable. Drop-frame is honoured
    // only at 30 and 60 fps.
    public static (long Frames, bool Drop) StartTimecode(SelectMedia m)
    {
        var tc = m.Timecode;
        // Fields are read by position from a fixed 11-character layout. Separators are not
        // checked, except position 8, where ';' marks drop-frame.
        if (tc.Length != 11) return (0, false);
        var drop = tc[8] == ';';
        if (!int.TryParse(tc.AsSpan(0, 2), out var h) || !int.TryParse(tc.AsSpan(3, 2), out var mi)
            || !int.TryParse(tc.AsSpan(6, 2), out var s) || !int.TryParse(tc.AsSpan(9, 2), out var f)) return (0, false);
        // The rate is rounded, so 29.97 counts as 30 and drop-frame applies. Rates below one fall
        // back to 1.
        var fps = Math.Max(1, (int)Math.Round(m.Fps));
        var frames = ((h * 60L + mi) * 60 + s) * fps + f;
        if (drop && (fps is 30 or 60))
        {
            // Drop-frame skips frame numbers but not elapsed time: every minute that is not a multiple
            // of ten drops frames from the displayed count.
            var dropped = fps is 60 ? 4 : 2;
            var totalMin = h * 60L + mi;
            // At 30 DF, 00:01:00;02 reads as 1802 counted frames. One dropped minute takes off 2,
            // giving 1800 elapsed frames.
            frames -= dropped * (totalMin - totalMin / 10);
        }
        else drop = false;
        return (frames, drop);
    }

    // Sequence rate and frame size come from the first video source with a known rate; 30p at 1920x1080 otherwise.
    private static (int num, int den, int width, int height) SequenceFormat(IReadOnlyList<Item> items)
    {
        var first = items.Select(i => i.Select.Media).FirstOrDefault(m => m.HasVideo && m.FpsNum > 0);
        // A missing width or height falls back to 1920 or 1080 on its own.
        return first is null ? (30, 1, 1920, 1080) : (first.FpsNum, first.FpsDen, first.Width > 0 ? first.Width : 1920, first.Height > 0 ? first.Height : 1080);
    }

    // ---- FCPXML (FCP and any tool that reads it) ---------------------------------------------------------------------
    public static string Fcpxml(IReadOnlyList<Item> items, string title)
    {
        var (sn, sd, sw, sh) = SequenceFormat(items);
        var formats = new List<(int num, int den, int w, int h)> { (sn, sd, sw, sh) };
        string FormatId((int num, int den, int w, int h) f)
        {
            // Tuples compare by value, so a source matching the sequence format reuses r1 and
            // equal sources share one id.
            var i = formats.IndexOf(f);
            if (i < 0) { formats.Add(f); i = formats.Count - 1; }
            return $"r{i + 1}";
        }
        // One <asset> per distinct source, at that source's own native rate; sources without video use the sequence format.
        string PickId(SelectMedia m) => m.HasVideo ? FormatId((m.FpsNum, m.FpsDen, m.Width > 0 ? m.Width : sw, m.Height > 0 ? m.Height : sh)) : "r1";
        var files = new List<(string path, SelectMedia media, string name, string id)>();
        // Asset ids follow the format ids, so every format must be registered before the first
        // AssetId call. The loop below does that through PickId. With two formats and three files
        // the assets are r3, r4 and r5. The path must already be in files.
        string AssetId(string path) => "r" + (formats.Count + 1 + files.FindIndex(f => f.path == path));
        (int num, int den) AssetRate(SelectMedia m) => m.HasVideo ? (m.FpsNum, m.FpsDen) : (sn, sd);
        // Files are deduplicated by path. Repeated selects of one file share an asset, which takes
        // the first select's name and media.
        foreach (var it in items)
            if (!files.Any(f => f.path == it.Path)) files.Add((it.Path, it.Select.Media, it.Select.Name, PickId(it.Select.Media)));

        var x = new StringBuilder();
        x.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<!DOCTYPE fcpxml>\n<fcpxml version=\"1.10\">\n  <resources>\n");
        for (var i = 0; i < formats.Count; i++) x.Append($"    <format id=\"r{i + 1}\" frameDuration=\"{formats[i].den}/{formats[i].num}s\" width=\"{formats[i].w}\" height=\"{formats[i].h}\"/>\n");
        foreach (var f in files)
        {
            // Asset duration is computed from the probed media duration and the asset's rate.
            var (ar, ai) = AssetRate(f.media);
            // At least one frame, so a zero duration still yields a non-empty asset.
            var assetDur = Rat(Math.Max(1, Frames(f.media.Duration, ar, ai)), ar, ai);
            var (stf, _) = StartTimecode(f.media);
            x.Append($"    <asset id=\"{AssetId(f.path)}\" name=\"{X(f.name)}\" start=\"{Rat(stf, ar, ai)}\" duration=\"{assetDur}\"");
            if (f.media.HasVideo) x.Append($" hasVideo=\"1\" format=\"{f.id}\" videoSources=\"1\"");
            if (f.media.HasAudio) x.Append($" hasAudio=\"1\" audioSources=\"1\" audioChannels=\"{Math.Max(1, f.media.AudioChannels)}\" audioRate=\"{(f.media.AudioRate > 0 ? f.media.AudioRate : 48000)}\"");
            x.Append($">\n      <media-rep kind=\"original-media\" src=\"{X(FileUrl(f.path))}\"/>\n    </asset>\n");
        }
        x.Append("  </resources>\n  <library>\n");
        x.Append($"    <event name=\"{X(title)}\">\n");
        foreach (var f in files)
        {
            var (ar, ai) = AssetRate(f.media);
            var (stf, drop) = StartTimecode(f.media);
            x.Append($"      <asset-clip ref=\"{AssetId(f.path)}\" name=\"{X(f.name)}\" start=\"{Rat(stf, ar, ai)}\" duration=\"{Rat(Math.Max(1, Frames(f.media.Duration, ar, ai)), ar, ai)}\"");
            if (f.media.HasVideo) x.Append($" format=\"{f.id}\"");
            x.Append($" tcFormat=\"{(drop ? "DF" : "NDF")}\">\n");
            foreach (var it in items.Where(i => i.Path == f.path))
            {
                // Keyword ranges are in the asset's timebase, shifted by the start timecode, so
                // they line up with the asset-clip start above.
                var startAssetDur = stf + Frames(it.Select.In, ar, ai);
                var innerDur      = Math.Max(1, stf + Frames(it.Select.Out, ar, ai) - startAssetDur);
                x.Append($"        <keyword start=\"{Rat(startAssetDur, ar, ai)}\" duration=\"{Rat(innerDur, ar, ai)}\" value=\"Normemex selects\"");
                x.Append(it.Select.Note.Length > 0 ? $" note=\"{X(it.Select.Note)}\"/>\n" : "/>\n");
            }
            x.Append("      </asset-clip>\n");
        }
        var spine = new StringBuilder();
        long at = 0;
        foreach (var it in items)
        {
            // Asset start stays in the SOURCE asset timebase (ar/ai), which may differ from sn/sd when the asset was authored at a different rate.
            var m = it.Select.Media; var (ar, ai) = AssetRate(m); var (stf, drop) = StartTimecode(m);
            var startAssetDur = stf + Frames(it.Select.In, ar, ai);
            // Duration is the select length in the sequence timebase, while start stays in the
            // asset timebase. Offsets add up, so clips sit end to end with no gaps.
            var innerDur      = Math.Max(1, Frames(it.Select.Length, sn, sd));
            spine.Append($"            <asset-clip ref=\"{AssetId(it.Path)}\" offset=\"{Rat(at, sn, sd)}\" name=\"{X(it.Select.Name)}\" start=\"{Rat(startAssetDur, ar, ai)}\" duration=\"{Rat(innerDur, sn, sd)}\"");
            if (m.HasVideo) spine.Append($" format=\"{PickId(m)}\"");
            spine.Append($" tcFormat=\"{(drop ? "DF" : "NDF")}\"");
            if (it.Select.Note.Length > 0)
                spine.Append($">\n              <note>{X(it.Select.Note)}</note>\n            </asset-clip>\n");
            else spine.Append("/>\n");
            at += innerDur;
        }
        x.Append($"      <project name=\"{X(title)}\">\n");
        x.Append($"        <sequence format=\"r1\" duration=\"{Rat(at, sn, sd)}\" tcStart=\"0s\" tcFormat=\"NDF\" audioLayout=\"stereo\" audioRate=\"48k\">\n");
        x.Append("          <spine>\n").Append(spine).Append("          </spine>\n        </sequence>\n      </project>\n    </event>\n  </library>\n</fcpxml>\n");
        return x.ToString();
    }

    // ---- Premiere xml (xmeml v4) -------------------------------------------------------------------------------------
    // A sequence of <clipitem>s, each with a <rate> (timebase + ntsc flag), a <timecode> on every source, and a <file> defined once and referenced
    // after. NTSC rates (23.976, 29.97, 59.94) have denominator 1001; the timebase is the integer fps. Every clip carries its source in/out range,
    // and its note as a master comment.
    private static string RateXml(int num, int den)
    {
        var ntsc = den == 1001;
        // NTSC rates give a timebase of num/1000, so 30000/1001 gives 30 and 24000/1001 gives 24.
        // Other rates round num/den, so 25/1 gives 25.
        var timebase = ntsc ? (int)Math.Round(num / 1000.0) : (int)Math.Round((double)num / den);
        return $"<rate><timebase>{timebase}</timebase><ntsc>{(ntsc ? "TRUE" : "FALSE")}</ntsc></rate>";
    }

    public static string PremiereXml(IReadOnlyList<Item> items, string title)
    {
        var (sn, sd, sw, sh) = SequenceFormat(items);
        var rate = RateXml(sn, sd);

        // File definitions keyed by path; the second and later uses get <file id> with no inner definition.
        var fileIds = new Dictionary<string, int>();
        var written = new HashSet<string>(); // (path, fileId) pairs we've already full-defined

        var videoTrack = new StringBuilder();
        var audioTrack = new StringBuilder();
        var audioTrack2 = new StringBuilder();
        long rt = 0; int idx = 0;
        string FileXml(Item u)
        {
            var m = u.Select.Media;
            if (!fileIds.TryGetValue(u.Path, out var fid)) { fid = fileIds.Count + 1; fileIds[u.Path] = fid; }
            // The id is fixed per path, so in effect each path is defined once. The first clipitem
            // built for a path carries the full file; later ones, including the audio clipitems of
            // the same select, get only the reference. Tracks are written video, then audio 1,
            // then audio 2, the order clips are built in, so a definition comes before its
            // references.
            if (!written.Add(u.Path + "|" + fid)) return $"<file id=\"file-{fid}\"/>";

            // Sources without video use the sequence rate for all frame math.
            var (fn, fd) = m.HasVideo ? (m.FpsNum, m.FpsDen) : (sn, sd);
            var sb = new StringBuilder();
            sb.Append($"<file id=\"file-{fid}\"><name>{X(u.Select.Name)}</name><pathurl>{X(PremiereUrl(u.Path))}</pathurl>{RateXml(fn, fd)}");
            sb.Append($"<duration>{Math.Max(1, Frames(m.Duration, fn, fd))}</duration>");
            var (tc, tc_drop) = StartTimecode(m);
            var timebase = Math.Max(1, (int)Math.Round((double)fn / fd));
            sb.Append($"<timecode>{RateXml(fn, fd)}<string>{Timecode(tc, timebase, tc_drop)}</string><frame>{tc}</frame><displayformat>{(tc_drop ? "DF" : "NDF")}</displayformat></timecode><media>");
            if (m.HasVideo) sb.Append($"<video><samplecharacteristics>{RateXml(fn, fd)}<width>{(m.Width > 0 ? m.Width : sw)}</width><height>{(m.Height > 0 ? m.Height : sh)}</height></samplecharacteristics></video>");
            if (m.HasAudio) sb.Append($"<audio><samplecharacteristics><depth>16</depth><samplerate>{(m.AudioRate > 0 ? m.AudioRate : 48000)}</samplerate></samplecharacteristics><channelcount>{Math.Max(1, m.AudioChannels)}</channelcount></audio>");
            sb.Append("</media></file>");
            return sb.ToString();
        }

        foreach (var it in items)
        {
            var m = it.Select.Media;
            var (fn, fd) = m.HasVideo ? (m.FpsNum, m.FpsDen) : (sn, sd);
            var inF  = Frames(it.Select.In, fn, fd);
            var durF = Math.Max(1, Frames(it.Select.Length, sn, sd));
            // In and out count source frames at the source rate, while start and end count
            // sequence frames. Out is kept at least one frame past in.
            var outF = inF + Math.Max(1, Frames(it.Select.Out, fn, fd) - inF);

            string Clip(string kind, string extraTracks) =>
                $"<clipitem id=\"clipitem-{kind}{idx}\"><name>{X(it.Select.Name)}</name><duration>{Math.Max(1, Frames(m.Duration, fn, fd))}</duration>{RateXml(fn, fd)}<start>{rt}</start><end>{rt + durF}</end><in>{inF}</in><out>{outF}</out>{FileXml(it)}{extraTracks}"
                + (it.Select.Note.Length > 0 ? $"<comments><mastercomment1>{X(it.Select.Note)}</mastercomment1></comments>" : "")
                + "</clipitem>\n";

            // The index goes up before the clips are built, so ids start at 1 and the v, a and b
            // clipitems of one select share a number.
            idx++;
            if (m.HasVideo) videoTrack.Append(Clip("v", ""));
            if (m.HasAudio)
            {
                audioTrack.Append(Clip("a", "<sourcetrack><mediatype>audio</mediatype><trackindex>1</trackindex></sourcetrack>"));
                // The second audio track is filled only for sources with two or more channels.
                if (m.AudioChannels >= 2) audioTrack2.Append(Clip("b", "<sourcetrack><mediatype>audio</mediatype><trackindex>2</trackindex></sourcetrack>"));
            }
            rt += durF;
        }

        var x = new StringBuilder();
        x.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<!DOCTYPE xmeml>\n<xmeml version=\"4\">\n");
        x.Append($"<sequence id=\"sequence-1\"><name>{X(title)}</name><duration>{rt}</duration>{rate}\n");
        x.Append($"<timecode>{rate}<string>00:00:00:00</string><frame>0</frame><displayformat>NDF</displayformat></timecode>\n");
        x.Append($"<media><video><format><samplecharacteristics>{rate}<width>{sw}</width><height>{sh}</height><pixelaspectratio>square</pixelaspectratio></samplecharacteristics></format>\n");
        x.Append("<track>\n").Append(videoTrack).Append("</track></video>\n");
        x.Append("<audio><numOutputChannels>2</numOutputChannels><track>\n").Append(audioTrack).Append("</track><track>\n").Append(audioTrack2).Append("</track>\n</audio></media></sequence>\n</xmeml>\n");
        return x.ToString();
    }

    // SMPTE timecode for a frame index. Drop-frame only at 30 and 60 fps: frame numbers are skipped at the top of each minute except every tenth
    // minute – two at 30, four at 60.
    public static string Timecode(long frames, int fps, bool drop = false)
    {
        fps = Math.Max(1, fps);
        if (drop && (fps is 30 or 60))
        {
            var dF = fps == 60 ? 4 : 2;
            var per10 = fps * 600L - dF * 9;   // frames in a full ten minutes
            var perM  = fps * 60L  - dF;       // frames in a minute that gets dropped
            var tens = frames / per10; var rem = frames % per10;
            // Turns an elapsed frame count back into displayed frame numbers by adding back the
            // skipped ones. At 30 DF, per10 is 17982 and perM is 1798; frame 1800 gains 2 and
            // prints as 00:01:00;02. This is the inverse of StartTimecode.
            frames += dF * 9 * tens + (rem > dF ? dF * ((rem - dF) / perM) : 0);
        }
        else drop = false;
        var ff = frames % fps; var ss = frames / fps;
        return $"{ss / 3600:00}:{ss / 60 % 60:00}:{ss % 60:00}{(drop ? ';' : ':')}{ff:00}";
    }

    // ---- CMX 3600 EDL -------------------------------------------------------------------------------------------------
    public static string Edl(IReadOnlyList<Item> items, string title)
    {
        var (sn, sd, _, _) = SequenceFormat(items);
        var seqFps = (int)Math.Round((double)sn / sd);
        var x = new StringBuilder();
        x.Append($"TITLE: {title}\r\nFCM: NON-DROP FRAME\r\n\r\n");
        // Record timecode starts at one hour in sequence frames: 108000 at 30 fps, printed as
        // 01:00:00:00. The record side is always non-drop.
        var rec = 3600L * seqFps; int n = 0;
        bool dropForward = false;
        foreach (var it in items)
        {
            n++;
            var m = it.Select.Media;
            var (ssn, ssd) = m.HasVideo ? (m.FpsNum, m.FpsDen) : (sn, sd);
            var fps = Math.Max(1, (int)Math.Round((double)ssn / ssd));
            var (tcBase, dropFrame) = StartTimecode(m);
            var sIn  = tcBase + Frames(it.Select.In,  ssn, ssd);
            // Out is at least one frame past in.
            var sOut = Math.Max(sIn + 1, tcBase + Frames(it.Select.Out, ssn, ssd));
            var len  = Math.Max(1, Frames(it.Select.Length, sn, sd));
            // Track column: audio and video, video only, or audio only.
            var trk  = m.HasVideo ? (m.HasAudio ? "AA/V" : "V") : "AA";
            // An FCM line is written only when drop-frame changes between events; the header
            // already declares non-drop.
            if (dropFrame != dropForward) { x.Append(dropFrame ? "FCM: DROP FRAME\r\n" : "FCM: NON-DROP FRAME\r\n"); dropForward = dropFrame; }
            // Source timecodes use the source's own rounded rate and drop mode; record timecodes
            // use the sequence rate.
            x.Append($"{n:000}  AX       {trk,-5} C        {Timecode(sIn, fps, dropFrame)} {Timecode(sOut, fps, dropFrame)} {Timecode(rec, seqFps)} {Timecode(rec + len, seqFps)}\r\n");
            x.Append($"* FROM CLIP NAME: {it.Select.Name}\r\n");
            x.Append($"* SOURCE FILE: {it.Path}\r\n");
            // Line endings become spaces so a multi-line note stays on one comment line.
            if (it.Select.Note.Length > 0) x.Append($"* COMMENT: {it.Select.Note.ReplaceLineEndings(" ")}\r\n");
            x.Append("\r\n");
            rec += len;
        }
        return x.ToString();
    }
}
