namespace Normemex.Core.Ai;

/// The two models, each loaded on first use and then shared by every
/// caller until `Dispose()`.
public sealed class Smart : IDisposable
{
    public ModelStore Store { get; }

    public Smart(ModelStore store) => Store = store;

    readonly object _lock = new();
    ClipModel? _clip;
    SentenceModel? _sentence;

    public ClipModel? Clip
    {
        // A null from Load is not cached, so every access retries until the models are present.
        // The lock keeps two callers from loading the same model twice.
        get { lock (_lock) return _clip ??= ClipModel.Load(Store); }
    }

    public SentenceModel? Sentence
    {
        get { lock (_lock) return _sentence ??= SentenceModel.Load(Store); }
    }

    public void Dispose()
    {
        lock (_lock)
        {
            _clip?.Dispose();
            _sentence?.Dispose();
            // After Dispose the next access loads a fresh model.
            _clip = null;
            _sentence = null;
        }
    }

    /// "a lake" → "lake", so tags read as nouns and search queries match them.
    public static string CleanTag(string label)
    {
        // Ordinal and case-sensitive, so "A lake" is left as it is. Only the first matching prefix
        // is removed.
        foreach (var p in new[] { "a ", "an ", "the " })
            if (label.StartsWith(p, StringComparison.Ordinal)) return label[p.Length..];
        return label;
    }
}
