/*
 * Immutable summary of duplicate sets, their copies and byte counts, with review progress.
 */
namespace Normemex.Core;

public sealed record DuplicateSummary(
    int Sets, int Copies, long Wasted,
    int CrossSets, long CrossBytes,
    int SameSets, long SameBytes,
    int Reviewed, int StillToCheck);
