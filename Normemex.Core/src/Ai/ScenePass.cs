using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics.Tensors;
using Normemex.Core.Scan;

namespace Normemex.Core.Ai;

/// <summary>
/// What's in a video. ffmpeg cuts the file once and the frames stream
/// through CLIP; only the tags, and any text read off a frame, come back.
/// </summary>
public sealed class ScenePass : IPass
{
    public const int FrameW = 960;
    public const int FrameH = 540;
    public const int MaxFrames = 600;

    public Catalog Catalog { get; }
    public Smart Smart { get; }
    public IOcrEngine? Ocr { get; }

    public ScenePass(Catalog catalog, Smart smart, IOcrEngine? ocr)
    {
        Catalog = catalog;
        Smart = smart;
        Ocr = ocr;
    }

    public string Name => "scenes";

    /// <summary>Two frames closer than this cosine are the same scene.</summary>
    public float NewSceneBelow { get; set; } = 0.88f;

    public IReadOnlyList<Job> NextJobs(int limit)
    {
        // Nobody opted in, ffmpeg is missing, or there's no image model:
        // walking a library of videos wouldn't produce anything.
        if (!Catalog.EnrichmentEnabled || !Smart.Store.Installed || !Ffmpeg.Available) return Array.Empty<Job>();
        return Catalog.Jobs(
            "f.pass_scene = 0 AND f.is_dir = 0 AND f.kind = 'video' AND f.pass_thumb <> 0",
            sizeOrder: true,
            limit: limit);
    }

    public int MaxBatch => 2;

    /// <summary>
    /// Cut the file once and run CLIP over the frames as they arrive. Only a
    /// real change of scene earns a row.
    /// </summary>
    public void Process(Job job)
    {
        if (Smart.Clip is not { } clip || job.FullPath is null) return;
        if (!File.Exists(job.FullPath))
        {
            Catalog.SetPass("pass_scene", PassStatus.Skipped, job.File.Id);
            return;
        }

        // A file catalogued without a duration gets one now; the sampling
        // rate below depends on it.
        var duration = job.File.Duration;
        if (duration is null)
        {
            var probe = Ffmpeg.Probe(job.FullPath);
            duration = probe.duration;
            Catalog.Write(db => db.Execute(
                "UPDATE files SET duration = coalesce(duration, ?), width = coalesce(width, ?), height = coalesce(height, ?) WHERE id = ?",
                probe.duration, probe.width, probe.height, job.File.Id));
        }
        // One frame every two seconds, thinning out on long videos so that
        // no file yields more than MaxFrames.
        var every = Math.Max(2.0, (duration ?? 0) / MaxFrames);
        var scenes = new List<(double at, string tags, string text)>();
        float[]? last = null;
        float[]? lastLook = null;

        // A missing duration counts as 0, so frames come every 2 s. A two-hour video (7200 s)
        // samples every 12 s, about 600 frames. A ten-minute one stays at 2 s, about 300 frames.
        var ok = Ffmpeg.Frames(job.FullPath, every, FrameW, FrameH, (t, bgra) =>
        {
            // A cheap 16:9 colour grid catches the frames that plainly
            // differ from the last scene.
            var look = Grid(bgra, FrameW, FrameH);

            var frame = clip.EmbedImage(Pixels.BgraToRgb(bgra, FrameW, FrameH), FrameW, FrameH);
            // Stabilized footage drifts a little every frame; only a real
            // change of scene earns a row.
            var changed = last is null || lastLook is null || Distance(look, lastLook) >= 0.12f
                || TensorPrimitives.Dot(frame, last) < NewSceneBelow;
            // Either test alone starts a new scene: a grid distance of 0.12 or more, or a CLIP
            // cosine below NewSceneBelow. The first frame always does. Returning true keeps ffmpeg
            // streaming.
            if (!changed) return true;
            // Only a new scene moves the reference. Slow drift is therefore measured against the
            // scene's first frame, and counts once it adds up.
            last = frame; lastLook = look;

            var tags = string.Join(", ", clip.Tags(frame, 3, 0.12f).Select(x => Smart.CleanTag(x.Label)));

            var text = "";
            var ocr = Ocr;
            if (ocr is not null && ocr.Available && job.Drive.OcrEnabled)
            {
                // The frame is already decoded, so reading it now is nearly
                // free. A read that is mostly noise comes back near-empty.
                var read = ocr.ReadPixels(bgra, FrameW, FrameH);
                if (read is not null)
                {
                    text = read.Trim();
                    // A read under four characters is stored as empty text.
                    if (text.Length < 4) text = "";
                }
            }

            scenes.Add((t, tags, text));
            return true;
        }, timeoutMs: 30 * 60_000);

        // A run that fails or times out after finding scenes still stores them. Only a run with
        // nothing to show is marked skipped.
        if (!ok && scenes.Count == 0)
        {
            Catalog.SetPass("pass_scene", PassStatus.Skipped, job.File.Id);
            return;
        }

        Catalog.StoreScenes(job.File.Id, scenes);
    }

    /// <summary>Mean colour in each cell of a 16:9 grid, scaled to 0..1.</summary>
    internal static float[] Grid(byte[] bgra, int w, int h)
    {
        const int cols = 16, rows = 9;
        var sum = new double[cols * rows * 3];
        var cnt = new int[cols * rows];

        for (var y = 0; y < h; y += 4)
        {
            // Every fourth pixel is sampled in each direction. Integer maths maps y onto 0..8: y =
            // 539, h = 540 gives 539 * 9 / 540 = 8.
            var row = y * rows / h;
            for (var x = 0; x < w; x += 4)
            {
                var col = x * cols / w;
                var cell = row * cols + col;
                // Each pixel is 4 bytes. Only B, G and R are summed, so the grid holds channels in
                // that order and alpha is ignored.
                var at = (y * w + x) * 4;
                sum[cell * 3] += bgra[at]; sum[cell * 3 + 1] += bgra[at + 1]; sum[cell * 3 + 2] += bgra[at + 2];
                cnt[cell]++;
            }
        }

        var g = new float[sum.Length];
        // A cell with no samples stays 0. At 960x540 each cell is 60 px square, so it gets 15 x 15
        // = 225 samples.
        for (var i = 0; i < cnt.Length; i++)
        {
            for (var c = 0; c < 3; c++)
                g[i * 3 + c] = cnt[i] == 0 ? 0 : (float)(sum[i * 3 + c] / cnt[i] / 255);
        }
        return g;
    }

    /// <summary>Mean absolute difference between two grids; 0 means no change.</summary>
    internal static float Distance(float[] a, float[] b)
    {
        var s = 0f;
        for (var i = 0; i < a.Length; i++) s += Math.Abs(a[i] - b[i]);
        // This is the mean over all 432 values (16 * 9 * 3). A result of 0.12 means the average
        // channel moved 12% of full range. Both grids must be the same length.
        return s / a.Length;
    }
}
