using System.Security.Cryptography;

namespace Normemex.Core.Ai;

/// <summary>
/// Bytes is the exact expected size. Installed compares against it to tell a whole file from a
/// partial one.
/// </summary>
public sealed record ModelFile(string Name, string Url, string Sha256, long Bytes);

/// Where the app's models live: a `models` folder under the catalog root.
public sealed class ModelStore
{
    const string Clip = "https://huggingface.co/Xenova/clip-vit-base-patch32/resolve/main/";
    const string MiniLm = "https://huggingface.co/Xenova/all-MiniLM-L6-v2/resolve/main/";

    public static long TotalBytes => Files.Sum(f => f.Bytes);

    public string Folder { get; }
    /// Extra places models may already be — the `models/` folder next to the
    /// app, for instance.
    public List<string> AlsoLookIn { get; } = new();

    public ModelStore(CatalogPaths paths)
    {
        Folder = Path.Combine(paths.Root, "models");
        AlsoLookIn.Add(Path.Combine(AppContext.BaseDirectory, "models"));
        if (Environment.ProcessPath is { } exe && Path.GetDirectoryName(exe) is { } dir)
            AlsoLookIn.Add(Path.Combine(dir, "models"));
    }

    public string? Find(string name)
    {
        // Folder is searched last, so a copy in AlsoLookIn wins over the catalog's own. A copy of a
        // listed model's exact size wins over any other, so a wrong-sized copy never hides a whole
        // one; with no whole copy, the first that exists is used.
        var bytes = Files.FirstOrDefault(f => f.Name == name)?.Bytes;
        string? any = null;
        foreach (var dir in AlsoLookIn.Append(Folder))
        {
            var path = Path.Combine(dir, name);
            if (!File.Exists(path)) continue;
            if (bytes is null || new FileInfo(path).Length == bytes) return path;
            any ??= path;
        }
        return any;
    }

    /// A model that is only *partially* downloaded must count as missing —
    /// otherwise a dropped connection leaves the app convinced search works
    /// and then failing on every file.
    public bool Installed => Files.All(f =>
    {
        var path = Find(f.Name);
        return path is not null && new FileInfo(path).Length == f.Bytes;
    });

    /// Downloads every model file that is missing or the wrong size, checking
    /// each against its SHA-256 before moving it into place.
    public async Task DownloadAsync(IProgress<double>? progress = null, CancellationToken ct = default)
    {
        Directory.CreateDirectory(Folder);
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("Normemex-Windows/0.3");
        // Progress starts from the bytes of files already found, so a resumed download does not
        // restart the bar at zero.
        long done = Files.Where(f => Find(f.Name) is not null).Sum(f => f.Bytes);
        foreach (var f in Files)
        {
            var existing = Find(f.Name);
            if (existing is not null && new FileInfo(existing).Length == f.Bytes) continue;

            // The download goes to a .part name that Find and Installed never look for, so an
            // interrupted transfer is never taken for a model.
            var tmp = Path.Combine(Folder, f.Name + ".part");
            using (var resp = await http.GetAsync(f.Url, HttpCompletionOption.ResponseHeadersRead, ct))
            {
                resp.EnsureSuccessStatusCode();
                await using var src = await resp.Content.ReadAsStreamAsync(ct);
                await using var dst = File.Create(tmp);
                var buf = new byte[65536];
                int n;
                while ((n = await src.ReadAsync(buf, ct)) > 0)
                {
                    await dst.WriteAsync(buf.AsMemory(0, n), ct);
                    done += n;
                    // Clamped because done can pass TotalBytes: a wrong-sized file is counted at
                    // the start and counted again as it downloads.
                    progress?.Report(Math.Min(1.0, (double)done / TotalBytes));
                }
            }

            string hash;
            await using (var file = File.OpenRead(tmp))
                hash = Convert.ToHexString(await SHA256.HashDataAsync(file, ct)).ToLowerInvariant();
            // A mismatch stops the whole download. Files already moved into place stay there.
            if (hash != f.Sha256)
            {
                File.Delete(tmp);
                throw new InvalidDataException(f.Name + " didn't download correctly (checksum mismatch). Try again later.");
            }
            // This runs only after the hash check. Overwriting replaces a wrong-sized copy left in
            // Folder.
            File.Move(tmp, Path.Combine(Folder, f.Name), true);
        }
        progress?.Report(1);
    }

    /// Every model file with where it came from.
    public static readonly ModelFile[] Files =
    [
        new("clip_b32_vision_q.onnx", Clip + "onnx/vision_model_quantized.onnx",
            "583fd1110a514667812fee7d684952aaf82a99b959760c8d7dca7e0ab9839299", 89_117_001),
        new("clip_b32_text_q.onnx", Clip + "onnx/text_model_quantized.onnx",
            "73baab855d406190da9faa498cfedf65f15cf309f4cc7385b7b032e6d08e5c3a", 64_504_507),
        new("clip_b32_tokenizer.json", Clip + "tokenizer.json",
            "f7f3b7af117d467b58374797691a6438d3e6b9e9cef800dfd5dced7f697a90cd", 2_224_119),
        new("minilm_l6_v2_q.onnx", MiniLm + "onnx/model_quantized.onnx",
            "afdb6f1a0e45b715d0bb9b11772f032c399babd23bfc31fed1c170afc848bdb1", 22_972_370),
        new("minilm_l6_v2_vocab.txt", MiniLm + "vocab.txt",
            "07eced375cec144d27c900241f3e339478dec958f92fddbc551f295c992038a3", 231_508),
    ];
}
