using System.Globalization;

namespace Normemex.Core;

/// <summary>What a camera or format word asks of a file.</summary>
public enum MediaWhat { Camera, Resolution, Rate, Codec }

/// <summary>
/// One camera or format clause: <paramref name="Value"/> is the camera words or the name of the
/// resolution or codec, <paramref name="Fps"/> the whole frame rate, and
/// <paramref name="SaidAs"/> the words as typed, when they were typed.
/// </summary>
public sealed record MediaWord(MediaWhat What, string? Value = null, int Fps = 0, string? SaidAs = null);

/// <summary>The format words a query can hold: "4k", "1080p", "30p", "24fps", "hevc", "prores".</summary>
public static class MediaWords
{
    // Extensions and photo formats are left out: "jpg" or "braw" stays a file type.
    static readonly Dictionary<string, string> CodecWords = new()
    {
        ["h264"] = "H.264", ["h.264"] = "H.264", ["x264"] = "H.264", ["avc"] = "H.264",
        ["hevc"] = "HEVC", ["h265"] = "HEVC", ["h.265"] = "HEVC", ["x265"] = "HEVC",
        ["prores"] = "ProRes", ["dnxhd"] = "DNx", ["dnxhr"] = "DNx", ["dnx"] = "DNx", ["xavc"] = "XAVC",
        ["av1"] = "AV1", ["vp9"] = "VP9", ["cineform"] = "CineForm",
    };

    /// <summary>The clause a lower-case word names, or null when it is no format word.</summary>
    public static MediaWord? Format(string word)
    {
        if (MediaInfo.ResolutionBuckets.Select(b => b.Label).Append("SD")
                .FirstOrDefault(l => l.Equals(word, StringComparison.OrdinalIgnoreCase)) is { } label)
            return new MediaWord(MediaWhat.Resolution, label, 0, word);
        if (CodecWords.TryGetValue(word, out var codec)) return new MediaWord(MediaWhat.Codec, codec, 0, word);
        // Only a standard rate counts, so "2p" or "7fps" stay plain words.
        var number = word.EndsWith("fps", StringComparison.Ordinal) ? word[..^3] : word.EndsWith('p') ? word[..^1] : null;
        if (double.TryParse(number, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var rate)
            && MediaInfo.SnapRate(rate) is { } snapped && MediaInfo.IsStandardRate(snapped))
            return new MediaWord(MediaWhat.Rate, null, MediaInfo.RateBucket(snapped), word);
        return null;
    }
}

/// <summary>
/// The camera names the catalog holds, as words a query may use: "fx6" for "ILME-FX6V",
/// "eos r5" for "Canon EOS R5".
/// </summary>
public sealed class MediaVocabulary(IEnumerable<string> cameras)
{
    readonly List<string[]> _cameras = cameras.Select(c => Split(c).ToArray()).Where(w => w.Length > 0).ToList();

    /// <summary>A name or typed word as lower-case words, split at anything not a letter or digit.</summary>
    public static IEnumerable<string> Split(string word) =>
        new string(word.ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : ' ').ToArray())
            .Split(' ', StringSplitOptions.RemoveEmptyEntries);

    /// <summary>Two or three words that run together in one camera's name.</summary>
    public bool IsCameraPhrase(List<string> words) =>
        words.Count > 0 && _cameras.Any(name => RunAt(name, words) >= 0);

    /// <summary>
    /// A word that names a camera on its own: its maker's word (the first of the name, three
    /// letters or more) or a model word with letters and digits. A word that splits, such as
    /// "ilme-fx6v", is read as a phrase.
    /// </summary>
    public bool IsCameraWord(string word)
    {
        var words = Split(word).ToList();
        if (words.Count != 1) return words.Count > 1 && IsCameraPhrase(words);
        var w = words[0];
        bool model = w.Any(char.IsDigit) && w.Any(char.IsLetter);
        return _cameras.Any(name => RunAt(name, words) switch { 0 => model || w.Length >= 3, > 0 => model, _ => false });
    }

    /// <summary>
    /// Whether the camera <paramref name="name"/> is the one <paramref name="words"/> name: the
    /// same words in a run, where a last word with a digit may leave off trailing letters
    /// ("fx6" for "fx6v", but "r5" is not "r50").
    /// </summary>
    public static bool Matches(string name, string words) => RunAt(Split(name).ToArray(), Split(words).ToList()) >= 0;

    static int RunAt(string[] name, List<string> words)
    {
        for (int at = 0; at + words.Count <= name.Length; at++)
            if (words.Select((w, i) => Same(name[at + i], w, last: i == words.Count - 1)).All(x => x)) return at;
        return -1;
    }

    static bool Same(string nameWord, string word, bool last) => nameWord == word
        || last && word.Any(char.IsDigit) && nameWord.StartsWith(word, StringComparison.Ordinal) && nameWord[word.Length..].All(char.IsLetter);
}

/// <summary>What the catalogued media holds, counted for the Camera and Format menus.</summary>
public sealed record MediaFacets(
    IReadOnlyList<(string Name, int Count)> Cameras,
    IReadOnlyList<(string Name, int Count)> Resolutions,
    IReadOnlyList<(int Fps, int Count)> Rates,
    IReadOnlyList<(string Name, int Count)> Codecs)
{
    public static MediaFacets None { get; } = new([], [], [], []);

    public bool HasFormats => Resolutions.Count > 0 || Rates.Count > 0 || Codecs.Count > 0;
}
