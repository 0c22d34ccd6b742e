using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Normemex.Core.Scan;

namespace Normemex.Core.Ai;

/// <summary>
/// Turns audio into the speech_segments transcript, one file at a time and
/// only when speech is switched on. Chunks too short to hold speech are
/// skipped.
/// </summary>
public sealed class SpeechPass : IPass
{
    public const string EnabledSetting = "speechEnabled";

    public Catalog Catalog { get; }
    public ISpeechEngine Engine { get; }

    public SpeechPass(Catalog catalog, ISpeechEngine engine)
    {
        Catalog = catalog;
        Engine = engine;
    }

    public string Name => "speech";

    public int ChunkSeconds { get; set; } = 300;

    public IReadOnlyList<Job> NextJobs(int limit)
    {
        // All four must hold. The setting must be exactly "1".
        if (Catalog.Tier < LicenseTier.Pro || Catalog.Setting(EnabledSetting) != "1"
            || !Engine.Available || !Ffmpeg.Available)
            return Array.Empty<Job>();

        return Catalog.Jobs(
            "f.pass_speech = 0 AND f.kind IN ('video', 'audio') AND f.is_dir = 0",
            sizeOrder: true,
            limit: limit);
    }

    public int MaxBatch => 1;

    /// <summary>
    /// Filler whisper.cpp produces on short clips. Whole-segment only;
    /// dictionary words remain relevant when embedded in longer prose.
    /// </summary>
    private static readonly HashSet<string> MadeUp = new(StringComparer.OrdinalIgnoreCase)
    {
        "thanks for watching", "thanks for watching!", "thank you for watching", "thank you for watching.",
        "thank you.", "thank you", "please subscribe", "subtitles by the amara.org community",
        "you", "bye.", "bye",
    };

    /// <summary>
    /// Whisper's output on a silent or wordless stretch is often a bracketed
    /// description of sound — "[music]", "(applause)", sometimes just the
    /// musical-note glyph — or a standard filler line. Dropped rather than stored.
    /// </summary>
    public static string? Clean(string text)
    {
        var t = text.Trim();
        if (t.Length == 0) return null;

        // && binds tighter than ||. A fully bracketed or parenthesised segment is dropped, and so
        // is one made only of spaces, asterisks, dashes, dots and note glyphs.
        if (t[0] == '[' && t[^1] == ']' || t[0] == '(' && t[^1] == ')'
            || t.All(c => c is ' ' or '*' or '-' or '.' or '♪'))
            return null;

        // The whole trimmed segment must match: "thank you" goes, "thank you so much" stays.
        if (MadeUp.Contains(t.ToLowerInvariant())) return null;

        return t;
    }

    public void Process(Job job)
    {
        if (job.FullPath is not { } path) return;
        if (!File.Exists(path))
        {
            Catalog.SetPass("pass_speech", PassStatus.Skipped, job.File.Id);
            return;
        }

        var segments = new List<SpeechSegment>();
        bool ok;
        try
        {
            ok = Ffmpeg.Audio(path, ChunkSeconds, (start, samples) =>
            {
                // At Whisper's 16 kHz input, a chunk under 16000 samples is under one second.
                // Returning true moves on to the next chunk.
                if (samples.Length < 16000) return true;
                foreach (var s in Engine.Transcribe(samples))
                {
                    var text = Clean(s.Text);
                    if (text is not null)
                        segments.Add(s with { T0 = start + s.T0, T1 = start + s.T1, Text = text });
                }
                return true;
            }, timeoutMs: 360 * 60_000);  // A six-hour programme on a single core
        }
        catch (Exception e) when (e is IOException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            // Only what reading the file and running the program can throw.
            Diagnostics.Shared.Note($"speech: audio read failed: {job.File.Name}: {e.Message}");
            ok = false;
        }

        // An engine that could not load heard nothing, so the file waits for it rather than
        // being stored as silent.
        if (!Engine.Available) return;
        if (!ok)
        {
            // Any failure stores nothing, including segments already transcribed from earlier
            // chunks.
            Catalog.SetPass("pass_speech", PassStatus.Skipped, job.File.Id);
            return;
        }

        // Chunk seams can double a word; collapse only adjacent exact repeats.
        var collapsed = new List<SpeechSegment>();
        // Only consecutive repeats are collapsed, ignoring case, and the first keeps its times. A,
        // A, B, A becomes A, B, A.
        foreach (var s in segments)
            if (collapsed.Count == 0
                || !string.Equals(collapsed[^1].Text, s.Text, StringComparison.OrdinalIgnoreCase))
                collapsed.Add(s);

        Catalog.StoreSpeech(job.File.Id, collapsed);
    }
}
