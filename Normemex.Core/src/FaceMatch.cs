namespace Normemex.Core;

public static class FaceMatch
{
	public static float Group        = 0.50f;
	public static float GroupWhole   = 0.45f;
	public static float Sure         = 0.47f;
	public static int   SureNeeds    = 5;
	public static float Maybe        = 0.33f;
	public static float MaybeFew     = 0.42f;
	public static float NotThem      = 0.50f;
	public static float NotThemBy    = 0.05f;

	// Whether a person's closest scores make a face a sure or a maybe match, with the mean of the top three for sorting. `closest` is expected sorted, highest first.
	public static (int Kind, float Score)? Verdict(ReadOnlySpan<float> closest, int confirmed, float closestNo)
	{
		if (confirmed <= 0 || closest.Length == 0) return null;
		var few = Math.Min(3, closest.Length);
		var many = Math.Min(5, closest.Length);
		float near = 0, at = 0;
		for (var i = 0; i < few; i++) near += closest[i];
		for (var i = 0; i < many; i++) at += closest[i];
		near /= few;
		at /= many;
		// Rejects when the closest "no" score reaches NotThem and beats the top-three mean by more
		// than NotThemBy. For example, near 0.48 and closestNo 0.55 gives null, since 0.55 > 0.53.
		if (closestNo >= NotThem && closestNo > near + NotThemBy) return null;
		// Sure (kind 2) uses the top-five mean; maybe (kind 0) uses the top-three mean.
		if (confirmed >= SureNeeds && at >= Sure) return (2, near);
		// With fewer than three confirmed faces the maybe bar rises to MaybeFew.
		if (near >= (confirmed < 3 ? MaybeFew : Maybe)) return (0, near);
		return null;
	}
}
