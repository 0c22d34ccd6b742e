using System.Buffers.Binary;
using System.IO.Compression;
using System.Numerics.Tensors;
using MetadataExtractor;
using MetadataExtractor.Formats.Exif;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace Normemex.Core.Ai;

/// <summary>
/// buffalo_l, end to end: RetinaFace finds the faces in a frame, each one is put into the shape
/// ArcFace was trained on (by the five landmarks), and ArcFace turns a 112x112 crop into the 512
/// numbers that describe that face.
///
/// When the model files are not found it does not load, and the library carries on without faces.
/// </summary>
public sealed class FaceEngine : IDisposable
{
    public const int InputSize = 640;
    public const float ScoreThreshold = 0.7f;
    public const float NmsThreshold = 0.3f;

    /// Faces whose box is narrower or lower than this, in frame pixels, are left out.
    public const double MinFaceSide = 40;

    /// Laplacian variance below which a face is blur.
    public const float MinSharpness = 6;

    private readonly InferenceSession _detector;
    private readonly InferenceSession _recognizer;
    private readonly string _detectorInput, _recognizerInput;

    private FaceEngine(InferenceSession detector, InferenceSession recognizer)
    {
        _detector = detector;
        _recognizer = recognizer;
        // Only the first input name is used, so each model is fed through a single input.
        _detectorInput = detector.InputMetadata.Keys.First();
        _recognizerInput = recognizer.InputMetadata.Keys.First();
    }

    /// Null when the weights are not on this machine or will not load.
    public static FaceEngine? Load(FaceModels models)
    {
        var d = models.Find(FaceModels.Detector);
        var r = models.Find(FaceModels.Recognizer);
        // Either file missing gives null before any session is created.
        if (d == null || r == null) return null;
        try
        {
            return new FaceEngine(ClipModel.Session(d), ClipModel.Session(r));
        }
        catch (OnnxRuntimeException ex)
        {
            Diagnostics.Shared.Note($"face models would not load: {ex.Message}");
            return null;
        }
    }

    public void Dispose()
    {
        _detector.Dispose();
        _recognizer.Dispose();
    }

    /// <summary>
    /// Bilinear resample of an RGB frame through the similarity out = [a -b; b a] * in + (tx,ty):
    /// every output pixel is read back through the inverse map. Where the map shrinks the frame,
    /// each output pixel averages an n by n grid of samples, so a large face is not aliased on its
    /// way down. Samples that fall partly outside the frame keep only the corners inside it.
    /// </summary>
    public static float[] Warp(byte[] rgb, int w, int h, double a, double b, double tx, double ty,
        int outW, int outH)
    {
        // det is the squared scale, so 1/sqrt(det) is how many frame pixels one output pixel
        // spans. The 1e-9 keeps an exact ratio such as 2 from rounding up to 3. At scale 0.25, n
        // is 4, so each output pixel averages 16 samples.
        double det = a * a + b * b;
        // Samples per axis: 1/scale, at least 1 and at most 8.
        int n = (int)Math.Min(8, Math.Max(1, Math.Ceiling(1 / Math.Sqrt(det) - 1e-9)));
        double w2 = 1d / (n * n);
        var f = new float[outW * outH * 3];
        for (int y = 0; y < outH; y++)
        {
            for (int x = 0; x < outW; x++)
            {
                double R = 0, G = 0, B = 0;
                for (int m = 0; m < n; m++)
                {
                    // The n sample rows sit evenly inside the output pixel around its centre. With
                    // n of 1 this is the pixel centre itself.
                    double dy = y + (m + 0.5) / n - 0.5 - ty;
                    for (int k = 0; k < n; k++)
                    {
                        double dx = x + (k + 0.5) / n - 0.5 - tx;
                        // The inverse of [a -b; b a] is [a b; -b a] divided by det, which takes an
                        // output point back into frame pixels.
                        double sx = (a * dx + b * dy) / det;
                        double sy = (-b * dx + a * dy) / det;
                        double x0 = Math.Floor(sx), y0 = Math.Floor(sy);
                        int x0i = (int)x0, y0i = (int)y0;
                        double dxs = sx - x0, dys = sy - y0;
                        // All four neighbours lie inside, so no per-corner bounds test is needed.
                        if (x0i >= 0 && y0i >= 0 && x0i + 1 < w && y0i + 1 < h)
                        {
                            int i = (y0i * w + x0i) * 3;
                            int i1 = i + w * 3;
                            double w00 = (1 - dxs) * (1 - dys), w10 = dxs * (1 - dys),
                                w01 = (1 - dxs) * dys, w11 = dxs * dys;
                            R += rgb[i] * w00 + rgb[i + 3] * w10 + rgb[i1] * w01 + rgb[i1 + 3] * w11;
                            G += rgb[i + 1] * w00 + rgb[i + 4] * w10 + rgb[i1 + 1] * w01 + rgb[i1 + 4] * w11;
                            B += rgb[i + 2] * w00 + rgb[i + 5] * w10 + rgb[i1 + 2] * w01 + rgb[i1 + 5] * w11;
                        }
                        else
                        {
                            // Corners outside the frame add nothing, and the weights are not
                            // renormalised. Edge pixels therefore fade toward black, and wholly
                            // outside pixels come out 0.
                            for (int c = 0; c < 4; c++)
                            {
                                int xx = x0i + (c & 1), yy = y0i + (c >> 1);
                                if (xx < 0 || yy < 0 || xx >= w || yy >= h) continue;
                                double wt = ((c & 1) == 0 ? 1 - dxs : dxs) * ((c >> 1) == 0 ? 1 - dys : dys);
                                int i = (yy * w + xx) * 3;
                                R += rgb[i] * wt; G += rgb[i + 1] * wt; B += rgb[i + 2] * wt;
                            }
                        }
                    }
                }
                // w2 divides the sum by the n*n samples taken.
                int o = (y * outW + x) * 3;
                f[o] = (float)(R * w2);
                f[o + 1] = (float)(G * w2);
                f[o + 2] = (float)(B * w2);
            }
        }
        return f;
    }

