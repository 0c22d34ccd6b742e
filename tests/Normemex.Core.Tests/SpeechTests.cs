using System.Diagnostics;
using Normemex.Core.Ai;

namespace Normemex.Core.Tests;

public class SpeechTests
{
    /// <summary>Says the same lines in every chunk it hears, among them the filler Whisper makes up.</summary>
    sealed class Listener : ISpeechEngine
    {
        int _chunk;
        public bool Available => true;
        public IReadOnlyList<SpeechSegment> Transcribe(float[] samples) => _chunk++ switch
        {
            0 => [new(0.1, 0.5, " harbour lights "), new(0.5, 0.9, "[music]")],
            1 => [new(0.2, 0.8, "Thank you.")],
            _ => [new(0.0, 0.4, "tripod down")],
        };
    }

    [Fact]
    public void SpeechIsHeardInChunksCleanedStoredAndRequeued()
    {
        using var t = new TempCatalog();
        var folder = t.Folder("A", ("broken.mp3", "not a sound in it"));
        using (var ffmpeg = Process.Start("/usr/bin/ffmpeg", ["-v", "error", "-f", "lavfi", "-i", "sine=frequency=440:duration=3",
            Path.Combine(folder, "talk.wav")])) ffmpeg.WaitForExit();
        var added = SearchTests.Add(t, folder);
        var files = t.Catalog.Children(added.Id, "").ToDictionary(f => f.Name);
        Assert.Equal((2, 2), t.Catalog.SpeechProgress(added.Id));

        // The pass's own queue, behind its Pro gate and setting.
        var pass = new SpeechPass(t.Catalog, new Listener()) { ChunkSeconds = 1 };
        var jobs = t.Catalog.Jobs("f.pass_speech = 0 AND f.kind IN ('video', 'audio') AND f.is_dir = 0");
        foreach (var job in jobs) pass.Process(job);

        Assert.Equal([(0.1, 0.5, "harbour lights"), (2.0, 2.4, "tripod down")],
            t.Catalog.Speech(files["talk.wav"].Id).Select(s => (Math.Round(s.T0, 3), Math.Round(s.T1, 3), s.Text)));
        Assert.Empty(t.Catalog.Speech(files["broken.mp3"].Id));
        var heard = Assert.Single(new Searcher(t.Catalog).Search("harbour"));
        Assert.Equal(("talk.wav", "said: “harbour lights”", 0.1), (heard.File.Name, heard.Why, heard.SceneTime));
        Assert.Equal((2, 0), t.Catalog.SpeechProgress(added.Id));

        // Listening again replaces the transcript; the repeats at the chunk seams fold into one line.
        pass.Process(jobs.Single(j => j.File.Name == "talk.wav"));
        Assert.Equal("tripod down", Assert.Single(t.Catalog.Speech(files["talk.wav"].Id)).Text);

        // Only the file that gave no transcript is listened to again.
        t.Catalog.RequeueSpeech();
        Assert.Equal((2, 1), t.Catalog.SpeechProgress(added.Id));
        Assert.Equal(files["broken.mp3"].Id, Assert.Single(t.Catalog.Jobs("f.pass_speech = 0 AND f.is_dir = 0")).File.Id);
    }
}
