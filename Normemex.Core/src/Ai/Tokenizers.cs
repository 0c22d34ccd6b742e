using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.ML.Tokenizers;

namespace Normemex.Core.Ai;

/// <summary>
/// CLIP's byte-level BPE, read from a Hugging Face <c>tokenizer.json</c>: lower case, split the
/// way CLIP splits, every word ending in <c>&lt;/w&gt;</c>, wrapped in start and end of text.
/// </summary>
public sealed class ClipTokenizer
{
    /// <summary>CLIP's text encoder reads at most this many tokens, start and end included.</summary>
    public const int ContextLength = 77;

    const string Start = "<|startoftext|>", End = "<|endoftext|>";

    // CLIP's own pre-tokenizer pattern: contractions, runs of letters, single digits, runs of
    // anything else that is not a space.
    static readonly Regex Split = new(
        @"<\|startoftext\|>|<\|endoftext\|>|'s|'t|'re|'ve|'m|'ll|'d|[\p{L}]+|[\p{N}]|[^\s\p{L}\p{N}]+",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    readonly BpeTokenizer _bpe;
    readonly int _endId;

    public ClipTokenizer(string tokenizerJsonPath)
    {
        using var json = JsonDocument.Parse(File.ReadAllBytes(tokenizerJsonPath));
        var model = json.RootElement.GetProperty("model");
        var vocab = model.GetProperty("vocab").EnumerateObject().ToDictionary(p => p.Name, p => p.Value.GetInt32());
        // Older files write a merge as "a b", newer ones as ["a", "b"].
        var merges = model.GetProperty("merges").EnumerateArray()
            .Select(m => m.ValueKind == JsonValueKind.Array ? m[0].GetString() + " " + m[1].GetString() : m.GetString()!)
            .ToList();
        var special = new Dictionary<string, int> { [Start] = vocab[Start], [End] = vocab[End] };
        _endId = vocab[End];
        _bpe = BpeTokenizer.Create(new BpeOptions(vocab)
        {
            Merges = merges,
            SpecialTokens = special,
            PreTokenizer = new RegexPreTokenizer(Split, special),
            Normalizer = LowerCaseNormalizer.Instance,
            EndOfWordSuffix = "</w>",
            ByteLevel = true,
            BeginningOfSentenceToken = Start,
            EndOfSentenceToken = End,
        });
    }

    /// <summary>
    /// The ids of <paramref name="text"/>, cut to <see cref="ContextLength"/> with the end token
    /// kept last. <paramref name="alwaysPad"/> fills up to that length with the end token.
    /// </summary>
    public long[] Encode(string text, bool alwaysPad = true)
    {
        // Runs of white space count as one space, as CLIP's own cleaning does.
        var ids = _bpe.EncodeToIds(Regex.Replace(text, @"\s+", " ").Trim()).Select(i => (long)i).ToList();
        if (ids.Count > ContextLength) { ids.RemoveRange(ContextLength - 1, ids.Count - ContextLength + 1); ids.Add(_endId); }
        while (alwaysPad && ids.Count < ContextLength) ids.Add(_endId);
        return [.. ids];
    }
}

/// <summary>BERT's WordPiece over a <c>vocab.txt</c>, lower-cased, as MiniLM was trained.</summary>
public sealed class WordPieceTokenizer(string vocabPath)
{
    readonly BertTokenizer _bert = BertTokenizer.Create(vocabPath, new BertOptions { LowerCaseBeforeTokenization = true });

    /// <summary>[CLS] … [SEP], at most <paramref name="maxTokens"/> ids in all.</summary>
    public long[] Encode(string text, int maxTokens)
    {
        var ids = _bert.EncodeToIds(text, maxTokens, out _, out _);
        return ids.Select(i => (long)i).ToArray();
    }
}
