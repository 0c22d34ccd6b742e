using System.Text;
using Normemex.Core.Ai;

namespace Normemex.Core.Tests;

public class MetaTests
{
    /// <summary>What the App's shell thumbnailer reports, done with ffmpeg.</summary>
    sealed class FfmpegThumbs : IThumbnailMaker
    {
        public ThumbInfo? Make(string fullPath, FileKind kind, int maxSize, string outPath)
        {
            var (duration, width, height) = Ffmpeg.Probe(fullPath);
            return Ffmpeg.Frame(fullPath, 0, maxSize, outPath) ? new ThumbInfo(width, height, duration) : null;
        }
    }

    static void MakeMedia(params string[] args) =>
        Assert.True(Ffmpeg.RunBytes(["-v", "error", "-f", "lavfi", .. args, "-y"]).ok);

    /// <summary>A small JPEG with an EXIF block naming its camera's make and model.</summary>
    static void WriteCameraJpeg(string path, string make, string model)
    {
        MakeMedia("-i", "color=c=gray:s=16x16", "-frames:v", "1", path);
        byte[] Ascii(string s) => [.. Encoding.ASCII.GetBytes(s), 0];
        var (makeBytes, modelBytes) = (Ascii(make), Ascii(model));
        // Little-endian TIFF: header, IFD0 at 8 with two ASCII entries, no next IFD, then the strings.
        var tiff = new List<byte>("II*\0"u8.ToArray());
        tiff.AddRange(BitConverter.GetBytes(8));
        tiff.AddRange(BitConverter.GetBytes((ushort)2));
        var data = 8 + 2 + 2 * 12 + 4;
        foreach (var (tag, value, at) in new[] { (0x010F, makeBytes, data), (0x0110, modelBytes, data + makeBytes.Length) })
        {
            tiff.AddRange(BitConverter.GetBytes((ushort)tag));
            tiff.AddRange(BitConverter.GetBytes((ushort)2));
            tiff.AddRange(BitConverter.GetBytes(value.Length));
            tiff.AddRange(BitConverter.GetBytes(at));
        }
        tiff.AddRange(BitConverter.GetBytes(0));
        tiff.AddRange([.. makeBytes, .. modelBytes]);
        byte[] app1 = [.. "Exif\0\0"u8, .. tiff];
        var jpeg = File.ReadAllBytes(path);
        File.WriteAllBytes(path, [.. jpeg[..2], 0xFF, 0xE1, (byte)((app1.Length + 2) >> 8), (byte)(app1.Length + 2), .. app1, .. jpeg[2..]]);
    }

