using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace Normemex.Core.Ai;

/// CLIP ViT-B/32: one model judging whether a photo *is* a picture of
/// something, and whether a short phrase *is* that thing.
public sealed class ClipModel : IDisposable
{
    public const string ModelName = "clip-vit-b32";
    public const int Size = 224;

    static readonly float[] Mean = [0.48145467f, 0.4578275f, 0.40821072f];
    static readonly float[] Std = [0.26862955f, 0.2613026f, 0.2757771f];

    readonly InferenceSession _vision, _text;
    readonly ClipTokenizer _tokenizer;
    float[][]? _labelVectors;

    ClipModel(InferenceSession vision, InferenceSession text, ClipTokenizer tokenizer)
        => (_vision, _text, _tokenizer) = (vision, text, tokenizer);

    /// `null` if the models are not downloaded, or would not load.
    public static ClipModel? Load(ModelStore store)
    {
        var v = store.Find("clip_b32_vision_q.onnx");
        var t = store.Find("clip_b32_text_q.onnx");
        var tok = store.Find("clip_b32_tokenizer.json");
        if (v is null || t is null || tok is null) return null;
        // Only OnnxRuntimeException becomes null. Any other failure while loading propagates to
        // the caller. Either way a session already made is released.
        InferenceSession? vision = null, text = null;
        try { vision = Session(v); text = Session(t); return new ClipModel(vision, text, new ClipTokenizer(tok)); }
        catch (Exception e)
        {
            vision?.Dispose();
            text?.Dispose();
            if (e is OnnxRuntimeException) return null;
            throw;
        }
    }

    internal static InferenceSession Session(string path)
    {
        // Two intra-op threads, and no spinning between runs: spinning
        // worker threads each burn a core while they wait.
        var opts = new SessionOptions
        {
            GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL,
            IntraOpNumThreads = 2, InterOpNumThreads = 1,
        };
        opts.AddSessionConfigEntry("session.intra_op.allow_spinning", "0");
        return new InferenceSession(path, opts);
    }

    // ---- Inference ---------------------------------------------------

    /// Normalised embedding of an RGB image already `Size`×`Size`.
    public float[] EmbedImage(byte[] rgb, int width, int height)
    {
        var input = Pixels.ToChw(rgb, width, height, Size, Mean, Std);
        var tensor = new DenseTensor<float>(input, [1, 3, Size, Size]);
        using var r = _vision.Run([NamedOnnxValue.CreateFromTensor("pixel_values", tensor)]);
        // Unit length, so a dot product with another embedding is their cosine similarity.
        return Normalize(r.First().AsEnumerable<float>().ToArray());
    }

    /// Normalised embedding of a phrase. Labels are whole sentences
    /// ("a photo of …") because that is how CLIP was trained.
    public float[] EmbedText(string text)
    {
        // No padding, so the tensor length is the real token count.
        var ids = _tokenizer.Encode(text, alwaysPad: false);
        var tensor = new DenseTensor<long>(ids, [1, ids.Length]);
        using var r = _text.Run([NamedOnnxValue.CreateFromTensor("input_ids", tensor)]);
        return Normalize(r.First().AsEnumerable<float>().ToArray());
    }

    /// The ImageNet-1k labels ranked by similarity to an embedded image,
    /// softmaxed the way CLIP's `logits_per_image` is.
    public List<(string Label, float Confidence)> Tags(float[] image, int max = 5, float minConfidence = 0.08f)
    {
        // Every label is embedded once, on the first Tags call, and cached. That first call is far
        // slower than later ones.
        _labelVectors ??= Labels.All.Select(l => EmbedText("a photo of " + l)).ToArray();
        // 100 is CLIP's logit scale. Both vectors are unit length, so each dot is a cosine in [-1,
        // 1] and each logit lies in [-100, 100].
        var logits = _labelVectors.Select(v => 100 * System.Numerics.Tensors.TensorPrimitives.Dot(v, image)).ToArray();
        var top = logits.Max();
        // Subtracting the top logit makes the largest weight exp(0) = 1, so no weight can overflow
        // a float.
        var weights = logits.Select(l => MathF.Exp(l - top)).ToArray();
        var sum = weights.Sum();
        // Confidences sum to 1 across every label, so a spread-out image can leave nothing at or
        // above minConfidence and return an empty list.
        return weights.Select((w, i) => (Labels.All[i], w / sum))
            .Where(x => x.Item2 >= minConfidence)
            .OrderByDescending(x => x.Item2).Take(max).ToList();
    }

    public static float[] Normalize(float[] v)
    {
        var n = System.Numerics.Tensors.TensorPrimitives.Norm(v);
        // Divides in place, so the caller's array is changed and returned. A zero vector comes
        // back unchanged.
        if (n > 0) System.Numerics.Tensors.TensorPrimitives.Divide(v, n, v);
        return v;
    }

    public void Dispose() { _vision.Dispose(); _text.Dispose(); }
}
