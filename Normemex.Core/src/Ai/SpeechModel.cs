using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace Normemex.Core.Ai;

/// <summary>
/// Where the Whisper speech model lives, and how to fetch it.
/// </summary>
public sealed class SpeechModel
{
    /// <summary>The quantized small Whisper model.</summary>
    public const string FileName = "ggml-small-q5_1.bin";

    /// <summary>Digest every download must match.</summary>
    public const string Sha256 = "ae85e4a935d7a567bd102fe55afc16bb595bdb618e11b2fc7591bc08120411bb";

    /// <summary>Used for progress when the server sends no length.</summary>
    public const long ApproxBytes = 190_000_000;

    public string Folder { get; }

    /// <summary>Searched before <see cref="Folder"/>.</summary>
    public List<string> AlsoLookIn { get; } = new();

    /// <param name="paths">Next to the catalog, which the user chose with care.</param>
    public SpeechModel(CatalogPaths paths)
    {
        // Downloads only ever go here. The other folders are only searched.
        Folder = System.IO.Path.Combine(paths.Root, "models");

        AlsoLookIn.Add(System.IO.Path.Combine(AppContext.BaseDirectory, "models"));
        var exe = Environment.ProcessPath;
        if (exe is not null)
        {
            var dir = System.IO.Path.GetDirectoryName(exe);
            if (dir is not null) AlsoLookIn.Add(System.IO.Path.Combine(dir, "models"));
        }

        // A model named in NORMEMEX_SPEECH_MODEL is looked for first: the file itself, whatever its
        // name, or the folder it names.
        var handed = Environment.GetEnvironmentVariable("NORMEMEX_SPEECH_MODEL");
        if (handed is { Length: > 0 })
        {
            _handed = handed;
            AlsoLookIn.Insert(0, Directory.Exists(handed) ? handed : System.IO.Path.GetDirectoryName(handed) ?? handed);
        }
    }

    readonly string? _handed;

    /// <summary>Where the model is on disk, or null if it isn't.</summary>
    public string? Path => File.Exists(_handed) ? _handed :
        AlsoLookIn.Append(Folder).Select(d => System.IO.Path.Combine(d, FileName)).FirstOrDefault(File.Exists);

    /// <summary>
    /// This checks the disk on every read, so a file added or removed by hand is seen at once.
    /// </summary>
    public bool Installed => Path is not null;

    /// <summary>
    /// Tried in order; each download is checked against <see cref="Sha256"/>.
    /// </summary>
    public static readonly string[] Urls =
    {
        "https://models.example/normemex/models/ggml-small-q5_1.bin",
        "https://huggingface.co/ggerganov/whisper.cpp/resolve/main/ggml-small-q5_1.bin",
    };

    /// <summary>
    /// Tries each URL in turn and installs the first copy whose digest
    /// matches. Throws the last failure when none does.
    /// </summary>
    public async Task DownloadAsync(IProgress<double>? progress = null, CancellationToken ct = default)
    {
        // A copy in any searched folder counts, so none is downloaded.
        if (Installed) { progress?.Report(1); return; }
        Directory.CreateDirectory(Folder);

        using var http = new HttpClient { Timeout = TimeSpan.FromHours(2) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("Normemex-Windows/1.0");

        // Writing to a .part file means an interrupted download never sits under FileName, where
        // Path would count it as installed. Keeping it in the same folder makes the final move a
        // rename.
        var tmp = System.IO.Path.Combine(Folder, FileName + ".part");
        Exception? last = null;
        foreach (var url in Urls)
        {
            try
            {
                using (var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct))
                {
                    resp.EnsureSuccessStatusCode();

                    // Progress is capped at 0.99 below. Full progress (1) is reported only after
                    // the digest passes.
                    var total = resp.Content.Headers.ContentLength ?? ApproxBytes;
                    await using var src = await resp.Content.ReadAsStreamAsync(ct);
                    await using (var dst = File.Create(tmp))
                    {
                        var buf = new byte[1 << 16];
                        long done = 0;
                        int n;
                        while ((n = await src.ReadAsync(buf, ct)) > 0)
                        {
                            await dst.WriteAsync(buf.AsMemory(0, n), ct);
                            done += n;
                            progress?.Report(Math.Min(0.99, done / (double)total));
                        }
                    }
                }

                // The file is loaded by native code in this process; a mirror
                // that can serve a 190 MB object can serve a corrupted one.
                string hash;
                // The write stream is already closed here, so every byte is on disk before
                // hashing.
                await using (var check = File.OpenRead(tmp))
                {
                    hash = Convert.ToHexString(await SHA256.HashDataAsync(check, ct)).ToLowerInvariant();
                }
                if (hash != Sha256)
                {
                    // A bad copy is removed, and the exception sends the loop on to the next URL.
                    File.Delete(tmp);
                    throw new InvalidDataException("The speech model didn't download correctly. Try again.");
                }

                File.Move(tmp, System.IO.Path.Combine(Folder, FileName), overwrite: true);
                progress?.Report(1);
                return;
            }
            catch (Exception e) when (e is HttpRequestException or IOException or InvalidDataException)
            {
                // Only network, disk and digest failures move on to the next URL. Cancellation and
                // the two-hour timeout end the whole download.
                last = e;
                Diagnostics.Shared.Note($"speech model: {new Uri(url).Host}: {e.Message}");
            }
        }
        // last is null only when Urls is empty.
        throw last ?? new IOException("The speech model couldn't be downloaded.");
    }

    public void Remove()
    {
        // Only the copy in Folder is removed. A copy in AlsoLookIn keeps Installed true. A file in
        // use is left as it is.
        try { if (File.Exists(System.IO.Path.Combine(Folder, FileName))) File.Delete(System.IO.Path.Combine(Folder, FileName)); }
        catch (IOException) { }
    }
}
