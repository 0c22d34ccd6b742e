using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;

namespace Normemex.Core.Ai;

/// <summary>
/// The two small networks that look at parts of the library: one finds faces in a picture, the other decides
/// whether two faces are the same person. They're a one-time download, stored in the catalogue's models folder
/// and checked by SHA-256 after every transfer.
/// </summary>
public sealed class FaceModels
{
    public const string Name = "auraface-v1";

    /// <summary>Where the models are written: the models folder under the catalogue root.</summary>
    public string Folder { get; }

    /// <summary>Extra places to look before downloading: a folder named by an environment variable, and a
    /// models folder beside the application and beside the executable.</summary>
    public List<string> AlsoLookIn { get; } = new();

    public FaceModels(CatalogPaths paths)
    {
        Folder = Path.Combine(paths.Root, "models");

        string? pointed = Environment.GetEnvironmentVariable("NORMEMEX_FACE_MODELS");
        // An unset or empty variable adds nothing.
        if (!string.IsNullOrEmpty(pointed)) AlsoLookIn.Add(pointed);

        AlsoLookIn.Add(Path.Combine(AppContext.BaseDirectory, "models"));
        // ProcessPath can be null, so this location is optional.
        string? exeFolder = Path.GetDirectoryName(Environment.ProcessPath);
        if (exeFolder != null) AlsoLookIn.Add(Path.Combine(exeFolder, "models"));
    }

    /// <summary>The first copy of a model found — a place pointed at, or the catalogue's folder. Size is enough:
    /// the checksum was already proven when the file arrived.</summary>
    public string? Find(Source f)
    {
        // The extra locations are searched before the catalogue folder, so an outside copy of the
        // right size wins.
        foreach (string folder in AlsoLookIn.Append(Folder))
        {
            string path = Path.Combine(folder, f.FileName);
            // The file size alone decides whether a copy counts. The checksum is not computed
            // here.
            if (File.Exists(path) && new FileInfo(path).Length == f.Bytes) return path;
        }
        return null;
    }

    /// <summary>
    /// Checks the disk again on every read.
    /// </summary>
    public bool Installed => Files.All(f => Find(f) != null);

