using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace Normemex.Core.Ai;

/// <summary>A bundled ffmpeg binary, spawned as a child process.
///
/// This is deliberately not a native binding. Running the binary means whatever ships next
/// can only ever change its output, never silently corrupt ours. Audio comes back as raw
/// 16-kHz mono float on stdout, chunk by chunk.</summary>
public static class Ffmpeg
{
    private static string? _path;
    private static volatile bool _looked;

    /// <summary>Where the binary is, or null when there is none on this machine. The search runs
    /// once and the answer sticks, so a later change of $PATH is not picked up until the app
    /// restarts.</summary>
    public static string? Path
    {
        get
        {
            // The result is cached even when it is null, so a missing binary is not searched for
            // again.
            if (_looked) return _path;
            var exe = OperatingSystem.IsWindows() ? "ffmpeg.exe" : "ffmpeg";
            var candidates = new List<string>();
            var env = Environment.GetEnvironmentVariable("NORMEMEX_FFMPEG");
            if (!string.IsNullOrEmpty(env)) candidates.Add(env);
            // next to the app - what a bundled build ships
            candidates.Add(System.IO.Path.Combine(AppContext.BaseDirectory, "tools", exe));
            var dir = Environment.ProcessPath is { } p ? System.IO.Path.GetDirectoryName(p) : null;
            if (dir is not null) candidates.Add(System.IO.Path.Combine(dir, "tools", exe));
            // a user may keep one in the catalog folder
            candidates.Add(System.IO.Path.Combine(CatalogPaths.Default.Root, "tools", exe));
            // Empty $PATH entries are dropped so they cannot turn into a bare relative "ffmpeg".
            foreach (var d in (Environment.GetEnvironmentVariable("PATH") ?? "")
                                 .Split(System.IO.Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
                candidates.Add(System.IO.Path.Combine(d, exe));
            // The first existing file wins, so the order above is the priority: the environment
            // override, then the app's tools folders, the catalog's tools folder, and last $PATH.
            // An override naming no file just falls through.
            _path = candidates.FirstOrDefault(File.Exists);
            // Set only once the answer is in place, so a second thread never reads a null that
            // was still being searched for.
            _looked = true;
            return _path;
        }
    }

    public static bool Available => Path is not null;

    static readonly Regex DurationRe = new(@"Duration:\s*(\d+):(\d+):(\d+(?:\.\d+)?)", RegexOptions.Compiled);
    static readonly Regex VideoRe = new(@"Stream #\S+.*?Video:.*?(\d{2,5})x(\d{2,5})", RegexOptions.Compiled);
    static readonly Regex RotateRe = new(@"(?:rotate\s*:\s*|rotation of )(-?\d+)", RegexOptions.Compiled);
    static readonly Regex FpsRe = new(@"Video:.*?(\d+(?:\.\d+)?) fps", RegexOptions.Compiled);
    static readonly Regex TbrRe = new(@"Video:.*?(\d+(?:\.\d+)?) tbr", RegexOptions.Compiled);
    static readonly Regex AudioRe = new(@"Stream #\S+.*?Audio:[^,\n]*,\s*(\d+) Hz,\s*([^,\n]+)", RegexOptions.Compiled);

    // Cover art muxed into the container shows up as a second "Video" stream. Without this the
    // picture can be reported as the recording's resolution.
    static readonly Regex AttachedPicRe = new(@"Video:.*\(attached pic\)", RegexOptions.Compiled);
    static string WithoutCoverArt(string text) => string.Join("\n", text.Split('\n').Where(l => !AttachedPicRe.IsMatch(l)));
    static readonly Regex TimecodeRe = new(@"timecode\s*:\s*(\d{2}:\d{2}:\d{2}[:;]\d{2})", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>What one probe reads off a file. Rotation is already folded in - a phone held
    /// upright reports its placed width and height, not the sensor's.</summary>
    public sealed record MediaInfo(double? Duration, int? Width, int? Height,
                                   int FpsNum, int FpsDen, bool HasVideo, bool HasAudio,
                                   int AudioChannels, int AudioRate)
    {
        /// <summary>The clock the camera stamped, as ffmpeg printed it (hh:mm:ss:ff or hh:mm:ss;ff).</summary>
        public string? Timecode { get; init; }
    }

    /// <summary>Duration, width and height from one ffmpeg pass, with a sideways rotation folded in.</summary>
    public static (double? duration, int? width, int? height) Probe(string file)
    {
        if (Path is null) return (null, null, null);
        using var p = Process.Start(Start(["-i", file]))!;
        Lower(p);
        var text = p.StandardError.ReadToEnd();
        p.WaitForExit(30_000);
        double? dur = null;
        int? w = null, h = null;
        // "Duration: 01:02:03.50" gives 3600 + 120 + 3.5 = 3723.5 s. "Duration: N/A" does not
        // match and leaves null.
        var d = DurationRe.Match(text);
        if (d.Success)
            dur = int.Parse(d.Groups[1].Value) * 3600 + int.Parse(d.Groups[2].Value) * 60 +
                  double.Parse(d.Groups[3].Value, CultureInfo.InvariantCulture);
        // Cover art is left out, so a recording never takes the picture's size.
        var video = VideoRe.Match(WithoutCoverArt(text));
        if (video.Success)
        {
            w = int.Parse(video.Groups[1].Value);
            h = int.Parse(video.Groups[2].Value);
        }
        var rot = RotateRe.Match(text);
        // Only quarter turns swap: 90, -90 and 270 swap width and height, while 0 and 180 do not.
        if (rot.Success && Math.Abs(int.Parse(rot.Groups[1].Value)) % 180 == 90)
            (w, h) = (h, w);
        return (dur, w, h);
    }

    /// <summary>ffmpeg's own description of the file, or null when it could not be read in time
    /// or names no input.</summary>
    public static string? Describe(string file)
    {
        if (Path is null) return null;
        try
        {
            using var p = Process.Start(Start(["-i", file]))!;
            Lower(p);
            var err = p.StandardError.ReadToEndAsync();
            _ = p.StandardOutput.ReadToEndAsync();
            if (!p.WaitForExit(30_000))
            {
                try { p.Kill(true); } catch (InvalidOperationException) { }
                return null;
            }
            err.Wait(5000);
            // A file ffmpeg could not open prints no "Input #0" section, so null is returned
            // instead of the error text.
            return err.IsCompletedSuccessfully && err.Result.Contains("Input #0") ? err.Result : null;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
        {
            return null;
        }
    }

    /// <summary>Everything the catalogue needs about a file, parsed from one ffmpeg pass over its
    /// head: duration, resolution, cadence, audio shape, timecode.</summary>
    public static MediaInfo? ProbeMedia(string file)
    {
        if (Path is null) return null;
        using var p = Process.Start(Start(["-i", file]))!;
        Lower(p);
        var text = p.StandardError.ReadToEnd();
        p.WaitForExit(30_000);
        return ParseMedia(text);
    }

    public static MediaInfo ParseMedia(string text)
    {
        double? dur = null;
        int? w = null, h = null;
        var d = DurationRe.Match(text);
        if (d.Success)
            dur = int.Parse(d.Groups[1].Value) * 3600 + int.Parse(d.Groups[2].Value) * 60 +
                  double.Parse(d.Groups[3].Value, CultureInfo.InvariantCulture);
        // Cover art is printed as a second "Video" stream, so its lines are dropped before the
        // video patterns look for the picture's size and cadence.
        var streams = WithoutCoverArt(text);
        var video = VideoRe.Match(streams);
        if (video.Success)
        {
            w = int.Parse(video.Groups[1].Value);
            h = int.Parse(video.Groups[2].Value);
        }

        // a rotate tag or display matrix of a quarter turn swaps the placed width and height
        if (video.Success && RotateRe.Match(text) is { Success: true } rot && Math.Abs(int.Parse(rot.Groups[1].Value)) % 180 == 90)
            (w, h) = (h, w);

        var fps = 0d;
        if (video.Success)
        {
            // fps first, tbr when the stream line gives no fps
            var f = FpsRe.Match(streams);
            if (!f.Success) f = TbrRe.Match(streams);
            if (f.Success)
                fps = double.Parse(f.Groups[1].Value, CultureInfo.InvariantCulture);
        }

        // No detected cadence lands here as 0 and comes back as 30/1.
        var rationalFps = Rational(fps);
        int num = rationalFps.Item1;
        int den = rationalFps.Item2;

        int ch = 0, rate = 0;
        // Only the first audio stream is read. "Audio: aac (LC), 48000 Hz, stereo, fltp" gives
        // rate 48000 and layout "stereo".
        var a = AudioRe.Match(text);
        var hasAudio = a.Success;
        if (hasAudio) { rate = int.Parse(a.Groups[1].Value); ch = ChannelCount(a.Groups[2].Value); }
        var m = TimecodeRe.Match(text);
        string? tc = m.Success ? m.Groups[1].Value : null;
        return new MediaInfo(dur, w, h, num, den, video.Success, hasAudio, ch, rate) { Timecode = tc };
    }

    /// <summary>A frame rate as a rational; no rate at all falls back to 30/1.</summary>
    public static (int Num, int Den) Rational(double fps)
    {
        // NaN fails every comparison, so it needs its own test.
        if (fps <= 0 || double.IsNaN(fps)) return (30, 1);
        // NTSC wants its real denominator back: 29.97 maps to 30000/1001
        foreach (var (n, d) in new[] { (24000, 1001), (30000, 1001), (60000, 1001), (120000, 1001), (48000, 1001) })
            if (Math.Abs(fps - (double)n / d) < 0.011) return (n, d);
        // integer cadences (25, 50) must read back as themselves
        var whole = Math.Round(fps);
        // 25.0 gives 25/1. 12.5 misses both tests and becomes 12500/1000.
        if (Math.Abs(fps - whole) < 0.011) return ((int)whole, 1);
        // anything else goes to thousandths of a frame
        return ((int)Math.Round(fps * 1000), 1000);
    }

    /// <summary>ffmpeg's channel-layout names - "mono", "stereo", "quad", "5.1(side)",
    /// "7.1(wide)", "3 channels" - booked back to counts; anything unknown counts as two.</summary>
    public static int ChannelCount(string layout)
    {
        var l = layout.Trim().ToLowerInvariant();
        if (l.StartsWith("mono")) return 1;
        if (l.StartsWith("stereo")) return 2;
        if (l.StartsWith("5.1")) return 6;
        if (l.StartsWith("7.1")) return 8;
        if (l.StartsWith("quad") || l.StartsWith("4.0")) return 4;
        var m = Regex.Match(l, @"^(\d+) channels");
        // "3 channels" gives 3. An unlisted layout such as "2.1" is counted as 2.
        return m.Success ? int.Parse(m.Groups[1].Value) : 2;
    }

    /// <summary>The frame at <paramref name="at"/> seconds as a JPEG, fit inside maxSize.
    /// -frames:v 1 takes a single frame; -q:v 4 is JPEG quality.</summary>
    public static bool Frame(string file, double at, int maxSize, string outJpeg)
    {
        // -ss comes before -i so ffmpeg seeks the input instead of decoding up to the point. The
        // time is formatted with the invariant culture, so 12.3456 becomes "12.346" and never
        // "12,346", which ffmpeg would reject.
        var r = RunBytes(["-v", "error", "-ss", at.ToString("0.###", CultureInfo.InvariantCulture),
                          "-i", file, "-frames:v", "1", "-vf",
                          $"scale='min({maxSize},iw)':'min({maxSize},ih)':force_original_aspect_ratio=decrease",
                          "-q:v", "4", "-y", outJpeg], 60_000);
        // An exit code of 0 is not enough: an empty or missing JPEG also counts as failure.
        return r.ok && File.Exists(outJpeg) && new FileInfo(outJpeg).Length > 0;
    }

    /// <summary>
    /// Returns true when the callback stops early or at least one frame arrived. Returns false on
    /// timeout or when no frame came at all.
    /// </summary>
    public static bool Frames(string file, double every, int width, int height,
                              Func<double, byte[], bool> onFrame, int timeoutMs = 1_800_000)
    {
        if (Path is null) return false;
        // one frame every `every` seconds, scaled and padded into a fixed box so each frame
        // arrives as exactly width*height*4 bytes of BGRA
        var rate = $"fps=1/{every.ToString("0.###", CultureInfo.InvariantCulture)}";
        var vf = $"{rate},scale={width}:{height}:force_original_aspect_ratio=decrease,pad={width}:{height}:(ow-iw)/2:(oh-ih)/2";
        using var p = Process.Start(Start(["-v", "error", "-i", file, "-an", "-sn",
                       "-vf", vf, "-f", "rawvideo", "-pix_fmt", "bgra", "-"]))!;
        Lower(p);
        var errTask = p.StandardError.ReadToEndAsync();  // drained or the pipe fills and ffmpeg stalls
        // For a 224x224 box this is 200,704 bytes per frame.
        var buf = new byte[width * height * 4];
        var stream = p.StandardOutput.BaseStream;
        long start = Environment.TickCount64;
        int frames = 0;
        try
        {
            while (true)
            {
                // read() at a pipe returns whatever arrived - a frame spans several reads
                int got = 0, n;
                while (got < buf.Length && (n = stream.Read(buf, got, buf.Length - got)) > 0) got += n;
                // A partial frame at the end is discarded rather than handed on.
                if (got < buf.Length) break;  // EOF mid-frame: that is the end of the file, not data
                // the clone is the contract for the callback: the next read overwrites buf
                if (!onFrame(frames * every + every / 2, (byte[])buf.Clone())) { p.Kill(true); return true; }
                frames++;
                // The timeout is checked only after a frame is handed over, so a single read that
                // blocks is not bounded by it.
                if (Environment.TickCount64 - start > timeoutMs) { p.Kill(true); return false; }
            }
            p.WaitForExit(10_000);
            return frames > 0;
        }
        catch (IOException) { return frames > 0; }
    }

    static ProcessStartInfo Start(IEnumerable<string> args)
    {
        // Path is assumed non-null here; every caller checks it, or calls RunBytes, which does,
        // before starting.
        var psi = new ProcessStartInfo(Path!)
        {
            RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = false,
            UseShellExecute = false, CreateNoWindow = true
        };
        // No stdin pipe, and -nostdin so ffmpeg never reads from the console.
        // The argv form, not a joined string: paths with spaces and quotes must survive intact.
        psi.ArgumentList.Add("-nostdin");
        // Without -hide_banner the version banner would fill the stderr text that the probes
        // parse.
        psi.ArgumentList.Add("-hide_banner");
        foreach (var a in args) psi.ArgumentList.Add(a);
        return psi;
    }

    /// <summary>Background work runs below normal priority, so nothing else on the machine
    /// stutters for it.</summary>
    static void Lower(Process p)
    {
        try { p.PriorityClass = ProcessPriorityClass.BelowNormal; }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception) { }
    }

    public static (bool ok, byte[] payload) RunBytes(IEnumerable<string> args, int timeoutMs = 120_000)
    {
        if (Path is null) return (false, []);
        using var p = Process.Start(Start(args))!;
        Lower(p);
        // Both pipes are read while waiting. Reading them only after exit could leave ffmpeg
        // blocked on a full pipe. The payload is returned even when the exit code is non-zero.
        var err = p.StandardError.ReadToEndAsync();
        using var ms = new MemoryStream();
        var copy = p.StandardOutput.BaseStream.CopyToAsync(ms);
        if (!p.WaitForExit(timeoutMs))
        {
            try { p.Kill(true); } catch (InvalidOperationException) { }
            return (false, []);
        }
        // After exit the copies may still be finishing, so each gets up to five more seconds.
        copy.Wait(5000);
        err.Wait(5000);
        return (p.ExitCode == 0, ms.ToArray());
    }

    /// <summary>Stream the soundtrack out as 16 kHz mono float in <paramref name="chunkSeconds"/>-long
    /// pieces rather than one long file. Returns whether any audio was delivered.</summary>
    public static bool Audio(string file, int chunkSeconds,
                               Func<double, float[], bool> onChunk,
                               int timeoutMs = 6 * 3_600_000)
    {
        if (Path is null) return false;

        // video, subtitles and data dropped; audio mixed down to one channel at 16 kHz
        using var p = Process.Start(Start(["-v", "error", "-i", file, "-vn", "-sn", "-dn",
                             "-ac", "1", "-ar", "16000", "-f", "f32le", "-"]))!;
        Lower(p);
        // stderr is drained even though it is unused, so its pipe cannot fill and stall ffmpeg.
        _ = p.StandardError.ReadToEndAsync();
        var stream = p.StandardOutput.BaseStream;
        // 30-second chunks give 1,920,000 bytes, which is 480,000 floats. With chunkSeconds 0 the
        // buffer is empty, nothing is read, and false is returned.
        var buf = new byte[chunkSeconds * 16000 * 4];
        long start = Environment.TickCount64;
        long offsetSamples = 0;
        bool any = false;
        try
        {
            while (true)
            {
                // read() at a pipe returns whatever arrived; a partial sample at the end is dropped
                int got = 0, n;
                while (got < buf.Length && (n = stream.Read(buf, got, buf.Length - got)) > 0) got += n;
                got -= got % 4;
                if (got == 0) break;
                var floats = new float[got / 4];
                Buffer.BlockCopy(buf, 0, floats, 0, got);
                any = true;
                // The offset counts delivered samples, so the third 30-second chunk starts at
                // 960,000 / 16000 = 60.0 s.
                if (!onChunk(offsetSamples / 16000.0, floats))
                {
                    try { p.Kill(true); } catch (InvalidOperationException) { }
                    return true;
                }
                offsetSamples += floats.Length;
                // A short chunk means the stream ended, so only the last chunk can be shorter than
                // chunkSeconds.
                if (got < buf.Length) break;
                if (Environment.TickCount64 - start > timeoutMs)
                {
                    try { p.Kill(true); } catch (InvalidOperationException) { }
                    return any;
                }
            }
            p.WaitForExit(10_000);
            return any;
        }
        catch (IOException) { return any; }
    }
}
