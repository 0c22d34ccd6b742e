using System.Numerics.Tensors;

namespace Normemex.Core.Ai;

/// <summary>
/// The people found reading a picture or a clip, each kept once however many frames showed them.
/// <para>
/// Two faces belong to the same person when the dot product of their vectors is at least
/// <see cref="SameFace"/>; of the two, the one of better quality is kept.
/// </para>
/// </summary>
public sealed class FaceCollector
{
    /// <summary>
    /// Two faces are the same person at this or above.
    /// </summary>
    public const float SameFace = 0.55f;

    /// <summary>
    /// The most people one collector keeps; a new face beyond this is dropped.
    /// </summary>
    public const int MaxPeople = 24;

    private readonly FaceEngine _engine;
    private readonly List<FoundFace> _found = new();

    /// <summary>
    /// The people found: never the same twice, with the clearest picture of each kept. Read after
    /// everything has been added.
    /// </summary>
    public List<FoundFace> Found => _found;

    public FaceCollector(FaceEngine engine) => _engine = engine;

    /// <summary>Take the faces in one picture or one frame, and fold them in with the people seen before.</summary>
    public void Add(byte[] rgb, int w, int h, double t)
    {
        foreach (FoundFace f in _engine.FacesIn(rgb, w, h, t))
        {
            int match = -1;
            // Starting at the threshold means a known person matches only at SameFace or above,
            // and the highest-scoring one wins; on an equal score the later one in the list wins.
            float best = SameFace;
            for (int i = 0; i < _found.Count; i++)
            {
                float c = TensorPrimitives.Dot(_found[i].Vector, f.Vector);
                if (c >= best) { best = c; match = i; }
            }

            if (match >= 0)
            {
                // Only a strictly better quality replaces the kept face, so on equal quality the
                // earlier one stays.
                if (f.Quality > _found[match].Quality)
                {
                    f.T = _found[match].T; // keep the first moment it appeared, so "jump to first" goes there
                    _found[match] = f;
                }
            }
            else if (_found.Count < MaxPeople)
            {
                _found.Add(f);
            }
        }
    }
}