    /// <summary>
    /// Ensures both models are present, checking each one against its recorded checksum so a corrupt file is
    /// discarded and re-fetched. A partial file left by a dropped connection is resumed, not refetched.
    /// </summary>
    /// <param name="ct">Cancels the whole operation.</param>
    /// <exception cref="OperationCanceledException"><paramref name="ct"/> was cancelled.</exception>
    /// <exception cref="IOException">A model could not be downloaded.</exception>
    public async Task DownloadAsync(IProgress<double>? progress = null, CancellationToken ct = default,
        IProgress<DownloadDetail>? detail = null)
    {
        Directory.CreateDirectory(Folder);
        // The whole transfer has no time limit, because a large model can outlast the default 100
        // s. A silent connection is caught by the per-read limit instead.
        using var http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("Normemex-Windows/1.0");

        // samples of bytes done over time, for a speed that doesn't jump around
        var samples = new Queue<(double At, long Done)>();
        var clock = Stopwatch.StartNew();
        // -1 makes the first read report immediately.
        double lastTold = -1, lastChecked = 0;

        foreach (Source f in Files)
        {
            if (Find(f) != null) continue;
            string tmp = Path.Combine(Folder, f.FileName + ".part");

            Exception? last = null;
            bool got = false;
            int stalls = 0;
            var badSpeed = new HashSet<string>();
            // Six attempts in a row that add no bytes end this file. Any attempt that adds bytes
            // resets the count, so a transfer that keeps creeping forward never runs out of tries.
            while (!got && stalls < 6)
            {
                // Addresses already marked slow go last rather than being removed, so they are
                // still tried once the others fail.
                List<string> order = f.Urls.Where(u => !badSpeed.Contains(u))
                    .Concat(f.Urls.Where(badSpeed.Contains)).ToList();
                foreach (string url in order)
                {
                    ct.ThrowIfCancellationRequested();
                    double started = clock.Elapsed.TotalSeconds;
                    // Bytes at the start of this attempt, so the speed check measures only what
                    // this connection added.
                    long startBytes = File.Exists(tmp) ? new FileInfo(tmp).Length : 0;
                    if (Find(f) != null) { got = true; break; }

                    long have = File.Exists(tmp) ? new FileInfo(tmp).Length : 0;
                    // A partial file longer than the model cannot be a prefix of it, so the
                    // transfer starts over.
                    if (have > f.Bytes) { File.Delete(tmp); have = 0; }
                    long before = have;
                    try
                    {
                        // A partial file of exactly the full size skips the request and goes
                        // straight to the checksum.
                        if (have < f.Bytes)
                        {
                            using var req = new HttpRequestMessage(HttpMethod.Get, url);
                            // resume a transfer cut off before the end from where it stopped
                            if (have > 0) req.Headers.Range = new RangeHeaderValue(have, null);
                            // Headers only, so the body is streamed to disk rather than buffered
                            // in memory.
                            using var resp = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
                            resp.EnsureSuccessStatusCode();
                            // a server that cannot resume sends the whole file again; appending that to the partial
                            // would produce a copy the checksum then rejects
                            bool append = resp.StatusCode == HttpStatusCode.PartialContent;
                            // The full body overwrites the partial, so progress and the speed check
                            // count from zero again.
                            if (!append) have = startBytes = before = 0;
                            await using Stream src = await resp.Content.ReadAsStreamAsync(ct);
                            await using (var dst = new FileStream(tmp, append ? FileMode.Append : FileMode.Create,
                                             FileAccess.Write, FileShare.Read))
                            {
                                var buf = new byte[1 << 16];
                                while (true)
                                {
                                    // a connection that has stopped answering should fail over and resume rather than
                                    // hanging the whole download, so a quiet read gets its own limit
                                    using var quiet = CancellationTokenSource.CreateLinkedTokenSource(ct);
                                    // Each read gets its own 60 s limit, measured separately from
                                    // the caller's token.
                                    quiet.CancelAfter(TimeSpan.FromSeconds(60));
                                    int n;
                                    try { n = await src.ReadAsync(buf, quiet.Token); }
                                    catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                                    { throw new IOException("The download stopped answering."); }

                                    if (n <= 0) break;
                                    await dst.WriteAsync(buf.AsMemory(0, n), ct);
                                    have += n;

                                    // Example of the speed rule: 20 s into an attempt with
                                    // 4,000,000 new bytes is 200,000 B/s, under the 300,000
                                    // default, so the address is dropped if another unmarked one
                                    // exists and more than 4,000,000 bytes remain.
                                    double now = clock.Elapsed.TotalSeconds;
                                    // a connection that keeps answering but crawls still has to end: shed it and resume
                                    // from the other address while the file is worth it, and let it alone in the last stretch
                                    if (now - started > 15 && (have - startBytes) / (now - started) < SlowBytesPerSecond
                                        && f.Urls.Any(u => u != url && !badSpeed.Contains(u)) && f.Bytes - have > 4_000_000)
                                    {
                                        badSpeed.Add(url);
                                        throw new IOException($"{new Uri(url).Host} is slow from here; trying the other source");
                                    }
                                    // Every two seconds the written bytes are flushed and the
                                    // finished locations are checked. If a complete copy has
                                    // appeared elsewhere, reading stops and the check below takes
                                    // that copy.
                                    if (now - lastChecked > 2)
                                    {
                                        lastChecked = now;
                                        await dst.FlushAsync(ct);
                                        if (Find(f) != null) break;
                                    }
                                    // Progress is reported at most twice a second.
                                    if (now - lastTold <= 0.5) continue;
                                    lastTold = now;
                                    // describe the set, not this file: the number that means something is how long
                                    // the whole download will go on for
                                    long allDone = Files.Where(x => x != f && Find(x) != null).Sum(x => x.Bytes) + have;
                                    samples.Enqueue((now, allDone));
                                    while (samples.Count > 2 && now - samples.Peek().At > 10) samples.Dequeue();
                                    // The oldest kept sample is at most ten seconds old, and at
                                    // least two samples are kept. Example: 1,500,000 bytes more
                                    // than 5 s ago gives 300,000 B/s. Spans of 1.5 s or less give
                                    // 0.
                                    var (oldAt, oldDone) = samples.Peek();
                                    double perSecond = now - oldAt > 1.5 ? (allDone - oldDone) / (now - oldAt) : 0;
                                    // Capped below 1 so that 1 is only reported once every file is
                                    // in place.
                                    progress?.Report(Math.Min(0.99, (double)allDone / TotalBytes));
                                    // bytes and a speed, from which the time left follows
                                    detail?.Report(new DownloadDetail(allDone, TotalBytes, Math.Max(0, perSecond)));
                                }
                            }
                        }
                        // The leftover partial is no longer needed, and failing to delete it is
                        // not an error.
                        if (Find(f) != null) { try { File.Delete(tmp); } catch (IOException) { } got = true; break; }

                        // A short stream keeps the partial file so the next attempt resumes from
                        // it.
                        if (new FileInfo(tmp).Length < f.Bytes) throw new IOException("The download ended early.");
                        string hash;
                        await using (var read = File.OpenRead(tmp))
                            hash = Convert.ToHexString(await SHA256.HashDataAsync(read, ct)).ToLowerInvariant();
                        // A mismatched file is deleted, so the next attempt starts from zero
                        // instead of resuming bad bytes.
                        if (hash != f.Sha256) { File.Delete(tmp); throw new InvalidDataException($"{f.FileName} didn't download correctly (checksum mismatch)."); }
                        // Overwrites any file of the wrong size already in the folder.
                        File.Move(tmp, Path.Combine(Folder, f.FileName), true);
                        got = true; break;
                    }
                    catch (Exception e) when (e is HttpRequestException or IOException or InvalidDataException && !ct.IsCancellationRequested)
                    {
                        // a connection that added bytes since this attempt began is still making progress, so it
                        // doesn't count as a stall
                        last = e;
                        long now = File.Exists(tmp) ? new FileInfo(tmp).Length : 0;
                        if (now > before) stalls = 0; else stalls++;
                        Diagnostics.Shared.Note($"face models: {url} stopped at {now:N0} bytes: {e.Message}");
                        // Waits 2 s for up to one stall, 10 s after five, and never more than 20
                        // s.
                        await Task.Delay(TimeSpan.FromSeconds(Math.Min(20, 2 * Math.Max(1, stalls))), ct);
                    }
                }
            }
            // Cancellation is not caught above, so it escapes as OperationCanceledException before
            // reaching here.
            if (!got) throw last ?? new IOException($"{f.FileName} could not be downloaded.");
        }
        progress?.Report(1);
    }