    // ------------------------------------------------------------------ detector

    /// The faces in an RGB frame of w by h, boxes and landmarks reported in its pixels, strongest
    /// first, with overlapping boxes suppressed.
    public List<DetectedFace> Detect(byte[] rgb, int w, int h)
    {
        var found = new List<DetectedFace>();
        // Frames under 32 pixels on either side give no faces.
        if (w < 32 || h < 32) return found;

        // The longer side is fitted to 640. A 4000x3000 frame gives scale 0.16 and a 640x480
        // picture, so rows 480 to 639 stay zero.
        double scale = Math.Min((double)InputSize / w, (double)InputSize / h);
        int nw = Math.Max(1, (int)Math.Round(w * scale, MidpointRounding.AwayFromZero));
        int nh = Math.Max(1, (int)Math.Round(h * scale, MidpointRounding.AwayFromZero));

        // The resized frame in BGR, into the top-left corner of a black 640 square.
        var sq = Warp(rgb, w, h, scale, 0, 0, 0, InputSize, InputSize);
        int plane = InputSize * InputSize;                           // 640 x 640
        var chw = new float[3 * plane];                 // the zeros the pad needs
        for (int py = 0; py < nh; py++)
            for (int px = 0; px < nw; px++)
            {
                int i = (py * InputSize + px) * 3, o = py * InputSize + px;
                // R and B are swapped, so the planes go in as B, G, R.
                chw[o] = sq[i + 2]; chw[plane + o] = sq[i + 1]; chw[2 * plane + o] = sq[i];
            }

        var input = new DenseTensor<float>(chw, [1, 3, InputSize, InputSize]);
        using var outs = _detector.Run([NamedOnnxValue.CreateFromTensor(_detectorInput, input)]);
        var map = outs.ToDictionary(r => r.Name, r => r.AsEnumerable<float>().ToArray());

        foreach (int stride in new[] { 8, 16, 32 })
        {
            // Any missing output ends the call with no faces, including those already found at a
            // smaller stride.
            if (!map.TryGetValue($"cls_{stride}", out var cls) ||
                !map.TryGetValue($"obj_{stride}", out var obj) ||
                !map.TryGetValue($"bbox_{stride}", out var boxes) ||
                !map.TryGetValue($"kps_{stride}", out var kps))
                return [];
            // Each stride gives 80, 40 or 20 cells per side, with one prediction per cell at index
            // r*cols+c.
            int cols = InputSize / stride, rows = cols;
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < cols; c++)
                {
                    int i = r * cols + c;
                    // This is the geometric mean of the two clamped scores. For example, cls 0.9
                    // and obj 0.64 give 0.76, which passes 0.7.
                    float score = (float)Math.Sqrt(Math.Clamp(cls[i], 0, 1) * Math.Clamp(obj[i], 0, 1));
                    if (score < ScoreThreshold) continue;

                    // The centre is an offset in cells and the size is an exponent in stride
                    // units. Dividing by scale carries both back into frame pixels.
                    double acx = (c + boxes[i * 4]) * stride;
                    double acy = (r + boxes[i * 4 + 1]) * stride;
                    double aw = Math.Exp(boxes[i * 4 + 2]) * stride;
                    double ah = Math.Exp(boxes[i * 4 + 3]) * stride;

                    var pts = new (double X, double Y)[5];
                    for (int k = 0; k < 5; k++)
                        pts[k] = ((kps[i * 10 + 2 * k] + c) * stride / scale,
                                  (kps[i * 10 + 2 * k + 1] + r) * stride / scale);

                    found.Add(new DetectedFace(
                        (acx - aw / 2) / scale, (acy - ah / 2) / scale, aw / scale, ah / scale, pts, score));
                }
        }

