/*
 * Records that carry people, groups of similar faces and single faces out of the core.
 */
namespace Normemex.Core;

public sealed record Person(long Id, string Name, bool Hidden, int Faces, int Files, int ToReview, long? CoverFaceId);

public sealed record FaceGroup(long Id, int Count, IReadOnlyList<long> SampleFaceIds, int Copies = 0);

public sealed record FaceEntry(long Id, long FileId, long DriveId, double? T, long? PersonId, int State,
	double Quality, double? Score, string FileName, long FileSize, double X)
{
	public bool Confirmed => State == 1;
	public List<long> Copies { get; } = new();
	/// <summary>
	/// Lists this face's own id first, then every id in Copies.
	/// </summary>
	public List<long> AllIds => [Id, .. Copies];
}