    public void Remove()
    {
        foreach (Source f in Files)
        {
            // Only the catalogue folder is cleared, and copies in the extra locations stay.
            try { File.Delete(Path.Combine(Folder, f.FileName)); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            try { File.Delete(Path.Combine(Folder, f.FileName + ".part")); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }

    public sealed record Source(string FileName, long Bytes, string Sha256, string[] Urls);

    /// <summary>The speed below which, after fifteen seconds, a connection is dropped in favour of another
    /// source.</summary>
    public static double SlowBytesPerSecond = 300_000;

    // both from HuggingFace first, with a mirror copy when that host is in the way
    public static readonly Source Detector = new("face_detection_yunet_2023mar.onnx", 232_589,
        "8f2383e4dd3cfbb4553ea8718107fc0423210dc964f9f4280604804ed2552fa4",
        ["https://huggingface.co/opencv/face_detection_yunet/resolve/main/face_detection_yunet_2023mar.onnx",
         "https://mirror.example/normemex/models/face_detection_yunet_2023mar.onnx"]);
    public static readonly Source Recognizer = new("auraface_glintr100.onnx", 260_694_151,
        "a7933ea5330113b01c9b60351d8f4c33003f145d8470ac5f0e52ee2effe25c60",
        ["https://huggingface.co/fal/AuraFace-v1/resolve/main/glintr100.onnx",
         "https://mirror.example/normemex/models/auraface_glintr100.onnx"]);
    public static readonly Source[] Files = [Detector, Recognizer];

    /// <summary>Bytes already downloaded, speed, and the estimated time remaining. Separate from the
    /// fraction <c>progress</c> reports.</summary>
    public readonly record struct DownloadDetail(long Done, long Total, double PerSecond)
    {
        /// <summary>
        /// Example: 60,926,740 of 260,926,740 bytes done at 2,000,000 B/s leaves 100 s. Speeds of 1
        /// B/s or less give null.
        /// </summary>
        public double? SecondsLeft => PerSecond > 1 ? (Total - Done) / PerSecond : null;
    }

    /// <summary>The size of every model file together, so progress covers the whole set instead of resetting
    /// to zero when one file ends.</summary>
    public static long TotalBytes => Files.Sum(f => f.Bytes);
}

/// <summary>One face the detector found: a box, landmark points, and a score.</summary>
public sealed record DetectedFace(double X, double Y, double W, double H, (double X, double Y)[] Points, float Score);

/// <summary>A face found, embedded, and cropped.</summary>
public sealed class FoundFace
{
    public double? T { get; set; }
    public double X { get; init; }
    public double Y { get; init; }
    public double W { get; init; }
    public double H { get; init; }
    /// <summary>What the detector scored this face.</summary>
    public float Quality { get; init; }
    public float[] Vector { get; init; } = [];
    public byte[] Crop { get; init; } = [];
}
