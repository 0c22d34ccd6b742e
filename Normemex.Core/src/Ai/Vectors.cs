/*
 * Converts float vectors to and from byte blobs, four bytes per float, in the machine's own byte
 * order.
 */
using System.Numerics.Tensors;

namespace Normemex.Core.Ai;

public static class Vectors
{
    public static byte[] ToBlob(float[] v)
    {
        var b = new byte[v.Length * 4];
        Buffer.BlockCopy(v, 0, b, 0, b.Length);
        return b;
    }

    public static float[] FromBlob(byte[] b)
    {
        var v = new float[b.Length / 4];
        Buffer.BlockCopy(b, 0, v, 0, b.Length);
        return v;
    }
}
