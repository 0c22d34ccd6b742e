namespace Normemex.Core;

/// <summary>
/// How a removable drive relates to what the shelf last knew.
/// </summary>
public abstract record DriveMatch
{
	/// <summary>
	/// The last known drive is plugged in right now.
	/// </summary>
	public sealed record Known(Drive Drive) : DriveMatch;

	/// <summary>
	/// An identityless drive whose media label resembles the last known drive's. Offered, never assumed.
	/// </summary>
	public sealed record Ambiguous(Drive Candidate, double Similarity) : DriveMatch;

	/// <summary>
	/// Nothing relates. This drive is new to the shelf.
	/// </summary>
	public sealed record Unknown : DriveMatch;
}