    [Fact]
    public void CameraAndFormatAreReadShownCountedAndSearched()
    {
        using var t = new TempCatalog();
        var folder = t.Folder("card", ("song.wav", "not really audio"));
        WriteCameraJpeg(Path.Combine(folder, "shot.jpg"), "FUJIFILM", "X100V");
        MakeMedia("-i", "color=c=blue:s=3840x2160:r=30", "-t", "0.2", "-c:v", "libx264", "-preset", "ultrafast",
            "-pix_fmt", "yuv420p", Path.Combine(folder, "take.mp4"));
        MakeMedia("-i", "sine=d=0.3", "-f", "lavfi", "-i", "color=c=red:s=64x48:d=0.04", "-map", "0", "-map", "1",
            "-c:v", "mjpeg", "-disposition:v", "attached_pic", Path.Combine(folder, "podcast.mp4"));
        var card = SearchTests.Add(t, folder);
        var thumbs = new ThumbnailPass(t.Catalog, new FfmpegThumbs());
        foreach (var job in thumbs.NextJobs(10)) thumbs.Process(job);
        var meta = new MetaPass(t.Catalog);
        foreach (var job in meta.NextJobs(10)) meta.Process(job);
        Assert.Empty(meta.NextJobs(10));

        var files = t.Catalog.Read(db => db.Query("SELECT * FROM files").Select(FileRecord.From).ToDictionary(f => f.Name));
        var lines = t.Catalog.MediaLines(files.Values);
        Assert.Equal("X100V · JPEG", lines[files["shot.jpg"].Id]);
        Assert.Equal("4K 30p · H.264", lines[files["take.mp4"].Id]);
        // An mp4 that holds only sound takes no picture size from its cover art.
        Assert.Null(files["podcast.mp4"].Width);
        // A sound file that is no recording says nothing, so it has no line.
        Assert.False(lines.ContainsKey(files["song.wav"].Id));

        var facets = t.Catalog.Facets();
        Assert.Equal([("X100V", 1)], facets.Cameras);
        Assert.Equal([("4K", 1)], facets.Resolutions);
        Assert.Equal([(30, 1)], facets.Rates);
        Assert.Equal([("H.264", 1)], facets.Codecs);

        // The Pro path reads camera and format words, and the menus' choices.
        var s = new Searcher(t.Catalog);
        List<string> Pro(string query, SearchFilters? filters = null) => s.Find(query, filters, true).Select(r => r.File.Name).ToList();
        Assert.Equal(["shot.jpg"], Pro("x100"));
        Assert.Equal(["take.mp4"], Pro("4k 30p"));
        Assert.Empty(Pro("4k 24p"));
        Assert.Equal(["shot.jpg"], Pro("shot", new SearchFilters { Media = { new(MediaWhat.Camera, "X100V") } }));
        var rate24 = new SearchFilters { Media = { new(MediaWhat.Rate, Fps: 24) } };
        Assert.Empty(Pro("take", rate24));
        Assert.Equal("4K 30p · H.264", s.Find("take", null, true).Single().MediaLine);

        // Below Pro the same words are plain words, the menus' choices are dropped, and the
        // words Pro would have taken are named.
        Assert.Empty(s.Search("4k 30p"));
        Assert.Equal("take.mp4", Assert.Single(s.Search("take", rate24)).File.Name);
        Assert.Equal(["x100", "4k", "30p"], s.CameraAndFormatWords("x100 holiday 4k 30p"));

        // A picture written again without its camera data loses what it said once it is read again.
        MakeMedia("-i", "color=c=gray:s=16x16", "-frames:v", "1", Path.Combine(folder, "shot.jpg"));
        File.SetLastWriteTime(Path.Combine(folder, "shot.jpg"), DateTime.Now.AddHours(1));
        using (var manager = new DriveManager(t.Catalog)) manager.Reindex(card)!.Wait();
        foreach (var job in meta.NextJobs(10)) meta.Process(job);
        Assert.Empty(t.Catalog.Facets().Cameras);
    }

    [Fact]
    public void CameraWordsMatchWholeModelsOnly()
    {
        var v = new MediaVocabulary(["ILME-FX6V", "Canon EOS R5", "iPhone 15 Pro"]);
        Assert.True(v.IsCameraWord("fx6"));
        Assert.True(v.IsCameraWord("canon"));
        Assert.True(v.IsCameraWord("ilme-fx6v"));
        // A bare number or a word that is only part of a model is no camera.
        Assert.False(v.IsCameraWord("15"));
        Assert.False(v.IsCameraWord("fx"));
        Assert.True(v.IsCameraPhrase(["eos", "r5"]));
        Assert.False(v.IsCameraPhrase(["r5", "eos"]));
        Assert.True(MediaVocabulary.Matches("Canon EOS R5 C", "r5"));
        Assert.False(MediaVocabulary.Matches("Canon EOS R50", "r5"));
    }

    [Fact]
    public void FormatWordsAreResolutionsStandardRatesAndCodecs()
    {
        Assert.Equal(new MediaWord(MediaWhat.Resolution, "4K", 0, "4k"), MediaWords.Format("4k"));
        // "1080p" is a resolution, not a rate of 1080.
        Assert.Equal(MediaWhat.Resolution, MediaWords.Format("1080p")?.What);
        Assert.Equal(30, MediaWords.Format("29.97p")?.Fps);
        Assert.Equal(24, MediaWords.Format("24fps")?.Fps);
        Assert.Equal("HEVC", MediaWords.Format("h265")?.Value);
        Assert.Null(MediaWords.Format("7p"));
        Assert.Null(MediaWords.Format("jpg"));
    }
}
