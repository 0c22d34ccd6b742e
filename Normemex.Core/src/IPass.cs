namespace Normemex.Core;

/// <summary>
/// The pass contract. The coordinator loop drives impls without knowing which one it got.
/// </summary>
public interface IPass
{
	string Name { get; }

	/// <summary>Up to <paramref name="limit"/> pending items, already ordered by the pass.
	/// Empty = nothing to do.</summary>
	IReadOnlyList<Job> NextJobs(int limit);

	void Process(Job job);

	/// <summary>Cap on how many jobs one batch may claim, overriding the default batch size.
	/// Unbounded by default.</summary>
	int MaxBatch => int.MaxValue;

	/// <summary>Whether this pass reads a drive's files — i.e. whether it needs that drive's root to
	/// be mounted. True by default; a pass that never touches the disk overrides this to false.</summary>
	bool ReadsDrive => true;

	/// <summary>True for passes that should be run ahead of the others. False by default.</summary>
	bool Urgent => false;
}

/// <summary>Live snapshot the UI reads — which pass owns the coordinator, cumulative count, why it's paused.</summary>
public sealed record SchedulerState(string? Pass, int Done, string? Paused)
{
	/// <summary>
	/// Record equality is by value, so any state with the same three values equals Idle.
	/// </summary>
	public static readonly SchedulerState Idle = new(null, 0, null);

	/// <summary>
	/// Done is ignored, so a state with a nonzero count but no pass and no pause still reads as
	/// idle.
	/// </summary>
	public bool IsIdle => Pass == null && Paused == null;
}
