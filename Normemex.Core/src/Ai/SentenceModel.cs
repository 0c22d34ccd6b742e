using System.Numerics.Tensors;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace Normemex.Core.Ai;

/// MiniLM-L6-v2: a sentence, meaning.
public sealed class SentenceModel : IDisposable
{
    public const string ModelName = "minilm-l6-v2";

    readonly InferenceSession _session;
    readonly WordPieceTokenizer _tokenizer;

    SentenceModel(InferenceSession s, WordPieceTokenizer t) => (_session, _tokenizer) = (s, t);

    public static SentenceModel? Load(ModelStore store)
    {
        var m = store.Find("minilm_l6_v2_q.onnx");
        var v = store.Find("minilm_l6_v2_vocab.txt");
        if (m is null || v is null) return null;
        try { return new SentenceModel(ClipModel.Session(m), new WordPieceTokenizer(v)); }
        catch (OnnxRuntimeException) { return null; }
    }

    /// Mean of the token vectors (only the real ones), re-normalised —
    /// the same thing `sentence-transformers` does.
    public float[] Embed(string text)
    {
        var ids = _tokenizer.Encode(text, 256);          // [CLS] ... [SEP], ≤256
        var n = ids.Length;
        // No padding is ever added, so every token is real and the mean divides by n.
        var mask = Enumerable.Repeat(1L, n).ToArray();
        // A single segment, so every token type is 0.
        var sent = Enumerable.Repeat(0L, n).ToArray();

        var feeds = new[]
        {
            NamedOnnxValue.CreateFromTensor("input_ids",      new DenseTensor<long>(ids,  [1, n])),
            NamedOnnxValue.CreateFromTensor("attention_mask", new DenseTensor<long>(mask, [1, n])),
            NamedOnnxValue.CreateFromTensor("token_type_ids", new DenseTensor<long>(sent, [1, n])),
        };
        using var r = _session.Run(feeds);
        var hidden = r.First().AsTensor<float>();        // [1, n, 384]
        var dim = hidden.Dimensions[2];
        var sum = new float[dim];
        for (var t = 0; t < n; t++)
            for (var d = 0; d < dim; d++)
                sum[d] += hidden[0, t, d];
        for (var d = 0; d < dim; d++) sum[d] /= n;       // mask is all ones
        return ClipModel.Normalize(sum);
    }

    /// What a file should *mean*, as text: its name, its folder, its kind,
    /// its tags, and what is inside it. This lets "the mountain picture I
    /// scanned last month" find `IMG_4512.jpg` — no words in common, but
    /// the picture was tagged mountain.
    public static string Document(FileRecord f, string tags, string? text)
    {
        // For example, "my_trip-v2.final.jpg" becomes "my trip v2 final".
        var name = Path.GetFileNameWithoutExtension(f.Name)
            .Replace('_', ' ').Replace('-', ' ').Replace('.', ' ');
        // Path separators become spaces so folder names read as separate words.
        var parent = f.ParentPath.Replace('/', ' ').Replace('_', ' ').Replace('-', ' ');
        // The encoder keeps at most 256 tokens, so anything past that is cut there anyway.
        var body = text is null ? "" : text.Length > 1500 ? text[..1500] : text;
        // Trim removes the leading and trailing spaces left by empty parts.
        return $"{name}. {parent}. {FileKinds.Raw(f.Kind)} {tags}. {body}".Trim();
    }

    public void Dispose() => _session.Dispose();
}
