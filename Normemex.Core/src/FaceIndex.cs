/*
 * Keeps face vectors for the current face model in memory as parallel lists. LoadIfNeeded fills
 * them once from the faces table, and Append extends them, so Similarities can score a query
 * against every stored face by dot product. In the database, each vector is stored as 2-byte half
 * floats.
 */
using System.Numerics.Tensors;

namespace Normemex.Core;

// The vectors, all of them.
internal sealed class FaceIndex
{
	public bool Loaded;
	public readonly object Lock = new();
	public readonly List<long> Ids = new();
	/// <summary>
	/// Maps a face id to its index in Ids and Vectors. The three collections must stay in step, so
	/// every add writes to all three.
	/// </summary>
	public readonly Dictionary<long, int> Row = new();
	public readonly List<float[]> Vectors = new();

	public void Reset()
	{
		lock (Lock)
		{
			Loaded = false;
			Ids.Clear(); Row.Clear(); Vectors.Clear();
		}
	}

	public void LoadIfNeeded(Db db)
	{
		if (Loaded) return;
		Ids.Clear(); Row.Clear(); Vectors.Clear();
		foreach (var r in db.Query("SELECT id, vector FROM faces WHERE model = ? ORDER BY id", Ai.FaceModels.Name))
		{
			var v = Decode(r.Blob("vector"));
			if (v == null) continue;
			Row[r.Long("id")] = Ids.Count;
			Ids.Add(r.Long("id"));
			Vectors.Add(v);
		}
		Loaded = true;
	}

	public void Append(long id, float[] v)
	{
		// Append is skipped before the first load, for vectors that are not 512 long, and for ids
		// already present.
		if (!Loaded || v.Length != 512 || Row.ContainsKey(id)) return;
		Row[id] = Ids.Count;
		Ids.Add(id);
		Vectors.Add(v);
	}

	public float[]? Vector(long id) => Row.TryGetValue(id, out var i) ? Vectors[i] : null;

	public float[] Similarities(float[] v)
	{
		var r = new float[Ids.Count];
		// Entry i is the score for face Ids[i].
		for (var i = 0; i < r.Length; i++) r[i] = TensorPrimitives.Dot(Vectors[i], v);
		return r;
	}

	public static byte[] Encode(float[] v)
	{
		var b = new byte[v.Length * 2];
		// Each value is narrowed to Half and written at byte offset 2*i, so 512 values take 1024
		// bytes.
		for (var i = 0; i < v.Length; i++) BitConverter.TryWriteBytes(b.AsSpan(i * 2), (Half)v[i]);
		return b;
	}

	public static float[]? Decode(byte[]? b)
	{
		// Any blob that is not exactly 1024 bytes yields null, and LoadIfNeeded skips that row.
		if (b == null || b.Length != 1024) return null;
		var v = new float[512];
		for (var i = 0; i < v.Length; i++) v[i] = (float)BitConverter.ToHalf(b, i * 2);
		return v;
	}
}