        // Greedy suppression keeps a face only if it overlaps every stronger kept face by at most
        // NmsThreshold.
        found = found.OrderByDescending(f => f.Score).ToList();
        var kept = new List<DetectedFace>();
        foreach (var f in found)
            if (kept.All(k => Iou(k, f) <= NmsThreshold)) kept.Add(f);
        return kept;
    }

    private static double Iou(DetectedFace a, DetectedFace b)
    {
        double x1 = Math.Max(a.X, b.X), y1 = Math.Max(a.Y, b.Y);
        double x2 = Math.Min(a.X + a.W, b.X + b.W), y2 = Math.Min(a.Y + a.H, b.Y + b.H);
        double inter = Math.Max(0, x2 - x1) * Math.Max(0, y2 - y1);
        // The 1e-9 keeps two zero-area boxes from dividing by zero.
        return inter / (a.W * a.H + b.W * b.H - inter + 1e-9);
    }

    /// <summary>
    /// The five points that insightface aligns every face to, in a 112x112 crop.
    /// </summary>
    internal static readonly (double X, double Y)[] Template =
    [
        (38.2946, 51.6963), (73.5318, 51.5014), (56.0252, 71.7366),
        (41.5493, 92.3655), (70.7299, 92.2041),
    ];

    /// <summary>
    /// The similarity that maps the five landmarks onto the template: same angle and scale, no
    /// shear, fitted by least squares. Null when there are not five points or they all coincide.
    /// </summary>
    internal static (double A, double B, double TX, double TY)? Similarity((double X, double Y)[] pts)
    {
        if (pts.Length != 5) return null;
        double px = pts.Average(p => p.X), py = pts.Average(p => p.Y);
        double qx = Template.Average(p => p.X), qy = Template.Average(p => p.Y);
        double den = 0, num1 = 0, num2 = 0;
        for (int i = 0; i < 5; i++)
        {
            double ax = pts[i].X - px, ay = pts[i].Y - py;
            double bx = Template[i].X - qx, by = Template[i].Y - qy;
            den += ax * ax + ay * ay;
            num1 += ax * bx + ay * by;
            // num1 and num2 are the scale times the cosine and the sine of the fitted angle. Only
            // rotation and scale are fitted, so a mirrored face is never flipped.
            num2 += ax * by - ay * bx;
        }
        if (den <= 1e-9) return null;
        // Landmarks already on the template give c 1, d 0 and no shift.
        double c = num1 / den, d = num2 / den;
        // In -> out: out_x = c*x - d*y + tx, out_y = d*x + c*y + ty.
        return (c, d, qx - (c * px - d * py), qy - (d * px + c * py));
    }

    /// <summary>
    /// The 512 numbers of one face, scaled to unit length, with the aligned 112x112 crop and its
    /// sharpness. Null when the landmarks give no alignment or the model answers with anything else.
    /// </summary>
    public Embedded? Embed(byte[] rgb, int w, int h, DetectedFace face)
    {
        // The similarity includes the rotation, so a face found in a turned frame is straightened
        // here, read from the frame itself.
        if (Similarity(face.Points) is not { } m) return null;
        var px = Warp(rgb, w, h, m.A, m.B, m.TX, m.TY, 112, 112);
        const int plane = 112 * 112;
        var chw = new float[3 * plane];
        var gray = new float[plane];
        var crop = new byte[3 * plane];
        for (int i = 0; i < plane; i++)
        {
            float r = px[i * 3], g = px[i * 3 + 1], b = px[i * 3 + 2];
            // This maps 0..255 onto -1..1. The planes stay in R, G, B order here, unlike the
            // detector's input.
            chw[i] = (r - 127.5f) / 127.5f;
            chw[plane + i] = (g - 127.5f) / 127.5f;
            chw[2 * plane + i] = (b - 127.5f) / 127.5f;
            // BT.601 luma weights, used only for the sharpness measure.
            gray[i] = 0.299f * r + 0.587f * g + 0.114f * b;
            crop[i * 3] = (byte)Math.Clamp(MathF.Round(r, MidpointRounding.AwayFromZero), 0f, 255f);
            crop[i * 3 + 1] = (byte)Math.Clamp(MathF.Round(g, MidpointRounding.AwayFromZero), 0f, 255f);
            crop[i * 3 + 2] = (byte)Math.Clamp(MathF.Round(b, MidpointRounding.AwayFromZero), 0f, 255f);
        }

        var input = new DenseTensor<float>(chw, [1, 3, 112, 112]);
        using var outs = _recognizer.Run([NamedOnnxValue.CreateFromTensor(_recognizerInput, input)]);
        var vector = outs.First().AsEnumerable<float>().ToArray();
        // Any output size other than 512 is treated as no answer.
        if (vector.Length != 512) return null;
        float norm = TensorPrimitives.Norm(vector);
        // A zero vector cannot be scaled to unit length.
        if (norm <= 1e-6f) return null;
        // After this, the dot product of two vectors is their cosine similarity.
        TensorPrimitives.Divide(vector, norm, vector);
        return new Embedded(vector, crop, Sharpness(gray, 112));
    }

    /// <summary>
    /// Variance of the Laplacian of a grey crop of side by side, a 16-pixel border left out.
    /// </summary>
    internal static float Sharpness(float[] g, int side)
    {
        float sum = 0, sq = 0, n = 0;
        // For side 112 the window is 80 by 80, 6400 pixels. The border keeps every neighbour read
        // inside the crop.
        for (int y = 16; y < side - 16; y++)
            for (int x = 16; x < side - 16; x++)
            {
                int i = y * side + x;
                float v = 4 * g[i] - g[i - 1] - g[i + 1] - g[i - side] - g[i + side];
                sum += v; sq += v * v; n++;
            }
        float mean = sum / n;
        // The variance is computed as the mean of squares minus the squared mean.
        return sq / n - mean * mean;
    }

    /// <summary>
    /// The faces worth keeping in a frame. Without t the upright and the turned frames are searched
    /// together; with t the upright frame comes first and the turned ones only when it found nothing.
    /// </summary>
    public List<FoundFace> FacesIn(byte[] rgb, int w, int h, double? t = null)
    {
        if (t == null)
            return Read(DetectAnyWay(rgb, w, h, upright: true), rgb, w, h, null);
        var found = Read(Detect(rgb, w, h).Select(f => (f, Q: 0)).ToList(), rgb, w, h, t);
        // Nothing found here means nothing survived Read's filters, not only that the detector saw
        // nothing.
        if (found.Count > 0 || !LookTurned) return found;
        return Read(DetectAnyWay(rgb, w, h, upright: false), rgb, w, h, t);
    }

    /// <summary>
    /// An outside check that a 112x112 crop shows a person. A face it turns down is left out; when
    /// the first CheckGiveUpAfter crops are all turned down it is not asked again until ResetCheck.
    /// </summary>
    public static Func<byte[], int, int, bool>? PersonCheck { get; set; }
    public static bool CheckGaveUp { get; private set; }
    public static long CheckDropped => Interlocked.Read(ref _checkDropped);
    public static long CheckKept => Interlocked.Read(ref _checkKept);

    public const int CheckGiveUpAfter = 30;
    private static long _checked, _checkKept, _checkDropped;

    internal static void ResetCheck()
    {
        _checked = _checkKept = _checkDropped = 0;
        CheckGaveUp = false;
    }

    internal static bool LooksLikeAPerson(byte[] crop)
    {
        // The check is read once, so a swap mid-call uses the same delegate throughout.
        var check = PersonCheck;
        if (check == null || CheckGaveUp ||
            Environment.GetEnvironmentVariable("NORMEMEX_FACE_CHECK") == "0") return true;
        bool ok;
        try { ok = check(crop, 112, 112); }
        catch (Exception ex)
        {
            // A crashed check keeps the face: losing one to our bug is worse than keeping one of theirs.
            Diagnostics.Shared.Note($"face person check failed: {ex.Message}");
            return true;
        }
        // Only checks that returned count toward the give-up; a thrown check is not counted.
        long n = Interlocked.Increment(ref _checked);
        if (ok) { Interlocked.Increment(ref _checkKept); return true; }
        Interlocked.Increment(ref _checkDropped);
        // For example, if the first 30 completed checks all turn faces down, the check is
        // withdrawn.
        if (n >= CheckGiveUpAfter && Volatile.Read(ref _checkKept) == 0 && !CheckGaveUp)
        {
            CheckGaveUp = true;
            Diagnostics.Shared.Note(
                $"face person check turned down all of the first {n} faces: left out until the app is opened again");
            // This face is NOT dropped: the check has just been withdrawn.
            return true;
        }
        return false;
    }

    /// <summary>
    /// Whether the detector also looks at the frame turned by one, two and three quarters;
    /// NORMEMEX_FACE_TURNS=0 turns it off.
    /// </summary>
    public static bool LookTurned { get; set; } =
        Environment.GetEnvironmentVariable("NORMEMEX_FACE_TURNS") != "0";

    /// <summary>
    /// The frame turned by the given number of quarters; a quarter or three swap w and h.
    /// </summary>
    public static (byte[] Rgb, int W, int H) Turn(byte[] rgb, int w, int h, int quarters)
    {
        // Quarters are normalised, so -1 turns as 3 and 5 as 1.
        int q = ((quarters % 4) + 4) % 4;
        // This returns the same array, not a copy.
        if (q == 0) return (rgb, w, h);
        int nw = q == 2 ? w : h, nh = q == 2 ? h : w;
        var o = new byte[nw * nh * 3];
        for (int y = 0; y < nh; y++)
            for (int x = 0; x < nw; x++)
            {
                int sx, sy;
                switch (q)
                {
                    case 1: sx = y; sy = h - 1 - x; break;        // as Upright(6)
                    case 2: sx = w - 1 - x; sy = h - 1 - y; break; // as Upright(3)
                    default: sx = w - 1 - y; sy = x; break;        // as Upright(8)
                }
                int i = (y * nw + x) * 3, si = (sy * w + sx) * 3;
                o[i] = rgb[si]; o[i + 1] = rgb[si + 1]; o[i + 2] = rgb[si + 2];
            }
        return (o, nw, nh);
    }

    /// <summary>
    /// Where a point found in Turn(rgb,w,h,quarters)'s output lies in the w by h frame.
    /// </summary>
    public static (double X, double Y) Unturn(double x, double y, int w, int h, int quarters) =>
        (((quarters % 4) + 4) % 4) switch
        {
            1 => (y, h - x),
            2 => (w - x, h - y),
            3 => (w - y, x),
            _ => (x, y),
        };

    /// <summary>
    /// The faces of the upright frame (when asked for) and, with LookTurned, of its three turns,
    /// each carried back into the frame's own pixels with the quarters it was found at, strongest
    /// first and overlaps suppressed across all of them.
    /// </summary>
    public List<(DetectedFace F, int Q)> DetectAnyWay(byte[] rgb, int w, int h, bool upright)
    {
        // Passing upright: false skips the upright frame when the caller has already searched it.
        List<(DetectedFace F, int Q)> all = upright
            ? Detect(rgb, w, h).Select(f => (f, 0)).ToList()
            : new List<(DetectedFace F, int Q)>();
        if (LookTurned)
            for (int q = 1; q <= 3; q++)
            {
                var (turned, tw, th) = Turn(rgb, w, h, q);
                foreach (var f in Detect(turned, tw, th))
                {
                    // A turn can bring any corner to the top left, so the box is rebuilt with Min
                    // and Abs. Unturn works on pixel edges, e.g. w - x, where Turn indexes pixel
                    // centres with w-1-x. With q of 2 and w of 640, x from 10 to 50 becomes 590 to
                    // 630.
                    var a = Unturn(f.X, f.Y, w, h, q);
                    var b = Unturn(f.X + f.W, f.Y + f.H, w, h, q);
                    // The landmarks keep their order, so Similarity later turns the face upright.
                    var pts = f.Points.Select(p => Unturn(p.Item1, p.Item2, w, h, q)).ToArray();
                    all.Add((new DetectedFace(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y),
                        Math.Abs(a.X - b.X), Math.Abs(a.Y - b.Y), pts, f.Score), q));
                }
            }

        // Suppression runs across all turns, so a face seen at two turns is kept once, at its
        // strongest.
        all.Sort((x, y) => y.F.Score.CompareTo(x.F.Score));
        var kept = new List<(DetectedFace F, int Q)>();
        foreach (var d in all)
            if (kept.All(k => Iou(k.F, d.F) <= NmsThreshold)) kept.Add(d);
        return kept;
    }

    private List<FoundFace> Read(List<(DetectedFace F, int Q)> detections,
        byte[] rgb, int w, int h, double? t)
    {
        var found = new List<FoundFace>();
        // At most 40 detections are looked at, counted before the filters below.
        foreach (var (f, _) in detections.Take(40))
        {
            // Small faces are left out before the recognizer runs on them.
            if (Math.Min(f.W, f.H) < MinFaceSide) continue;
            var e = Embed(rgb, w, h, f);
            if (e is null || e.Sharpness < MinSharpness || !LooksLikeAPerson(e.Crop)) continue;

            // The box clamped to the frame and stored as fractions of it.
            double left = Math.Max(0, f.X), top = Math.Max(0, f.Y);
            double right = Math.Min(w, f.X + f.W), bottom = Math.Min(h, f.Y + f.H);
            // A box lying wholly outside the frame is left out.
            if (right <= left || bottom <= top) continue;
            // Quality is full at a 160-pixel side and saturates at sharpness 36. Score 0.9, side
            // 80 and sharpness 18 give 0.9 x 0.5 x 0.7 = 0.315.
            float q = f.Score * (float)Math.Min(1, Math.Min(f.W, f.H) / 160)
                    * Math.Min(1f, e.Sharpness / 60 + 0.4f);

            found.Add(new FoundFace
            {
                T = t,
                X = left / w, Y = top / h, W = (right - left) / w, H = (bottom - top) / h,
                Quality = q, Vector = e.Vector, Crop = e.Crop,
            });
        }
        return found;
    }

    /// <summary>
    /// Writes a face crop; a PNG file by default.
    /// </summary>
    public static Action<string, byte[], int, int> CropWriter { get; set; } = WritePng;

    /// <summary>
    /// An 8-bit RGB PNG of w by h, every row unfiltered.
    /// </summary>
    internal static void WritePng(string path, byte[] rgb, int w, int h)
    {
        void Chunk(Stream s, string type, byte[] data)
        {
            Span<byte> len = stackalloc byte[4];
            BinaryPrimitives.WriteInt32BigEndian(len, data.Length);
            s.Write(len);
            var t = System.Text.Encoding.ASCII.GetBytes(type);
            s.Write(t);
            s.Write(data);
            // The CRC covers the chunk type and data, not the length.
            uint crc = Crc32([.. t, .. data]);
            Span<byte> c = stackalloc byte[4];
            BinaryPrimitives.WriteUInt32BigEndian(c, crc);
            s.Write(c);
        }
        using var f = File.Create(path);
        // This is the fixed eight-byte PNG signature.
        f.Write([137, 80, 78, 71, 13, 10, 26, 10]);

        var ihdr = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(ihdr.AsSpan(0), w);
        BinaryPrimitives.WriteInt32BigEndian(ihdr.AsSpan(4), h);
        // Bit depth 8 and colour type 2 (truecolour). The last three bytes stay 0: deflate,
        // standard filtering, no interlace.
        ihdr[8] = 8;
        ihdr[9] = 2;
        Chunk(f, "IHDR", ihdr);

        using var raw = new MemoryStream();
        // leaveOpen keeps raw usable. The block must close before ToArray so the zlib stream is
        // flushed.
        using (var z = new ZLibStream(raw, CompressionLevel.Optimal, true))
            for (int y = 0; y < h; y++)
            {
                // Filter type 0 starts each row.
                z.WriteByte(0);
                z.Write(rgb, y * w * 3, w * 3);
            }
        Chunk(f, "IDAT", raw.ToArray());
        Chunk(f, "IEND", []);
    }

    private static readonly uint[] CrcTable = Enumerable.Range(0, 256).Select(n =>
    {
        uint c = (uint)n;
        // The reflected CRC-32 polynomial, which PNG uses.
        for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
        return c;
    }).ToArray();

    private static uint Crc32(byte[] data)
    {
        // The register starts all ones and is inverted at the end.
        uint c = 0xFFFFFFFF;
        foreach (var b in data) c = CrcTable[(c ^ b) & 0xFF] ^ (c >> 8);
        return c ^ 0xFFFFFFFF;
    }

    /// <summary>
    /// The frame as the EXIF orientation says it is to be shown: 1 as it is, 2 mirrored, 3 turned
    /// half round, 4 mirrored top to bottom, 5 transposed, 6 and 8 on their sides, 7 transverse.
    /// </summary>
    public static (byte[] Rgb, int W, int H) Upright(byte[] rgb, int w, int h, int orientation)
    {
        // Orientation 1, 0, negative values and values above 8 return the same array unchanged.
        if (orientation <= 1 || orientation > 8) return (rgb, w, h);

        bool sideways = orientation >= 5;
        // Orientations 5 to 8 swap width and height.
        int dw = sideways ? h : w, dh = sideways ? w : h;
        var o = new byte[dw * dh * 3];
        for (int y = 0; y < dh; y++)
            for (int x = 0; x < dw; x++)
            {
                int sx, sy;
                switch (orientation)
                {
                    case 2: sx = w - 1 - x; sy = y; break;
                    case 3: sx = w - 1 - x; sy = h - 1 - y; break;
                    case 4: sx = x; sy = h - 1 - y; break;
                    case 5: sx = y; sy = x; break;
                    case 6: sx = y; sy = h - 1 - x; break;
                    case 7: sx = w - 1 - y; sy = h - 1 - x; break;
                    // The default case is orientation 8.
                    default: sx = w - 1 - y; sy = x; break;
                }
                int i = (sy * w + sx) * 3, j = (y * dw + x) * 3;
                o[j] = rgb[i]; o[j + 1] = rgb[i + 1]; o[j + 2] = rgb[i + 2];
            }
        return (o, dw, dh);
    }

    /// <summary>
    /// The EXIF orientation (tag 274) of a file, 1 to 8. A file without one, with a value out of
    /// range, or that will not open reads as 1.
    /// </summary>
    public static int Orientation(string path)
    {
        try
        {
            var exif = ImageMetadataReader.ReadMetadata(path).OfType<ExifIfd0Directory>().FirstOrDefault();
            // Only the first IFD0 directory is read.
            return exif != null && exif.TryGetInt32(ExifDirectoryBase.TagOrientation, out int o) && o is >= 1 and <= 8 ? o : 1;
        }
        catch (Exception ex) when (ex is MetadataExtractor.ImageProcessingException
            or IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException)
        {
            // Only the listed exception kinds read as 1; any other propagates.
            return 1;
        }
    }

    public sealed record Embedded(float[] Vector, byte[] Crop, float Sharpness);
}
